/*
 * Drives one hand during an attack swing: it moves the hand node toward a point on a circle around
 * a shared center and tilts its weapon toward the attack direction, then puts both back.
 * ApplyPosition and ApplyWeaponRotation each call Capture first, which records the weapon's local
 * rotation and aim axis whenever the resolved weapon differs from the one last recorded. Restore
 * returns the hand to the position read on the latest ApplyPosition and the recorded weapon to its
 * saved local rotation. The weapon comes from a runtime binding when one is set, otherwise from
 * the serialized field, otherwise from the first child of the hand that holds a collider or
 * renderer.
 */
using System;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 单只手部在武器挥砍时的显示配置。
    /// </summary>
    [Serializable]
    public sealed class CharacterAttackHandMotionTarget
    {
        [SerializeField, Tooltip("用于区分左手、右手或其他跟随攻击动作的节点。")]
        private string displayName = "手部";

        [SerializeField, Tooltip("攻击时只负责位置移动的手部节点。")] private Transform handTransform;
        [SerializeField, Tooltip("攻击时旋转并参与碰撞结算的武器。未配置时自动查找手部直属子物体。")] private Transform weaponTransform;
        [SerializeField] private bool enabled = true;
        [SerializeField, Range(0f, 2f), Tooltip("该手实际使用共享攻击半径的比例。1 表示完整半径。")]
        private float radiusMultiplier = 1f;

        [SerializeField, Range(-2f, 2f), Tooltip("1 使用配置角度，-1 镜像配置角度，可用于左右手对称挥击。"), HideInInspector]
        private float rotationDirection = 1f;

        [SerializeField, Range(-360f, 360f), Tooltip("模型自身前方与屏幕向右之间的角度差。武器默认朝上时通常使用 -90。"), HideInInspector]
        private float weaponAimAngleOffset = -90f;

        [SerializeField, Tooltip("开启后武器会抵消手部广告牌或移动旋转，始终按真实攻击方向对齐。"), HideInInspector]
        private bool compensateHandRotation = true;

        [NonSerialized] private Quaternion baseWeaponLocalRotation;
        [NonSerialized] private Transform capturedWeaponTransform;
        [NonSerialized] private Transform runtimeWeaponTransform;
        [NonSerialized] private bool hasRuntimeWeaponBinding;
        [NonSerialized] private Vector3 baseWeaponAimAxisLocal = Vector3.up;
        [NonSerialized] private Vector3 lastNaturalWorldPosition;
        [NonSerialized] private bool weaponCaptured;
        [NonSerialized] private bool positionApplied;

        /// <summary>
        /// Falls back first to the hand node's name, then to a fixed placeholder, when the
        /// configured name is blank or whitespace.
        /// </summary>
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
        /// A negative stored multiplier reads as 0, so it can shrink the hand's radius to nothing
        /// but can never flip the hand to the opposite side.
        /// </summary>
        public float RadiusMultiplier => Mathf.Max(0f, radiusMultiplier);

        /// <summary>
        /// Returns false only when no hand is assigned; a missing weapon still counts as success,
        /// so the hand can move even with nothing to rotate.
        /// </summary>
        internal bool Capture()
        {
            if (handTransform == null)
            {
                return false;
            }

            Transform currentWeapon = ResolveWeaponTransform();
            if (currentWeapon != null && (!weaponCaptured || capturedWeaponTransform != currentWeapon))
            {
                capturedWeaponTransform = currentWeapon;
                baseWeaponLocalRotation = currentWeapon.localRotation;
                baseWeaponAimAxisLocal = ResolveWeaponAimAxisLocal(currentWeapon);
                weaponCaptured = true;
            }

            return true;
        }

        /// <summary>
        /// A non-null weapon that is not under the hand still sets the binding flag, but it stores
        /// null, so resolution yields no weapon instead of falling back to the serialized one. Any
        /// real change clears the capture, so the next call records the new weapon's base rotation.
        /// </summary>
        internal void BindRuntimeWeapon(Transform activeWeapon)
        {
            bool hasBinding = activeWeapon != null;
            Transform targetWeapon = hasBinding && handTransform != null && activeWeapon.IsChildOf(handTransform)
                ? activeWeapon
                : null;
            if (hasRuntimeWeaponBinding == hasBinding && runtimeWeaponTransform == targetWeapon)
            {
                return;
            }

            hasRuntimeWeaponBinding = hasBinding;
            runtimeWeaponTransform = targetWeapon;
            capturedWeaponTransform = null;
            weaponCaptured = false;
        }

        internal void ApplyWeaponRotation(Vector3 attackDirectionWorld, float angleFromWorldUp)
        {
            if (!enabled || !Capture())
            {
                return;
            }

            Transform weapon = ResolveWeaponTransform();
            if (weapon == null || !weaponCaptured)
            {
                return;
            }

            // Parent rotation times the saved local rotation rebuilds the untilted pose each call,
            // so the tilt from earlier frames never piles up.
            Quaternion parentWorldRotation = weapon.parent != null ? weapon.parent.rotation * baseWeaponLocalRotation : baseWeaponLocalRotation;
            weapon.rotation = ResolveWeaponRotation(parentWorldRotation, baseWeaponAimAxisLocal, attackDirectionWorld, angleFromWorldUp);
        }

        /// <summary>
        /// The target axis lies in the vertical plane through the horizontal attack direction: 0
        /// degrees points straight up and 90 points along the attack. For direction (1,0,0) at 45
        /// degrees it is (0.707, 0.707, 0). FromToRotation applies the shortest turn on top of the
        /// natural pose, and an almost vertical direction leaves that pose unchanged.
        /// </summary>
        private static Quaternion ResolveWeaponRotation(Quaternion naturalWorldRotation, Vector3 weaponAimAxisLocal, Vector3 attackDirectionWorld, float angleFromWorldUp)
        {
            Vector3 horizontalDirection = Vector3.ProjectOnPlane(attackDirectionWorld, Vector3.up);
            if (horizontalDirection.sqrMagnitude <= 1e-6f)
            {
                return naturalWorldRotation;
            }

            horizontalDirection.Normalize();
            float radians = CharacterAttackHandMotion.NormalizeSignedWeaponAngle(angleFromWorldUp) * Mathf.Deg2Rad;
            Vector3 targetWeaponAxis = Vector3.up * Mathf.Cos(radians) + horizontalDirection * Mathf.Sin(radians);
            targetWeaponAxis.Normalize();
            Vector3 modelWeaponAxis = naturalWorldRotation * (weaponAimAxisLocal.sqrMagnitude > 1e-6f ? weaponAimAxisLocal.normalized : Vector3.up);
            return Quaternion.FromToRotation(modelWeaponAxis, targetWeaponAxis) * naturalWorldRotation;
        }

        /// <summary>
        /// 不假设武器局部轴一定是 Y 轴，而是按真实网格包围盒的主轴识别攻击轴。
        /// 按世界上方选择该轴的正负方向，因此刀尖长轴即使为 -Y 也不会被反向摆向下方。
        /// </summary>
        private static Vector3 ResolveWeaponAimAxisLocal(Transform weapon)
        {
            if (weapon == null)
            {
                return Vector3.up;
            }

            MeshFilter meshFilter = weapon.GetComponentInChildren<MeshFilter>(true);
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                return Vector3.up;
            }

            // Bounds are measured in the mesh's own space, which may sit on a child, so the axis
            // is turned to world space through that child's transform and then stored relative to
            // the weapon's rotation at capture.
            Vector3 localAxis = CharacterAttackHandMotion.ResolveDominantWeaponAxis(meshFilter.sharedMesh.bounds.size);
            Vector3 worldAxis = meshFilter.transform.TransformDirection(localAxis).normalized;
            if (Vector3.Dot(worldAxis, Vector3.up) < 0f)
            {
                worldAxis = -worldAxis;
            }

            return Quaternion.Inverse(weapon.rotation) * worldAxis;
        }

        /// <summary>
        /// Example: planar center (0,0), path direction (2,0) clamped to (1,0), radius 1.5 and
        /// multiplier 0.5 give a target at (0.75,0). A blend of 0.4 moves the hand 40 percent of
        /// the way there. The hand keeps its own coordinate along the plane's normal.
        /// </summary>
        internal void ApplyPosition(Vector3 center, Vector2 pathDirection, float radius, float blend, ExplorationMovementPlane plane)
        {
            if (!enabled || !Capture())
            {
                return;
            }

            lastNaturalWorldPosition = handTransform.position;
            Vector2 planarCenter = MovementPlaneUtility.WorldToPlanar(center, plane);
            Vector2 normalizedDirection = Vector2.ClampMagnitude(pathDirection, 1f);
            Vector2 planarTarget = planarCenter + normalizedDirection * (Mathf.Max(0f, radius) * RadiusMultiplier);

            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(lastNaturalWorldPosition, plane);
            Vector3 target = MovementPlaneUtility.PlanarToWorld(planarTarget, planeCoordinate, plane);
            handTransform.position = Vector3.LerpUnclamped(lastNaturalWorldPosition, target, Mathf.Clamp01(blend));
            // With zero blend the hand is not marked as moved, so Restore will not write its
            // position.
            positionApplied = blend > 0f;
        }

        internal void Restore()
        {
            if (handTransform == null)
            {
                return;
            }

            if (positionApplied)
            {
                handTransform.position = lastNaturalWorldPosition;
            }
            positionApplied = false;

            // Only the weapon recorded by Capture is reset. Clearing it in BindRuntimeWeapon means
            // a weapon that was swapped out gets no reset here.
            if (weaponCaptured && capturedWeaponTransform != null)
            {
                capturedWeaponTransform.localRotation = baseWeaponLocalRotation;
            }
        }

        /// <summary>
        /// Clamps a negative multiplier to zero in the stored field.
        /// </summary>
        internal void Validate()
        {
            radiusMultiplier = Mathf.Max(0f, radiusMultiplier);
        }

        private Transform ResolveWeaponTransform()
        {
            // A runtime binding wins even when it holds null.
            if (hasRuntimeWeaponBinding)
            {
                return runtimeWeaponTransform;
            }

            if (weaponTransform != null)
            {
                return weaponTransform;
            }

            if (handTransform == null)
            {
                return null;
            }

            // 兼容直接把剑或武器预设放到手部节点下的素材。
            for (int i = 0; i < handTransform.childCount; i++)
            {
                Transform child = handTransform.GetChild(i);
                if (child.GetComponentInChildren<Collider>(true) != null
                    || child.GetComponentInChildren<Collider2D>(true) != null
                    || child.GetComponentInChildren<Renderer>(true) != null)
                {
                    // The found child is written into the serialized field, so later calls return
                    // it at once without searching again.
                    weaponTransform = child;
                    return weaponTransform;
                }
            }

            return null;
        }
    }
}
