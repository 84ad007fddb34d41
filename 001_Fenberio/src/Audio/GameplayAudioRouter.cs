/*
 * Turns input, run, achievement and damage events into sound-effect requests played through
 * SoundManager, and gives other systems static TryPlay methods so they need not touch audio
 * directly. A single enabled instance is kept in Instance; every static entry point returns false
 * or does nothing when it is missing, so callers need no null checks. Each frame it raycasts the
 * UI under a new press to choose a valid or invalid click sound. The hybridization lever works
 * differently from the one-shot cues: it owns a dedicated AudioSource, tracks which object started
 * it, may wait for clip data to load, and follows SFX volume changes.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.Audio
{
    /// <summary>
    /// 将具体玩法系统翻译为语义化的音效播放请求。
    /// 各系统保持与声音后端解耦，只需要调用本类中的窄接口。
    /// </summary>
    [DefaultExecutionOrder(-990)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Audio/Gameplay Audio Router")]
    public sealed class GameplayAudioRouter : MonoBehaviour
    {
        /// <summary>
        /// The first instance sets this in Awake, and only that same instance clears it in
        /// OnDestroy; the static methods read it on each call.
        /// </summary>
        public static GameplayAudioRouter Instance { get; private set; }

        [Header("UI")]
        [SerializeField] private SoundCue clickSound = new SoundCue();
        [SerializeField] private SoundCue rightClickSound = new SoundCue();
        [SerializeField] private SoundCue invalidClickSound = new SoundCue();
        [SerializeField] private SoundCue compendiumPageSound = new SoundCue();
        [SerializeField] private SoundCue itemPlaceSound = new SoundCue();

        [Header("Exploration and Farming")]
        [SerializeField] private SoundCue collectSound = new SoundCue();
        [SerializeField] private SoundCue fertilizeSound = new SoundCue();
        [SerializeField] private SoundCue waterSound = new SoundCue();
        [SerializeField] private SoundCue coinSound = new SoundCue();
        [SerializeField] private SoundCue purchaseSound = new SoundCue();
        [SerializeField] private SoundCue farmlandUnlockSound = new SoundCue();
        [SerializeField] private SoundCue wellDropSound = new SoundCue();

        [Header("Hybridization")]
        [SerializeField] private SoundCue hybridizationProcessSound = new SoundCue();
        [SerializeField] private SoundCue hybridizationSuccessSound = new SoundCue();
        [SerializeField] private SoundCue hybridizationFailureSound = new SoundCue();
        [SerializeField] private SoundCue hybridizationLeverSound = new SoundCue();

        [Header("Tutorial")]
        [SerializeField] private SoundCue tutorialPlaySound = new SoundCue();
        [SerializeField] private SoundCue tutorialChestSound = new SoundCue();

        [Header("Combat")]
        [SerializeField] private SoundCue playerAttackSound = new SoundCue();
        [SerializeField] private SoundCue enemyAttackSound = new SoundCue();
        [SerializeField] private SoundCue bossAttackSound = new SoundCue();
        [SerializeField] private SoundCue plantAttackSound = new SoundCue();
        [SerializeField] private SoundCue homeHealthWarningSound = new SoundCue();
        /// <summary>
        /// Sets the minimum seconds between home-damage warnings, measured in unscaled time; when
        /// applied, a negative value counts as zero.
        /// </summary>
        [SerializeField, Min(0f)] private float homeWarningCooldown = 0.6f;

        [Header("Progress")]
        [SerializeField] private SoundCue farmSuccessSound = new SoundCue();
        [SerializeField] private SoundCue achievementUnlockedSound = new SoundCue();

        /// <summary>
        /// The raycast list and the pointer data are reused across clicks so a press does not
        /// allocate new ones.
        /// </summary>
        private readonly List<RaycastResult> uiRaycasts = new List<RaycastResult>(8);
        private PointerEventData pointerData;
        private float nextHomeWarningTime;
        private AudioSource hybridizationLeverSource;
        private Coroutine hybridizationLeverLoadRoutine;
        /// <summary>
        /// Records the object that started the lever sound; stops and delayed starts compare
        /// against it so one caller cannot cut off or revive another caller's sound.
        /// </summary>
        private Object hybridizationLeverOwner;

        private void Awake()
        {
            // A second router disables itself instead of replacing Instance, so the first one
            // keeps handling events; DefaultExecutionOrder(-990) makes this Awake run before the
            // Awake of default-order scripts.
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }

            Instance = this;
        }

        /// <summary>
        /// Subscriptions are made in OnEnable and removed in OnDisable, so a disabled duplicate
        /// never subscribes and each enable is paired with exactly one removal.
        /// </summary>
        private void OnEnable()
        {
            RunDirector.RunSettled += HandleRunSettled;
            RunAchievementService.AchievementUnlocked += HandleAchievementUnlocked;
            CharacterHealth.DamageApplied += HandleDamageApplied;
            SoundManager.VolumeChanged += RefreshHybridizationLeverVolume;
        }

        private void OnDisable()
        {
            RunDirector.RunSettled -= HandleRunSettled;
            RunAchievementService.AchievementUnlocked -= HandleAchievementUnlocked;
            CharacterHealth.DamageApplied -= HandleDamageApplied;
            SoundManager.VolumeChanged -= RefreshHybridizationLeverVolume;
            // Passing null stops the lever whoever owns it, so no sound or pending load coroutine
            // outlives the enabled component.
            StopHybridizationLeverInternal(null);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // While any finger is down only touches count, and every touch that began this frame
            // gets its own click check; the mouse branch runs only when there are no touches, so a
            // touch that Unity also reports as a mouse press is not counted twice.
            if (Input.touchCount > 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    if (Input.touches[i].phase == TouchPhase.Began)
                    {
                        PlayUiClickUnderPointer(Input.touches[i].position);
                    }
                }
            }
            else if (Input.GetMouseButtonDown(0))
            {
                PlayUiClickUnderPointer(Input.mousePosition);
            }

            // A right click plays its sound anywhere, without the UI raycast that left clicks use.
            if (Input.touchCount == 0 && Input.GetMouseButtonDown(1))
            {
                TryPlay(rightClickSound);
            }
        }

        /// <summary>
        /// Instance?. yields a null cue when no router exists, and TryPlay turns that into false.
        /// </summary>
        public static bool TryPlayCollect()
        {
            return TryPlay(Instance?.collectSound);
        }

        public static bool TryPlayFertilize()
        {
            return TryPlay(Instance?.fertilizeSound);
        }

        public static bool TryPlayWater()
        {
            return TryPlay(Instance?.waterSound);
        }

        public static bool TryPlayCoin()
        {
            return TryPlay(Instance?.coinSound);
        }

        public static bool TryPlayPurchase()
        {
            return TryPlay(Instance?.purchaseSound);
        }

        public static bool TryPlayFarmlandUnlock()
        {
            return TryPlay(Instance?.farmlandUnlockSound);
        }

        public static bool TryPlayCompendiumPage()
        {
            return TryPlay(Instance?.compendiumPageSound);
        }

        public static bool TryPlayItemPlace()
        {
            return TryPlay(Instance?.itemPlaceSound);
        }

        public static bool TryPlayWellDrop()
        {
            return TryPlay(Instance?.wellDropSound);
        }

        /// <summary>
        /// This returns false when no router exists; StartHybridizationLever covers the other
        /// failure cases.
        /// </summary>
        public static bool TryStartHybridizationLever(Object owner)
        {
            return Instance != null && Instance.StartHybridizationLever(owner);
        }

        public static void StopHybridizationLever(Object owner)
        {
            if (Instance != null)
            {
                Instance.StopHybridizationLeverInternal(owner);
            }
        }

        public static bool TryPlayTutorialPlay()
        {
            return TryPlay(Instance?.tutorialPlaySound);
        }

        public static bool TryPlayTutorialChest()
        {
            return TryPlay(Instance?.tutorialChestSound);
        }

        public static bool TryPlayHybridizationProcess()
        {
            return TryPlay(Instance?.hybridizationProcessSound);
        }

        /// <summary>
        /// Both the success cue and the failure cue resolve to false when there is no router.
        /// </summary>
        public static bool TryPlayHybridizationResult(bool succeeded)
        {
            return TryPlay(succeeded
                ? Instance?.hybridizationSuccessSound
                : Instance?.hybridizationFailureSound);
        }

        public static bool TryPlayAttack(CharacterAttack attack)
        {
            if (Instance == null || attack == null)
            {
                return false;
            }

            // The attacker's faction comes from OwnerHealth, falling back to a CharacterHealth on
            // the attack's own object; with neither, no sound plays.
            CharacterHealth owner = attack.OwnerHealth;
            if (owner == null)
            {
                owner = attack.GetComponent<CharacterHealth>();
            }

            if (owner == null)
            {
                return false;
            }

            SoundCue cue;
            switch (owner.Faction)
            {
                case CombatFaction.Player:
                    cue = Instance.playerAttackSound;
                    break;

                case CombatFaction.Plant:
                    cue = Instance.plantAttackSound;
                    break;

                case CombatFaction.Enemy:
                    // Boss detection reads EnemyRuntimeIdentity from the attack's GameObject, so
                    // an enemy without that component uses the regular enemy sound.
                    EnemyRuntimeIdentity enemyIdentity = attack.GetComponent<EnemyRuntimeIdentity>();
                    cue = enemyIdentity != null && enemyIdentity.Rank == EnemyRank.Boss
                        ? Instance.bossAttackSound
                        : Instance.enemyAttackSound;
                    break;

                // Any other faction, such as Home, has no attack sound and reports false.
                default:
                    return false;
            }

            return TryPlay(cue);
        }

        private static bool TryPlay(SoundCue cue)
        {
            // Playback goes through SoundManager.TryPlaySfx, and its result becomes the result of
            // this call.
            return cue != null && SoundManager.TryPlaySfx(cue);
        }

        private bool StartHybridizationLever(Object owner)
        {
            SoundManager manager = SoundManager.Instance;
            // A start needs an owner, a SoundManager and a cue with at least one clip slot;
            // without them nothing changes and false is returned.
            if (owner == null || manager == null || hybridizationLeverSound == null || !hybridizationLeverSound.IsConfigured)
            {
                return false;
            }

            // A different owner takes over, so the previous owner's sound and pending load are
            // stopped first.
            if (hybridizationLeverOwner != null && hybridizationLeverOwner != owner)
            {
                StopHybridizationLeverInternal(null);
            }

            hybridizationLeverOwner = owner;
            AudioSource leverSource = EnsureHybridizationLeverSource(manager);
            if (leverSource == null)
            {
                return false;
            }

            // If the lever is already playing for the same owner, the call counts as success
            // without restarting, so calling every frame keeps the current playback instead of
            // retriggering it.
            if (leverSource.isPlaying)
            {
                return true;
            }

            AudioClip clip = hybridizationLeverSound.GetRandomClip();
            if (clip == null)
            {
                return false;
            }

            // Pitch is chosen before any wait so deferred playback uses the same value.
            float pitch = hybridizationLeverSound.GetRandomPitch();
            // Unloaded clip data is requested now, and a failed request makes the start fail. A
            // clip whose data is still loading is handed to a coroutine and reported as started.
            if (clip.loadState == AudioDataLoadState.Unloaded && !clip.LoadAudioData())
            {
                return false;
            }

            if (clip.loadState == AudioDataLoadState.Loading)
            {
                if (hybridizationLeverLoadRoutine != null)
                {
                    // Only one pending load is kept; an older one is cancelled before the new
                    // coroutine begins.
                    StopCoroutine(hybridizationLeverLoadRoutine);
                }

                hybridizationLeverLoadRoutine = StartCoroutine(PlayHybridizationLeverWhenLoaded(owner, clip, pitch));
                return true;
            }

            // Any other load state, such as a failed load, gives false.
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                return false;
            }

            PlayLoadedHybridizationLever(clip, pitch);
            return true;
        }

        private System.Collections.IEnumerator PlayHybridizationLeverWhenLoaded(
            Object owner,
            AudioClip clip,
            float pitch)
        {
            while (clip != null && clip.loadState == AudioDataLoadState.Loading)
            {
                yield return null;
            }

            hybridizationLeverLoadRoutine = null;
            // After the wait, playback is skipped if the lever was stopped or taken by another
            // owner in the meantime, or if the clip did not finish loading.
            if (hybridizationLeverOwner != owner
                || clip == null
                || clip.loadState != AudioDataLoadState.Loaded)
            {
                yield break;
            }

            PlayLoadedHybridizationLever(clip, pitch);
        }

        private void PlayLoadedHybridizationLever(AudioClip clip, float pitch)
        {
            SoundManager manager = SoundManager.Instance;
            AudioSource leverSource = EnsureHybridizationLeverSource(manager);
            if (leverSource == null || clip == null)
            {
                return;
            }

            leverSource.clip = clip;
            // The clip plays once without looping; after it ends isPlaying turns false, and the
            // next start call picks and plays a new clip.
            leverSource.loop = false;
            leverSource.pitch = pitch;
            // Volume is set before Play so playback starts at the current SFX level.
            RefreshHybridizationLeverVolume();
            leverSource.Play();
        }

        private AudioSource EnsureHybridizationLeverSource(SoundManager manager)
        {
            if (hybridizationLeverSource != null)
            {
                return hybridizationLeverSource;
            }

            if (manager == null || manager.SfxChannel == null)
            {
                return null;
            }

            // The source is created once, on first use, as a child of the router, so it is
            // destroyed along with it. It copies the SFX channel's mixer group, priority and
            // listener-pause setting, and is fully 2D.
            GameObject leverObject = new GameObject("HybridizationLeverSfx");
            leverObject.transform.SetParent(transform, false);
            hybridizationLeverSource = leverObject.AddComponent<AudioSource>();
            AudioSource channel = manager.SfxChannel;
            hybridizationLeverSource.playOnAwake = false;
            hybridizationLeverSource.loop = false;
            hybridizationLeverSource.outputAudioMixerGroup = channel.outputAudioMixerGroup;
            hybridizationLeverSource.priority = channel.priority;
            hybridizationLeverSource.spatialBlend = 0f;
            hybridizationLeverSource.ignoreListenerPause = channel.ignoreListenerPause;
            return hybridizationLeverSource;
        }

        private void RefreshHybridizationLeverVolume()
        {
            if (hybridizationLeverSource == null)
            {
                return;
            }

            SoundManager manager = SoundManager.Instance;
            // Volume is the SFX channel volume times the cue's clamped Volume, for example 0.8 ×
            // 0.5 = 0.4; without a manager or channel it is set to 0. This also runs on every
            // SoundManager.VolumeChanged.
            hybridizationLeverSource.volume = manager != null && manager.SfxChannel != null
                ? manager.SfxChannel.volume * hybridizationLeverSound.Volume
                : 0f;
        }

        private void StopHybridizationLeverInternal(Object owner)
        {
            // A non-null owner can only stop its own sound, while null forces a stop.
            if (owner != null && hybridizationLeverOwner != owner)
            {
                return;
            }

            hybridizationLeverOwner = null;
            if (hybridizationLeverLoadRoutine != null)
            {
                StopCoroutine(hybridizationLeverLoadRoutine);
                hybridizationLeverLoadRoutine = null;
            }

            if (hybridizationLeverSource == null)
            {
                return;
            }

            hybridizationLeverSource.Stop();
            // Clearing the clip leaves the source idle, so isPlaying is false on the next start.
            hybridizationLeverSource.clip = null;
        }

        private void HandleRunSettled(
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            // Only victorious settlements play a sound here.
            if (settlement.IsVictory)
            {
                TryPlay(farmSuccessSound);
            }
        }

        private void HandleAchievementUnlocked(RunAchievementDefinition achievement)
        {
            TryPlay(achievementUnlockedSound);
        }

        private void HandleDamageApplied(CharacterDamageEvent damage)
        {
            // Only hit-reacting damage to a Home-faction target can trigger a warning, and only
            // after the cooldown has passed.
            if (!damage.TriggersHitReactions
                || damage.Target == null
                || damage.Target.Faction != CombatFaction.Home
                || Time.unscaledTime < nextHomeWarningTime)
            {
                return;
            }

            // 合并同一帧及短时间内连续被击的防抖音。
            nextHomeWarningTime = Time.unscaledTime + Mathf.Max(0f, homeWarningCooldown);
            // With the 0.6 s cooldown, a hit at 10.0 s plays and moves the next allowed time to
            // 10.6 s, so a hit at 10.3 s is silent; unscaled time keeps this working while time
            // scale is zero.
            TryPlay(homeHealthWarningSound);
        }

        private void PlayUiClickUnderPointer(Vector2 screenPosition)
        {
            EventSystem eventSystem = EventSystem.current;
            // Without an EventSystem there is no UI to hit, so the press makes no sound.
            if (eventSystem == null)
            {
                return;
            }

            if (pointerData == null)
            {
                pointerData = new PointerEventData(eventSystem);
            }

            // Reset clears state left over from the previous press before the shared pointer data
            // is reused.
            pointerData.Reset();
            pointerData.position = screenPosition;
            uiRaycasts.Clear();
            // RaycastAll sorts hits front to back, so the loop below reaches the top-most control
            // first.
            eventSystem.RaycastAll(pointerData, uiRaycasts);

            // Hits with no Selectable on themselves or a parent are skipped, and only the first
            // Selectable found plays a sound; a press that hits no control stays silent.
            for (int i = 0; i < uiRaycasts.Count; i++)
            {
                Selectable selectable = uiRaycasts[i].gameObject != null
                    ? uiRaycasts[i].gameObject.GetComponentInParent<Selectable>()
                    : null;
                if (selectable == null)
                {
                    continue;
                }

                // 禁用控件仍会被射线命中，此时使用无效点击提示音。
                TryPlay(selectable.IsActive() && selectable.IsInteractable()
                    ? clickSound
                    : invalidClickSound);
                return;
            }
        }
    }
}
