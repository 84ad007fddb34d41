/*
 * Switches a character between front and back presentation. Each LateUpdate picks the side from
 * the cursor direction, from raw forward and back input, or from the motor's world velocity, then
 * applies it through PlayerAppearance's directional override or by swapping the renderer's sprite.
 * BeginAttackFacing freezes the choice, and the lock is released only after EndAttackFacing has
 * run and no chain flag or owner remains pending. Every applied change also moves the listed hand
 * visuals to a front or back local Z. The back sprite comes from an override or from the selected
 * skin, and when none exists the front is forced.
 */
using Fenberio.Appearance;
using Fenberio.Combat;
using UnityEngine;
using System.Collections.Generic;

namespace Fenberio.Exploration
{
    /// <summary>
    /// The component for executing DirectionalSprite operations.
    /// </summary>
    [DefaultExecutionOrder(220)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Directional Sprite")]
    public sealed class CharacterDirectionalSprite : MonoBehaviour
    {
        [Header("引用")]
        [SerializeField]
        [Tooltip("用于读取角色在世界 XZ 平面内的移动方向。")]
        private CharacterMotor2D motor;
        [SerializeField]
        [Tooltip("读取未经相机旋转的原始移动输入。用 W/S 判断正背面，避免旋转视角后判断反转。")]
        private CharacterMovementInput movementInput;
        [SerializeField]
        [Tooltip("玩家外观合成组件，用于让背面素材继续参与皮肤和装扮合成。")]
        private PlayerAppearance playerAppearance;
        [SerializeField]
        [Tooltip("没有 Player Appearance 时直接切换的 SpriteRenderer。")]
        private SpriteRenderer targetRenderer;

        [Header("背面显示")]
        [SerializeField]
        [Tooltip("可选的背面素材覆盖。为空时使用当前皮肤配置中的背面 Sprite。")]
        private Sprite backSpriteOverride;
        [SerializeField]
        [Min(0f)]
        [Tooltip("世界 Z+ 方向速度超过该值时切换为背面。")]
        private float movementThreshold = 0.03f;
        [SerializeField]
        [Tooltip("停止移动时保留最后一次的正面或背面朝向。")]
        private bool keepLastDirectionWhenStopped = true;
        [SerializeField]
        [Tooltip("开启后，角色平时的正背面由光标在移动平面上的方向决定，不再由移动方向决定。")]
        private bool usePointerFacing;

        [Header("手部前后层级")]
        [SerializeField]
        [Tooltip("用于在保留八向手部偏移的同时，调整正面与背面的 Z 基准。")]
        private CharacterMovementVisualOffset movementVisualOffset;
        [SerializeField]
        [Tooltip("需要跟随角色正背面切换 Z 基准的手部 Visual。")]
        private List<Transform> handVisuals = new List<Transform>();
        [SerializeField]
        [Tooltip("角色正面朝前时，手部的本地 Z 基准。")]
        private float frontHandLocalZ = -0.01f;
        [SerializeField]
        [Tooltip("角色背面朝前时，手部的本地 Z 基准。")]
        private float backHandLocalZ = 0.01f;

        /// <summary>
        /// The renderer's sprite at the first capture; it is restored when showing the front
        /// without PlayerAppearance.
        /// </summary>
        private Sprite fallbackFrontSprite;
        /// <summary>
        /// Back sprite last applied; comparing against it lets a skin change re-apply the back even
        /// when the facing stays the same.
        /// </summary>
        private Sprite appliedBackSprite;
        private bool showingBack;
        /// <summary>
        /// While true, RefreshPresentation only re-applies attackShowingBack and ignores movement
        /// and the pointer.
        /// </summary>
        private bool attackFacingOverride;
        /// <summary>
        /// True between BeginAttackFacing and EndAttackFacing; while set, the lock cannot be
        /// released.
        /// </summary>
        private bool attackMotionActive;
        /// <summary>
        /// Chain flag for callers that pass no owner.
        /// </summary>
        private bool attackChainPending;
        private bool attackShowingBack;
        /// <summary>
        /// A set, so repeated registrations by one owner count once and a single false call removes
        /// it.
        /// </summary>
        private readonly HashSet<object> attackChainOwners = new HashSet<object>();

        /// <summary>
        /// 当前是否正在显示背面朝向。
        /// </summary>
        public bool ShowingBack => showingBack;
        /// <summary>
        /// Gets a value indicating whether AttackFacingLocked is active.
        /// </summary>
        public bool IsAttackFacingLocked => attackFacingOverride;
        /// <summary>
        /// 是否仍有尚未消费的自动续击输入 owner。
        /// </summary>
        public bool HasPendingAttackChain => attackChainPending || attackChainOwners.Count > 0;

        private void Awake()
        {
            ResolveReferences();
            CaptureFallbackFrontSprite();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CaptureFallbackFrontSprite();
            CharacterAppearanceSelection.Changed += HandleAppearanceChanged;
            // Forced so the presentation is re-applied on enable even when the facing has not
            // changed.
            RefreshPresentation(force: true);
        }

        private void LateUpdate()
        {
            RefreshPresentation(force: false);
        }

        private void OnDisable()
        {
            CharacterAppearanceSelection.Changed -= HandleAppearanceChanged;
            // Clears the attack lock and all chain state, then forces the front presentation.
            attackFacingOverride = false;
            attackMotionActive = false;
            attackChainPending = false;
            attackChainOwners.Clear();
            ApplyBackState(false, true);
        }

        private void HandleAppearanceChanged()
        {
            RefreshPresentation(force: true);
        }

        private void RefreshPresentation(bool force)
        {
            // During an attack lock the frozen choice is re-applied; force passes through, so an
            // appearance change still refreshes the sprite.
            if (attackFacingOverride)
            {
                ApplyBackState(attackShowingBack, force);
                return;
            }

            if (motor == null)
            {
                return;
            }

            if (usePointerFacing)
            {
                // If the cursor cannot be resolved, nothing is applied and the current facing
                // stays.
                if (TryResolvePointerFacing(out bool pointerShowBack))
                {
                    ApplyBackState(pointerShowBack, force);
                }
                return;
            }

            if (movementInput != null && movementInput.isActiveAndEnabled)
            {
                // The y axis of the unrotated input decides: 1 shows the back, -1 the front, and
                // 0.02 counts as stopped with the default threshold.
                float horizontal = movementInput.RawInput.y;
                if (Mathf.Abs(horizontal) <= movementThreshold)
                {
                    HandleStoppedFacing(force);
                    return;
                }

                ApplyBackState(horizontal > 0f, force);
                return;
            }

            // Without an active input component, the facing comes from world velocity: moving
            // along +Z at 0.5 shows the back, while sideways motion with small z shows the front.
            Vector3 movement = motor.MovementDirectionToWorld(motor.Velocity);
            Vector2 horizontalMovement = new(movement.x, movement.z);
            // A squared comparison avoids a square root; a threshold of 0.03 compares against
            // 0.0009.
            if (horizontalMovement.sqrMagnitude <= movementThreshold * movementThreshold)
            {
                HandleStoppedFacing(force);
                return;
            }

            // X/Z 世界坐标：用 Z 轴方向决定正背面。
            ApplyBackState(movement.z > movementThreshold, force);
        }

        private void HandleStoppedFacing(bool force)
        {
            // Without keeping the last direction, stopping returns to the front.
            if (!keepLastDirectionWhenStopped)
            {
                ApplyBackState(false, force);
                return;
            }

            // When keeping the direction, only a forced refresh re-applies the back, so an
            // appearance change while stopped still picks up the new back sprite; unforced frames
            // change nothing.
            if (force && showingBack)
            {
                ApplyBackState(true, true);
            }
        }

        private bool TryResolvePointerFacing(out bool shouldShowBack)
        {
            // Defaults to the current facing, so a failed resolution leaves the choice as it is.
            shouldShowBack = showingBack;

            // Prefers the camera reported by CameraFollow3D and falls back to Camera.main.
            Camera camera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            if (camera == null || motor == null) return false;

            // The plane passes through the character. It is horizontal for WorldXZ and the XY
            // plane otherwise.
            Vector3 normal = motor.MovementPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up
                : Vector3.forward;
            Plane movementPlane = new(normal, transform.position);
            Ray cursorRay = camera.ScreenPointToRay(Input.mousePosition);
            // Raycast returns false when the ray is parallel to the plane or the plane lies behind
            // the camera.
            if (!movementPlane.Raycast(cursorRay, out float enter)) return false;

            Vector3 cursorWorld = cursorRay.GetPoint(enter);
            Vector3 toCursor = cursorWorld - transform.position;
            return TryResolveBackFacing(toCursor, out shouldShowBack);
        }

        /// <summary>
        /// 冻结攻击方向，并按攻击方向显示背面或正面。
        /// </summary>
        /// <param name="attackDirectionWorld">本次攻击的世界方向。</param>
        public void BeginAttackFacing(Vector3 attackDirectionWorld)
        {
            // If the direction is too short or too close to sideways, the attack keeps whatever
            // side was showing.
            if (!TryResolveBackFacing(attackDirectionWorld, out attackShowingBack))
            {
                attackShowingBack = showingBack;
            }

            attackMotionActive = true;
            attackFacingOverride = true;
            // Forced so the locked side takes effect immediately.
            ApplyBackState(attackShowingBack, force: true);
        }

        private bool TryResolveBackFacing(Vector3 worldDirection, out bool shouldShowBack)
        {
            shouldShowBack = showingBack;
            // Uses the motor's plane, or MovementPlaneUtility's choice when there is no motor.
            if ((motor != null ? motor.MovementPlane : MovementPlaneUtility.Resolve(this)) == ExplorationMovementPlane.WorldXZ)
            {
                Vector3 flat = Vector3.ProjectOnPlane(worldDirection, Vector3.up);
                if (flat.sqrMagnitude <= movementThreshold * movementThreshold)
                {
                    return false;
                }

                Camera camera = CameraFollow3D.ActiveCamera != null ? CameraFollow3D.ActiveCamera : Camera.main;
                // The back side means pointing away from the camera: with the camera looking along
                // +Z, direction (0,0,1) gives an alignment of 1 and shows the back, while (1,0,0)
                // gives 0 and no decision.
                Vector3 back = camera != null
                    ? Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up)
                    : Vector3.forward;
                // A camera looking straight down flattens to near zero, so world forward is used
                // instead.
                if (back.sqrMagnitude <= 0.0001f) back = Vector3.forward;
                float alignment = Vector3.Dot(flat.normalized, back.normalized);
                if (Mathf.Abs(alignment) <= movementThreshold) return false;
                shouldShowBack = alignment > 0f;
                return true;
            }

            // On the XY plane only the vertical component counts; too small a value gives no
            // decision.
            if (Mathf.Abs(worldDirection.y) <= movementThreshold)
            {
                return false;
            }

            // 2D：方向向上则显示背面
            shouldShowBack = worldDirection.y > 0f;
            return true;
        }

        /// <summary>
        /// 结束当前攻击动作，并在不存在自动续击输入时恢复移动朝向。
        /// </summary>
        public void EndAttackFacing()
        {
            attackMotionActive = false;
            TryReleaseAttackFacing();
        }

        /// <summary>
        /// 设置默认 owner 的自动续击输入是否仍然有效。
        /// </summary>
        /// <param name="pending">当前帧是否仍有有效续击输入。</param>
        public void SetAttackChainPending(bool pending)
        {
            attackChainPending = pending;
            if (!pending)
            {
                // Only clearing the flag tries to release the lock; setting it never does.
                TryReleaseAttackFacing();
            }
        }

        /// <summary>
        /// 按输入来源登记或撤销自动续击意图。
        /// </summary>
        /// <param name="owner">通常传入发出续击命令的任务或状态。</param>
        /// <param name="pending">当前帧是否仍有有效续击输入。</param>
        public void SetAttackChainPending(object owner, bool pending)
        {
            if (owner == null)
            {
                // A null owner routes to the shared owner-less flag.
                SetAttackChainPending(pending);
                return;
            }

            if (pending)
            {
                attackChainOwners.Add(owner);
            }
            else
            {
                attackChainOwners.Remove(owner);
            }

            if (!pending)
            {
                // The release still fails while any other owner or the shared flag remains
                // pending.
                TryReleaseAttackFacing();
            }
        }

        private void TryReleaseAttackFacing()
        {
            // All conditions must clear: a lock exists, the attack motion has ended and no chain
            // input is pending.
            if (!attackFacingOverride || attackMotionActive || HasPendingAttackChain)
            {
                return;
            }

            attackFacingOverride = false;
            // Forced so the movement or pointer facing is re-applied immediately.
            RefreshPresentation(force: true);
        }

        private void ApplyBackState(bool shouldShowBack, bool force)
        {
            // The back sprite is looked up only when the back is requested; if none exists the
            // front is shown instead.
            Sprite backSprite = shouldShowBack ? ResolveBackSprite() : null;
            if (shouldShowBack && backSprite == null)
            {
                shouldShowBack = false;
            }

            // Skips when nothing changed: same facing and, for the back, the same sprite.
            if (!force && showingBack == shouldShowBack)
            {
                if (!shouldShowBack || appliedBackSprite == backSprite)
                {
                    return;
                }
            }

            showingBack = shouldShowBack;
            appliedBackSprite = shouldShowBack ? backSprite : null;
            // Hand depth follows every applied change, including forced front refreshes.
            ApplyHandDepth(shouldShowBack);

            if (playerAppearance != null)
            {
                // When PlayerAppearance exists, it receives the override and the renderer's sprite
                // is not touched.
                playerAppearance.SetDirectionalSourceOverride(appliedBackSprite, shouldShowBack);
                return;
            }

            if (targetRenderer != null)
            {
                targetRenderer.sprite = shouldShowBack ? backSprite : fallbackFrontSprite;
            }
        }

        private Sprite ResolveBackSprite()
        {
            if (backSpriteOverride != null)
            {
                return backSpriteOverride;
            }

            // Without an override, the default catalog is loaded on each call and the selected
            // skin's back sprite is looked up; a null anywhere returns null, which forces the
            // front.
            CharacterAppearanceCatalog catalog = CharacterAppearanceCatalog.LoadDefault();
            if (catalog == null)
            {
                return null;
            }

            CharacterAppearanceSelection.EnsureDefaults(catalog);
            return catalog.FindSkin(CharacterAppearanceSelection.SkinId)?.BackSprite;
        }

        private void ResolveReferences()
        {
            if (motor == null)
            {
                motor = GetComponent<CharacterMotor2D>();
            }

            if (movementInput == null)
            {
                movementInput = GetComponent<CharacterMovementInput>();
            }

            if (playerAppearance == null)
            {
                playerAppearance = GetComponent<PlayerAppearance>();
            }

            if (movementVisualOffset == null)
            {
                movementVisualOffset = GetComponent<CharacterMovementVisualOffset>();
            }

            if (handVisuals == null)
            {
                handVisuals = new List<Transform>();
            }

            // Only an empty list is filled automatically: the children "Visual_RightHand" and then
            // "Visual_LeftHand", when present.
            if (handVisuals.Count == 0)
            {
                AddHandVisualIfFound("Visual_RightHand");
                AddHandVisualIfFound("Visual_LeftHand");
            }

            if (targetRenderer != null)
            {
                return;
            }

            // Renderer fallback: the direct child "Visual_Body", then the first SpriteRenderer on
            // this object or any child, including inactive ones.
            Transform body = transform.Find("Visual_Body");
            if (body != null)
            {
                targetRenderer = body.GetComponent<SpriteRenderer>();
            }

            if (targetRenderer == null)
            {
                targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }
        }

        private void AddHandVisualIfFound(string childName)
        {
            Transform child = transform.Find(childName);
            // Skips missing children and hands already listed.
            if (child != null && !handVisuals.Contains(child))
            {
                handVisuals.Add(child);
            }
        }

        private void ApplyHandDepth(bool isBackFacing)
        {
            if (handVisuals == null)
            {
                return;
            }

            float targetLocalZ = isBackFacing ? backHandLocalZ : frontHandLocalZ;
            for (int index = 0; index < handVisuals.Count; index++)
            {
                Transform hand = handVisuals[index];
                if (hand == null)
                {
                    continue;
                }

                // When the offset component accepts the hand, it receives the base Z; otherwise
                // the hand's local Z is written directly.
                if (movementVisualOffset == null
                    || !movementVisualOffset.TrySetTargetPresentationBaseLocalZ(hand, targetLocalZ))
                {
                    Vector3 localPosition = hand.localPosition;
                    localPosition.z = targetLocalZ;
                    hand.localPosition = localPosition;
                }
            }
        }

        private void CaptureFallbackFrontSprite()
        {
            // Captured only once, so the front sprite remains what the renderer showed at the
            // first Awake or OnEnable.
            if (fallbackFrontSprite == null && targetRenderer != null)
            {
                fallbackFrontSprite = targetRenderer.sprite;
            }
        }
    }
}
