/*
 * Drives one float material property on a sprite renderer through a MaterialPropertyBlock, easing
 * it between an idle value and left or right values along a curve. In HorizontalMovement mode,
 * LateUpdate picks a new target every frame from the motor's horizontal input. In AttackPulse
 * mode, a handler on the attack component's AttackPerformed event sets a pulse target, holds it
 * once reached, then eases back to idle. Initialize samples the material's own value as the
 * starting and restore value, and runs again whenever the renderer's shared material changes or a
 * Configure method is called. Disabling removes the event handler and, in play mode, writes the
 * sampled value back.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 用共享弯折材质属性驱动左右弯曲及临时攻击脉冲。
    /// </summary>
    [DefaultExecutionOrder(150)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Directional Bend")]
    public sealed class CharacterDirectionalBend : MonoBehaviour
    {
        /// <summary>
        /// Fallback used whenever the serialized property name is null, empty or whitespace;
        /// RadialBendProperty returns this instead of the blank name.
        /// </summary>
        private const string DefaultPropertyName = "_StaticBendRadialBend";

        [Header("Driver")]
        [SerializeField]
        private DirectionalBendDriveMode driveMode;
        [SerializeField]
        private CharacterMotor2D motor;
        [SerializeField]
        private Fenberio.Combat.CharacterAttack attack;
        [SerializeField]
        private CharacterFacing2D facing;
        [SerializeField]
        private SpriteRenderer targetRenderer;

        [Header("Shared Bend")]
        [SerializeField]
        private string radialBendProperty = DefaultPropertyName;
        [SerializeField]
        [Min(0f)]
        private float transitionDuration = 0.2f;
        [SerializeField]
        private AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("Directional Values")]
        [SerializeField]
        private float leftValue = 5f;
        [SerializeField]
        private float rightValue = 5f;
        [SerializeField]
        private float idleValue;
        [SerializeField]
        [Min(0.001f)]
        private float horizontalThreshold = 0.02f;

        [Header("Attack Drive")]
        [SerializeField]
        [Min(0f)]
        private float attackHoldDuration = 0.05f;
        [SerializeField]
        private bool followAttackDirection = true;
        [SerializeField]
        [Range(0f, 1f)]
        private float attackDirectionDeadZone = 0.01f;

        [Header("Debug")]
        [SerializeField]
        private Core.FeatureDebugSettings debug = new Core.FeatureDebugSettings();

        private MaterialPropertyBlock propertyBlock;
        private int propertyId;
        /// <summary>
        /// The material's own value sampled by Initialize; OnDisable writes it back so the renderer
        /// looks as the material alone would.
        /// </summary>
        private float materialDefaultValue;
        /// <summary>
        /// Value at the moment the current target was set; the lerp runs from here to targetValue.
        /// </summary>
        private float transitionStartValue;
        private float currentValue;
        private float targetValue;
        /// <summary>
        /// Clamped to transitionDuration in UpdateTransition, so the normalized time never exceeds
        /// 1.
        /// </summary>
        private float transitionElapsed;
        /// <summary>
        /// Counts down only while the pulse value is both the target and fully reached.
        /// </summary>
        private float attackHoldRemaining;
        private float attackPulseValue;
        private bool hasProperty;
        private bool initialized;
        /// <summary>
        /// Set by PlayAttackPulse and cleared when the hold ends; Initialize and OnDisable also
        /// clear it.
        /// </summary>
        private bool attackPulseActive;
        /// <summary>
        /// Prevents adding the handler twice and lets UnsubscribeFromAttack skip when nothing was
        /// added.
        /// </summary>
        private bool attackSubscribed;
        /// <summary>
        /// Shared material seen at the last Initialize; LateUpdate compares against it to detect a
        /// material swap.
        /// </summary>
        private Material initializedMaterial;
        /// <summary>
        /// Number of upcoming AttackPerformed events to ignore; each suppress call adds one, and
        /// each ignored event or cancel call removes one, never going below zero.
        /// </summary>
        private int suppressedAttackPulses;

        /// <summary>
        /// 当前驱动方式。
        /// </summary>
        public DirectionalBendDriveMode DriveMode => driveMode;

        /// <summary>
        /// 方向模式的移动组件。
        /// </summary>
        public CharacterMotor2D Motor => motor;

        /// <summary>
        /// 攻击脉冲模式的基础攻击组件。
        /// </summary>
        public Fenberio.Combat.CharacterAttack Attack => attack;

        /// <summary>
        /// 左右值翻转时使用的朝向组件。
        /// </summary>
        public CharacterFacing2D Facing => facing;

        /// <summary>
        /// 被写入弯折属性的身体渲染器。
        /// </summary>
        public SpriteRenderer TargetRenderer => targetRenderer;

        /// <summary>
        /// 前进时逻辑左侧的弯折值。
        /// </summary>
        public float LeftValue => leftValue;

        /// <summary>
        /// 前进时逻辑右侧的弯折值。
        /// </summary>
        public float RightValue => rightValue;

        /// <summary>
        /// 不尝试移动或空闲态的弯折值。
        /// </summary>
        public float IdleValue => idleValue;

        /// <summary>
        /// 两个目标值之间的过渡时长。
        /// </summary>
        public float TransitionDuration => transitionDuration;

        /// <summary>
        /// 攻击脉冲在返回待机前的保持时长。
        /// </summary>
        public float AttackHoldDuration => attackHoldDuration;

        /// <summary>
        /// 是否根据攻击目标决定攻击脉冲方向。
        /// </summary>
        public bool FollowAttackDirection => followAttackDirection;

        /// <summary>
        /// 最近一次写入渲染器的当前值。
        /// </summary>
        public float CurrentValue => currentValue;

        /// <summary>
        /// 当前过渡正在追踪的目标值。
        /// </summary>
        public float TargetValue => targetValue;

        /// <summary>
        /// 实际写入的材质属性名称，保留前导下划线并忽略首尾空白。
        /// </summary>
        public string RadialBendProperty => string.IsNullOrWhiteSpace(radialBendProperty)
            ? DefaultPropertyName
            : radialBendProperty.Trim();

        private void Awake()
        {
            // Awake and OnEnable both initialize, so an enable after a disable re-samples the
            // material and resets the transition.
            Initialize();
        }

        private void OnEnable()
        {
            Initialize();
            // Subscribes only when active, enabled and in AttackPulse mode; this pairs with the
            // unsubscribe in OnDisable.
            SubscribeToAttack();
        }

        private void LateUpdate()
        {
            // Reinitializes when initialization never ran or when another shared material was
            // assigned, so the default value and the property check match the new material.
            if (!initialized || targetRenderer != null && targetRenderer.sharedMaterial != initializedMaterial)
            {
                Initialize();
            }

            // ApplyValue dereferences targetRenderer, so both the property and the renderer must
            // be present before any write.
            if (!hasProperty || targetRenderer == null)
            {
                return;
            }

            if (driveMode == DirectionalBendDriveMode.HorizontalMovement)
            {
                UpdateDirectionTarget();
            }

            // The transition runs before the pulse update, so the hold countdown can start in the
            // same frame the pulse value is reached; the switch back to idle only starts easing on
            // the next frame.
            UpdateTransition(Time.deltaTime);
            if (driveMode == DirectionalBendDriveMode.AttackPulse)
            {
                UpdateAttackPulse(Time.deltaTime);
            }
            // Written every frame, even when the value is unchanged.
            ApplyValue(currentValue);
        }

        private void OnDisable()
        {
            UnsubscribeFromAttack();
            // A re-enabled component starts with no pending pulse and no queued suppressions.
            attackPulseActive = false;
            suppressedAttackPulses = 0;

            // Outside play mode the property block is left as it is.
            if (!Application.isPlaying || !hasProperty || targetRenderer == null)
            {
                return;
            }

            ApplyValue(materialDefaultValue);
        }

        private void OnValidate()
        {
            // Repeats the inspector attribute limits for values that arrive through script or
            // serialization.
            transitionDuration = Mathf.Max(0f, transitionDuration);
            attackHoldDuration = Mathf.Max(0f, attackHoldDuration);
            attackDirectionDeadZone = Mathf.Clamp01(attackDirectionDeadZone);
            horizontalThreshold = Mathf.Max(0.001f, horizontalThreshold);

            if (transitionCurve == null || transitionCurve.length == 0)
            {
                transitionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }

            // Fills empty references while editing, using the same search as at runtime.
            ResolveReferences();
        }

        /// <summary>
        /// 切换为方向驱动，并重新绑定到可能刚被替换的材质实例。
        /// </summary>
        /// <param name="targetMotor">驱动方向的移动组件。</param>
        /// <param name="renderer">要调整的身体渲染器。</param>
        /// <param name="left">前进时逻辑左侧的值。</param>
        /// <param name="right">前进时逻辑右侧的值。</param>
        /// <param name="duration">过渡时长。</param>
        /// <param name="idle">不移动时的值。</param>
        public void Configure(
            CharacterMotor2D targetMotor,
            SpriteRenderer renderer,
            float left = 5f,
            float right = 5f,
            float duration = 0.2f,
            float idle = 0f)
        {
            // Removes the handler from the current attack component before the mode and references
            // change, so it does not stay attached to a component that is no longer used.
            UnsubscribeFromAttack();
            driveMode = DirectionalBendDriveMode.HorizontalMovement;
            motor = targetMotor;
            targetRenderer = renderer;
            leftValue = left;
            rightValue = right;
            idleValue = idle;
            transitionDuration = Mathf.Max(0f, duration);
            initialized = false;
            // Rebinds to the renderer's current shared material and resets the current value,
            // target and transition.
            Initialize();
            // In HorizontalMovement mode this returns without subscribing, so a movement-driven
            // bend never reacts to attack events.
            SubscribeToAttack();
        }

        /// <summary>
        /// 切换为攻击驱动，在攻击组件的攻击事件上播放脉冲。
        /// </summary>
        /// <param name="targetAttack">要监听的攻击组件。</param>
        /// <param name="renderer">要调整的身体渲染器。</param>
        /// <param name="left">触发对象位于角色左侧时的值。</param>
        /// <param name="right">触发对象位于角色右侧时的值。</param>
        /// <param name="duration">进入和退出脉冲的过渡时长。</param>
        /// <param name="holdDuration">最后一个脉冲顶点保持的时长。</param>
        /// <param name="idle">空闲态待机值。</param>
        /// <param name="useAttackDirection">为 true 时按目标左右选值，否则沿用朝向。</param>
        public void ConfigureAttackPulse(
            Fenberio.Combat.CharacterAttack targetAttack,
            SpriteRenderer renderer,
            float left = 5f,
            float right = 5f,
            float duration = 0.2f,
            float holdDuration = 0.05f,
            float idle = 0f,
            bool useAttackDirection = true)
        {
            UnsubscribeFromAttack();
            driveMode = DirectionalBendDriveMode.AttackPulse;
            attack = targetAttack;
            targetRenderer = renderer;
            leftValue = left;
            rightValue = right;
            idleValue = idle;
            transitionDuration = Mathf.Max(0f, duration);
            attackHoldDuration = Mathf.Max(0f, holdDuration);
            followAttackDirection = useAttackDirection;
            initialized = false;
            Initialize();
            // When the component is disabled this does nothing, and OnEnable subscribes later.
            SubscribeToAttack();
        }

        /// <summary>
        /// 判断某个材质是否暴露了配置的弯折属性。
        /// </summary>
        /// <param name="material">要检查的共享材质或材质实例。</param>
        /// <returns>存在非空材质和声明属性时返回 true。</returns>
        public bool SupportsMaterial(Material material)
        {
            // Resolves the property name on every call and changes no component state.
            return material != null && material.HasProperty(Shader.PropertyToID(RadialBendProperty));
        }

        /// <summary>
        /// 在身体组件在调用期间替换材质后，显式重新采集默认值。
        /// </summary>
        public void RefreshMaterial()
        {
            initialized = false;
            Initialize();
        }

        /// <summary>
        /// 在下一次攻击事件上抑制一次方向脉冲。
        /// </summary>
        public void SuppressNextAttackPulse()
        {
            // Calls accumulate: two calls swallow the next two attack events.
            suppressedAttackPulses++;
        }

        /// <summary>
        /// 取消最近的显式脉冲抑制；用于攻击未满足条件时避免吞掉无关的正常攻击。
        /// </summary>
        public void CancelSuppressedAttackPulse()
        {
            // The floor at zero means extra cancels cannot build up a negative count that would
            // hide later suppressions.
            suppressedAttackPulses = Mathf.Max(0, suppressedAttackPulses - 1);
        }

        /// <summary>
        /// 播放不修改连击状态的攻击脉冲预览。
        /// </summary>
        /// <param name="target">可选预览目标；为空时使用右侧备用值。</param>
        /// <returns>处于攻击驱动且渲染器支持弯折属性时返回 true。</returns>
        public bool PlayAttackPulsePreview(Fenberio.Combat.CharacterHealth target = null)
        {
            // Initializes lazily so the mode, renderer and property checks below use current data
            // even before the first LateUpdate.
            if (!initialized) Initialize();

            if (driveMode != DirectionalBendDriveMode.AttackPulse || targetRenderer == null || !hasProperty)
            {
                return false;
            }

            // Bypasses the suppression counter and the attack event; with a null target,
            // GetAttackValue returns the right-side value.
            PlayAttackPulse(attack, target);
            return true;
        }

        private void Initialize()
        {
            ResolveReferences();

            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Stores the trimmed or default name back into the field, so the serialized value
            // matches the one actually used.
            radialBendProperty = RadialBendProperty;
            propertyId = Shader.PropertyToID(radialBendProperty);
            Material sourceMaterial = targetRenderer != null ? targetRenderer.sharedMaterial : null;
            initializedMaterial = sourceMaterial;
            hasProperty = sourceMaterial != null && sourceMaterial.HasProperty(propertyId);

            if (!hasProperty)
            {
                initialized = true;
                // Marked initialized even without the property, so LateUpdate does not retry every
                // frame; a material swap still triggers a new attempt.
                return;
            }

            materialDefaultValue = sourceMaterial.GetFloat(propertyId);
            currentValue = materialDefaultValue;
            // In AttackPulse mode the bend eases from the material value to idle, for example from
            // 3 to 0 over transitionDuration. In movement mode the target equals the current value
            // until UpdateDirectionTarget sets one.
            targetValue = driveMode == DirectionalBendDriveMode.AttackPulse ? idleValue : currentValue;
            transitionStartValue = currentValue;
            // When no easing is needed, the transition is marked as already finished.
            transitionElapsed = Mathf.Approximately(currentValue, targetValue) ? transitionDuration : 0f;
            attackPulseActive = false;
            attackPulseValue = idleValue;
            // Applied immediately so the renderer matches the freshly sampled value before the
            // next LateUpdate.
            ApplyValue(currentValue);
            initialized = true;
        }

        private void ResolveReferences()
        {
            if (motor == null)
            {
                motor = GetComponent<CharacterMotor2D>();
            }

            if (attack == null)
            {
                attack = GetComponent<Fenberio.Combat.CharacterAttack>();
            }

            if (facing == null)
            {
                facing = GetComponent<CharacterFacing2D>();
            }

            // The renderer is only searched for when none is assigned: first a direct child named
            // "Visual", then the first SpriteRenderer on this object or any child, including
            // inactive ones.
            if (targetRenderer != null)
            {
                return;
            }

            Transform visual = transform.Find("Visual");
            if (visual != null)
            {
                targetRenderer = visual.GetComponent<SpriteRenderer>();
            }

            if (targetRenderer == null)
            {
                targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }
        }

        private void UpdateDirectionTarget()
        {
            if (motor == null)
            {
                return;
            }

            float input = motor.HorizontalMovementInput;
            // Negative input selects the left value: -0.5 gives leftValue, 0.01 gives idleValue
            // and 0.3 gives rightValue, all subject to the flip in GetDirectionalValue.
            float nextTarget = Mathf.Abs(input) < horizontalThreshold
                ? idleValue
                : GetDirectionalValue(input < 0f);

            // SetTarget ignores an unchanged target, so holding the same input does not restart
            // the easing every frame.
            SetTarget(nextTarget);
        }

        private void HandleAttackPerformed(
            Fenberio.Combat.CharacterAttack source,
            Fenberio.Combat.CharacterHealth target)
        {
            if (driveMode != DirectionalBendDriveMode.AttackPulse) return;
            // A suppressed event uses up one count and plays no pulse.
            if (suppressedAttackPulses > 0) { suppressedAttackPulses--; return; }

            PlayAttackPulse(source, target);
        }

        private void PlayAttackPulse(Fenberio.Combat.CharacterAttack source, Fenberio.Combat.CharacterHealth target)
        {
            attackPulseActive = true;
            // Each attack restarts the hold, and restart forces a fresh easing from the current
            // value even when the pulse value is already the target.
            attackHoldRemaining = attackHoldDuration;
            attackPulseValue = GetAttackValue(source, target);
            SetTarget(attackPulseValue, restart: true);
        }

        private float GetAttackValue(Fenberio.Combat.CharacterAttack source, Fenberio.Combat.CharacterHealth target)
        {
            // Uses the right-side value when direction following is off or the attacker, target or
            // renderer is missing.
            if (!followAttackDirection || source == null || target == null || targetRenderer == null)
            {
                return GetDirectionalValue(false);
            }

            // Points from the attacker's world center to the target's transform.
            Vector3 direction = target.TargetTransform.position - source.WorldCenter;
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                return GetDirectionalValue(false);
            }

            // The sign of the projection onto the renderer's right axis tells the side: a
            // direction of (-1,0,0) against right (1,0,0) gives -1 and the left value, while
            // (0,0,1) gives 0 and falls inside the dead zone.
            float side = Vector3.Dot(
                direction.normalized,
                targetRenderer.transform.right.normalized);
            if (Mathf.Abs(side) <= attackDirectionDeadZone)
            {
                return GetDirectionalValue(false);
            }

            return GetDirectionalValue(side < 0f);
        }

        private float GetDirectionalValue(bool useLeftValue)
        {
            float value = useLeftValue ? leftValue : rightValue;
            // Negation only applies when a facing component exists and has flipping enabled; then
            // a flipX renderer turns rightValue 5 into -5.
            if (facing == null || !facing.FlipEnabled || targetRenderer == null)
            {
                return value;
            }

            return targetRenderer.flipX ? -value : value;
        }

        private void UpdateAttackPulse(float deltaTime)
        {
            // The hold only counts down while the pulse is still the target and the eased value
            // has arrived; if another target was set meanwhile, the pulse never expires from here.
            if (!attackPulseActive
                || !Mathf.Approximately(targetValue, attackPulseValue)
                || !Mathf.Approximately(currentValue, attackPulseValue))
            {
                return;
            }

            attackHoldRemaining -= Mathf.Max(0f, deltaTime);
            if (attackHoldRemaining > 0f)
            {
                return;
            }

            attackPulseActive = false;
            // Restart makes the return to idle start from the held pulse value.
            SetTarget(idleValue, restart: true);
        }

        private void SetTarget(float nextTarget, bool restart = false)
        {
            // A non-restart call with a roughly equal target keeps the running transition
            // untouched.
            if (!restart && Mathf.Approximately(nextTarget, targetValue))
            {
                return;
            }

            // Starting from currentValue rather than the old target keeps the motion continuous
            // when a transition is interrupted part-way.
            transitionStartValue = currentValue;
            targetValue = nextTarget;
            transitionElapsed = 0f;
            debug.Log(this, nameof(CharacterDirectionalBend),
                $"Radial bend target changed to {targetValue:0.##}.");
        }

        private void UpdateTransition(float deltaTime)
        {
            // Snaps to the target so floating-point drift does not leave a tiny transition
            // running.
            if (Mathf.Approximately(currentValue, targetValue))
            {
                currentValue = targetValue;
                return;
            }

            // A zero duration jumps straight to the target and avoids dividing by zero below.
            if (transitionDuration <= 0f)
            {
                currentValue = targetValue;
                return;
            }

            // With a duration of 0.2 and 0.1 elapsed, normalizedTime is 0.5; the default
            // ease-in-out curve gives about 0.5, so the value lands halfway between start and
            // target.
            transitionElapsed = Mathf.Min(
                transitionElapsed + Mathf.Max(0f, deltaTime), transitionDuration);
            float normalizedTime = transitionElapsed / transitionDuration;
            float curveTime = transitionCurve != null
                ? transitionCurve.Evaluate(normalizedTime)
                : normalizedTime;
            currentValue = Mathf.LerpUnclamped(transitionStartValue, targetValue, curveTime);

            // The end snaps exactly to the target, whatever the curve evaluates to at 1.
            if (transitionElapsed >= transitionDuration)
            {
                currentValue = targetValue;
            }
        }

        private void SubscribeToAttack()
        {
            // Requires the component to be active and enabled, no existing subscription, pulse
            // mode and an attack component.
            if (!isActiveAndEnabled || attackSubscribed
                || driveMode != DirectionalBendDriveMode.AttackPulse || attack == null)
            {
                return;
            }

            attack.AttackPerformed += HandleAttackPerformed;
            attackSubscribed = true;
        }

        private void UnsubscribeFromAttack()
        {
            if (!attackSubscribed)
            {
                return;
            }

            // If the attack component was destroyed, the handler cannot be removed, but the flag
            // is still cleared so a new subscription can be made.
            if (attack != null)
            {
                attack.AttackPerformed -= HandleAttackPerformed;
            }

            attackSubscribed = false;
        }

        private void ApplyValue(float value)
        {
            // Reads the renderer's existing block first, so other values on it are kept and only
            // this property id is overwritten.
            targetRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(propertyId, value);
            targetRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
