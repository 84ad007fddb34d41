using System;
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
using Fenberio.Farming.Grafting;
using Fenberio.Appearance;
using Fenberio.Areas;

namespace Fenberio.Farming.Hybridization
{
    public enum PlantFamilyDifferenceMode
    {
        Matrix,
        CircularRing
    }

    /// <summary>
    /// Each side has its own bit, so a node can connect to several sides; Up | Right is 3, and all
    /// four sides together is 15.
    /// </summary>
    [Flags]
    public enum PlantGridNodeDirection
    {
        None = 0,
        Up = 1 << 0,
        Right = 1 << 1,
        Down = 1 << 2,
        Left = 1 << 3
    }
}
