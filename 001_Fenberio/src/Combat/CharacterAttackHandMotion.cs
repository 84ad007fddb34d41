/*
 * Plays a short tweened arm-and-weapon motion each time the character's attack fires, then puts
 * the hands back. PlayAttackMotion, reached through the attack's AttackPerformed event or the test
 * helpers, resolves a planar attack direction and picks one of three phase layouts from the
 * selected weapon's motion kind. It then builds a DOTween sequence whose callbacks only write
 * pathDirection, positionBlend and currentAngle. LateUpdate reads those three fields every frame
 * and pushes them to each enabled hand as a position around the rotation center plus a weapon
 * tilt. ImpactReached fires between strike and return, and completion or StopAndRestore clears the
 * state, restores the hands and ends the sprite's attack facing.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Exploration;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Adds a brief, tool-held-style motion to existing character arms. The arm meshes and skeleton are
    /// kept untouched: their exploration IK remains the source of truth and only applies a bounded
    /// temporary offset for the duration of a real attack.
    /// </summary>
    [DefaultExecutionOrder(310)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Attack Hand Motion")]
    public sealed class CharacterAttackHandMotion : MonoBehaviour
    {
        /// <summary>
        /// Lower bound in degrees for weapon angles; it is also reused as the floor for the sweep
        /// side offset and for the test aim distance.
        /// </summary>
        internal const float MinimumProjectedAngle = 0.1f;
        /// <summary>
        /// Upper bound that keeps every weapon angle just short of 180 degrees.
        /// </summary>
        internal const float MaximumWeaponAngle = 179.9f;

        [SerializeField]
        [Tooltip("监听角色实际攻击事件。")]
        private CharacterAttack attack;
        [SerializeField]
        [Tooltip("向上攻击时临时切换为背面，向下攻击时切换为正面。")]
        private CharacterDirectionalSprite directionalSprite;
        [SerializeField]
        [Tooltip("用于读取当前选中武器的攻击动作；未配置时自动读取同节点 CharacterInventory。")]
        private CharacterInventory inventory;
        /// <summary>
        /// Read through Radius, which clamps negative values to zero.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("蓄力点和挥击终点距离旋转中心的最大距离。")]
        private float radius = 0.45f;
        [SerializeField]
        [Min(MinimumProjectedAngle)]
        [Tooltip("横扫武器在攻击方向左右两侧的展开量。1 表示左右各约 45 度。")]
        private float horizontalSweepSideOffset = 1f;
        [SerializeField]
        [Range(MinimumProjectedAngle, MaximumWeaponAngle)]
        [Tooltip("横扫武器从初始竖直握持姿态逐渐压向移动平面的角度。90 表示完全放平。")]
        private float horizontalSweepFlatAngle = 90f;
        [SerializeField]
        [Range(MinimumProjectedAngle, MaximumWeaponAngle)]
        [Tooltip("突刺武器蓄力时压向移动平面的角度。90 表示长矛沿目标方向完全放平。")]
        private float forwardThrustFlatAngle = 90f;
        [SerializeField]
        [Tooltip("手部攻击圆的中心。未配置时使用当前角色根节点。")]
        private Transform rotationCenter;
        [SerializeField]
        [Tooltip("相对旋转中心的移动平面偏移。XZ 模式下对应 X/Z，XY 模式下对应 X/Y。")]
        private Vector2 centerOffset;
        /// <summary>
        /// Each target is captured in Awake and OnEnable and restored after every motion, so
        /// offsets never accumulate between attacks.
        /// </summary>
        [SerializeField]
        private List<CharacterAttackHandMotionTarget> hands = new List<CharacterAttackHandMotionTarget>();
        /// <summary>
        /// The three durations are base seconds; each is multiplied by the attack-speed scale, and
        /// a result of zero makes that phase jump straight to its end state.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float windupDuration = 0.08f;
        [SerializeField]
        [Min(0f)]
        private float strikeDuration = 0.10f;
        [SerializeField]
        [Min(0f)]
        private float returnDuration = 0.18f;
        /// <summary>
        /// Passed through NormalizeSignedWeaponAngle, so magnitudes under 0.1 become exactly zero.
        /// </summary>
        [SerializeField]
        [Range(-MaximumWeaponAngle, MaximumWeaponAngle)]
        [Tooltip("有符号角度：绝对值是武器本地 +Y 与世界 +Y 的夹角；负值使其 XZ 投影朝攻击反方向，用于反向蓄力。")]
        private float windupAngle = -18f;
        [SerializeField]
        [Range(MinimumProjectedAngle, MaximumWeaponAngle)]
        [Tooltip("挥击落到终点时，武器本地 +Y 与世界 +Y 的夹角。武器 +Y 在 XZ 平面的投影始终指向攻击方向。")]
        private float strikeAngle = 55f;
        [SerializeField]
        [Min(0f)]
        [Tooltip("攻击方向在屏幕水平方向上的分量超过该值时，自动按左/右取反旋转角度。接近竖直方向时保持上一次方向。")]
        [HideInInspector]
        private float directionFlipThreshold = 0.02f;
        [SerializeField] private Ease windupEase = Ease.OutSine;
        [SerializeField] private Ease strikeEase = Ease.InQuad;
        [SerializeField] private Ease returnEase = Ease.OutBack;
        /// <summary>
        /// Passed to SetUpdate on the sequence, which makes it run on unscaled time when set.
        /// </summary>
        [SerializeField]
        [Tooltip("暂停时是否仍播放手部攻击动作。")]
        private bool ignoreTimeScale;
        [SerializeField] private bool showTrajectoryGizmos = true;
        [SerializeField]
        [Min(MinimumProjectedAngle)]
        [Tooltip("虚拟攻击目标距离角色中心的平面距离。只影响测试方向，不参与实际攻击。")]
        private float testAimDistance = 1f;

        /// <summary>
        /// Non-null only between PlayAttackMotion and completion or StopAndRestore; IsPlaying also
        /// checks that the tween is still active.
        /// </summary>
        private Sequence animationSequence;
        private CharacterToolEquipment toolEquipment;
        private CharacterHealth currentTarget;
        private WeaponAttackMotion activeWeaponMotion;
        /// <summary>
        /// Unit planar direction fixed when the motion starts.
        /// </summary>
        private Vector2 attackDirection;
        /// <summary>
        /// Planar direction of the hand from the center, rewritten by each phase callback.
        /// </summary>
        private Vector2 pathDirection;
        /// <summary>
        /// Fraction of Radius used for the hand offset; eases such as OutBack can push it briefly
        /// past 0 or 1 because the phases use unclamped lerps.
        /// </summary>
        private float positionBlend;
        /// <summary>
        /// Weapon tilt in degrees handed to ApplyWeaponRotation each frame.
        /// </summary>
        private float currentAngle;
        private Vector3 cachedAimWorldPoint;
        /// <summary>
        /// An aim point counts only on the frame it was set; -1 means none has been set yet.
        /// </summary>
        private int cachedAimFrame = -1;

        /// <summary>
        /// Raised once per motion, at the moment the strike reaches its target pose and before the
        /// return phase.
        /// </summary>
        public event Action<CharacterAttackHandMotion> ImpactReached;

        public CharacterAttack Attack => attack;
        public IReadOnlyList<CharacterAttackHandMotionTarget> Hands => hands;
        public bool IsPlaying => animationSequence != null && animationSequence.IsActive();
        public Vector3 RotationCenterWorld => ResolveCenterWorld();
        public float Radius => Mathf.Max(0f, radius);
        private float HorizontalSweepSideOffset => Mathf.Max(MinimumProjectedAngle, horizontalSweepSideOffset);
        public float HorizontalSweepFlatAngle => NormalizePositiveWeaponAngle(horizontalSweepFlatAngle);
        public float ForwardThrustFlatAngle => NormalizePositiveWeaponAngle(forwardThrustFlatAngle);
        public WeaponAttackMotion ActiveWeaponMotion => ResolveWeaponMotion();
        private bool CanRunDirectionTest => Application.isPlaying && isActiveAndEnabled;

        /// <summary>
        /// 保留正负反向蓄力所需的符号，同时把完整有符号角度压入武器本地 +Y 世界投影仍有效的 [0.1, 179.9] 度。
        /// 这允许配置反向蓄力，但绝对不会退化为接近 180 度的平面。
        /// </summary>
        internal static float NormalizeSignedWeaponAngle(float angle)
        {
            // Example: -18 stays -18, 0.05 becomes 0, 200 becomes 179.9 and -200 becomes -179.9.
            float absoluteAngle = Mathf.Abs(angle);
            if (absoluteAngle < MinimumProjectedAngle)
            {
                return 0f;
            }

            float sign = Mathf.Sign(angle);
            return sign * Mathf.Clamp(absoluteAngle, MinimumProjectedAngle, MaximumWeaponAngle);
        }

        private static float NormalizePositiveWeaponAngle(float angle)
        {
            // Drops the sign: -55 becomes 55, 0 becomes 0.1 and 300 becomes 179.9.
            return Mathf.Clamp(Mathf.Abs(angle), MinimumProjectedAngle, MaximumWeaponAngle);
        }

        /// <summary>
        /// Captures the hands' resting pose before any motion can run.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureHands();
        }

        private void OnEnable()
        {
            // Repeated on every enable because OnDisable restores the hands and references may
            // have been assigned since Awake.
            ResolveReferences();
            CaptureHands();
            Subscribe();
        }

        /// <summary>
        /// Runs in LateUpdate with execution order 310, so it comes after LateUpdate components
        /// with a lower order.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsPlaying || hands == null)
            {
                return;
            }

            Vector3 center = ResolveCenterWorld();
            ExplorationMovementPlane plane = ResolveMovementPlane();
            // The sweep orients its swing axis along the moving pathDirection so the blade follows
            // the arc; the other motions keep the fixed attack direction.
            Vector2 visualDirection = activeWeaponMotion == WeaponAttackMotion.HorizontalSweepRoundTrip
                ? pathDirection
                : attackDirection;
            Vector3 swingAxis = MovementPlaneUtility.PlanarDirectionToWorld(visualDirection, plane);
            for (int index = 0; index < hands.Count; index++)
            {
                CharacterAttackHandMotionTarget hand = hands[index];
                if (hand == null || !hand.Enabled)
                {
                    continue;
                }

                // Position goes first, then rotation about the shared swing axis, using the same
                // blend and angle for every hand.
                hand.ApplyPosition(center, pathDirection, Radius, positionBlend, plane);
                hand.ApplyWeaponRotation(swingAxis, currentAngle);
            }
        }

        /// <summary>
        /// Unsubscribing and restoring here means a disabled component never leaves hands offset or
        /// the sprite stuck in attack facing.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            StopAndRestore();
        }

        private void OnDestroy()
        {
            Unsubscribe();
            StopAndRestore();
        }

        /// <summary>
        /// Must be called on the same frame the attack fires; ResolveAttackDirection ignores the
        /// point on any later frame.
        /// </summary>
        public void SetAimWorldPoint(Vector3 worldPoint)
        {
            cachedAimWorldPoint = worldPoint;
            cachedAimFrame = Time.frameCount;
        }

        public void PlayAttackMotion()
        {
            PlayAttackMotion(null);
        }

        public void PlayAttackMotion(CharacterHealth target)
        {
            // Any running motion is killed and the hands restored first, so a new attack always
            // starts from the captured pose.
            StopAndRestore();
            if (hands == null || hands.Count == 0)
            {
                return;
            }

            // Binds the current weapon visual before the motion reads any weapon pose.
            BindActiveWeapon();

            currentTarget = target;
            attackDirection = ResolveAttackDirection(target);
            // A zero direction, for example an aim point on the center, falls back to +X so
            // Normalize never sees a zero vector.
            if (attackDirection.sqrMagnitude <= 0.0001f)
            {
                attackDirection = Vector2.right;
            }
            attackDirection.Normalize();
            if (directionalSprite != null)
            {
                directionalSprite.BeginAttackFacing(
                    MovementPlaneUtility.PlanarDirectionToWorld(attackDirection, ResolveMovementPlane()));
            }
            // Every layout starts with the hand behind the character, opposite the attack.
            pathDirection = -attackDirection;
            positionBlend = 0f;
            currentAngle = 0f;

            // SetLink ties the sequence to this GameObject's lifetime.
            animationSequence = DOTween.Sequence().SetUpdate(ignoreTimeScale).SetLink(gameObject);
            // Example: an attack speed of 2 gives a scale of 0.5, so the default 0.08 s wind-up
            // plays in 0.04 s.
            float durationScale = ResolveAttackDurationScale();
            activeWeaponMotion = ResolveWeaponMotion();
            switch (activeWeaponMotion)
            {
                case WeaponAttackMotion.HorizontalSweepRoundTrip:
                    AppendHorizontalSweepRoundTrip(animationSequence, durationScale);
                    break;
                case WeaponAttackMotion.ForwardThrust:
                    AppendForwardThrust(animationSequence, durationScale);
                    break;
                default:
                    AppendDirectStrike(animationSequence, durationScale);
                    break;
            }
            // CompleteMotion runs only when the sequence finishes naturally; a Kill skips it,
            // which is why StopAndRestore does the same cleanup itself.
            animationSequence.OnComplete(CompleteMotion);
        }

        private void AppendDirectStrike(Sequence sequence, float durationScale)
        {
            // Keep the configured sign throughout the wind-up. The wind-up ease still moves away from the same
            // sign to the peak; inverting the angle at progress zero would make the opening move ignore that
            // trajectory and snap toward the attack before its normal strike phase.
            float normalizedWindupAngle = NormalizeSignedWeaponAngle(windupAngle);
            float normalizedStrikeAngle = NormalizePositiveWeaponAngle(strikeAngle);

            AppendPhase(sequence, windupDuration * durationScale, windupEase, progress =>
            {
                pathDirection = -attackDirection;
                positionBlend = progress;
                currentAngle = Mathf.LerpUnclamped(0f, normalizedWindupAngle, progress);
            });
            AppendPhase(sequence, strikeDuration * durationScale, strikeEase, progress =>
            {
                pathDirection = Vector2.LerpUnclamped(-attackDirection, attackDirection, progress);
                positionBlend = 1f;
                currentAngle = Mathf.LerpUnclamped(normalizedWindupAngle, normalizedStrikeAngle, progress);
            });
            sequence.AppendCallback(() => ImpactReached?.Invoke(this));
            AppendPhase(sequence, returnDuration * durationScale, returnEase, progress =>
            {
                pathDirection = attackDirection;
                positionBlend = 1f - progress;
                currentAngle = Mathf.LerpUnclamped(normalizedStrikeAngle, 0f, progress);
            });
        }

        private void AppendHorizontalSweepRoundTrip(Sequence sequence, float durationScale)
        {
            float flatAngle = HorizontalSweepFlatAngle;
            // With the default offset of 1, left and right lie about 45 degrees on either side of
            // the attack direction.
            Vector2 left = ResolveHorizontalSweepDirection(attackDirection, -HorizontalSweepSideOffset);
            Vector2 center = attackDirection;
            Vector2 right = ResolveHorizontalSweepDirection(attackDirection, HorizontalSweepSideOffset);

            AppendPhase(sequence, windupDuration * durationScale, windupEase, progress =>
            {
                // The wind-up holds the hand at the left end while it extends out to the full
                // radius, with the weapon still upright.
                pathDirection = left;
                positionBlend = progress;
                currentAngle = 0f;
            });

            // The strike time is split in two halves so the impact lands at the center; with 0.10
            // s and a scale of 1, each half lasts 0.05 s.
            float forwardDuration = strikeDuration * durationScale * 0.5f;
            AppendPhase(sequence, forwardDuration, strikeEase, progress =>
            {
                // Lerping between two unit vectors shortens the result, so it is renormalized to
                // keep the hand on the circle.
                pathDirection = Vector2.LerpUnclamped(left, center, progress).normalized;
                positionBlend = 1f;
                currentAngle = Mathf.LerpUnclamped(0f, flatAngle, progress);
            });
            sequence.AppendCallback(() => ImpactReached?.Invoke(this));
            AppendPhase(sequence, forwardDuration, strikeEase, progress =>
            {
                pathDirection = Vector2.LerpUnclamped(center, right, progress).normalized;
                positionBlend = 1f;
                currentAngle = flatAngle;
            });
            // The return sweeps back from right to left at full reach while the tilt eases back to
            // upright; the captured pose is restored on completion.
            AppendPhase(sequence, returnDuration * durationScale, returnEase, progress =>
            {
                pathDirection = Vector2.LerpUnclamped(right, left, progress).normalized;
                positionBlend = 1f;
                currentAngle = Mathf.LerpUnclamped(flatAngle, 0f, progress);
            });
        }

        private void AppendForwardThrust(Sequence sequence, float durationScale)
        {
            float flatAngle = ForwardThrustFlatAngle;

            // The wind-up pulls the hand back to 35% of the radius behind the character while the
            // weapon tilts toward the plane.
            AppendPhase(sequence, windupDuration * durationScale, windupEase, progress =>
            {
                pathDirection = -attackDirection;
                positionBlend = Mathf.LerpUnclamped(0f, 0.35f, progress);
                currentAngle = Mathf.LerpUnclamped(0f, flatAngle, progress);
            });
            AppendPhase(sequence, strikeDuration * durationScale, strikeEase, progress =>
            {
                // pathDirection is left unnormalized here and is the zero vector at progress 0.5,
                // while the blend grows from 0.35 to full reach in front.
                pathDirection = Vector2.LerpUnclamped(-attackDirection, attackDirection, progress);
                positionBlend = Mathf.LerpUnclamped(0.35f, 1f, progress);
                currentAngle = flatAngle;
            });
            sequence.AppendCallback(() => ImpactReached?.Invoke(this));
            AppendPhase(sequence, returnDuration * durationScale, returnEase, progress =>
            {
                pathDirection = attackDirection;
                positionBlend = 1f - progress;
                currentAngle = Mathf.LerpUnclamped(flatAngle, 0f, progress);
            });
        }

        /// <summary>
        /// Does the same cleanup as StopAndRestore but without Kill, because the sequence has
        /// already finished.
        /// </summary>
        private void CompleteMotion()
        {
            animationSequence = null;
            currentTarget = null;
            positionBlend = 0f;
            currentAngle = 0f;
            RestoreHands();
            if (directionalSprite != null)
            {
                directionalSprite.EndAttackFacing();
            }
        }

        private float ResolveAttackDurationScale()
        {
            // Without a CharacterAttack the speed multiplier is taken as 1, so the durations are
            // unchanged.
            return CalculateAttackDurationScale(attack != null ? attack.RuntimeAttackSpeedMultiplier : 1f);
        }

        /// <summary>
        /// Example: a multiplier of 4 gives 0.25, while 0 is clamped to 0.05 and gives 20, and 100
        /// is clamped to 20 and gives 0.05.
        /// </summary>
        public static float CalculateAttackDurationScale(float attackSpeedMultiplier)
        {
            return 1f / Mathf.Clamp(attackSpeedMultiplier, 0.05f, 20f);
        }

        /// <summary>
        /// Fakes an aim point on the current frame so ResolveAttackDirection picks the test
        /// direction, then runs the normal attack path.
        /// </summary>
        public void PlayTestAttack(Vector2 direction)
        {
            if (!CanRunDirectionTest)
            {
                return;
            }

            // Diagonal inputs such as (1, 1) are normalized here; a near-zero input falls back to
            // +X.
            Vector2 testDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector2.right;
            cachedAimWorldPoint = ResolveCenterWorld()
                + MovementPlaneUtility.PlanarDirectionToWorld(
                    testDirection * Mathf.Max(MinimumProjectedAngle, testAimDistance),
                    ResolveMovementPlane());
            cachedAimFrame = Time.frameCount;
            PlayAttackMotion();
        }

        /// <summary>
        /// The test helpers below each pass one fixed planar direction to PlayTestAttack.
        /// </summary>
        private void TestAttackUpperLeft()
        {
            PlayTestAttack(new Vector2(-1f, 1f));
        }

        private void TestAttackUp()
        {
            PlayTestAttack(Vector2.up);
        }

        private void TestAttackUpperRight()
        {
            PlayTestAttack(new Vector2(1f, 1f));
        }

        private void TestAttackLeft()
        {
            PlayTestAttack(Vector2.left);
        }

        private void StopAttackTest()
        {
            StopAndRestore();
        }

        private void TestAttackRight()
        {
            PlayTestAttack(Vector2.right);
        }

        private void TestAttackLowerLeft()
        {
            PlayTestAttack(new Vector2(-1f, -1f));
        }

        private void TestAttackDown()
        {
            PlayTestAttack(Vector2.down);
        }

        private void TestAttackLowerRight()
        {
            PlayTestAttack(new Vector2(1f, -1f));
        }

        /// <summary>
        /// Every phase tweens a 0-to-1 progress value through its ease and hands it to the callback
        /// that writes the shared fields.
        /// </summary>
        private static void AppendPhase(Sequence sequence, float duration, Ease ease, Action<float> apply)
        {
            if (duration <= 0f)
            {
                // A zero-length phase still applies its end state, as a callback, so later phases
                // start from the expected values.
                sequence.AppendCallback(() => apply(1f));
                return;
            }

            sequence.Append(DOVirtual.Float(0f, 1f, duration, value => apply(value))
                .SetEase(ease));
        }

        private void HandleAttackPerformed(CharacterAttack source, CharacterHealth target)
        {
            PlayAttackMotion(target);
        }

        /// <summary>
        /// Priority is an aim point set this frame, then the target's position, then the motor's
        /// facing, then +X; the caller normalizes the result.
        /// </summary>
        private Vector2 ResolveAttackDirection(CharacterHealth target)
        {
            ExplorationMovementPlane plane = ResolveMovementPlane();
            Vector3 center = ResolveCenterWorld();
            if (cachedAimFrame == Time.frameCount)
            {
                return MovementPlaneUtility.Direction(center, cachedAimWorldPoint, plane);
            }

            if (target != null)
            {
                return MovementPlaneUtility.Direction(center, target.TargetTransform.position, plane);
            }

            CharacterMotor2D motor = GetComponent<CharacterMotor2D>();
            return motor != null
                ? motor.FacingDirection
                : Vector2.right;
        }

        private Vector3 ResolveCenterWorld()
        {
            // The offset is converted into the movement plane, so XZ mode moves the center along
            // X/Z and XY mode along X/Y.
            Transform center = rotationCenter != null ? rotationCenter : transform;
            ExplorationMovementPlane plane = ResolveMovementPlane();
            return center.position + MovementPlaneUtility.PlanarDirectionToWorld(centerOffset, plane);
        }

        private ExplorationMovementPlane ResolveMovementPlane()
        {
            // Prefers the attack's plane so the arms and the attack agree on the geometry.
            return attack != null
                ? attack.MovementPlane
                : MovementPlaneUtility.Resolve(this);
        }

        /// <summary>
        /// 横扫武器的旋转轴取移动平面法向与攻击方向的叉积。攻击方向接近零向量时，
        /// XY 平面退回世界 Vector3.up，XZ 平面退回世界 Vector3.right。
        /// </summary>
        internal static Vector3 ResolveSwingAxisWorld(Vector2 planarAttackDirection, ExplorationMovementPlane plane)
        {
            if (planarAttackDirection.sqrMagnitude <= 1e-06f)
            {
                return plane == ExplorationMovementPlane.WorldXY
                    ? Vector3.up
                    : Vector3.right;
            }

            Vector3 worldDir = MovementPlaneUtility.PlanarDirectionToWorld(planarAttackDirection.normalized, plane);
            Vector3 planeNormal = ResolvePlaneNormal(plane);
            // Example: in the XZ plane with world direction +X, Cross(up, right) is (0, 0, -1), an
            // axis lying in the plane and perpendicular to the attack.
            Vector3 cross = Vector3.Cross(planeNormal, worldDir);
            return cross.sqrMagnitude > 1e-06f
                ? cross.normalized
                : Vector3.right;
        }

        /// <summary>
        /// 横扫武器不应只做前后来回，而应在攻击扇面左右两侧各展开一段。先取真实攻击方向的垂直方向，再把它
        /// 按左右符号叠加到攻击方向上；垂直侧偏量为 1 时，左右端点约 45 度。
        /// 方向归一化只改变武器投影方向，不改变玩家角色的位置。
        /// </summary>
        public static Vector2 ResolveHorizontalSweepDirection(Vector2 planarAttackDirection, float sideOffset)
        {
            Vector2 baseDirection = planarAttackDirection.sqrMagnitude > 1e-06f
                ? planarAttackDirection.normalized
                : Vector2.right;
            // The lateral vector is the direction rotated 90 degrees counter-clockwise: base (1,
            // 0) gives (0, 1), and an offset of 1 gives (1, 1), normalized to about (0.707,
            // 0.707).
            Vector2 lateral = new Vector2(-baseDirection.y, baseDirection.x);
            Vector2 sweepDirection = baseDirection + lateral * sideOffset;
            // Only a sum that collapses to zero falls back to the unmodified base direction.
            return sweepDirection.sqrMagnitude > 1e-06f
                ? sweepDirection.normalized
                : baseDirection;
        }

        /// <summary>
        /// A null inventory, an empty stack or a non-weapon item all give DirectStrike.
        /// </summary>
        private WeaponAttackMotion ResolveWeaponMotion()
        {
            if (inventory == null)
            {
                inventory = GetComponent<CharacterInventory>();
            }

            ItemStack stack = inventory != null ? inventory.SelectedStack : null;
            ItemDefinition item = stack != null && !stack.IsEmpty ? stack.Item : null;
            return item != null && item.Kind == ItemKind.Weapon
                ? item.WeaponAttackMotion
                : WeaponAttackMotion.DirectStrike;
        }

        /// <summary>
        /// 与 ExplorationMovementPlane 的两种取值严格对应，供编辑器 Gizmo 和运行时横扫轴保持同一份几何语义。
        /// </summary>
        private static Vector3 ResolvePlaneNormal(ExplorationMovementPlane plane)
        {
            return plane == ExplorationMovementPlane.WorldXY ? Vector3.forward : Vector3.up;
        }

        /// <summary>
        /// Picks the axis along the mesh's longest bounds side, with ties going to Y and then X;
        /// for example (0.1, 1.2, 0.1) gives up and (2, 0.5, 2) gives right.
        /// </summary>
        public static Vector3 ResolveDominantWeaponAxis(Vector3 meshBoundsSize)
        {
            Vector3 dims = new Vector3(
                Mathf.Abs(meshBoundsSize.x),
                Mathf.Abs(meshBoundsSize.y),
                Mathf.Abs(meshBoundsSize.z));
            if (dims.y >= dims.x && dims.y >= dims.z)
            {
                return Vector3.up;
            }

            return dims.x >= dims.z ? Vector3.right : Vector3.forward;
        }

        private void Subscribe()
        {
            if (attack == null)
            {
                return;
            }

            // Removing before adding keeps a single subscription when OnEnable runs more than
            // once.
            attack.AttackPerformed -= HandleAttackPerformed;
            attack.AttackPerformed += HandleAttackPerformed;
        }

        private void Unsubscribe()
        {
            if (attack != null)
            {
                attack.AttackPerformed -= HandleAttackPerformed;
            }
        }

        /// <summary>
        /// Fills only fields that are still null, from components on the same GameObject, so
        /// inspector assignments are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (attack == null)
            {
                attack = GetComponent<CharacterAttack>();
            }

            if (inventory == null)
            {
                inventory = GetComponent<CharacterInventory>();
            }

            if (toolEquipment == null)
            {
                toolEquipment = GetComponent<CharacterToolEquipment>();
            }

            if (directionalSprite == null)
            {
                directionalSprite = GetComponent<CharacterDirectionalSprite>();
            }
        }

        private void BindActiveWeapon()
        {
            ResolveReferences();
            // When no weapon visual is active, null is passed to every hand.
            Transform weapon = toolEquipment != null && toolEquipment.ActiveWeaponVisual != null
                ? toolEquipment.ActiveWeaponVisual.transform
                : null;
            if (hands == null)
            {
                return;
            }

            for (int index = 0; index < hands.Count; index++)
            {
                hands[index]?.BindRuntimeWeapon(weapon);
            }
        }

        private void CaptureHands()
        {
            if (hands == null)
            {
                return;
            }

            for (int index = 0; index < hands.Count; index++)
            {
                // Null entries in the list are skipped here and in RestoreHands.
                hands[index]?.Capture();
            }
        }

        private void RestoreHands()
        {
            if (hands == null)
            {
                return;
            }

            for (int index = 0; index < hands.Count; index++)
            {
                hands[index]?.Restore();
            }
        }

        /// <summary>
        /// Works whether or not a motion is playing, so it is used both before starting a new
        /// attack and on disable or destroy.
        /// </summary>
        private void StopAndRestore()
        {
            animationSequence?.Kill();
            animationSequence = null;
            currentTarget = null;
            positionBlend = 0f;
            currentAngle = 0f;
            RestoreHands();
            if (directionalSprite != null)
            {
                directionalSprite.EndAttackFacing();
            }
        }
    }
}
