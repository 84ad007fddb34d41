// Stand-in for Febucci Text Animator (Febucci.UI / Febucci.UI.Core): a typewriter that reveals a TMP_Text's characters over frames.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    public enum TimeScale { Scaled, Unscaled }

    /// <summary>Holds the animator's settings: its clock and default effect tags (the stand-in plays no effects).</summary>
    public abstract class TAnimCore : MonoBehaviour
    {
        public TimeScale timeScale = TimeScale.Scaled;

        [SerializeField] private string[] defaultAppearancesTags = new string[0];
        [SerializeField] private string[] defaultBehaviorsTags = new string[0];

        public string[] DefaultAppearancesTags { get => defaultAppearancesTags; set => defaultAppearancesTags = value ?? new string[0]; }
        public string[] DefaultBehaviorsTags { get => defaultBehaviorsTags; set => defaultBehaviorsTags = value ?? new string[0]; }

        internal float DeltaTime => timeScale == TimeScale.Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
    }

    /// <summary>Reveals the text of the TMP_Text on its object one character at a time (through maxVisibleCharacters),
    /// waiting after each as the subclass says, on the clock of the TAnimCore beside it; fires onTextShowed when all show.</summary>
    public abstract class TypewriterCore : MonoBehaviour
    {
        public enum StartTypewriterMode { FromScriptOnly = 0, OnEnable = 1, OnShowText = 2, AutomaticallyFromAllEvents = 3 }

        public bool useTypeWriter = true;
        public StartTypewriterMode startTypewriterMode = StartTypewriterMode.AutomaticallyFromAllEvents;

        [SerializeField] internal UnityEvent onTextShowed = new UnityEvent();

        [NonSerialized] private TMP_Text m_Text;
        [NonSerialized] private TAnimCore m_Animator;
        [NonSerialized] private int m_Visible;
        [NonSerialized] private float m_Wait;

        [field: NonSerialized] public bool isShowingText { get; private set; }

        private protected TMP_Text TextComponent => m_Text != null ? m_Text : (m_Text = GetComponent<TMP_Text>());

        private TAnimCore TextAnimator => m_Animator != null ? m_Animator : (m_Animator = GetComponent<TAnimCore>());

        /// <summary>Seconds to wait after the given character is shown.</summary>
        private protected abstract float GetWaitAppearanceTimeOf(int charIndex);

        private int TotalCharacters => TextComponent != null ? TextComponent.textInfo.characterCount : 0;

        public void ShowText(string text)
        {
            if (TextComponent == null)
                return;
            StopShowingText();
            // The string goes to the TMP_Text unchanged: Text Animator's own effect, action and
            // event tags are neither parsed nor stripped here, as the library's ShowText does.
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

        internal void StartShowingText(bool restart = false)
        {
            if (TextComponent == null || !useTypeWriter)
                return;
            if (restart)
                m_Visible = 0;
            TextComponent.maxVisibleCharacters = m_Visible;
            m_Wait = 0f;
            isShowingText = true;
            if (TotalCharacters == 0)
                Complete();
        }

        public void StopShowingText() => isShowingText = false;

        public void SkipTypewriter()
        {
            if (isShowingText)
                Complete();
        }

        private void Complete()
        {
            isShowingText = false;
            m_Visible = TotalCharacters;
            if (TextComponent != null)
                TextComponent.maxVisibleCharacters = 99999;
            onTextShowed.Invoke();
        }

        private protected virtual void OnEnable()
        {
            if (startTypewriterMode == StartTypewriterMode.OnEnable || startTypewriterMode == StartTypewriterMode.AutomaticallyFromAllEvents)
            {
                if (useTypeWriter && TextComponent != null && !string.IsNullOrEmpty(TextComponent.text) && m_Visible < TotalCharacters)
                    StartShowingText();
            }
        }

        private protected virtual void Update()
        {
            if (!isShowingText || TextComponent == null)
                return;
            m_Wait -= TextAnimator != null ? TextAnimator.DeltaTime : Time.deltaTime;
            int total = TotalCharacters;
            while (m_Wait <= 0f && m_Visible < total)
            {
                m_Wait += GetWaitAppearanceTimeOf(m_Visible);
                m_Visible++;
                TextComponent.maxVisibleCharacters = m_Visible;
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
    public class TextAnimator_TMP : TAnimCore { }

    [DisallowMultipleComponent]
    public class TypewriterByCharacter : TypewriterCore
    {
        public float waitForNormalChars = 0.03f;
        public float waitLong = 0.6f;
        public float waitMiddle = 0.2f;
        public bool avoidMultiplePunctuationWait;
        public bool waitForNewLines = true;
        public bool waitForLastCharacter = true;

        private protected override float GetWaitAppearanceTimeOf(int charIndex)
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
