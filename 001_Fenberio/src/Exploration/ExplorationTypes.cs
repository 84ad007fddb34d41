/*
 * Collects exploration settings: how the ground is drawn, how the camera zooms, which world plane
 * movement uses, 2.5D or 2D view, and what drives directional bending.
 */
using DG.Tweening;
using Fenberio.Events;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using UnityEngine.SceneManagement;
using UnityEngine;
using Fenberio.Farming;
using TMPro;
using UnityEngine.Rendering.Universal;
using UnityEngine.Events;
using Fenberio.Compendium;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Exploration
{
    public enum ExplorationGroundRendererKind
    {
        /// <summary>
        /// Member zero, so a field that is never set means no ground renderer.
        /// </summary>
        None,
        Sprite,
        Mesh
    }

    public enum CameraZoomMode
    {
        FieldOfView,
        /// <summary>
        /// Zooms by moving along the camera's own forward axis instead of changing its field of
        /// view.
        /// </summary>
        LocalForward
    }

    public enum ExplorationMovementPlane
    {
        WorldXZ,
        WorldXY
    }

    public enum ExplorationViewMode
    {
        TwoPointFiveD,
        TwoD
    }

    public enum DirectionalBendDriveMode
    {
        HorizontalMovement,
        AttackPulse
    }
}
