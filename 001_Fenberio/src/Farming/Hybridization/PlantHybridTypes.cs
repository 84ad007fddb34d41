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
        Left = 1 << 3,
        /// <summary>
        /// Default nodes of a one-cell part, stacked root, body, head from the bottom: the root
        /// joins upward, the body both ways and the head downward. Combinations, not new bits.
        /// </summary>
        Root = Up,
        Body = Up | Down,
        Head = Down
    }
}
