/*
 * Moves one hand node during an exploration interaction, either onto a circle around a center in
 * the movement plane or toward a world point, blended against the position it had before the call.
 * Restore puts back the position recorded by the latest Apply or ApplyToPoint. The class also
 * lifts the held item out of the hand, tweens it in world space down to a ground coordinate with
 * DOTween, and later tweens it back into its captured local pose under its original parent. The
 * put-down and pick-up methods share the captured parent, sibling index and local pose, two flags
 * and a single active tween, and CompleteWeaponPickUp is where that state is cleared.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    [Serializable]
    public sealed class CharacterInteractionHandMotionTarget
    {
        [SerializeField]
        [Tooltip("用于区分左手、右手或其他参与交互公转的节点。")]
        private string displayName = "手部";

        [SerializeField]
        [Tooltip("移动到交互目标周围并参与公转的节点。其子物体会一起移动。")]
        private Transform handTransform;

        [SerializeField]
        [Tooltip("交互时放到地面的手持物。未配置或配置物当前隐藏时，每次交互都会自动查找手部直属子物体中正在显示的手持物。")]
        private Transform weaponTransform;

        /// <summary>
        /// Hidden value kept under its former serialized name. Validate copies it into the Z of
        /// putDownFinalRotation, but only while that vector is still all zero.
        /// </summary>
        [FormerlySerializedAs("putDownZAngle")]
        [SerializeField]
        [HideInInspector]
        private float legacyPutDownZAngle = 90f;

        [SerializeField]
        [Tooltip("武器脱离手部并放到地面后使用的最终世界欧拉角。")]
        private Vector3 putDownFinalRotation = new Vector3(0f, 0f, 90f);

        /// <summary>
        /// Added to the ground coordinate given to PutDownWeapon. For example, with ground 0 and
        /// offset 0.05 in XZ mode, the weapon's target Y is 0.05.
        /// </summary>
        [SerializeField]
        [Tooltip("相对角色移动平面的高度偏移。XZ 模式对应 Y，XY 模式对应 Z。")]
        private float putDownPlaneOffset;

        [SerializeField]
        private bool enabled = true;

        [SerializeField]
        [Range(0f, 2f)]
        [Tooltip("该手实际使用共享公转半径的比例。")]
        private float radiusMultiplier = 1f;

        /// <summary>
        /// Added to the shared orbit angle before the conversion to radians. For example, orbit 30
        /// with phase 180 puts this hand at 210 degrees.
        /// </summary>
        [SerializeField]
        [Range(-360f, 360f)]
        [Tooltip("该手在圆周上的起始角度。左右手分别使用 0 和 180 时会始终保持相对位置。")]
        private float phaseAngle;

        /// <summary>
        /// World position read just before the latest Apply or ApplyToPoint overwrote it.
        /// </summary>
        [NonSerialized]
        private Vector3 lastNaturalWorldPosition;

        /// <summary>
        /// True only when the latest apply used a blend above zero, so Restore leaves alone a hand
        /// that was never displaced.
        /// </summary>
        [NonSerialized]
        private bool positionApplied;

        /// <summary>
        /// This field and the four after it are captured only on the first put-down, and pick-up
        /// rebuilds the attachment from them.
        /// </summary>
        [NonSerialized]
        private Transform weaponOriginalParent;

        [NonSerialized]
        private int weaponOriginalSiblingIndex;

        [NonSerialized]
        private Vector3 weaponOriginalLocalPosition;

        [NonSerialized]
        private Quaternion weaponOriginalLocalRotation;

        [NonSerialized]
        private Vector3 weaponOriginalLocalScale;

        /// <summary>
        /// Set when the weapon leaves the hand and cleared only by CompleteWeaponPickUp. While it
        /// is set, a repeated put-down is ignored unless a pick-up tween is still running.
        /// </summary>
        [NonSerialized]
        private bool weaponPutDown;

        /// <summary>
        /// True while a timed pick-up tween is carrying the weapon back, which lets PutDownWeapon
        /// reverse it partway.
        /// </summary>
        [NonSerialized]
        private bool weaponPickUpInProgress;

        /// <summary>
        /// Holds whichever sequence, put-down or pick-up, is animating the weapon right now. Each
        /// OnKill callback clears it only if it still points at its own sequence, so a newer tween
        /// is never dropped.
        /// </summary>
        [NonSerialized]
        private Tween weaponPutDownTween;

        /// <summary>
        /// The item that was actually detached. While it is down, ResolveWeaponTransform returns it
        /// instead of searching, because it is no longer a child of the hand.
        /// </summary>
        [NonSerialized]
        private Transform runtimeWeaponTransform;

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName;
                }

                return handTransform != null ? handTransform.name : "未命名手部";
            }
        }
        public Transform HandTransform => handTransform;
        public Transform WeaponTransform => ResolveWeaponTransform();
        public bool Enabled => enabled;
        /// <summary>
        /// A negative serialized multiplier acts as zero.
        /// </summary>
        public float RadiusMultiplier => Mathf.Max(0f, radiusMultiplier);
        public float PhaseAngle => phaseAngle;

        /// <summary>
        /// Offset length is radius (floored at zero) times RadiusMultiplier. For example, orbit 90,
        /// phase 0, radius 2 and multiplier 1 give a planar offset of (0, 2) from the center.
        /// </summary>
        internal void Apply(
            Vector3 center,
            float orbitAngle,
            float radius,
            float blend,
            ExplorationMovementPlane plane)
        {
            if (!enabled || handTransform == null)
            {
                return;
            }

            lastNaturalWorldPosition = handTransform.position;
            float angle = (orbitAngle + phaseAngle) * Mathf.Deg2Rad;
            Vector2 planarOffset = new Vector2(
                Mathf.Cos(angle),
                Mathf.Sin(angle)) * (Mathf.Max(0f, radius) * RadiusMultiplier);
            Vector2 planarCenter = MovementPlaneUtility.WorldToPlanar(center, plane);
            // Keeps the hand's own coordinate off the plane, so only its in-plane position orbits.
            float currentCoordinate = MovementPlaneUtility.GetPlaneCoordinate(
                lastNaturalWorldPosition,
                plane);
            Vector3 modifiedWorldPosition = MovementPlaneUtility.PlanarToWorld(
                planarCenter + planarOffset,
                currentCoordinate,
                plane);

            // The blend is clamped to 0..1, so the lerp stays between the natural and the orbit
            // position.
            handTransform.position = Vector3.LerpUnclamped(
                lastNaturalWorldPosition,
                modifiedWorldPosition,
                Mathf.Clamp01(blend));
            positionApplied = blend > 0f;
        }

        /// <summary>
        /// Same blending as Apply, but toward any world point, including along the plane's
        /// off-axis.
        /// </summary>
        internal void ApplyToPoint(Vector3 targetWorldPosition, float blend)
        {
            if (!enabled || handTransform == null)
            {
                return;
            }

            lastNaturalWorldPosition = handTransform.position;
            handTransform.position = Vector3.LerpUnclamped(
                lastNaturalWorldPosition,
                targetWorldPosition,
                Mathf.Clamp01(blend));
            positionApplied = blend > 0f;
        }

        internal void Restore()
        {
            if (handTransform != null && positionApplied)
            {
                handTransform.position = lastNaturalWorldPosition;
            }

            positionApplied = false;
        }

        /// <summary>
        /// Detaches the current held item and moves it straight along the off-plane axis to the
        /// ground coordinate plus putDownPlaneOffset, rotating it to putDownFinalRotation.
        /// </summary>
        internal void PutDownWeapon(
            ExplorationMovementPlane plane,
            float groundPlaneCoordinate,
            float duration,
            Ease ease,
            bool ignoreTimeScale)
        {
            Transform currentWeapon = ResolveWeaponTransform();
            if (currentWeapon == null)
            {
                return;
            }

            runtimeWeaponTransform = currentWeapon;
            // A weapon that is already down and resting stays where it is.
            if (weaponPutDown)
            {
                // A reversed pick-up has not reached the hand yet. Capture the
                // weapon's current world pose as the new start for another
                // put-down.
                if (!weaponPickUpInProgress)
                {
                    return;
                }

                weaponPutDownTween?.Kill();
                weaponPutDownTween = null;
                // The pick-up had reparented the weapon to the hand. Detaching it again keeps its
                // world pose, and the earlier captured original is kept for the next pick-up.
                currentWeapon.SetParent(null, true);
                weaponPickUpInProgress = false;
            }
            else
            {
                // First put-down: record the whole attachment before detaching.
                weaponOriginalParent = currentWeapon.parent;
                weaponOriginalSiblingIndex = currentWeapon.GetSiblingIndex();
                weaponOriginalLocalPosition = currentWeapon.localPosition;
                weaponOriginalLocalRotation = currentWeapon.localRotation;
                weaponOriginalLocalScale = currentWeapon.localScale;
                weaponPutDown = true;

                // Move the live object above the hand hierarchy while keeping its
                // exact world transform. The tween can then update world position
                // and rotation directly without inheriting hand motion.
                currentWeapon.SetParent(null, true);
            }

            float targetPlaneCoordinate = groundPlaneCoordinate + putDownPlaneOffset;
            // Planar position is kept and only the off-plane coordinate changes. For example, in
            // XZ mode a weapon at (1, 1.5, 2) with ground 0 and offset 0.05 goes to (1, 0.05, 2).
            Vector2 planarPosition = MovementPlaneUtility.WorldToPlanar(currentWeapon.position, plane);
            Vector3 targetPosition = MovementPlaneUtility.PlanarToWorld(
                planarPosition,
                targetPlaneCoordinate,
                plane);
            Quaternion targetRotation = Quaternion.Euler(putDownFinalRotation);

            // Replace any still-running reverse rather than stacking tweens on the
            // same transform.
            weaponPutDownTween?.Kill();
            weaponPutDownTween = null;
            // Negative durations count as zero, and zero snaps the weapon to the target pose
            // without creating a tween.
            duration = Mathf.Max(0f, duration);
            if (duration <= 0f)
            {
                currentWeapon.SetPositionAndRotation(targetPosition, targetRotation);
                return;
            }

            Sequence sequence = DOTween.Sequence();
            sequence.Join(currentWeapon.DOMove(targetPosition, duration));
            sequence.Join(currentWeapon.DORotateQuaternion(targetRotation, duration));
            sequence.SetEase(ease);
            sequence.SetUpdate(ignoreTimeScale);
            // Links the sequence's lifetime to the weapon's GameObject.
            sequence.SetLink(currentWeapon.gameObject);
            weaponPutDownTween = sequence;
            sequence.OnKill(() =>
            {
                if (weaponPutDownTween == sequence)
                {
                    weaponPutDownTween = null;
                }
            });
        }

        /// <summary>
        /// Only acts while a weapon is down. Reattaches the weapon to its recorded parent, then
        /// animates local position, rotation and scale back to the captured values.
        /// </summary>
        internal void PickUpWeapon(float duration, Ease ease, bool ignoreTimeScale)
        {
            Transform weapon = ResolveWeaponTransform();
            if (weapon == null || !weaponPutDown)
            {
                return;
            }

            // Stop the put-down tween before reparenting. From the current
            // world-space pose, reconnect to the hand and animate only the local
            // transform back to the captured original.
            weaponPutDownTween?.Kill();
            weaponPutDownTween = null;
            // Passing true keeps the current world pose at reparenting, so the tween starts from
            // where the weapon lies.
            weapon.SetParent(weaponOriginalParent, true);
            if (weaponOriginalParent != null)
            {
                // Clamped because the parent's child count may have changed. For example, original
                // index 3 under a parent that now has 2 children becomes 1.
                weapon.SetSiblingIndex(Mathf.Clamp(
                    weaponOriginalSiblingIndex,
                    0,
                    Mathf.Max(0, weaponOriginalParent.childCount - 1)));
            }

            duration = Mathf.Max(0f, duration);
            if (duration <= 0f)
            {
                CompleteWeaponPickUp(weapon);
                return;
            }

            weaponPickUpInProgress = true;
            Sequence sequence = DOTween.Sequence();
            sequence.Join(weapon.DOLocalMove(weaponOriginalLocalPosition, duration));
            sequence.Join(weapon.DOLocalRotateQuaternion(weaponOriginalLocalRotation, duration));
            sequence.Join(weapon.DOScale(weaponOriginalLocalScale, duration));
            sequence.SetEase(ease);
            sequence.SetUpdate(ignoreTimeScale);
            sequence.SetLink(weapon.gameObject);
            weaponPutDownTween = sequence;
            // Completion snaps the exact original values and clears the put-down state.
            sequence.OnComplete(() =>
            {
                if (weaponPutDownTween == sequence)
                {
                    weaponPutDownTween = null;
                }
                CompleteWeaponPickUp(weapon);
            });
            sequence.OnKill(() =>
            {
                if (weaponPutDownTween == sequence)
                {
                    weaponPutDownTween = null;
                }
            });
        }

        /// <summary>
        /// Skips the tween and restores the original local pose at once. CompleteWeaponPickUp
        /// overwrites the local values anyway, so passing false here has no lasting effect on the
        /// pose.
        /// </summary>
        internal void PickUpWeaponImmediately()
        {
            Transform weapon = ResolveWeaponTransform();
            if (weapon == null || !weaponPutDown)
            {
                return;
            }

            weaponPutDownTween?.Kill();
            weaponPutDownTween = null;
            weapon.SetParent(weaponOriginalParent, false);
            CompleteWeaponPickUp(weapon);
        }

        /// <summary>
        /// Reattaches if needed, restores sibling order and local pose, then resets all put-down
        /// tracking so the next put-down captures afresh. When weapon is null, only the reset
        /// happens.
        /// </summary>
        private void CompleteWeaponPickUp(Transform weapon)
        {
            if (weapon != null)
            {
                if (weapon.parent != weaponOriginalParent)
                {
                    weapon.SetParent(weaponOriginalParent, false);
                }
                if (weaponOriginalParent != null)
                {
                    weapon.SetSiblingIndex(Mathf.Clamp(
                        weaponOriginalSiblingIndex,
                        0,
                        Mathf.Max(0, weaponOriginalParent.childCount - 1)));
                }

                weapon.localPosition = weaponOriginalLocalPosition;
                weapon.localRotation = weaponOriginalLocalRotation;
                weapon.localScale = weaponOriginalLocalScale;
            }

            weaponOriginalParent = null;
            runtimeWeaponTransform = null;
            weaponPutDown = false;
            weaponPickUpInProgress = false;
        }

        /// <summary>
        /// Floors radiusMultiplier at zero and migrates the legacy Z angle.
        /// </summary>
        internal void Validate()
        {
            radiusMultiplier = Mathf.Max(0f, radiusMultiplier);
            // Preserve the normal euler value from the earlier Z-only prototype
            // when the new vector is still zero.
            if (putDownFinalRotation == Vector3.zero
                && !Mathf.Approximately(legacyPutDownZAngle, 0f))
            {
                putDownFinalRotation.z = legacyPutDownZAngle;
            }
        }

        /// <summary>
        /// Order of lookup: the detached weapon while it is down, then the configured
        /// weaponTransform if it counts as visible, then the first visible direct child of the
        /// hand. Returns null when none qualifies.
        /// </summary>
        private Transform ResolveWeaponTransform()
        {
            if (weaponPutDown && runtimeWeaponTransform != null)
            {
                return runtimeWeaponTransform;
            }
            if (IsVisibleHeldItem(weaponTransform))
            {
                return weaponTransform;
            }

            if (handTransform == null)
            {
                return null;
            }

            // Only direct children are checked, in sibling order, and the first match wins.
            for (int i = 0; i < handTransform.childCount; i++)
            {
                Transform child = handTransform.GetChild(i);
                if (IsVisibleHeldItem(child))
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the candidate is active in the hierarchy and it or a descendant on an active
        /// object has a Collider, a Collider2D or a Renderer.
        /// </summary>
        private static bool IsVisibleHeldItem(Transform candidate)
        {
            if (candidate == null || !candidate.gameObject.activeInHierarchy)
            {
                return false;
            }

            return candidate.GetComponentInChildren<Collider>(false) != null
                || candidate.GetComponentInChildren<Collider2D>(false) != null
                || candidate.GetComponentInChildren<Renderer>(false) != null;
        }
    }
}
