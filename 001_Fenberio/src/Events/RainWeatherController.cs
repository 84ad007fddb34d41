/*
 * Ties a world-level rain presentation to whichever world event counts as rain. An event counts as
 * rain if it is the bound definition or its id equals "rain" ignoring case. WorldEventSystem start
 * and end callbacks go through ApplyEventState. That flips the static IsRaining flag, shows or
 * hides a screen-effect prefab parented to the active camera, and tweens every terrain layer's
 * metallic toward 1 or 0. On start it also fills each IWaterStorage it finds. LateUpdate advances
 * the tween on unscaled time, periodically registers new terrain layers, and re-parents the effect
 * when the camera changes.
 */
using System;
using DG.Tweening;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// 与雨天随机事件同生命周期的世界级雨效开关。
    /// 开始时灌满所有水储，结束时关闭降雨表现。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Rain Weather Controller")]
    public sealed class RainWeatherController : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between terrain-layer scans in UpdateTerrainMetallic, so
        /// terrains appearing mid-play pick up the current metallic within a quarter second.
        /// </summary>
        private const float TerrainLayerRefreshInterval = 0.25f;

        /// <summary>
        /// First match tried by IsRainEvent; events with id "rain" still match when this is left
        /// empty.
        /// </summary>
        [SerializeField] private WorldEventDefinition rainEvent;

        [Header("Rain Screen Effect")]
        [Tooltip("雨天期间挂到当前游戏相机前方的屏幕特效 Prefab。")]
        [SerializeField] private GameObject screenEffectPrefab;
        [Tooltip("特效相对相机的位置；Z 必须大于相机近裁剪面。")]
        [SerializeField] private Vector3 screenEffectLocalPosition = new Vector3(0f, 0f, 2f);
        [Tooltip("特效相对相机的旋转。")]
        [SerializeField] private Vector3 screenEffectLocalEulerAngles = Vector3.zero;
        [Tooltip("特效相对相机的缩放，用于覆盖整个画面。")]
        [SerializeField] private Vector3 screenEffectLocalScale = new Vector3(1.5f, 1.5f, 1.5f);

        [Header("Rain Terrain Surface")]
        [Tooltip("雨开始／结束时，Terrain 全部纹理的 Metallic 在 0 与 1 之间过渡所需的现实秒数。")]
        [SerializeField, Min(0f), InspectorName("地面 Metallic 过渡时长")] private float terrainMetallicTransitionDuration = 1f;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Created lazily at most once and reused; it is parented under a camera rather than under
        /// this object.
        /// </summary>
        private GameObject screenEffectInstance;
        /// <summary>
        /// Camera the effect is currently parented to, compared each LateUpdate to detect a camera
        /// switch.
        /// </summary>
        private Camera screenEffectCamera;
        /// <summary>
        /// Every terrain layer whose metallic this component drives. The set prevents double
        /// registration, and the bool from Add is used to initialize only newly seen layers.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<TerrainLayer> runtimeTerrainLayers = new System.Collections.Generic.HashSet<TerrainLayer>();

        /// <summary>
        /// Tween state: current is the value last written to layers; start, target and elapsed
        /// describe the smoothstep in progress.
        /// </summary>
        private float terrainMetallicCurrent;
        private float terrainMetallicStart;
        private float terrainMetallicTarget;
        private float terrainMetallicElapsed;
        private float terrainLayerRefreshCountdown;
        private bool terrainMetallicTransitioning;
        /// <summary>
        /// Set in Start so that OnEnable's resume path skips the first enable and only runs on
        /// later re-enables.
        /// </summary>
        private bool started;

        /// <summary>当前游戏是否正在下雨；供农田等系统读取世界级雨效状态。</summary>
        public static bool IsRaining { get; private set; }

        /// <summary>雨效状态变化时广播。</summary>
        public static event Action<bool> RainStateChanged;

        public WorldEventDefinition RainEvent => rainEvent;
        /// <summary>
        /// Negative inspector values read as zero, which makes every transition instant.
        /// </summary>
        public float TerrainMetallicTransitionDuration => Mathf.Max(0f, terrainMetallicTransitionDuration);

        /// <summary>使用平滑过渡曲线计算地面 Metallic；供编辑模式测试和调用方复用。</summary>
        public static float EvaluateTerrainMetallic(float start, float target, float elapsed, float duration)
        {
            // A zero or negative duration snaps straight to the clamped target.
            if (duration <= 0f)
            {
                return Mathf.Clamp01(target);
            }

            float progress = Mathf.Clamp01(elapsed / duration);
            // Smoothstep 3p²−2p³: eases in and out. For example p = 0.25 gives 0.15625 and p = 0.5
            // gives 0.5.
            float eased = progress * progress * (3f - 2f * progress);
            return Mathf.Lerp(Mathf.Clamp01(start), Mathf.Clamp01(target), eased);
        }

        private void OnEnable()
        {
            // Subscribed on every enable and removed in OnDisable, so handlers never stack up.
            WorldEventSystem.EventStarted += HandleEventStarted;
            WorldEventSystem.EventEnded += HandleEventEnded;
            // Rain that OnDisable stopped comes back on re-enable while its event is still active.
            // Storage is not refilled on this path.
            WorldEventSystem system = WorldEventSystem.Instance;
            if (!started || system == null) return;
            for (int i = 0; i < system.ActiveEvents.Count; i++)
            {
                if (!IsRainEvent(system.ActiveEvents[i])) continue;
                // Only the first active rain event matters. Particles restart and the tween
                // resumes from the value OnDisable snapped to 0.
                SetRaining(true);
                SetScreenEffectActive(true, true);
                BeginTerrainMetallicTransition(true, false);
                return;
            }
        }

        private void Start()
        {
            started = true;
            SynchronizeTerrainLayers();
            // Layers start dry at 0 whatever the weather; an already active rain event below then
            // tweens them to 1.
            ApplyTerrainMetallic(0f);
            EnsureScreenEffect();
            // IsRaining is static and may already be true here; in that case the effect is shown
            // without restarting its particles.
            SetScreenEffectActive(IsRaining, false);

            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null)
            {
                return;
            }

            // 处理配置器先创建、后按图纸设置本脚本的情况。
            for (int i = 0; i < system.ActiveEvents.Count; i++)
            {
                if (IsRainEvent(system.ActiveEvents[i]))
                {
                    // Goes through the full start path, including filling water storage, since no
                    // EventStarted callback arrived for this event.
                    ApplyEventState(system.ActiveEvents[i], true);
                }
            }
        }

        private void OnDisable()
        {
            WorldEventSystem.EventStarted -= HandleEventStarted;
            WorldEventSystem.EventEnded -= HandleEventEnded;
            // LateUpdate stops running while disabled, so the metallic is snapped to 0 immediately
            // instead of tweened.
            SetScreenEffectActive(false, false);
            BeginTerrainMetallicTransition(false, true);
            SetRaining(false);
        }

        private void OnDestroy()
        {
            // The instance lives under a camera, not under this object, so it must be destroyed
            // explicitly.
            if (screenEffectInstance != null) Destroy(screenEffectInstance);
            screenEffectInstance = null;
            screenEffectCamera = null;
            BeginTerrainMetallicTransition(false, true);
            SetRaining(false);
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the terrain transition moving while the game is paused with
            // timeScale 0.
            UpdateTerrainMetallic(Time.unscaledDeltaTime);

            Camera currentCamera = ResolveScreenEffectCamera();
            if (currentCamera == null)
            {
                return;
            }

            // Covers frames where no camera existed when the effect was first wanted; it is
            // created once one resolves and shown to match the current rain state.
            if (screenEffectInstance == null)
            {
                EnsureScreenEffect(currentCamera);
                SetScreenEffectActive(IsRaining, IsRaining);
                return;
            }

            if (screenEffectCamera != currentCamera)
            {
                // Follows a camera switch so the effect stays in front of whatever is rendering.
                AttachScreenEffect(currentCamera);
            }
        }

        private void HandleEventStarted(WorldEventDefinition definition, GameDate date)
        {
            ApplyEventState(definition, true);
        }

        private void HandleEventEnded(WorldEventDefinition definition, GameDate date)
        {
            ApplyEventState(definition, false);
        }

        /// <summary>允许配置器或编辑器重新绑定本次生成的唯一雨 SO。</summary>
        public void Configure(WorldEventDefinition definition)
        {
            rainEvent = definition;
        }

        /// <summary>根据事件的广播状态保证水储与雨效画面保持一致；可重复调用。</summary>
        public void ApplyEventState(WorldEventDefinition definition, bool active)
        {
            // Any event may arrive here; non-rain events are ignored, and repeated calls with the
            // same state are harmless.
            if (!IsRainEvent(definition))
            {
                return;
            }

            SetRaining(active);
            // On start the particles are cleared and replayed; on end they are stopped and
            // cleared.
            SetScreenEffectActive(active, active);
            BeginTerrainMetallicTransition(active, false);
            if (!active)
            {
                debug.Log(this, nameof(RainWeatherController), "Rain ended.");
                return;
            }

            int filledCount = 0;
            // 水储枚举在非常冷路径执行；仅扫描 MonoBehaviour。
            MonoBehaviour[] allBehaviours = FindObjectsOfType<MonoBehaviour>(true);
            int targetCount = 0;
            for (int i = 0; i < allBehaviours.Length; i++)
            {
                if (!(allBehaviours[i] is IWaterStorage storage))
                {
                    continue;
                }

                targetCount++;
                // A target counts as newly filled only when FillToCapacity returns true; every
                // matching behaviour adds to targetCount.
                if (storage.FillToCapacity())
                {
                    filledCount++;
                }
            }

            debug?.Log(this, nameof(RainWeatherController), $"Rain started; {targetCount} water storage target(s) are locked full, {filledCount} newly filled.");
        }

        private bool IsRainEvent(WorldEventDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            // Reference match with the bound definition, or id match ignoring case, so "Rain" or
            // "RAIN" also qualify.
            return definition == rainEvent || string.Equals(definition.EventId, "rain", StringComparison.OrdinalIgnoreCase);
        }

        private void EnsureScreenEffect(Camera targetCamera = null)
        {
            // Keeps at most one instance; with no prefab configured the screen effect simply never
            // exists.
            if (screenEffectInstance != null || screenEffectPrefab == null)
            {
                return;
            }

            targetCamera ??= ResolveScreenEffectCamera();
            if (targetCamera == null)
            {
                return;
            }

            screenEffectInstance = Instantiate(screenEffectPrefab);
            screenEffectInstance.name = screenEffectPrefab.name + " (Rain Screen Effect)";
            // Starts hidden; SetScreenEffectActive alone decides visibility.
            screenEffectInstance.SetActive(false);
            AttachScreenEffect(targetCamera);
        }

        private void AttachScreenEffect(Camera targetCamera)
        {
            if (screenEffectInstance == null || targetCamera == null)
            {
                return;
            }

            screenEffectCamera = targetCamera;
            Transform effectTransform = screenEffectInstance.transform;
            // Passing false discards world placement, so the local position, rotation and scale
            // below are relative to the camera.
            effectTransform.SetParent(targetCamera.transform, false);
            effectTransform.localPosition = screenEffectLocalPosition;
            effectTransform.localRotation = Quaternion.Euler(screenEffectLocalEulerAngles);
            effectTransform.localScale = screenEffectLocalScale;
        }

        /// <summary>
        /// active shows or hides the effect; restart, used only when showing, clears and replays
        /// every child particle system.
        /// </summary>
        private void SetScreenEffectActive(bool active, bool restart)
        {
            if (active)
            {
                EnsureScreenEffect();
            }

            if (screenEffectInstance == null)
            {
                return;
            }

            if (!active)
            {
                // Inactive children are included, and emission is stopped with clear so no
                // leftover drops appear the next time it is shown.
                ParticleSystem[] stopTargets = screenEffectInstance.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < stopTargets.Length; i++)
                {
                    stopTargets[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                screenEffectInstance.SetActive(false);
                return;
            }

            if (!screenEffectInstance.activeSelf)
            {
                screenEffectInstance.SetActive(true);
            }

            // Without restart, already running particles continue uninterrupted.
            if (!restart)
            {
                return;
            }

            ParticleSystem[] children = screenEffectInstance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < children.Length; i++)
            {
                children[i].Clear(true);
                children[i].Play(true);
            }
        }

        private static Camera ResolveScreenEffectCamera()
        {
            Camera activeCamera = CameraFollow3D.ActiveCamera;
            // Prefers the follow camera and falls back to Camera.main; both may be null, which
            // callers check.
            return activeCamera != null ? activeCamera : Camera.main;
        }

        private static void SetRaining(bool value)
        {
            // Static state shared by all instances; RainStateChanged fires only on an actual
            // change.
            if (IsRaining == value)
            {
                return;
            }

            IsRaining = value;
            RainStateChanged?.Invoke(value);
        }

        private void BeginTerrainMetallicTransition(bool raining, bool immediate)
        {
            float target = raining ? 1f : 0f;
            // On rain start, new layers are registered first so they join the tween from the
            // current value.
            if (raining) SynchronizeTerrainLayers();
            terrainMetallicStart = terrainMetallicCurrent;
            terrainMetallicTarget = target;
            terrainMetallicElapsed = 0f;
            // Tweens only when not immediate, the duration is positive and the value actually
            // differs. For example, rain restarting while already at 1 snaps with no tween.
            terrainMetallicTransitioning = !immediate
                && TerrainMetallicTransitionDuration > 0f
                && !Mathf.Approximately(terrainMetallicCurrent, terrainMetallicTarget);

            if (terrainMetallicTransitioning)
            {
                return;
            }

            terrainMetallicCurrent = terrainMetallicTarget;
            ApplyTerrainMetallic(terrainMetallicCurrent);
        }

        private void UpdateTerrainMetallic(float unscaledDeltaTime)
        {
            // The countdown starts at 0, so the first LateUpdate scans at once.
            terrainLayerRefreshCountdown -= Mathf.Max(0f, unscaledDeltaTime);
            if (terrainLayerRefreshCountdown <= 0f)
            {
                SynchronizeTerrainLayers();
                terrainLayerRefreshCountdown = TerrainLayerRefreshInterval;
            }

            if (!terrainMetallicTransitioning)
            {
                return;
            }

            terrainMetallicElapsed += Mathf.Max(0f, unscaledDeltaTime);
            terrainMetallicCurrent = EvaluateTerrainMetallic(
                terrainMetallicStart,
                terrainMetallicTarget,
                terrainMetallicElapsed,
                TerrainMetallicTransitionDuration);
            ApplyTerrainMetallic(terrainMetallicCurrent);

            if (terrainMetallicElapsed >= TerrainMetallicTransitionDuration)
            {
                // After the last step the exact target is written and the tween stops.
                terrainMetallicCurrent = terrainMetallicTarget;
                terrainMetallicTransitioning = false;
                ApplyTerrainMetallic(terrainMetallicCurrent);
            }
        }

        private void SynchronizeTerrainLayers()
        {
            // Skipped outside play mode so edit-mode calls never touch terrain layers.
            if (!Application.isPlaying) return;

            foreach (Terrain terrain in Terrain.activeTerrains)
            {
                var layers = Fenberio.Farming.RuntimeTerrainDataInstance.EnsureWritableLayers(terrain);
                for (int i = 0; i < layers.Count; i++)
                {
                    TerrainLayer layer = layers[i];
                    // Newly seen layers get the current value; layers already known are updated by
                    // ApplyTerrainMetallic.
                    if (layer == null || !runtimeTerrainLayers.Add(layer)) continue;
                    layer.metallic = terrainMetallicCurrent;
                }
            }
        }

        private void ApplyTerrainMetallic(float value)
        {
            float clamped = Mathf.Clamp01(value);
            // Drops layers Unity has destroyed before writing to the rest.
            runtimeTerrainLayers.RemoveWhere(layer => layer == null);
            foreach (TerrainLayer layer in runtimeTerrainLayers)
            {
                if (layer != null) layer.metallic = clamped;
            }
        }
    }
}
