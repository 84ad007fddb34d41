/*
 * Holds the scene's current exploration view mode and movement plane as a single active instance.
 * When enabled, the component registers itself as Instance, or disables itself if another instance
 * is already registered. It also copies its plane into MovementPlaneUtility's fallback, so that
 * plane still applies after this context is disabled. Configure changes both values and raises
 * ModeChanged only when one of them differs. The negative execution order makes its lifecycle
 * methods run before scripts that keep the default order.
 */
using System;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Exploration/Exploration World Context")]
    [DefaultExecutionOrder(-1200)]
    public sealed class ExplorationWorldContext : MonoBehaviour
    {
        public static ExplorationWorldContext Instance { get; private set; }

        [SerializeField] private ExplorationViewMode viewMode;
        [SerializeField] private ExplorationMovementPlane movementPlane;

        public event Action<ExplorationViewMode, ExplorationMovementPlane> ModeChanged;

        public ExplorationViewMode ViewMode => viewMode;
        public ExplorationMovementPlane MovementPlane => movementPlane;
        public static ExplorationMovementPlane CurrentMovementPlane =>
            Instance != null ? Instance.movementPlane : ExplorationMovementPlane.WorldXY;

        private void OnEnable()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ExplorationWorldContext] Only one active world context is allowed.", this);
                enabled = false;
                return;
            }

            Instance = this;
            // Written on every enable, so MovementPlaneUtility.ActivePlane still returns this
            // plane after the context is gone.
            MovementPlaneUtility.SetFallbackPlane(movementPlane);
        }

        private void OnDisable()
        {
            // Only the registered instance clears Instance, so disabling a rejected duplicate
            // leaves the real context in place.
            if (Instance == this)
                Instance = null;
        }

        public void Configure(ExplorationViewMode mode, ExplorationMovementPlane plane)
        {
            bool changed = viewMode != mode || movementPlane != plane;
            viewMode = mode;
            movementPlane = plane;
            // The fallback is updated even when nothing changed; only the event depends on the
            // comparison.
            MovementPlaneUtility.SetFallbackPlane(plane);
            if (changed)
                ModeChanged?.Invoke(viewMode, movementPlane);
        }
    }
}
