/*
 * Turns key, mouse and mobile-button presses into attacks on the sibling CharacterAttack, and
 * holds one press in a short buffer when the attack cannot fire yet. Each frame, Update first
 * drops input taken by a HUD shortcut or the camera lock shortcut, and clears state when the
 * attack mode is not left click or combat is gated. It then consumes the static mobile press flag,
 * tries to attack or buffer, and otherwise replays a pending buffered attack once attack.IsReady.
 * Buffering sets the directional sprite's attack-chain-pending flag, and every clear resets it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Platform;
using Fenberio.UI;

namespace Fenberio.Combat
{
    /// <summary>
    /// 玩家战斗输入：按键、攻击缓冲与瞄准。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Attack Input")]
    public sealed class CharacterAttackInput : MonoBehaviour, ICharacterControl
    {
        [SerializeField] private CharacterAttack attack;
        [SerializeField] private CharacterAttackHandMotion handMotion;
        [SerializeField] private CharacterDirectionalSprite directionalSprite;
        [SerializeField] private KeyCode attackKey = KeyCode.Space;
        [SerializeField] private KeyCode secondaryAttackKey = KeyCode.Mouse0;
        /// <summary>
        /// Both this inspector value and the expiry calculation are clamped to at least 0.05
        /// seconds.
        /// </summary>
        [SerializeField, Min(0.05f)] private float attackInputBufferDuration = 0.5f;

        [HideInInspector, SerializeField] private float attackDamage = 2f;
        [HideInInspector, SerializeField] private float attackRange = 1.35f;
        [HideInInspector, SerializeField] private float attackInterval = 0.45f;
        [HideInInspector, SerializeField] private bool showAttackRange = true;
        [HideInInspector, SerializeField] private SoundCue attackSound = new SoundCue();
        [HideInInspector, SerializeField] private SoundCue hitSound = new SoundCue();
        [HideInInspector, SerializeField] private CharacterAttackVisual combatVisual;

        /// <summary>
        /// These five fields describe at most one pending attack; a newer buffered press overwrites
        /// all of them.
        /// </summary>
        private bool hasBufferedAttack;
        private bool hasBufferedAim;
        private Vector3 bufferedAimWorldPoint;
        private bool hasBufferedMobileAttack;
        private float bufferedAttackExpiresAt;
        /// <summary>
        /// Static, so they are shared by every instance: Update reads and resets
        /// AttackButtonPressed, while AttackButtonHeld is only read here and cleared by
        /// ClearManualAttackState.
        /// </summary>
        public static bool AttackButtonPressed;
        public static bool AttackButtonHeld;
        public CharacterAttack Attack => attack;

        /// <summary>
        /// Fills any unassigned references from components on the same GameObject.
        /// </summary>
        private void Awake()
        {
            if (attack == null)
            {
                attack = GetComponent<CharacterAttack>();
            }

            if (handMotion == null)
            {
                handMotion = GetComponent<CharacterAttackHandMotion>();
            }

            if (directionalSprite == null)
            {
                directionalSprite = GetComponent<CharacterDirectionalSprite>();
            }
        }

        /// <summary>
        /// Mode changes made while disabled were not received, so the current mode is checked again
        /// on enable.
        /// </summary>
        private void OnEnable()
        {
            PlayerAttackPreferences.ModeChanged += HandleAttackModeChanged;
            if (!PlayerAttackPreferences.UsesLeftClickAttack)
            {
                ClearManualAttackState();
            }
        }

        private void Update()
        {
            // && binds tighter than ||, so each clause pairs a key that a HUD shortcut consumed
            // with that same key going down this frame.
            if (HudShortcutInput.WasConsumedThisFrame(attackKey) && Input.GetKeyDown(attackKey) ||
                HudShortcutInput.WasConsumedThisFrame(secondaryAttackKey) &&
                Input.GetKeyDown(secondaryAttackKey))
            {
                ClearBufferedAttack();
                return;
            }

            if (CameraFollow3D.ShouldConsumePlayerLockShortcut(attackKey) && Input.GetKeyDown(attackKey))
            {
                ClearBufferedAttack();
                return;
            }

            // Unlike ClearBufferedAttack, this also resets both mobile flags so a stale hold
            // cannot fire later.
            if (!PlayerAttackPreferences.UsesLeftClickAttack)
            {
                ClearManualAttackState();
                return;
            }

            if (!GameplayActionGate.Allows(GameplayAction.Combat))
            {
                ClearBufferedAttack();
                return;
            }

            // The pressed flag is a one-shot latch and is cleared as soon as it is read; the held
            // flag persists until someone resets it.
            var mobilePressed = AttackButtonPressed;
            AttackButtonPressed = false;
            var mobileHeld = AttackButtonHeld;

            if (mobilePressed || WasAttackPressed(attackKey) || WasAttackPressed(secondaryAttackKey))
            {
                // A fresh press counts as mobile if the mobile button was pressed or is still
                // held, so a key press during a hold still uses nearest-target selection.
                TryAttackOrBuffer(mobilePressed || mobileHeld, allowBuffer: true);
                return;
            }

            if (mobileHeld)
            {
                // While held with no new press, an attack is attempted every frame, but a failure
                // never starts a buffer.
                TryAttackOrBuffer(isMobileAttack: true, allowBuffer: false);
                return;
            }

            TryConsumeBufferedAttack();
        }

        private void OnDisable()
        {
            PlayerAttackPreferences.ModeChanged -= HandleAttackModeChanged;
            ClearBufferedAttack();
        }

        /// <summary>
        /// Returns false for KeyCode.None, reserved keys and keys not pressed this frame. Mouse0 is
        /// ignored on mobile, and over the HUD or any EventSystem UI.
        /// </summary>
        private static bool WasAttackPressed(KeyCode key)
        {
            if (key == KeyCode.None || CameraHomeFocusInput.IsKeyReserved(key) || !Input.GetKeyDown(key))
            {
                return false;
            }

            if (key == KeyCode.Mouse0 && PlatformBootstrap.IsMobile)
            {
                return false;
            }

            if (key != KeyCode.Mouse0)
            {
                return true;
            }

            return !ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition) &&
                   (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject());
        }

        /// <summary>
        /// 外部触发一次攻击。
        /// 若玩家攻击模式为手动才生效。
        /// </summary>
        public bool TryAttack()
        {
            // Uses the current mouse aim and never buffers or uses mobile targeting.
            if (!PlayerAttackPreferences.UsesLeftClickAttack) return false;
            var hasAim = TryResolvePointerAim(out var aimWorldPoint);
            return TryAttack(hasAim, aimWorldPoint, false);
        }

        private void HandleAttackModeChanged(PlayerAttackMode mode)
        {
            if (mode != PlayerAttackMode.LeftClick)
            {
                ClearManualAttackState();
            }
        }

        private void ClearManualAttackState()
        {
            AttackButtonPressed = false;
            AttackButtonHeld = false;
            ClearBufferedAttack();
        }

        /// <summary>
        /// Attacks immediately if possible and clears any buffer. Otherwise it stores a new buffer,
        /// but only when allowBuffer is true and CanBufferAttack says waiting can pay off.
        /// </summary>
        private void TryAttackOrBuffer(bool isMobileAttack, bool allowBuffer)
        {
            var hasAim = TryResolvePointerAim(out var aimWorldPoint);
            if (TryAttack(hasAim, aimWorldPoint, isMobileAttack))
            {
                ClearBufferedAttack();
                return;
            }

            if (!allowBuffer)
            {
                // The held path never creates a buffer, but it drops an existing one once
                // buffering no longer applies.
                if (!CanBufferAttack())
                {
                    ClearBufferedAttack();
                }

                return;
            }

            if (!CanBufferAttack())
            {
                ClearBufferedAttack();
                return;
            }

            hasBufferedAttack = true;
            hasBufferedAim = hasAim;
            bufferedAimWorldPoint = aimWorldPoint;
            hasBufferedMobileAttack = isMobileAttack;
            // Example: with a duration of 0.5 at Time.time 10, the buffer expires at 10.5.
            bufferedAttackExpiresAt = Time.time + Mathf.Max(0.05f, attackInputBufferDuration);
            directionalSprite?.SetAttackChainPending(true);
        }

        private void TryConsumeBufferedAttack()
        {
            if (!hasBufferedAttack)
            {
                return;
            }

            // The comparison is strictly greater, so at exactly the expiry time the buffer is
            // still used.
            if (Time.time > bufferedAttackExpiresAt)
            {
                ClearBufferedAttack();
                return;
            }

            if (attack != null && attack.IsReady)
            {
                // The aim stored at press time is replayed, not the current mouse position. The
                // buffer is cleared whether or not this attack succeeds.
                TryAttack(hasBufferedAim, bufferedAimWorldPoint, hasBufferedMobileAttack);
                ClearBufferedAttack();
                return;
            }

            // Keeps waiting only while a cooldown, a pending impact or a playing hand motion
            // explains why the attack is not ready.
            if (!CanBufferAttack())
            {
                ClearBufferedAttack();
            }
        }

        /// <summary>
        /// A mobile attack first tries the nearest target within attack.Range. If none is found, it
        /// falls through to the same aimed nearest attack used for keys.
        /// </summary>
        private bool TryAttack(bool hasAim, Vector3 aimWorldPoint, bool isMobileAttack)
        {
            if (attack == null)
            {
                return false;
            }

            if (isMobileAttack)
            {
                var target = attack.FindNearestTarget(attack.Range);
                if (target != null)
                {
                    return attack.TryAttack(target);
                }
            }

            if (hasAim && handMotion != null)
            {
                // The aim point is pushed to the hand motion before the attack so the swing faces
                // the pointer.
                handMotion.SetAimWorldPoint(aimWorldPoint);
            }

            return attack.TryAttackNearest();
        }

        private bool CanBufferAttack()
        {
            // A missing attack or non-positive damage means no press could ever fire, so nothing
            // is buffered.
            if (attack == null || attack.Damage <= 0f)
            {
                return false;
            }

            if (attack.OwnerHealth != null && !attack.OwnerHealth.IsAlive)
            {
                return false;
            }

            // Returns true only while something temporary blocks the attack.
            return attack.CooldownRemaining > 0f ||
                   attack.IsImpactPending ||
                   (handMotion != null && handMotion.IsPlaying);
        }

        private void ClearBufferedAttack()
        {
            // Even with nothing buffered, the sprite flag is cleared so it cannot stay pending.
            if (!hasBufferedAttack)
            {
                directionalSprite?.SetAttackChainPending(false);
                return;
            }

            hasBufferedAttack = false;
            hasBufferedAim = false;
            bufferedAimWorldPoint = default;
            hasBufferedMobileAttack = false;
            bufferedAttackExpiresAt = 0f;
            directionalSprite?.SetAttackChainPending(false);
        }

        /// <summary>
        /// Prefers the follow camera and falls back to Camera.main. Returns false with no camera,
        /// or when the mouse ray misses the plane, for example when it is parallel to it.
        /// </summary>
        private bool TryResolvePointerAim(out Vector3 worldPoint)
        {
            worldPoint = default;
            var aimCamera = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera
                : Camera.main;
            if (aimCamera == null)
            {
                return false;
            }

            var aimPlane = attack != null ? attack.MovementPlane : MovementPlaneUtility.Resolve(this);
            // A WorldXZ character aims on the horizontal plane through its position, any other
            // mode on the XY plane.
            var planeNormal = aimPlane == ExplorationMovementPlane.WorldXZ
                ? Vector3.up
                : Vector3.forward;
            // For WorldXZ this is the plane y = transform.position.y, so the aim point shares the
            // character's height.
            var plane = new Plane(planeNormal, transform.position);
            var ray = aimCamera.ScreenPointToRay(Input.mousePosition);
            if (!plane.Raycast(ray, out var enter))
            {
                return false;
            }

            worldPoint = ray.GetPoint(enter);
            return true;
        }

        /// <summary>
        /// Editor counterpart of Awake that also enforces the buffer minimum on the serialized
        /// value.
        /// </summary>
        private void OnValidate()
        {
            if (attack == null)
            {
                attack = GetComponent<CharacterAttack>();
            }

            if (handMotion == null)
            {
                handMotion = GetComponent<CharacterAttackHandMotion>();
            }

            if (directionalSprite == null)
            {
                directionalSprite = GetComponent<CharacterDirectionalSprite>();
            }

            attackInputBufferDuration = Mathf.Max(0.05f, attackInputBufferDuration);
        }
    }
}
