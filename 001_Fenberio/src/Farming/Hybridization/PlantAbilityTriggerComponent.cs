/*
 * Holds one plant ability trigger on a GameObject: Configure stores an owner and a module, the
 * module builds a runtime object, Update ticks it, and disabling disposes it. The runtime is
 * rebuilt on the next enable, and a cooldown refresh is forwarded only to runtimes that support
 * one.
 */
namespace Fenberio.Farming.Hybridization
{
    using UnityEngine;

    [AddComponentMenu("Fenberio/Farming/Runtime/Plant Ability Trigger")]
    public sealed class PlantAbilityTriggerComponent : MonoBehaviour
    {
        private IPlantAbilityTriggerModule configuration;
        private PlantHybridRuntime owner;
        private IPlantAbilityTriggerRuntime runtime;

        public IPlantAbilityTriggerModule Configuration => configuration;

        public PlantHybridRuntime Owner => owner;

        /// <summary>
        /// Any old runtime is disposed first. Setting enabled may run OnEnable, and the
        /// EnsureRuntime call that follows is harmless because EnsureRuntime skips creation when a
        /// runtime already exists.
        /// </summary>
        public void Configure(PlantHybridRuntime abilityOwner, IPlantAbilityTriggerModule valueConfiguration)
        {
            DisposeRuntime();
            owner = abilityOwner;
            configuration = valueConfiguration;
            enabled = configuration != null;
            EnsureRuntime();
        }

        private void OnEnable()
        {
            EnsureRuntime();
        }

        private void OnDisable()
        {
            DisposeRuntime();
        }

        private void Update()
        {
            // Uses the global block check rather than a faction-specific one, so every trigger
            // pauses together.
            if (Fenberio.Gameplay.GameplaySimulationGate.IsBlocked)
            {
                return;
            }

            runtime?.Tick(Time.deltaTime);
        }

        public void RefreshCooldown()
        {
            if (runtime is IPlantAbilityRefreshableTriggerRuntime refreshableRuntime)
            {
                refreshableRuntime.RefreshCooldown();
            }
        }

        /// <summary>
        /// Creates nothing while inactive or without an owner and configuration, and never replaces
        /// an existing runtime.
        /// </summary>
        private void EnsureRuntime()
        {
            if (!isActiveAndEnabled || runtime != null ||
                owner == null || configuration == null)
            {
                return;
            }

            runtime = configuration.CreateRuntime(owner);
        }

        private void DisposeRuntime()
        {
            runtime?.Dispose();
            runtime = null;
        }
    }
}
