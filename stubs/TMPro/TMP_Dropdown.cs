// Stand-in for TextMeshPro's TMP_Dropdown: the option list and the selected value with its change event; Show builds the list from the template, a toggle an option.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        /// <summary>
        /// Options here carry text only; TMP_Dropdown's OptionData also holds an image, which this
        /// stub neither keeps nor shows.
        /// </summary>
        [Serializable]
        internal class OptionData
        {
            [SerializeField] private string m_Text;

            internal string text { get => m_Text; set => m_Text = value; }

            public OptionData() { }

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        [Serializable]
        internal class OptionDataList
        {
            [SerializeField] private List<OptionData> m_Options = new List<OptionData>();

            internal List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private RectTransform m_Template;
        [SerializeField] private TMP_Text m_ItemText;
        [SerializeField] private int m_Value;
        [SerializeField] private OptionDataList m_Options = new OptionDataList();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        private GameObject m_Dropdown;
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }

        internal List<OptionData> options
        {
            get => m_Options.options;
            set
            {
                m_Options.options = value;
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        private void SetValue(int input, bool sendCallback = true)
        {
            if (Application.isPlaying && (input == m_Value || options.Count == 0))
                return;
            m_Value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        /// <summary>Shows the selected option's text on the caption.</summary>
        public void RefreshShownValue()
        {
            OptionData data = m_Value >= 0 && m_Value < options.Count ? options[m_Value] : null;
            if (m_CaptionText != null)
                m_CaptionText.text = data != null && data.text != null ? data.text : string.Empty;
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                this.options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>
        /// Opens the list: a copy of the inactive template beside it, named "Dropdown List", holding a copy of the
        /// template's item (the toggle holding the item text) an option, one under another; picking one selects
        /// that option and closes the list.
        /// </summary>
        internal void Show()
        {
            // A missing template or item text makes Show do nothing here, where TMP_Dropdown logs
            // an error for an invalid template; no click-catching blocker is made either, so only
            // a pick, Cancel or disabling closes this list.
            if (m_Dropdown != null || m_Template == null || m_ItemText == null || !IsActive() || !IsInteractable())
                return;
            m_Dropdown = Instantiate(m_Template.gameObject, m_Template.parent);
            m_Dropdown.name = "Dropdown List";
            TMP_Text itemText = m_Dropdown.GetComponentsInChildren<TMP_Text>(true)[Array.IndexOf(m_Template.GetComponentsInChildren<TMP_Text>(true), m_ItemText)];
            Toggle template = itemText.GetComponentInParent<Toggle>(true);
            var templateRect = (RectTransform)template.transform;
            int textIndex = Array.IndexOf(template.GetComponentsInChildren<TMP_Text>(true), itemText);
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                Toggle item = Instantiate(template, templateRect.parent, false);
                item.name = $"Item {i}: {options[i].text}";
                ((RectTransform)item.transform).anchoredPosition = templateRect.anchoredPosition - new Vector2(0f, i * templateRect.rect.height);
                item.GetComponentsInChildren<TMP_Text>(true)[textIndex].text = options[i].text;
                item.SetIsOnWithoutNotify(i == m_Value);
                item.onValueChanged.AddListener(_ => { SetValue(index); Hide(); });
            }
            template.gameObject.SetActive(false);
            m_Dropdown.SetActive(true);
        }

        internal void Hide()
        {
            // The list is destroyed at once, where TMP_Dropdown fades it out and destroys it after
            // a short delay.
            if (m_Dropdown != null)
                Destroy(m_Dropdown);
            m_Dropdown = null;
        }

        protected override void OnDisable()
        {
            Hide();
            base.OnDisable();
        }

        private protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                Show();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable())
                Show();
        }

        public virtual void OnCancel(BaseEventData eventData) => Hide();
    }
}
