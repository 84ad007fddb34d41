/*
 * A hidden controller that lives across scene loads and shifts each Unity UI Shadow in the loaded
 * scenes away from the player's on-screen movement direction. LateUpdate rescans shadows and
 * re-finds the player and camera on intervals read from UIShadowMovementSettings. It then smooths
 * a target direction and writes each shadow's base distance plus an offset. Per-shadow state
 * records the base distance and the last value written, so an edit made elsewhere becomes the new
 * base instead of being overwritten. Button shadows get a press-effect component and are skipped
 * while pressed, and disabling the feature or destroying the controller puts base distances back.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Fenberio.Exploration;

namespace Fenberio.UI
{
    /// <summary>
    /// 运行时自动查找所有 Unity UI Shadow，并根据玩家反方向的屏幕方向动态调整其内置 Effect Distance。
    ///
    /// 计算方式：
    /// 1. 原始阴影位置作为基础值，不累计修改，避免每帧叠加导致越移越远。
    /// 2. 读取 CharacterMotor2D 的实际速度，并转换为世界空间中的移动方向。
    /// 3. 使用 Camera.WorldToScreenPoint 将移动方向转换为 UI Shadow 可识别的屏幕方向，再取其反方向。
    /// 4. 使用 Exp(-DirectionResponse * deltaTime) 平滑方向与长度；停止移动后恢复原始值。
    /// </summary>
    [DefaultExecutionOrder(10000)]
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class UIShadowMovementController : MonoBehaviour
    {
        /// <summary>
        /// The one live controller. AutoBootstrap and Awake use it to refuse duplicates, and
        /// OnDestroy clears it only while it still points to this instance.
        /// </summary>
        private static UIShadowMovementController instance;

        /// <summary>
        /// Loaded from Resources in Awake. While it is null, LateUpdate retries the load every
        /// frame and keeps shadows at their base distance.
        /// </summary>
        private UIShadowMovementSettings settings;

        /// <summary>
        /// Found through a CharacterMovementInput on the same GameObject. While it is null the
        /// target direction is zero, so shadows ease back to base.
        /// </summary>
        private CharacterMotor2D playerMotor;

        /// <summary>
        /// Projects world movement into screen space. When it is null, GetOppositeScreenDirection
        /// falls back to the motor's movement-plane axes.
        /// </summary>
        private Camera projectionCamera;

        /// <summary>
        /// Output of the lerp toward a unit or zero target, so its length is at most 1. It is reset
        /// to zero whenever the feature is switched off.
        /// </summary>
        private Vector2 smoothedOppositeDirection;

        /// <summary>
        /// Unscaled time at which RefreshShadows runs next. OnSceneLoaded zeroes it so the next
        /// frame rescans.
        /// </summary>
        private float nextShadowRefreshTime;

        /// <summary>
        /// Throttles ResolvePlayerAndCamera while no valid player exists. It is zeroed on scene
        /// load.
        /// </summary>
        private float nextPlayerRefreshTime;

        /// <summary>
        /// True after a frame that applied offsets, so switching the feature off restores shadows
        /// once on that transition and not on every frame.
        /// </summary>
        private bool offsetsWereEnabled;

        /// <summary>
        /// Keyed by Shadow instance ID. An entry is added the first time a shadow is seen and is
        /// removed only after its target is destroyed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, ShadowState> shadowStates = new System.Collections.Generic.Dictionary<int, ShadowState>();

        /// <summary>
        /// A reusable buffer, because entries cannot be removed from shadowStates while it is being
        /// enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<int> staleShadowIds = new System.Collections.Generic.List<int>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            // instance 为 static，不受 Enter Play Mode 禁用 Domain Reload 的影响。
            // 必须在每次进入 Play Mode 时清空上一轮遗留的旧引用，否则下次 AutoBootstrap 会
            // 误判为 "instance 非 null" 而直接 return，导致新 Play Session 根本不创建本控制器。
            // BeforeSceneLoad 过早，SubsystemRegistration 保证在任何对象创建之前执行。
            instance = null;
        }

        /// <summary>
        /// Runs after the first scene loads. It does nothing if a controller already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoBootstrap()
        {
            if (instance != null)
            {
                return;
            }

            // 运行时自动创建一个不属于任何场景的全局管理器。
            // 这样无需把脚本手动挂到每个 UI Prefab 或特定场景布局上。
            GameObject controllerObject = new GameObject("[UI Shadow Movement]");
            // Hidden from the Hierarchy and kept through scene loads, so the sceneLoaded
            // subscription made in Awake persists.
            controllerObject.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(controllerObject);
            // AddComponent runs Awake immediately on this active object, so settings, the scene
            // hook and the first scan are in place before this assignment.
            instance = controllerObject.AddComponent<UIShadowMovementController>();
        }

        private void Awake()
        {
            // A second controller, for example one added by hand, destroys itself and leaves the
            // existing one in charge.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            settings = UIShadowMovementSettings.LoadDefault();
            // Unsubscribed in OnDestroy. The handler only invalidates references; the actual
            // rescans happen later in LateUpdate.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The first scan runs here, so the first LateUpdate already has shadows to move.
            RefreshShadows();
            ResolvePlayerAndCamera();
        }

        /// <summary>
        /// DefaultExecutionOrder(10000) places this LateUpdate after those of scripts with a lower
        /// order, so the motor velocity read here is the current frame's.
        /// </summary>
        private void LateUpdate()
        {
            if (settings == null)
            {
                settings = UIShadowMovementSettings.LoadDefault();
                if (settings == null)
                {
                    // Without a settings asset there are no parameters to use, so any applied
                    // offset is undone.
                    RestoreAllShadows();
                    return;
                }
            }

            // Unscaled time keeps rescans and smoothing running while Time.timeScale is zero.
            float now = Time.unscaledTime;
            if (now >= nextShadowRefreshTime)
            {
                RefreshShadows();
            }

            if (!settings.EnablePlayerMovementOffset)
            {
                // Restores only when offsets were applied last frame, so shadows edited elsewhere
                // are not reset on every frame.
                if (offsetsWereEnabled)
                {
                    RestoreAllShadows();
                }

                smoothedOppositeDirection = Vector2.zero;
                offsetsWereEnabled = false;
                return;
            }

            // Play Mode 切换或 Additive 场景卸载后，旧对象会被销毁。此处重新查找失效的引用。
            if (playerMotor == null || !playerMotor.gameObject.scene.IsValid())
            {
                // When no valid player is found, the lookup repeats at most once per
                // PlayerRefreshInterval instead of every frame.
                if (now >= nextPlayerRefreshTime)
                {
                    ResolvePlayerAndCamera();
                }
            }
            else if (projectionCamera == null || !projectionCamera.isActiveAndEnabled)
            {
                // The player is still valid but the camera was lost, so only the camera is looked
                // up again.
                projectionCamera = Camera.main;
            }

            Vector2 targetDirection = GetOppositeScreenDirection();
            float response = settings.DirectionResponse;
            // Exponential smoothing that does not depend on frame rate. With response 12 at 60
            // fps, blend is 1 − e^(−0.2) ≈ 0.18 per frame. Response 0 gives 1, which snaps at
            // once.
            float blend = response <= 0f
                ? 1f
                : 1f - Mathf.Exp(-response * Mathf.Max(0f, Time.unscaledDeltaTime));

            // When the player stops, the target is zero and this lerp decays toward zero, easing
            // shadows back to their base distance.
            smoothedOppositeDirection = Vector2.Lerp(smoothedOppositeDirection, targetDirection, blend);
            ApplyMovementOffset(smoothedOppositeDirection);
            offsetsWereEnabled = true;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Puts base distances back so shadows are not left offset once the controller is gone.
            RestoreAllShadows();
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// The old player and camera may belong to an unloaded scene. Zeroed timers make LateUpdate
        /// rescan shadows on the next frame and look for the player again if the motor reference is
        /// missing.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // 重新进入 Play、切换场景或 Additive 卸载后，旧引用都必须失效。
            nextShadowRefreshTime = 0f;
            nextPlayerRefreshTime = 0f;
            playerMotor = null;
            projectionCamera = null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so the filter keeps only
        /// active, enabled inputs in loaded scenes. The first one that has a CharacterMotor2D
        /// becomes the player.
        /// </summary>
        private void ResolvePlayerAndCamera()
        {
            CharacterMovementInput[] inputs = Resources.FindObjectsOfTypeAll<CharacterMovementInput>();
            playerMotor = null;
            for (int i = 0; i < inputs.Length; i++)
            {
                CharacterMovementInput input = inputs[i];
                if (input == null || !input.isActiveAndEnabled || !IsRuntimeSceneObject(input.gameObject))
                {
                    continue;
                }

                playerMotor = input.GetComponent<CharacterMotor2D>();
                if (playerMotor != null)
                {
                    break;
                }
            }

            projectionCamera = Camera.main;
            // Awake can run before settings exist, hence the 0.5 s fallback.
            float interval = settings != null ? settings.PlayerRefreshInterval : 0.5f;
            nextPlayerRefreshTime = Time.unscaledTime + interval;
        }

        /// <summary>
        /// Returns a unit screen-space vector pointing against the player's movement, or zero when
        /// there is no player or no meaningful motion.
        /// </summary>
        private Vector2 GetOppositeScreenDirection()
        {
            if (playerMotor == null)
            {
                return Vector2.zero;
            }

            Vector2 velocity = playerMotor.Velocity;
            float threshold = settings != null ? settings.MovementThreshold : 0.02f;
            // Compares squared values to avoid a square root. A threshold of 0.02 means speeds
            // whose squared magnitude is at or below 0.0004 count as stopped.
            if (velocity.sqrMagnitude <= threshold * threshold)
            {
                return Vector2.zero;
            }

            // Only the direction is kept; speed does not affect offset length.
            Vector3 worldMovement = playerMotor.MovementDirectionToWorld(velocity.normalized);
            Vector2 screenMovement;
            if (projectionCamera != null)
            {
                Vector3 originPosition = playerMotor.transform.position;
                // Projects the player's position and a point one movement step away. Their pixel
                // difference is the on-screen direction, which accounts for camera angle and
                // perspective.
                Vector3 originScreen = projectionCamera.WorldToScreenPoint(originPosition);
                Vector3 movedScreen = projectionCamera.WorldToScreenPoint(originPosition + worldMovement);
                screenMovement = new Vector2(movedScreen.x - originScreen.x, movedScreen.y - originScreen.y);
            }
            else
            {
                // Without a camera, the two axes of the motor's movement plane are used directly
                // as screen axes.
                screenMovement = playerMotor.MovementPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector2(worldMovement.x, worldMovement.z)
                    : new Vector2(worldMovement.x, worldMovement.y);
            }

            // Movement that projects to almost nothing on screen, such as motion along the view
            // direction, gives no offset.
            if (screenMovement.sqrMagnitude <= 0.000001f)
            {
                return Vector2.zero;
            }

            // Negated so shadows fall behind the direction of travel.
            return -screenMovement.normalized;
        }

        /// <summary>
        /// Only adds new shadows; existing entries keep their base and last-applied values. Outline
        /// derives from Shadow and is skipped.
        /// </summary>
        private void RefreshShadows()
        {
            Shadow[] allShadows = Resources.FindObjectsOfTypeAll<Shadow>();
            for (int i = 0; i < allShadows.Length; i++)
            {
                Shadow shadow = allShadows[i];
                if (shadow == null || shadow is Outline || !IsRuntimeSceneObject(shadow.gameObject))
                {
                    continue;
                }

                // Each button shadow gets one UIButtonShadowPressEffect, which takes over the
                // shadow while the button is pressed.
                if (shadow.TryGetComponent<Button>(out _)
                    && !shadow.TryGetComponent<UIButtonShadowPressEffect>(out _))
                {
                    shadow.gameObject.AddComponent<UIButtonShadowPressEffect>();
                }

                int instanceId = shadow.GetInstanceID();
                if (!shadowStates.ContainsKey(instanceId))
                {
                    // The shadow's distance at discovery becomes its base.
                    shadowStates.Add(instanceId, new ShadowState
                    {
                        Target = shadow,
                        BaseDistance = shadow.effectDistance,
                        LastAppliedDistance = shadow.effectDistance,
                        HasAppliedOffset = false
                    });
                }
            }

            RemoveDestroyedShadows();
            float interval = settings != null ? settings.ShadowRefreshInterval : 0.5f;
            nextShadowRefreshTime = Time.unscaledTime + interval;
        }

        /// <summary>
        /// Offset length is base magnitude × ratio. For example, base (2, −2) has magnitude ≈ 2.83,
        /// and ratio 0.5 gives 1.41. Moving right gives direction (−1, 0), so the result is ≈
        /// (0.59, −2).
        /// </summary>
        private void ApplyMovementOffset(Vector2 oppositeDirection)
        {
            float ratio = settings != null ? settings.MovementOffsetRatio : 0.5f;

            foreach (ShadowState shadowState in shadowStates.Values)
            {
                Shadow shadow = shadowState.Target;
                // A pressed button's shadow belongs to its press effect for now and is left alone.
                if (shadow == null || IsOwnedByPressedButton(shadow))
                {
                    continue;
                }

                Vector2 currentDistance = shadow.effectDistance;
                // If the current value no longer matches what was last written, something else
                // changed it, and that value becomes the new base. This also stops offsets from
                // piling up frame after frame.
                if (!shadowState.HasAppliedOffset || !Approximately(currentDistance, shadowState.LastAppliedDistance))
                {
                    shadowState.BaseDistance = currentDistance;
                }

                float offsetLength = shadowState.BaseDistance.magnitude * ratio;
                Vector2 nextDistance = shadowState.BaseDistance + oppositeDirection * offsetLength;
                shadow.effectDistance = nextDistance;
                shadowState.LastAppliedDistance = nextDistance;
                shadowState.HasAppliedOffset = true;
            }
        }

        /// <summary>
        /// Writes base distances back, but only for shadows this controller offset, adopting any
        /// outside edit as the base just as ApplyMovementOffset does.
        /// </summary>
        private void RestoreAllShadows()
        {
            foreach (ShadowState shadowState in shadowStates.Values)
            {
                Shadow shadow = shadowState.Target;
                if (shadow == null || !shadowState.HasAppliedOffset || IsOwnedByPressedButton(shadow))
                {
                    continue;
                }

                Vector2 currentDistance = shadow.effectDistance;
                if (!Approximately(currentDistance, shadowState.LastAppliedDistance))
                {
                    shadowState.BaseDistance = currentDistance;
                }

                shadow.effectDistance = shadowState.BaseDistance;
                shadowState.LastAppliedDistance = shadowState.BaseDistance;
                shadowState.HasAppliedOffset = false;
            }
        }

        /// <summary>
        /// Collects destroyed entries first and removes them afterwards, because a dictionary
        /// cannot change during enumeration.
        /// </summary>
        private void RemoveDestroyedShadows()
        {
            staleShadowIds.Clear();
            foreach (System.Collections.Generic.KeyValuePair<int, ShadowState> item in shadowStates)
            {
                if (item.Value.Target == null)
                {
                    staleShadowIds.Add(item.Key);
                }
            }

            for (int i = 0; i < staleShadowIds.Count; i++)
            {
                shadowStates.Remove(staleShadowIds[i]);
            }
        }

        /// <summary>
        /// Prefab assets and other objects outside a loaded scene fail here, so only live scene
        /// objects are affected.
        /// </summary>
        private static bool IsRuntimeSceneObject(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            Scene scene = target.scene;
            return scene.IsValid() && scene.isLoaded;
        }

        /// <summary>
        /// A squared tolerance of 1e-6 means vectors within 0.001 units count as equal.
        /// </summary>
        private static bool Approximately(Vector2 a, Vector2 b)
        {
            return (a - b).sqrMagnitude <= 0.000001f;
        }

        private static bool IsOwnedByPressedButton(Shadow shadow)
        {
            UIButtonShadowPressEffect pressEffect;
            return shadow != null
                && shadow.TryGetComponent<UIButtonShadowPressEffect>(out pressEffect)
                && pressEffect.IsPressed;
        }

        /// <summary>
        /// A class rather than a struct, so changes made while enumerating shadowStates.Values are
        /// stored in the dictionary's entries.
        /// </summary>
        private sealed class ShadowState
        {
            public Shadow Target;
            public Vector2 BaseDistance;
            public Vector2 LastAppliedDistance;
            public bool HasAppliedOffset;
        }
    }
}
