/*
 * Keeps child particle systems playing only during daytime as reported by TimeController: they are
 * restarted when day begins and stopped and cleared at night. Night start and end events, schedule
 * changes and a per-frame poll all go through ApplyDayState, which skips repeat states unless
 * forced. A static installer runs after the first scene load and on every later sceneLoaded, and
 * adds this component to any root object named "VFX Day" that lacks one.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenberio.Rendering
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Rendering/Day Only Particle Group")]
    public sealed class DayOnlyParticleGroup : MonoBehaviour
    {
        /// <summary>
        /// Matched exactly and case-sensitively against root object names only.
        /// </summary>
        public const string DefaultRootName = "VFX Day";

        [SerializeField, Tooltip("时间控制器。留空时会自动查找当前场景中的 TimeController。")]
        private TimeController timeController;

        [SerializeField, Tooltip("包含未激活子物体中的粒子系统。白天开始后这些粒子也会被启动。")]
        private bool includeInactiveChildren = true;

        private ParticleSystem[] particleSystems;
        /// <summary>
        /// Null until the first apply, so even a non-forced call applies the first time.
        /// </summary>
        private bool? appliedDayState;

        private void OnEnable()
        {
            CacheParticleSystems();
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            TimeController.OnDayNightScheduleChanged += HandleScheduleChanged;
            // Forced, because OnDisable leaves the state at false and a night-to-night enable
            // would otherwise skip clearing.
            ApplyCurrentState(force: true);
        }

        private void Start()
        {
            // A second forced apply in Start picks up a controller or state that was not available
            // during OnEnable.
            ApplyCurrentState(force: true);
        }

        private void Update()
        {
            // Polling catches day/night changes that raise no event. It is not forced, so an
            // unchanged state does not restart the particles each frame.
            ApplyCurrentState(force: false);

            // At night, any system started elsewhere is stopped again on the next frame.
            if (appliedDayState == false && HasPlayingParticles())
                StopAndClearParticles();
        }

        private void OnDisable()
        {
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            TimeController.OnDayNightScheduleChanged -= HandleScheduleChanged;

            StopAndClearParticles();
            appliedDayState = false;
        }

        /// <summary>
        /// A change to the direct children rebuilds the cache, then the forced apply restarts or
        /// clears the new set.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            CacheParticleSystems();
            ApplyCurrentState(force: true);
        }

        private void HandleNightStarted(int day)
        {
            ApplyDayState(isDay: false, force: true);
        }

        private void HandleNightEnded(int day)
        {
            ApplyDayState(isDay: true, force: true);
        }

        private void HandleScheduleChanged()
        {
            ApplyCurrentState(force: true);
        }

        private void ApplyCurrentState(bool force)
        {
            ResolveTimeController();
            // A missing controller counts as night, so the particles stay stopped.
            bool isDay = timeController != null && !timeController.IsNight;
            ApplyDayState(isDay, force);
        }

        private void ApplyDayState(bool isDay, bool force)
        {
            if (!force && appliedDayState == isDay) return;

            appliedDayState = isDay;
            if (isDay)
            {
                RestartParticles();
                return;
            }

            StopAndClearParticles();
        }

        private void RestartParticles()
        {
            EnsureParticleSystems();
            for (int index = 0; index < particleSystems.Length; index++)
            {
                ParticleSystem particleSystem = particleSystems[index];
                // Systems on inactive objects are skipped here, so they start only on a later
                // forced apply that finds them active.
                if (particleSystem == null || !particleSystem.gameObject.activeInHierarchy) continue;

                // Clearing before Play makes each restart begin from empty. Play(false) leaves
                // children alone, because they are already in the array.
                particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particleSystem.Play(false);
            }
        }

        private void StopAndClearParticles()
        {
            EnsureParticleSystems();
            for (int index = 0; index < particleSystems.Length; index++)
            {
                ParticleSystem particleSystem = particleSystems[index];
                if (particleSystem == null) continue;
                // Inactive systems are stopped too, unlike in RestartParticles.
                particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private bool HasPlayingParticles()
        {
            EnsureParticleSystems();
            for (int index = 0; index < particleSystems.Length; index++)
            {
                ParticleSystem particleSystem = particleSystems[index];
                if (particleSystem != null && particleSystem.isPlaying) return true;
            }
            return false;
        }

        private void EnsureParticleSystems()
        {
            // Lazy fill for calls that come before OnEnable has cached the systems.
            if (particleSystems == null) CacheParticleSystems();
        }

        private void CacheParticleSystems()
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(includeInactiveChildren);
        }

        private void ResolveTimeController()
        {
            if (timeController != null) return;
            timeController = TimeController.Instance != null ? TimeController.Instance : FindObjectOfType<TimeController>(true);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForLoadedScenes()
        {
            // Removing before adding means the handler is never subscribed twice.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;

            // Scenes already loaded at this point are handled directly, and later loads are
            // handled through sceneLoaded.
            for (int index = 0; index < SceneManager.sceneCount; index++)
                InstallInScene(SceneManager.GetSceneAt(index));
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InstallInScene(scene);
        }

        private static void InstallInScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;

            GameObject[] roots = scene.GetRootGameObjects();
            for (int index = 0; index < roots.Length; index++)
            {
                GameObject root = roots[index];
                if (root == null || root.name != DefaultRootName) continue;
                // Objects that already have the component are skipped, so a root never gets a
                // second one.
                if (root.GetComponent<DayOnlyParticleGroup>() != null) continue;
                root.AddComponent<DayOnlyParticleGroup>();
            }
        }
    }
}
