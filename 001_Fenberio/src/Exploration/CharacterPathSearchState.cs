/*
 * Tracks a character's path search, which can move directly, follow a path, wait on a retry
 * cooldown or search budget, or fail.
 */
using System;
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    [Serializable]
    public enum CharacterPathSearchState
    {
        Direct,
        FollowingPath,
        WaitingForRetryCooldown,
        WaitingForSearchBudget,
        Failed
    }
}
