/*
 * Drives automatic basic attacks by polling every frame: TryAutoAttack runs a chain of gates (the
 * toggle, auto-gathering, an active auto-action queue, the attack mode, the combat action gate,
 * and the owner being alive) and clears the target and attack-chain flag whenever one fails. When
 * all gates pass, it picks the nearest target within the attack's range, shows that target's
 * indicator, flags a pending attack chain on the directional sprite, and makes sure a weapon is
 * selected. It attacks only once the attack is ready and no hand motion is playing. Disabling the
 * component, turning the toggle off, or leaving Automatic mode clears the same target and flag
 * state.
 */
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 监视 <see cref="CharacterAttack"/> 的就绪状态与范围内目标，并在存在合法敌人时发起普通攻击。
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    [AddComponentMenu("Fenberio/Character/Character Auto Attack")]
    public sealed class CharacterAutoAttack : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CharacterAttack attack;
        /// <summary>
        /// Optional; while it reports IsPlaying no new attack starts, and it receives the target's
        /// position as the aim point just before each attack.
        /// </summary>
        [SerializeField] private CharacterAttackHandMotion handMotion;
        /// <summary>
        /// Used only to carry the attack-chain pending flag, which is keyed by this component.
        /// </summary>
        [SerializeField] private CharacterDirectionalSprite directionalSprite;
        [SerializeField] private CharacterInventory inventory;
        /// <summary>
        /// Not serialized, so it is filled only by ResolveReferences from the same GameObject;
        /// while the queue is active, auto attack stands down.
        /// </summary>
        private CharacterAutoActionQueue autoActionQueue;

        [Header("Auto Attack")]
        [SerializeField]
        [InspectorName("自动攻击")]
        [Tooltip("开启后，攻击范围内存在有效敌人且攻击就绪时会自动攻击。")]
        private bool autoAttackEnabled = true;

        /// <summary>
        /// Kept as a pair with the indicator below so the previous target's marker can be hidden
        /// when the target changes.
        /// </summary>
        private CharacterHealth currentTarget;
        private AutoAttackTargetIndicator currentTargetIndicator;

        /// <summary> 自动攻击是否开启。 </summary>
        public bool AutoAttackEnabled => autoAttackEnabled;

        /// <summary> 本角色的攻击逻辑。 </summary>
        public CharacterAttack Attack => attack;

        /// <summary> 当前自动攻击选择的敌人；范围内没有有效敌人时返回 null。 </summary>
        public CharacterHealth CurrentTarget => currentTarget;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // The static event is unsubscribed in OnDisable, so a disabled component is no longer
            // notified of mode changes.
            PlayerAttackPreferences.ModeChanged += HandleAttackModeChanged;
        }

        private void Update()
        {
            // Runs even when no attack can land, so the target marker and pending flag follow the
            // nearest enemy every frame.
            TryAutoAttack();
        }

        private void OnDisable()
        {
            PlayerAttackPreferences.ModeChanged -= HandleAttackModeChanged;
            // Clearing the target hides its indicator, so no enemy stays marked after this
            // component stops.
            SetCurrentTarget(null);
            SetAttackChainPending(false);
        }

        /// <summary> 设置自动攻击的开关。 </summary>
        public void SetAutoAttackEnabled(bool enabled)
        {
            // Turning it on does nothing immediately; the next Update picks a target.
            autoAttackEnabled = enabled;
            if (!enabled)
            {
                SetCurrentTarget(null);
                SetAttackChainPending(false);
            }
        }

        /// <summary>
        /// 在当前攻击能力存在可选目标时发起一次攻击。
        /// </summary>
        /// <returns> 攻击被接受时返回 true。 </returns>
        public bool TryAutoAttack()
        {
            if (!autoAttackEnabled || CharacterAutoGatherController.IsPlayerAutoGathering)
            {
                SetCurrentTarget(null);
                SetAttackChainPending(false);
                return false;
            }

            if (autoActionQueue != null && autoActionQueue.IsActive)
            {
                SetCurrentTarget(null);
                SetAttackChainPending(false);
                return false;
            }

            // A null OwnerHealth counts as alive; only an owner known to be dead blocks the
            // attack.
            if (!PlayerAttackPreferences.UsesAutomaticAttack
                || !GameplayActionGate.Allows(GameplayAction.Combat)
                || attack == null
                || (attack.OwnerHealth != null && !attack.OwnerHealth.IsAlive))
            {
                SetCurrentTarget(null);
                SetAttackChainPending(false);
                return false;
            }

            // The target is chosen before the readiness check, so the marker updates during
            // cooldown too.
            CharacterHealth target = attack.FindNearestTarget(attack.Range);
            SetCurrentTarget(target);
            SetAttackChainPending(target != null);
            if (target != null)
            {
                // The inventory is looked up again here in case it was added after Awake.
                if (inventory == null)
                {
                    inventory = GetComponent<CharacterInventory>();
                }

                // If the selected stack is not a weapon, the inventory is asked to select its
                // first weapon; the result is ignored and the readiness checks below still decide
                // this frame.
                if (!IsWeaponSelected())
                {
                    inventory?.TrySelectFirstWeapon();
                }
            }

            if (target == null
                || !attack.IsReady
                || (handMotion != null && handMotion.IsPlaying))
            {
                return false;
            }

            // 出手前把当前敌人设为瞄准点。
            handMotion?.SetAimWorldPoint(target.TargetTransform.position);
            // The return value is whatever attack.TryAttack reports for this target.
            return attack.TryAttack(target);
        }

        private void HandleAttackModeChanged(PlayerAttackMode mode)
        {
            if (mode != PlayerAttackMode.Automatic)
            {
                SetCurrentTarget(null);
                SetAttackChainPending(false);
            }
        }

        private void SetCurrentTarget(CharacterHealth target)
        {
            // For the same target, only the visibility is refreshed; when the old target had no
            // indicator, the lookup below runs again on every call.
            if (currentTarget == target && currentTargetIndicator != null)
            {
                currentTargetIndicator.SetVisible(target != null);
                return;
            }

            if (currentTargetIndicator != null)
            {
                currentTargetIndicator.SetVisible(false);
            }

            currentTarget = target;
            // The indicator is searched on the target and its ancestors; a target without one
            // simply gets no marker.
            currentTargetIndicator = target != null
                ? target.GetComponentInParent<AutoAttackTargetIndicator>()
                : null;
            if (currentTargetIndicator != null)
            {
                currentTargetIndicator.SetVisible(true);
            }
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        private void ResolveReferences()
        {
            // Only empty slots are filled, so references assigned in the inspector take
            // precedence.
            if (attack == null) { attack = GetComponent<CharacterAttack>(); }
            if (handMotion == null) { handMotion = GetComponent<CharacterAttackHandMotion>(); }
            if (directionalSprite == null) { directionalSprite = GetComponent<CharacterDirectionalSprite>(); }
            if (inventory == null) { inventory = GetComponent<CharacterInventory>(); }
            if (autoActionQueue == null) { autoActionQueue = GetComponent<CharacterAutoActionQueue>(); }
        }

        private bool IsWeaponSelected()
        {
            if (inventory == null)
            {
                return false;
            }

            ItemStack stack = inventory.SelectedStack;
            // True only for a non-empty stack whose item is of the Weapon kind.
            return stack != null
                && !stack.IsEmpty
                && stack.Item != null
                && stack.Item.Kind == ItemKind.Weapon;
        }

        private void SetAttackChainPending(bool pending)
        {
            directionalSprite?.SetAttackChainPending(this, pending);
        }
    }
}
