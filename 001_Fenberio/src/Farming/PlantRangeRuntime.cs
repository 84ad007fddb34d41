/*
 * Configures a plant's grid range, when its effect is active, and its friendly effect kind.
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

namespace Fenberio.Farming
{
    /// <summary>
    /// According to the labels, Cross covers the four orthogonal neighbours and NineGrid covers the
    /// eight surrounding cells; neither includes the plant's own cell.
    /// </summary>
    public enum PlantGridRangeShape
    {
        [InspectorName("十字型（上下左右）")]
        Cross,
        [InspectorName("九宫格型（周围八格）")]
        NineGrid
    }

    /// <summary>
    /// Always is member zero, so an effect whose timing is never set stays active at all times.
    /// </summary>
    public enum PlantEffectTiming
    {
        [InspectorName("始终")]
        Always,
        [InspectorName("仅夜晚")]
        NightOnly
    }

    public enum PlantFriendlyEffectType
    {
        None,
        Heal
    }
}
