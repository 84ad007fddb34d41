/*
 * Destroys its GameObject after a lifetime estimated once in Awake from every particle system on
 * the object and its children, inactive ones included, so a spawned effect removes itself.
 */
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 跟随粒子表现 Prefab 自动销毁，避免临时特效实例长期留在场景中。
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class ParticleEffectAutoDestroy : MonoBehaviour
    {
        private float remainingLifetime;

        private void Awake()
        {
            remainingLifetime = ResolveLifetime();
        }

        private float ResolveLifetime()
        {
            var particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            var lifetime = 1f;
            for (var index = 0; index < particleSystems.Length; index++)
            {
                var system = particleSystems[index];
                if (system == null)
                {
                    continue;
                }

                var main = system.main;
                // Keeps the longest duration plus maximum start lifetime, with a one-second floor;
                // 2 + 1.5 gives 3.5, and the padding below makes 3.75 seconds. With no systems the
                // result is 1.25.
                lifetime = Mathf.Max(
                    lifetime,
                    main.duration + main.startLifetime.constantMax);
            }

            return lifetime + 0.25f;
        }

        private void Update()
        {
            // Uses scaled time, so the countdown pauses while Time.timeScale is 0.
            remainingLifetime -= Time.deltaTime;
            if (remainingLifetime <= 0f)
            {
                Destroy(gameObject);
            }
        }
    }
}
