// Stand-in for TextMeshPro's TMP_InputField: stored text with change / end-edit / submit events, typed into from Input.inputString while focused (the whole text selected on focus, so typing replaces it).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        internal enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        internal delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] internal class SubmitEvent : UnityEvent<string> { }
        [Serializable] internal class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private protected TMP_Text m_TextComponent;
        [SerializeField] private protected Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        /// <summary>
        /// The mask character is fixed at '*' in this stub, whereas TextMeshPro's TMP_InputField
        /// exposes it as the settable asteriskChar property.
        /// </summary>
        private const char AsteriskChar = '*';
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private protected string m_Text = string.Empty;
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;

        [NonSerialized] private bool m_AllowInput;
        [NonSerialized] private bool m_ShouldActivateNextUpdate;
        [NonSerialized] private string m_OriginalText = string.Empty;
        [NonSerialized] private bool m_AllSelected;

        internal OnValidateInput onValidateInput { get; set; }

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        internal bool isFocused => m_AllowInput;
        [field: NonSerialized] internal bool wasCanceled { get; private set; }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                    text = m_Text.Substring(0, m_CharacterLimit);
            }
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private protected virtual void SetText(string value, bool sendCallback = true)
        {
            string next = value ?? string.Empty;
            if (m_CharacterLimit > 0 && next.Length > m_CharacterLimit)
                next = next.Substring(0, m_CharacterLimit);
            if (m_Text == next)
                return;
            m_Text = next;
            UpdateLabel();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text (or the masked text) on the label, and the placeholder when empty.</summary>
        private protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                string shown = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin
                    ? new string(AsteriskChar, m_Text.Length)
                    : m_Text;
                m_TextComponent.text = shown;
            }
            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        internal void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled)
                return;
            m_ShouldActivateNextUpdate = true;
            ActivateInputFieldInternal();
        }

        private void ActivateInputFieldInternal()
        {
            m_ShouldActivateNextUpdate = false;
            if (m_AllowInput)
                return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject && !EventSystem.current.alreadySelecting)
                EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            wasCanceled = false;
            m_OriginalText = m_Text;
            // Focus selects the whole text (TMP's onFocusSelectAll, on by default).
            m_AllSelected = true;
        }

        internal void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput)
                return;
            m_AllowInput = false;
            if (wasCanceled && m_RestoreOriginalTextOnEscape)
                text = m_OriginalText;
            m_OnEndEdit.Invoke(m_Text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (!m_AllowInput && IsInteractable())
                ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsActive() && IsInteractable())
                ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;
            if (!isFocused)
                m_ShouldActivateNextUpdate = true;
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !isFocused)
                return;
            wasCanceled = true;
            DeactivateInputField();
        }

        /// <summary>While focused, takes the frame's typed characters: the first one replaces the text selected on focus, backspace deletes, Enter submits a single line.</summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!m_AllowInput)
                return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                wasCanceled = true;
                DeactivateInputField();
                eventData?.Use();
                return;
            }
            bool submitted = false;
            string typed = Input.inputString ?? string.Empty;
            string value = m_Text;
            // In this stub, characters are only appended at the end and backspace only removes the
            // last one. TextMeshPro's field inserts and deletes at the caret and handles caret
            // movement, partial selections and clipboard keys, none of which exist here.
            foreach (char c in typed)
            {
                if (m_AllSelected && c != '\n' && c != '\r')
                    value = string.Empty;
                m_AllSelected = false;
                if (c == '\b')
                {
                    if (value.Length > 0)
                        value = value.Substring(0, value.Length - 1);
                    continue;
                }
                if (c == '\n' || c == '\r')
                {
                    if (m_LineType != LineType.MultiLineNewline)
                    {
                        submitted = true;
                        break;
                    }
                }
                if (m_CharacterLimit > 0 && value.Length >= m_CharacterLimit)
                    continue;
                char accepted = Validate(value, value.Length, c);
                if (accepted == '\0')
                    continue;
                value += accepted;
            }
            if (!submitted && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && m_LineType != LineType.MultiLineNewline && typed.IndexOf('\n') < 0 && typed.IndexOf('\r') < 0)
                submitted = true;
            if (value != m_Text)
                text = value;
            if (submitted)
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            eventData?.Use();
        }

        private char Validate(string current, int position, char c)
        {
            if (onValidateInput != null)
                return onValidateInput(current, position, c);
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.Pin:
                    if (char.IsDigit(c) || (c == '-' && position == 0 && m_ContentType == ContentType.IntegerNumber))
                        return c;
                    return '\0';
                case ContentType.DecimalNumber:
                    if (char.IsDigit(c) || (c == '-' && position == 0) || ((c == '.' || c == ',') && current.IndexOf('.') < 0))
                        return c == ',' ? '.' : c;
                    return '\0';
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(c) ? c : '\0';
                default:
                    return char.IsControl(c) ? '\0' : c;
            }
        }

        private protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
                ActivateInputFieldInternal();
        }

        private protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            m_AllowInput = false;
            base.OnDisable();
        }
    }
}
