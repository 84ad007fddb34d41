/*
 * Rates a graft's result as Common, Quality or Mutated; Common is member zero, so an unset quality
 * field reads as Common.
 */
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Combat;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using Fenberio.Compendium;
using Fenberio.Farming.Hybridization;
using Fenberio.Farming.Grafting;
using Fenberio.Appearance;

namespace Fenberio.Farming.Grafting
{
    /// <summary>
    /// 嫁接产物品质。
    /// </summary>
    public enum PlantGraftQuality
    {
        Common,
        Quality,
        Mutated
    }
}
