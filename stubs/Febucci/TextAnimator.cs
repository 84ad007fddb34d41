// Stand-in for Febucci Text Animator (Febucci.UI / Febucci.UI.Core): a typewriter that reveals a TMP_Text's characters over frames.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    public enum TimeScale { Scaled, Unscaled }

    [Serializable]
    public class CharacterEvent : UnityEvent<char> { }

    /// <summary>Holds the animator's settings; the text it shows is the TMP_Text on the same object.</summary>
    public abstract class TAnimCore : MonoBehaviour
    {
        public TimeScale timeScale = TimeScale.Scaled;
        public bool useDynamicScaling;
        public bool animationsEnabled = true;

        [SerializeField] private string[] defaultAppearancesTags = new string[0];
        [SerializeField] private string[] defaultDisappearancesTags = new string[0];
        [SerializeField] private string[] defaultBehaviorsTags = new string[0];

        public string[] DefaultAppearancesTags { get => defaultAppearancesTags; set => defaultAppearancesTags = value ?? new string[0]; }
        public string[] DefaultDisappearancesTags { get => defaultDisappearancesTags; set => defaultDisappearancesTags = value ?? new string[0]; }
        public string[] DefaultBehaviorsTags { get => defaultBehaviorsTags; set => defaultBehaviorsTags = value ?? new string[0]; }

        public abstract string textFull { get; }

        public int CharactersCount => textFull?.Length ?? 0;

        public abstract void SetText(string text);

        public abstract void SetText(string text, bool hideText);

        public void ScheduleMeshRefresh() { }

        public void SetVisibilityEntireText(bool isVisible, bool canPlayEffects = true) { }

        public float GetDeltaTime() => timeScale == TimeScale.Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
    }

    /// <summary>Reveals the text of its TMP_Text one character at a time (through maxVisibleCharacters),
    /// waiting per character as set; fires onTextShowed when all are visible.</summary>
    public abstract class TypewriterCore : MonoBehaviour
    {
        public enum StartTypewriterMode { FromScriptOnly = 0, OnEnable = 1, OnShowText = 2, AutomaticallyFromAllEvents = 3 }

        public bool useTypeWriter = true;
        public StartTypewriterMode startTypewriterMode = StartTypewriterMode.AutomaticallyFromAllEvents;
        public bool hideAppearancesOnSkip;
        public bool hideDisappearancesOnSkip;
        public bool triggerEventsOnSkip;
        public bool resetTypingSpeedAtStartup = true;

        public UnityEvent onTextShowed = new UnityEvent();
        public UnityEvent onTypewriterStart = new UnityEvent();
        public UnityEvent onTextDisappeared = new UnityEvent();
        public CharacterEvent onCharacterVisible = new CharacterEvent();

        [NonSerialized] private TMP_Text m_Text;
        [NonSerialized] private TAnimCore m_Animator;
        [NonSerialized] private int m_Visible;
        [NonSerialized] private float m_Wait;
        [NonSerialized] private float m_Speed = 1f;

        [field: NonSerialized] public bool isShowingText { get; private set; }

        [field: NonSerialized] public bool isHidingText { get; private set; }

        public TMP_Text TextComponent => m_Text != null ? m_Text : (m_Text = GetComponent<TMP_Text>());

        public TAnimCore TextAnimator => m_Animator != null ? m_Animator : (m_Animator = GetComponent<TAnimCore>());

        /// <summary>Seconds to wait after the given character is shown.</summary>
        protected abstract float GetWaitAppearanceTimeOf(int charIndex);

        private int TotalCharacters => TextComponent != null ? TextComponent.textInfo.characterCount : 0;

        public void ShowText(string text)
        {
            if (TextComponent == null)
                return;
            StopShowingText();
            TextComponent.text = text ?? string.Empty;
            if (!useTypeWriter)
            {
                TextComponent.maxVisibleCharacters = 99999;
                onTextShowed.Invoke();
                return;
            }
            TextComponent.maxVisibleCharacters = 0;
            if (startTypewriterMode == StartTypewriterMode.OnShowText || startTypewriterMode == StartTypewriterMode.AutomaticallyFromAllEvents)
                StartShowingText(true);
        }

        public void StartShowingText(bool restart = false)
        {
            if (TextComponent == null || !useTypeWriter)
                return;
            if (restart)
                m_Visible = 0;
            TextComponent.maxVisibleCharacters = m_Visible;
            m_Wait = 0f;
            isShowingText = true;
            onTypewriterStart.Invoke();
            if (TotalCharacters == 0)
                Complete();
        }

        public void StopShowingText() => isShowingText = false;

        public void SkipTypewriter()
        {
            if (!isShowingText)
                return;
            if (triggerEventsOnSkip && TextComponent != null)
            {
                string parsed = TextComponent.GetParsedText();
                for (int i = m_Visible; i < parsed.Length; i++)
                    onCharacterVisible.Invoke(parsed[i]);
            }
            Complete();
        }

        public void StartDisappearingText()
        {
            isHidingText = true;
            if (TextComponent != null)
                TextComponent.maxVisibleCharacters = 0;
            isHidingText = false;
            onTextDisappeared.Invoke();
        }

        public void StopDisappearingText() => isHidingText = false;

        public void SetTypewriterSpeed(float value) => m_Speed = Mathf.Max(0.001f, value);

        private void Complete()
        {
            isShowingText = false;
            m_Visible = TotalCharacters;
            if (TextComponent != null)
                TextComponent.maxVisibleCharacters = 99999;
            onTextShowed.Invoke();
        }

        protected virtual void OnEnable()
        {
            if (startTypewriterMode == StartTypewriterMode.OnEnable || startTypewriterMode == StartTypewriterMode.AutomaticallyFromAllEvents)
            {
                if (useTypeWriter && TextComponent != null && !string.IsNullOrEmpty(TextComponent.text) && m_Visible < TotalCharacters)
                    StartShowingText();
            }
        }

        protected virtual void Update()
        {
            if (!isShowingText || TextComponent == null)
                return;
            float delta = TextAnimator != null ? TextAnimator.GetDeltaTime() : Time.deltaTime;
            m_Wait -= delta * m_Speed;
            string parsed = TextComponent.GetParsedText();
            int total = TotalCharacters;
            while (m_Wait <= 0f && m_Visible < total)
            {
                int index = m_Visible;
                m_Visible++;
                TextComponent.maxVisibleCharacters = m_Visible;
                if (index < parsed.Length)
                    onCharacterVisible.Invoke(parsed[index]);
                m_Wait += GetWaitAppearanceTimeOf(index);
                if (!isShowingText)
                    return;
            }
            if (m_Visible >= total)
                Complete();
        }
    }
}

