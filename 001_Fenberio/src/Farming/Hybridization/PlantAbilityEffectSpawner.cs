/*
 * Spawns ability effect prefabs and destroys them once their particles have finished.
 * SpawnOncePerTarget keeps at most one live instance per target Transform in a static map,
 * restarting the recorded instance instead of spawning another. SpawnTransient spawns instances
 * that are not tracked. Every instance carries a cleanup component that counts down the longest
 * particle lifetime plus 0.25 s and destroys itself. On destroy, it asks the spawner to drop its
 * map entry, which happens only if it is still the recorded instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>技能特效统一生成入口，支持目标特效只生成一次和普通临时特效。</summary>
    internal static class PlantAbilityEffectSpawner
    {
        /// <summary>
        /// Static, so the map is shared by every caller. Within this code, entries leave it only
        /// through Release.
        /// </summary>
        private static readonly Dictionary<Transform, PlantAbilityEffectInstanceCleanup> ActiveInstances =
            new Dictionary<Transform, PlantAbilityEffectInstanceCleanup>();

        /// <summary>同一范围器详细配置生成唯一目标特效；范围消失后交给特效自己的持续时间清理，方便查看完整生命周期。</summary>
        public static void SpawnOncePerTarget(GameObject prefab, Transform target)
        {
            if (prefab == null || target == null)
            {
                return;
            }

            // The != null check is Unity's object comparison, so a destroyed instance whose entry
            // lingers is replaced by a fresh spawn.
            if (ActiveInstances.TryGetValue(target, out PlantAbilityEffectInstanceCleanup existing) && existing != null)
            {
                existing.Restart(target.position);
                return;
            }

            // Not parented to the target, so the effect stays where it spawned until a Restart
            // moves it.
            GameObject instance = Object.Instantiate(prefab, target.position, Quaternion.identity);
            var cleanup = instance.AddComponent<PlantAbilityEffectInstanceCleanup>();
            cleanup.Initialize(target);
            // The indexer overwrites any stale entry for the same target.
            ActiveInstances[target] = cleanup;
        }

        /// <summary>只在目标特效仍然是当前记录时解除记录，避免旧实例销毁时误删新实例。</summary>
        internal static void Release(Transform target, PlantAbilityEffectInstanceCleanup instance)
        {
            if (target == null)
            {
                return;
            }

            // Removes the entry only for the recorded instance, so a replaced instance being
            // destroyed leaves its successor tracked.
            if (ActiveInstances.TryGetValue(target, out PlantAbilityEffectInstanceCleanup existing) && existing == instance)
            {
                ActiveInstances.Remove(target);
            }
        }

        /// <summary>生成普通临时特效。</summary>
        public static GameObject SpawnTransient(GameObject prefab, Vector3 position)
        {
            if (prefab == null)
            {
                return null;
            }

            GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
            // A null target makes Release return immediately when this instance is destroyed.
            instance.AddComponent<PlantAbilityEffectInstanceCleanup>().Initialize(null);
            return instance;
        }
    }

    internal sealed class PlantAbilityEffectInstanceCleanup : MonoBehaviour
    {
        private Transform target;
        private ParticleSystem[] particles;
        private float remainingLifetime;

        /// <summary>
        /// Must run right after AddComponent, because particles stays null until then and both
        /// Restart and ResolveLifetime read it.
        /// </summary>
        public void Initialize(Transform valueTarget)
        {
            target = valueTarget;
            particles = GetComponentsInChildren<ParticleSystem>(true);
            remainingLifetime = ResolveLifetime();
        }

        /// <summary>刷新位置并重播复用实例，不创建新的 GameObject。</summary>
        public void Restart(Vector3 position)
        {
            transform.position = position;
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem system = particles[index];
                if (system == null)
                {
                    continue;
                }

                // Stopping and clearing before playing makes the reused effect start from empty
                // instead of adding to old particles.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(true);
            }

            remainingLifetime = ResolveLifetime();
        }

        /// <summary>
        /// Skips destroyed systems and takes the largest duration plus maximum start lifetime, at
        /// least 1, then adds 0.25. For example, duration 1 with start lifetime 0.5 gives 1.5 +
        /// 0.25 = 1.75.
        /// </summary>
        private float ResolveLifetime()
        {
            float lifetime = 1f;
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleSystem system = particles[index];
                if (system == null)
                {
                    continue;
                }

                ParticleSystem.MainModule main = system.main;
                lifetime = Mathf.Max(lifetime, main.duration + main.startLifetime.constantMax);
            }

            return lifetime + 0.25f;
        }

        private void Update()
        {
            // Counts down in scaled time, so pausing time scale also pauses cleanup.
            remainingLifetime -= Time.deltaTime;
            if (remainingLifetime <= 0f)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Runs for every destruction, whether from the countdown or from elsewhere.
        /// </summary>
        private void OnDestroy()
        {
            PlantAbilityEffectSpawner.Release(target, this);
        }
    }
}
