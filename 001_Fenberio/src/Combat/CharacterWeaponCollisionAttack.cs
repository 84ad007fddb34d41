/*
 * Turns a melee swing into hits by measuring how close the weapon's colliders come to each
 * targetable character when the swing reaches its impact point. A caller arms it with
 * PrepareAttack, and the hand motion's ImpactReached event marks a resolve as pending. The next
 * LateUpdate then ranks all active healths and applies hits through the attack component before
 * disarming. Distances are measured on the attack's movement plane against both 3D and 2D
 * colliders under each enabled hand's weapon. CancelPreparedAttack or disabling the component
 * drops an armed or pending swing.
 */
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(320)]
    [AddComponentMenu("Fenberio/Character/Character Weapon Collision Attack")]
    public sealed class CharacterWeaponCollisionAttack : MonoBehaviour
    {
        [SerializeField, Tooltip("负责伤害、阵营和命中事件的通用攻击组件。")]
        private CharacterAttack attack;
        [SerializeField, Tooltip("提供武器节点和挥击到达终点的时机。")]
        private CharacterAttackHandMotion handMotion;
        [SerializeField, Min(0f), Tooltip("将目标视为平面上的小圆，武器 Collider 到目标中心小于该半径时命中。")]
        private float targetPadding = 0.18f;
        [SerializeField, Min(0f), Tooltip("一次挥击最多命中的目标数。0 表示不限，1 保持单体近战。")]
        private int maxTargets = 1;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private readonly List<HitCandidate> hitCandidates = new List<HitCandidate>();
        private CharacterHealth preferredTarget;
        /// <summary>
        /// Set by PrepareAttack; without it impacts are ignored, so swings not prepared by a caller
        /// never hit.
        /// </summary>
        private bool armed;
        /// <summary>
        /// Set by an impact and consumed by the next LateUpdate, so several impacts in one frame
        /// resolve once.
        /// </summary>
        private bool resolvePending;

        public CharacterAttack Attack => attack;
        public CharacterAttackHandMotion HandMotion => handMotion;
        public float TargetPadding => Mathf.Max(0f, targetPadding);
        /// <summary>
        /// Also requires at least one enabled 3D or 2D collider under an active weapon of an
        /// enabled hand.
        /// </summary>
        public bool CanResolveHits => isActiveAndEnabled && attack != null && handMotion != null && handMotion.isActiveAndEnabled && HasUsableWeaponCollider();

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
        }

        private void LateUpdate()
        {
            if (!resolvePending)
                return;

            // The flag is cleared first and the attack disarmed after resolving, so one prepared
            // swing resolves at most once and a later impact needs a new PrepareAttack.
            resolvePending = false;
            ResolveWeaponHits();
            armed = false;
            preferredTarget = null;
        }

        private void OnDisable()
        {
            Unsubscribe();
            CancelPreparedAttack();
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        public void PrepareAttack(CharacterHealth preferred)
        {
            preferredTarget = preferred;
            armed = true;
            // Drops any impact still pending from an earlier swing, so it cannot resolve against
            // the new preferred target.
            resolvePending = false;
        }

        public void CancelPreparedAttack()
        {
            preferredTarget = null;
            armed = false;
            resolvePending = false;
        }

        private void HandleImpactReached(CharacterAttackHandMotion _)
        {
            if (!armed)
                return;

            resolvePending = true;
        }

        private void ResolveWeaponHits()
        {
            hitCandidates.Clear();
            // Scans every active health; CanTarget filters out those this attack may not hit.
            IReadOnlyList<CharacterHealth> candidates = CharacterHealth.AllActive;
            for (int index = 0; index < candidates.Count; index++)
            {
                CharacterHealth candidate = candidates[index];
                if (!attack.CanTarget(candidate))
                    continue;

                bool preferred = candidate == preferredTarget;
                // A non-preferred candidate must be within TargetPadding; the preferred one passes
                // even when it is farther or nothing was measured.
                if (!TryGetWeaponDistance(candidate, out float distance) && !preferred)
                    continue;

                // Preferred targets are kept even if the weapon colliders missed them.
                if (float.IsPositiveInfinity(distance))
                    distance = 0f;
                hitCandidates.Add(new HitCandidate(candidate, distance, preferred));
            }

            // Preferred first, then nearest. With maxTargets 1, a preferred target at 0.5 beats
            // another at 0.05.
            hitCandidates.Sort(HitCandidate.Compare);
            // An attack with auxiliary AoE gets only one direct hit. Otherwise 0 means all
            // candidates, and with 3 candidates and maxTargets 2 the nearest 2 are tried.
            int allowed = attack.HasAuxiliaryAttackAoe
                ? Mathf.Min(1, hitCandidates.Count)
                : maxTargets <= 0 ? hitCandidates.Count : Mathf.Min(maxTargets, hitCandidates.Count);
            int applied = 0;
            for (int index = 0; index < allowed; index++)
            {
                CharacterHealth candidate = hitCandidates[index].Target;
                // A refused hit does not pass its slot to the next candidate; the count only feeds
                // the log line.
                if (attack.ApplyProjectileHit(candidate))
                    applied++;
            }

            debug.Log(this, nameof(CharacterWeaponCollisionAttack),
                applied > 0 ? $"{name} weapon collision hit {applied} target(s)." : $"{name} weapon collision missed.");
        }

        /// <summary>
        /// Takes the smallest plane distance over all colliders of all usable hands. It returns
        /// true only at or below TargetPadding; with padding 0.18, a nearest collider at 0.12 hits
        /// and one at 0.25 misses. The out value stays infinity when nothing could be measured.
        /// </summary>
        private bool TryGetWeaponDistance(CharacterHealth target, out float bestDistance)
        {
            bestDistance = float.PositiveInfinity;
            if (target == null || handMotion == null)
                return false;

            IReadOnlyList<CharacterAttackHandMotionTarget> hands = handMotion.Hands;
            if (hands == null)
                return false;

            for (int handIndex = 0; handIndex < hands.Count; handIndex++)
            {
                CharacterAttackHandMotionTarget hand = hands[handIndex];
                if (hand == null || !hand.Enabled)
                    continue;

                Transform weapon = hand.WeaponTransform;
                if (weapon == null || !weapon.gameObject.activeInHierarchy)
                    continue;

                MeasureColliders3D(weapon, target.TargetTransform.position, ref bestDistance);
                MeasureColliders2D(weapon, target.TargetTransform.position, ref bestDistance);
            }

            return bestDistance <= TargetPadding;
        }

        private void MeasureColliders3D(Transform weapon, Vector3 targetPosition, ref float bestDistance)
        {
            // Inactive children are already skipped; disabled colliders are filtered below.
            Collider[] colliders = weapon.GetComponentsInChildren<Collider>(false);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider candidate = colliders[index];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                    continue;

                // Collider.ClosestPoint returns the target position itself when it lies inside the
                // collider, giving a distance of zero.
                float distance = MovementPlaneUtility.Distance(candidate.ClosestPoint(targetPosition), targetPosition, attack.MovementPlane);
                if (distance < bestDistance)
                    bestDistance = distance;
            }
        }

        private void MeasureColliders2D(Transform weapon, Vector3 targetPosition, ref float bestDistance)
        {
            Collider2D[] colliders = weapon.GetComponentsInChildren<Collider2D>(false);
            for (int index = 0; index < colliders.Length; index++)
            {
                Collider2D candidate = colliders[index];
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                    continue;

                Vector3 closest;
                // On the XY plane the 2D closest point keeps the target's z so depth cannot add
                // distance; other planes fall back to the collider's bounding box.
                if (attack.MovementPlane == ExplorationMovementPlane.WorldXY)
                {
                    Vector2 point = candidate.ClosestPoint(targetPosition);
                    closest = new Vector3(point.x, point.y, targetPosition.z);
                }
                else
                {
                    closest = candidate.bounds.ClosestPoint(targetPosition);
                }

                float distance = MovementPlaneUtility.Distance(closest, targetPosition, attack.MovementPlane);
                if (distance < bestDistance)
                    bestDistance = distance;
            }
        }

        /// <summary>
        /// Uses the same hand and weapon checks as TryGetWeaponDistance and stops at the first
        /// enabled 3D or 2D collider.
        /// </summary>
        private bool HasUsableWeaponCollider()
        {
            IReadOnlyList<CharacterAttackHandMotionTarget> hands = handMotion != null ? handMotion.Hands : null;
            if (hands == null)
                return false;

            for (int handIndex = 0; handIndex < hands.Count; handIndex++)
            {
                CharacterAttackHandMotionTarget hand = hands[handIndex];
                if (hand == null || !hand.Enabled)
                    continue;

                Transform weapon = hand.WeaponTransform;
                if (weapon == null || !weapon.gameObject.activeInHierarchy)
                    continue;

                Collider[] colliders = weapon.GetComponentsInChildren<Collider>(false);
                for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                {
                    if (colliders[colliderIndex] != null && colliders[colliderIndex].enabled)
                        return true;
                }

                Collider2D[] colliders2D = weapon.GetComponentsInChildren<Collider2D>(false);
                for (int colliderIndex = 0; colliderIndex < colliders2D.Length; colliderIndex++)
                {
                    if (colliders2D[colliderIndex] != null && colliders2D[colliderIndex].enabled)
                        return true;
                }
            }

            return false;
        }

        private void ResolveReferences()
        {
            if (attack == null)
                attack = GetComponent<CharacterAttack>();
            if (handMotion == null)
                handMotion = GetComponent<CharacterAttackHandMotion>();
        }

        private void Subscribe()
        {
            if (handMotion == null)
                return;

            // Removing before adding keeps exactly one subscription however often OnEnable runs.
            handMotion.ImpactReached -= HandleImpactReached;
            handMotion.ImpactReached += HandleImpactReached;
        }

        private void Unsubscribe()
        {
            if (handMotion != null)
                handMotion.ImpactReached -= HandleImpactReached;
        }

        /// <summary>
        /// Sort key for one candidate; Compare orders preferred before non-preferred and then by
        /// ascending distance.
        /// </summary>
        private readonly struct HitCandidate
        {
            public HitCandidate(CharacterHealth target, float distance, bool preferred)
            {
                Target = target;
                Distance = distance;
                Preferred = preferred;
            }

            public CharacterHealth Target { get; }
            private float Distance { get; }
            private bool Preferred { get; }
            public static int Compare(HitCandidate left, HitCandidate right)
            {
                if (left.Preferred != right.Preferred)
                    return left.Preferred ? -1 : 1;
                return left.Distance.CompareTo(right.Distance);
            }
        }
    }
}