namespace Febucci.UI
{
    using Febucci.UI.Core;

    [DisallowMultipleComponent]
    public class TextAnimator_TMP : TAnimCore
    {
        private TMP_Text m_Text;

        public TMP_Text TMProComponent => m_Text != null ? m_Text : (m_Text = GetComponent<TMP_Text>());

        public override string textFull => TMProComponent != null ? TMProComponent.text : string.Empty;

        public override void SetText(string text) => SetText(text, false);

        public override void SetText(string text, bool hideText)
        {
            if (TMProComponent == null)
                return;
            TMProComponent.text = text ?? string.Empty;
            TMProComponent.maxVisibleCharacters = hideText ? 0 : 99999;
        }
    }

    [DisallowMultipleComponent]
    public class TypewriterByCharacter : TypewriterCore
    {
        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;
        public float waitMiddle = 0.2f;
        public bool avoidMultiplePunctuationWait;
        public bool waitForNewLines = true;
        public bool waitForLastCharacter = true;
        public bool useTypewriterWaitForDisappearances = true;
        public float disappearanceWaitTime = 0.015f;
        public float disappearanceSpeedMultiplier = 1f;

        protected override float GetWaitAppearanceTimeOf(int charIndex)
        {
            string parsed = TextComponent != null ? TextComponent.GetParsedText() : string.Empty;
            if (charIndex < 0 || charIndex >= parsed.Length)
                return waitForNormalChars;
            if (!waitForLastCharacter && charIndex == parsed.Length - 1)
                return 0f;
            char c = parsed[charIndex];
            bool nextIsPunctuation = charIndex + 1 < parsed.Length && char.IsPunctuation(parsed[charIndex + 1]);
            if (avoidMultiplePunctuationWait && nextIsPunctuation && char.IsPunctuation(c))
                return waitForNormalChars;
            switch (c)
            {
                case '\n':
                    return waitForNewLines ? waitLong : waitForNormalChars;
                case '.': case '!': case '?': case '。': case '！': case '？':
                    return waitLong;
                case ',': case ';': case ':': case '，': case '；': case '：': case '、':
                    return waitMiddle;
                default:
                    return waitForNormalChars;
            }
        }
    }
}
