/*
 * Keeps the particle systems under a GameObject running only at night. State comes from
 * TimeController's night-start, night-end and schedule-change events, and also from polling
 * IsNight every Update. Entering night clears and restarts each active system; entering day stops
 * and clears all of them. appliedNightState records the last applied state, so polling acts only
 * on changes while events and lifecycle calls force a re-apply. A static hook, run after the first
 * scene load and on every later scene load, adds this component to any root GameObject named
 * DefaultRootName that lacks one.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenberio.Rendering
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Night Only Particle Group")]
    public sealed class NightOnlyParticleGroup : MonoBehaviour
    {
        public const string DefaultRootName = "VFX Night";

        [SerializeField]
        [Tooltip("时间控制器。留空时会自动查找当前场景中的 TimeController。")]
        private TimeController timeController;
        [SerializeField]
        [Tooltip("包含未激活子物体中的粒子系统。夜晚开始后这些粒子也会被启动。")]
        private bool includeInactiveChildren = true;

        /// <summary>
        /// Filled on enable and refilled when children change. Other methods fill it on first use
        /// if it is still null.
        /// </summary>
        private ParticleSystem[] particleSystems;
        /// <summary>
        /// Null means nothing has been applied yet, so the first non-forced check always applies a
        /// state.
        /// </summary>
        private bool? appliedNightState;

        private void OnEnable()
        {
            CacheParticleSystems();
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            TimeController.OnDayNightScheduleChanged += HandleScheduleChanged;
            ApplyCurrentState(force: true);
        }

        private void Start()
        {
            // Start runs after the OnEnable calls of the scene's other objects, so this forced
            // pass can find a TimeController that was not yet available.
            ApplyCurrentState(force: true);
        }

        private void Update()
        {
            // Polling catches day/night changes that no event reported.
            ApplyCurrentState(force: false);

            // Stop and clear any particle system that is still playing while
            // the group is in day mode.
            if (appliedNightState == false && HasPlayingParticles())
            {
                StopAndClearParticles();
            }
        }

        private void OnDisable()
        {
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            TimeController.OnDayNightScheduleChanged -= HandleScheduleChanged;
            StopAndClearParticles();
            // Marks the group as in day, matching the particles just cleared.
            appliedNightState = false;
        }

        private void OnTransformChildrenChanged()
        {
            // Unity calls this when direct children are added or removed; recaching brings new
            // systems under control.
            CacheParticleSystems();
            ApplyCurrentState(force: true);
        }

        /// <summary>
        /// The int argument is ignored; only the start or end of night matters here.
        /// </summary>
        private void HandleNightStarted(int _)
        {
            ApplyNightState(true, force: true);
        }

        private void HandleNightEnded(int _)
        {
            ApplyNightState(false, force: true);
        }

        private void HandleScheduleChanged()
        {
            ApplyCurrentState(force: true);
        }

        private void ApplyCurrentState(bool force)
        {
            ResolveTimeController();
            var isNight = timeController != null && timeController.IsNight;
            ApplyNightState(isNight, force);
        }

        private void ApplyNightState(bool isNight, bool force)
        {
            if (!force && appliedNightState.HasValue && appliedNightState.Value == isNight)
            {
                return;
            }

            appliedNightState = isNight;
            if (isNight)
            {
                RestartParticles();
            }
            else
            {
                StopAndClearParticles();
            }
        }

        private void RestartParticles()
        {
            EnsureParticleSystems();
            for (var i = 0; i < particleSystems.Length; i++)
            {
                var particle = particleSystems[i];
                // Inactive systems stay cached but are not started; stopping below still covers
                // them.
                if (particle == null || !particle.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Clearing before Play makes each restart begin empty rather than adding to
                // leftover particles. Passing false keeps the call to this system, since child
                // systems are separate array entries.
                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(false);
            }
        }

        private void StopAndClearParticles()
        {
            EnsureParticleSystems();
            for (var i = 0; i < particleSystems.Length; i++)
            {
                var particle = particleSystems[i];
                if (particle == null)
                {
                    continue;
                }

                particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private bool HasPlayingParticles()
        {
            EnsureParticleSystems();
            for (var i = 0; i < particleSystems.Length; i++)
            {
                var particle = particleSystems[i];
                if (particle != null && particle.isPlaying)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Covers calls that arrive before OnEnable has filled the cache.
        /// </summary>
        private void EnsureParticleSystems()
        {
            if (particleSystems == null)
            {
                CacheParticleSystems();
            }
        }

        private void CacheParticleSystems()
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(includeInactiveChildren);
        }

        private void ResolveTimeController()
        {
            if (timeController != null)
            {
                return;
            }

            timeController = TimeController.Instance != null ? TimeController.Instance : FindObjectOfType<TimeController>(true);
        }

        /// <summary>
        /// Runs once after the first scene loads. Removing before adding keeps a single sceneLoaded
        /// handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForLoadedScenes()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                InstallInScene(SceneManager.GetSceneAt(i));
            }
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode _)
        {
            InstallInScene(scene);
        }

        private static void InstallInScene(Scene scene)
        {
            // Invalid or unloaded scenes have no root objects to search.
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return;
            }

            var roots = scene.GetRootGameObjects();
            for (var i = 0; i < roots.Length; i++)
            {
                var root = roots[i];
                // Only root objects are checked, and the name must match exactly. Roots that
                // already carry the component are skipped, so repeated loads never add a second
                // one.
                if (root == null || root.name != DefaultRootName || root.GetComponent<NightOnlyParticleGroup>() != null)
                {
                    continue;
                }

                root.AddComponent<NightOnlyParticleGroup>();
            }
        }
    }
}
