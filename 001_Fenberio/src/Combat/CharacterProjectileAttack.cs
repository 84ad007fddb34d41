/*
 * Fires projectiles on behalf of the CharacterAttack on the same object. TryFire runs a normal
 * attack. TryFireSupplemental fires at a caller-chosen target with its own damage, optional
 * filters and a fanned volley. TryFirePrepared fires a volley at once without the readiness or
 * presentation checks. When a ProjectileLaunchAnimation asks for a prelaunch animation, TryFire
 * and TryFireSupplemental hand it a callback instead of firing, and the callback checks everything
 * again when it runs. Every successful shot spawns at ResolveOrigin, plays the launch effect and
 * sound, and records the projectile and target for the GM debug panel.
 */
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterAttack))]
    [AddComponentMenu("Fenberio/Character/Character Projectile Attack")]
    public sealed class CharacterProjectileAttack : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Left empty, attack is filled from this GameObject by ResolveReferences, which
        /// RequireComponent makes sure can be found.
        /// </summary>
        [Header("References")]
        [SerializeField]
        private CharacterAttack attack;

        /// <summary>
        /// Optional. When set, its world position is the spawn point and any local offset passed in
        /// is ignored.
        /// </summary>
        [SerializeField]
        private Transform projectileOrigin;

        /// <summary>
        /// Optional. When present and it requires a prelaunch animation for a projectile, firing is
        /// deferred through it.
        /// </summary>
        [SerializeField]
        private ProjectileLaunchAnimation launchAnimation;

        [Header("Debug")]
        [SerializeField]
        private bool showOriginGizmo = true;

        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Set only after a projectile has actually spawned. They feed AppendGMDebugInfo and are
        /// never cleared.
        /// </summary>
        private ProjectileDefinition lastProjectile;
        private CharacterHealth lastTarget;

        public CharacterAttack Attack => attack;
        public Transform ProjectileOrigin => projectileOrigin;
        /// <summary>
        /// Resolves first, so callers can get the component even if it was found after the last
        /// Awake or OnValidate.
        /// </summary>
        public ProjectileLaunchAnimation LaunchAnimation { get { ResolveReferences(); return launchAnimation; } }
        public ProjectileDefinition LastProjectile => lastProjectile;

        public int GMDebugPriority => 115;
        public string GMDebugTitle => name + " (Projectile Attack)";

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        /// <summary>
        /// A null origin switches spawning to the local-offset mode of ResolveOrigin. Lookup of
        /// missing references runs again afterwards.
        /// </summary>
        public void Configure(CharacterAttack characterAttack, Transform origin = null)
        {
            attack = characterAttack;
            projectileOrigin = origin;
            ResolveReferences();
        }

        /// <summary>
        /// Returns true when the projectile spawned or when the animation accepted the deferred
        /// shot. A deferred shot can still fail later when its callback runs.
        /// </summary>
        public bool TryFire(ProjectileDefinition projectile, GameObject launchEffectOverride, Vector3 localSpawnOffset)
        {
            // Every public path resolves first, because references may still be null after
            // Configure or after deserialization.
            ResolveReferences();
            if (attack == null || projectile == null || !projectile.IsConfigured)
            {
                return false;
            }

            // Deferred path. Readiness and the owner being alive are checked now, so no animation
            // starts for a shot that could not happen.
            if (launchAnimation != null && launchAnimation.RequiresPrelaunchAnimation(projectile))
            {
                if (!attack.IsReady || (attack.OwnerHealth != null && !attack.OwnerHealth.IsAlive))
                {
                    return false;
                }

                // The target is picked when the shot is scheduled. The lambda captures it, so the
                // shot that lands goes at this target and not at a fresh nearest one.
                CharacterHealth preparedTarget = attack.FindNearestTarget(attack.Range);
                if (preparedTarget == null)
                {
                    return false;
                }

                return launchAnimation.TrySchedule(
                    projectile,
                    () => FirePreparedPlantProjectile(projectile, launchEffectOverride, localSpawnOffset, preparedTarget),
                    false);
            }

            // Immediate path. CharacterAttack both starts the attack and chooses the target in a
            // single call.
            if (!attack.TryBeginProjectileAttack(out CharacterHealth target))
            {
                return false;
            }

            return SpawnSingleProjectile(projectile, launchEffectOverride, localSpawnOffset, target);
        }

        /// <summary>
        /// Shorthand for a single projectile with no spread and knockback strength 1.
        /// </summary>
        public bool TryFireSupplemental(ProjectileDefinition projectile, GameObject launchEffectOverride, Vector3 localSpawnOffset, CharacterHealth target, float damage, float visualRange)
        {
            return TryFireSupplemental(projectile, launchEffectOverride, localSpawnOffset, target, damage, visualRange, 1, 0f, 1f);
        }

        public bool TryFireSupplemental(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target,
            float damage,
            float visualRange,
            int simultaneousProjectileCount,
            float adjacentProjectileAngle,
            float knockbackStrength,
            System.Func<CharacterHealth, bool> targetFilter = null,
            System.Func<CharacterHealth, float, bool> hitResolver = null,
            System.Func<CharacterHealth, bool> payloadTargetFilter = null)
        {
            ResolveReferences();
            // A custom targetFilter replaces the CanTarget check completely. Without one, a null
            // attack makes the target invalid.
            bool targetIsValid = targetFilter != null ? targetFilter(target) : attack != null && attack.CanTarget(target);
            // Damage must be positive. Zero or negative damage fires nothing.
            if (attack == null || projectile == null || !projectile.IsConfigured || !targetIsValid || damage <= 0f)
            {
                return false;
            }

            if (launchAnimation != null && launchAnimation.RequiresPrelaunchAnimation(projectile))
            {
                // Unlike TryFire, the callback passes true for suppressDefaultBend, and the final
                // argument to TrySchedule is true.
                return launchAnimation.TrySchedule(
                    projectile,
                    () => FireSupplementalNow(
                        projectile,
                        launchEffectOverride,
                        localSpawnOffset,
                        target,
                        damage,
                        visualRange,
                        simultaneousProjectileCount,
                        adjacentProjectileAngle,
                        knockbackStrength,
                        targetFilter,
                        hitResolver,
                        payloadTargetFilter,
                        true),
                    true);
            }

            return FireSupplementalNow(
                projectile,
                launchEffectOverride,
                localSpawnOffset,
                target,
                damage,
                visualRange,
                simultaneousProjectileCount,
                adjacentProjectileAngle,
                knockbackStrength,
                targetFilter,
                hitResolver,
                payloadTargetFilter,
                false);
        }

        /// <summary>
        /// Callback for TryFire's deferred shot. Time has passed since scheduling, so readiness,
        /// targetability, range and the owner being alive are all checked again against the
        /// captured target.
        /// </summary>
        private bool FirePreparedPlantProjectile(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target)
        {
            ResolveReferences();
            if (attack == null || projectile == null || !projectile.IsConfigured || !attack.IsReady ||
                !attack.CanTarget(target) || !attack.IsInRange(target) ||
                (attack.OwnerHealth != null && !attack.OwnerHealth.IsAlive))
            {
                return false;
            }

            // Suppression is requested before the attack begins and undone when
            // TryBeginPreparedAttack refuses, so no pending suppression is left behind by a failed
            // shot.
            launchAnimation?.SuppressNextBendPulse();
            if (!attack.TryBeginPreparedAttack(target))
            {
                launchAnimation?.CancelSuppressedBendPulse();
                return false;
            }

            return SpawnSingleProjectile(projectile, launchEffectOverride, localSpawnOffset, target);
        }

        /// <summary>
        /// Shared spawn step for TryFire. It assumes attack and target were already validated by
        /// its callers.
        /// </summary>
        private bool SpawnSingleProjectile(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target)
        {
            Vector3 origin = ResolveOrigin(localSpawnOffset);
            CombatProjectile instance = Instantiate(
                projectile.ProjectilePrefab,
                origin,
                Quaternion.identity);
            // The short Initialize overload is used: no damage, angle or filters are passed,
            // unlike the volley paths.
            instance.Initialize(
                projectile,
                attack,
                target,
                attack.TargetFactions,
                attack.MovementPlane);
            PlayLaunchPresentation(projectile, launchEffectOverride, origin);
            lastProjectile = projectile;
            lastTarget = target;
            debug.Log(this, nameof(CharacterProjectileAttack), $"Fired {projectile.DisplayName} at {target.name}.");
            return true;
        }

        /// <summary>
        /// Does the actual supplemental firing, either immediately or from the scheduled callback.
        /// The validation is repeated because a deferred target may have become invalid.
        /// </summary>
        private bool FireSupplementalNow(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target,
            float damage,
            float visualRange,
            int simultaneousProjectileCount,
            float adjacentProjectileAngle,
            float knockbackStrength,
            System.Func<CharacterHealth, bool> targetFilter,
            System.Func<CharacterHealth, float, bool> hitResolver,
            System.Func<CharacterHealth, bool> payloadTargetFilter,
            bool suppressDefaultBend)
        {
            ResolveReferences();
            bool targetIsValid = targetFilter != null ? targetFilter(target) : attack != null && attack.CanTarget(target);
            if (attack == null || projectile == null || !projectile.IsConfigured || !targetIsValid || damage <= 0f)
            {
                return false;
            }

            // Set only when called from the animation callback. A refused presentation below
            // cancels the suppression again.
            if (suppressDefaultBend)
            {
                launchAnimation?.SuppressNextBendPulse();
            }
            // A custom targetFilter means the target may not pass CharacterAttack's own checks, so
            // the unconditional presentation variant is used.
            bool presentedAsSupplemental = targetFilter != null
                ? attack.PlaySupplementalAttackUnconditionally(target, visualRange)
                : attack.PlaySupplementalAttack(target, visualRange);
            if (!presentedAsSupplemental)
            {
                if (suppressDefaultBend)
                {
                    launchAnimation?.CancelSuppressedBendPulse();
                }

                return false;
            }
            Vector3 origin = ResolveOrigin(localSpawnOffset);
            // Counts below 1 become 1 and negative spacing becomes 0. At least one projectile
            // always spawns once this point is reached.
            int count = Mathf.Max(1, simultaneousProjectileCount);
            float spread = Mathf.Max(0f, adjacentProjectileAngle);
            for (int index = 0; index < count; index++)
            {
                CombatProjectile instance = Instantiate(
                    projectile.ProjectilePrefab,
                    origin,
                    Quaternion.identity);
                // All projectiles share one origin and one target. They differ only by the fan
                // angle from CalculateVolleyAngleOffset.
                instance.Initialize(
                    projectile,
                    attack,
                    target,
                    attack.TargetFactions,
                    attack.MovementPlane,
                    damage,
                    CalculateVolleyAngleOffset(index, count, spread),
                    knockbackStrength,
                    targetFilter,
                    hitResolver,
                    payloadTargetFilter);
            }
            // The launch effect and sound play once per volley, not once per projectile.
            PlayLaunchPresentation(projectile, launchEffectOverride, origin);
            lastProjectile = projectile;
            lastTarget = target;
            debug.Log(
                this,
                nameof(CharacterProjectileAttack),
                $"Fired {count} supplemental {projectile.DisplayName} projectile(s) " +
                $"at {target.name}; {spread:F1} degree spacing, {damage:F1} base damage, " +
                $"{Mathf.Max(0f, knockbackStrength):F2} knockback strength.");
            return true;
        }

        /// <summary>
        /// The assigned origin wins. Otherwise the offset is taken in this transform's local space,
        /// so (0, 0.5, 0) lands half a local unit up after rotation and scale are applied.
        /// </summary>
        private Vector3 ResolveOrigin(Vector3 localSpawnOffset)
        {
            return projectileOrigin == null
                ? transform.TransformPoint(localSpawnOffset)
                : projectileOrigin.position;
        }

        /// <summary>
        /// An override effect replaces the definition's effect. The launch sound is attempted even
        /// when there is no effect to spawn.
        /// </summary>
        private static void PlayLaunchPresentation(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 origin)
        {
            GameObject selectedEffect = launchEffectOverride != null
                ? launchEffectOverride
                : projectile.LaunchEffectPrefab;
            if (selectedEffect != null)
            {
                GameObject effect = Instantiate(selectedEffect, origin, Quaternion.identity);
                // The spawned effect gets ParticleEffectAutoDestroy added here, so the effect
                // prefab does not need that component itself.
                effect.AddComponent<ParticleEffectAutoDestroy>();
            }

            SoundManager.TryPlaySfx(projectile.LaunchSound);
        }

        /// <summary>
        /// Centres the fan on zero. With 3 projectiles at 10 degrees, the offsets for indices 0, 1
        /// and 2 are -10, 0 and 10. With 4 projectiles they are -15, -5, 5 and 15. Out-of-range
        /// indices are clamped to the ends.
        /// </summary>
        public static float CalculateVolleyAngleOffset(int projectileIndex, int projectileCount, float adjacentProjectileAngle)
        {
            int count = Mathf.Max(1, projectileCount);
            int index = Mathf.Clamp(projectileIndex, 0, count - 1);
            float spread = Mathf.Max(0f, adjacentProjectileAngle);
            return (index - (count - 1) * 0.5f) * spread;
        }

        /// <summary>
        /// Shorthand for a single projectile with no spread.
        /// </summary>
        public bool TryFirePrepared(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target,
            float damage)
        {
            return TryFirePrepared(projectile, launchEffectOverride, localSpawnOffset, target, damage, 1, 0f);
        }

        /// <summary>
        /// Checks only configuration, CanTarget and positive damage. Readiness, range, the owner
        /// being alive and the supplemental presentation are not consulted, and no prelaunch
        /// animation is used.
        /// </summary>
        public bool TryFirePrepared(
            ProjectileDefinition projectile,
            GameObject launchEffectOverride,
            Vector3 localSpawnOffset,
            CharacterHealth target,
            float damage,
            int simultaneousProjectileCount,
            float adjacentProjectileAngle)
        {
            ResolveReferences();
            if (attack == null || projectile == null || !projectile.IsConfigured || !attack.CanTarget(target) || damage <= 0f)
            {
                return false;
            }

            Vector3 origin = ResolveOrigin(localSpawnOffset);
            int count = Mathf.Max(1, simultaneousProjectileCount);
            float spread = Mathf.Max(0f, adjacentProjectileAngle);
            for (int index = 0; index < count; index++)
            {
                CombatProjectile instance = Instantiate(
                    projectile.ProjectilePrefab,
                    origin,
                    Quaternion.identity);
                instance.Initialize(
                    projectile,
                    attack,
                    target,
                    attack.TargetFactions,
                    attack.MovementPlane,
                    damage,
                    CalculateVolleyAngleOffset(index, count, spread));
            }

            PlayLaunchPresentation(projectile, launchEffectOverride, origin);
            lastProjectile = projectile;
            lastTarget = target;
            debug.Log(
                this,
                nameof(CharacterProjectileAttack),
                $"Fired {count} prepared {projectile.DisplayName} projectile(s) " +
                $"at {target.name} for {damage:F1} base damage; {spread:F1} degree spacing.");
            return true;
        }

        /// <summary>
        /// Fills only references that are still null and looks only on this GameObject, so
        /// Inspector or Configure assignments are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (attack == null)
            {
                attack = GetComponent<CharacterAttack>();
            }

            if (launchAnimation == null)
            {
                launchAnimation = GetComponent<ProjectileLaunchAnimation>();
            }
        }

        /// <summary>
        /// Unity's overloaded null check makes destroyed projectiles or targets print as "none".
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Projectile Attack]");
            builder.Append("Last projectile: ")
                .AppendLine(lastProjectile != null ? lastProjectile.name : "none");
            builder.Append("Last target: ").AppendLine(lastTarget != null ? lastTarget.name : "none");
            builder.Append("Origin: ")
                .AppendLine(projectileOrigin != null ? projectileOrigin.name : "local offset");
        }

        /// <summary>
        /// Marks the assigned origin, or the transform position when there is none. The local spawn
        /// offset is not drawn.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!showOriginGizmo)
            {
                return;
            }

            Gizmos.color = new Color(0.45f, 1f, 0.25f, 0.85f);
            Gizmos.DrawWireSphere(projectileOrigin != null ? projectileOrigin.position : transform.position, 0.08f);
        }
    }
}
