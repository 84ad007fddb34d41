/*
 * Shows a whole-second respawn countdown for the player character and plays a tick sound on each
 * new number. The view finds or is given a spawn point, listens for its CharacterSpawned event,
 * and rebinds to the CharacterRespawn component of each spawned character. That component's Died
 * event shows the label starting at the rounded-up delay, RespawnCountdownChanged updates it, and
 * Respawned hides it. Subscriptions are made in OnEnable and Configure, and removed in OnDisable
 * and before Configure replaces its references.
 */
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Character Respawn Countdown View")]
    public sealed class CharacterRespawnCountdownView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("屏幕中上方显示复活秒数的文本。")]
        private TMP_Text countdownLabel;

        [SerializeField]
        [Tooltip("玩家出生点，用于绑定运行时生成的玩家。")]
        private CharacterSpawnPoint spawnPoint;

        [SerializeField]
        [Tooltip("引用为空时自动查找场景中的玩家出生点。")]
        private bool automaticallyFindSpawnPoint = true;

        [Header("Audio")]
        [SerializeField]
        [Tooltip("倒计时显示非零数字时播放的音效。")]
        private Audio.SoundCue countdownTickSound = new Audio.SoundCue();

        [SerializeField]
        [Tooltip("倒计时显示 0 时播放的音效。")]
        private Audio.SoundCue zeroTickSound = new Audio.SoundCue();

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Respawn component currently subscribed to, or null when no character is bound; it is set
        /// only through BindRespawn and cleared by UnbindRespawn.
        /// </summary>
        private CharacterRespawn respawn;
        /// <summary>
        /// -1 means nothing is shown. ShowValue never stores a negative number, so the first value
        /// after Hide always differs from it and plays a sound.
        /// </summary>
        private int displayedValue = -1;

        public TMP_Text CountdownLabel => countdownLabel;

        public CharacterSpawnPoint SpawnPoint => spawnPoint;

        /// <summary>
        /// Uses activeSelf, so this reports the label's own active flag even when a parent object
        /// is inactive.
        /// </summary>
        public bool IsVisible =>
            countdownLabel != null &&
            countdownLabel.gameObject.activeSelf;

        public int DisplayedValue => displayedValue;

        private void Awake()
        {
            ResolveSpawnPoint();
            // The label starts hidden; event subscriptions wait for OnEnable.
            Hide();
        }

        private void OnEnable()
        {
            ResolveSpawnPoint();
            SubscribeSpawnPoint();
            // Picks up a character that was spawned before this view was enabled, whose
            // CharacterSpawned event has already fired.
            BindSpawnedCharacter();

            // Hides unless the bound character is currently dead; in that case the label is left
            // as it is until the next countdown event shows it.
            if (respawn == null || respawn.IsAlive)
            {
                Hide();
            }
        }

        private void OnDisable()
        {
            UnbindRespawn();
            UnsubscribeSpawnPoint();
            Hide();
        }

        private void OnValidate()
        {
            if (countdownLabel == null)
            {
                // In the editor, an empty reference is filled with the first TMP_Text found in the
                // children, inactive ones included.
                countdownLabel = GetComponentInChildren<TMP_Text>(true);
            }
        }

        public void Configure(
            TMP_Text label,
            CharacterSpawnPoint characterSpawnPoint,
            bool autoFindSpawnPoint)
        {
            // Old subscriptions are removed before the references are replaced, because afterwards
            // the previous spawn point could no longer be reached to detach the handler.
            UnbindRespawn();
            UnsubscribeSpawnPoint();

            countdownLabel = label;
            spawnPoint = characterSpawnPoint;
            automaticallyFindSpawnPoint = autoFindSpawnPoint;

            ResolveSpawnPoint();
            SubscribeSpawnPoint();
            BindSpawnedCharacter();
            Hide();
        }

        public void BindCharacter(GameObject character)
        {
            // A null character, or one without a CharacterRespawn component, unbinds the current
            // respawn component.
            BindRespawn(
                character != null
                    ? character.GetComponent<CharacterRespawn>()
                    : null);
        }

        private void ResolveSpawnPoint()
        {
            if (spawnPoint == null &&
                automaticallyFindSpawnPoint &&
                Application.isPlaying)
            {
                // Searches only while playing; the true argument lets it find inactive spawn
                // points as well.
                spawnPoint = FindObjectOfType<CharacterSpawnPoint>(true);
            }
        }

        private void SubscribeSpawnPoint()
        {
            if (spawnPoint != null)
            {
                spawnPoint.CharacterSpawned += HandleCharacterSpawned;
            }
        }

        private void UnsubscribeSpawnPoint()
        {
            if (spawnPoint != null)
            {
                spawnPoint.CharacterSpawned -= HandleCharacterSpawned;
            }
        }

        private void BindSpawnedCharacter()
        {
            if (spawnPoint != null && spawnPoint.SpawnedCharacter != null)
            {
                HandleCharacterSpawned(spawnPoint.SpawnedCharacter);
            }
        }

        private void HandleCharacterSpawned(GameObject character)
        {
            BindCharacter(character);
        }

        private void BindRespawn(CharacterRespawn value)
        {
            // Rebinding the same instance returns early so its events are not subscribed a second
            // time.
            if (respawn == value)
            {
                return;
            }

            UnbindRespawn();
            respawn = value;

            if (respawn == null)
            {
                return;
            }

            respawn.Died += HandleDied;
            respawn.RespawnCountdownChanged += HandleCountdownChanged;
            respawn.Respawned += HandleRespawned;
        }

        private void UnbindRespawn()
        {
            if (respawn == null)
            {
                return;
            }

            respawn.Died -= HandleDied;
            respawn.RespawnCountdownChanged -= HandleCountdownChanged;
            respawn.Respawned -= HandleRespawned;
            respawn = null;
        }

        private void HandleDied()
        {
            // The delay is rounded up to a whole second: a 2.5 s delay starts the display at 3,
            // and no respawn component gives 0. A negative result is shown as 0 by ShowValue.
            int initialValue =
                respawn != null
                    ? Mathf.CeilToInt(respawn.RespawnDelay)
                    : 0;
            ShowValue(initialValue);
            debug.Log(
                this,
                nameof(CharacterRespawnCountdownView),
                $"Respawn countdown started at {initialValue}.");
        }

        private void HandleCountdownChanged(int value)
        {
            ShowValue(value);
        }

        private void HandleRespawned()
        {
            Hide();
        }

        private void ShowValue(int value)
        {
            value = Mathf.Max(0, value);

            if (countdownLabel == null)
            {
                return;
            }

            // The label is activated and its text set on every call, but the sound below plays
            // only when the number changes, so repeated events for the same second stay silent.
            countdownLabel.gameObject.SetActive(true);
            countdownLabel.text = value.ToString();

            if (displayedValue == value)
            {
                return;
            }

            displayedValue = value;
            // 0 plays zeroTickSound and any other number plays countdownTickSound; a run of 3, 2,
            // 1, 0 gives three ticks and then one zero sound.
            Managers.SoundManager.TryPlaySfx(
                displayedValue == 0
                    ? zeroTickSound
                    : countdownTickSound);
        }

        private void Hide()
        {
            // Resetting to -1 lets the next countdown replay its first sound even if it starts at
            // the same number that was last shown.
            displayedValue = -1;

            if (countdownLabel != null)
            {
                countdownLabel.gameObject.SetActive(false);
            }
        }
    }
}
