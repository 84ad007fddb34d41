// Stand-in for UnityEngine.UI.Selectable, Button, Toggle, ToggleGroup and their value types (ColorBlock, Navigation, SpriteState).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;
        [SerializeField] private Color m_PressedColor;
        [SerializeField] private Color m_SelectedColor;
        [SerializeField] private Color m_DisabledColor;
        [SerializeField] private float m_ColorMultiplier;
        [SerializeField] private float m_FadeDuration;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color selectedColor { get => m_SelectedColor; set => m_SelectedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
        public float fadeDuration { get => m_FadeDuration; set => m_FadeDuration = value; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = new Color32(255, 255, 255, 255),
            m_HighlightedColor = new Color32(245, 245, 245, 255),
            m_PressedColor = new Color32(200, 200, 200, 255),
            m_SelectedColor = new Color32(245, 245, 245, 255),
            m_DisabledColor = new Color32(200, 200, 200, 128),
            m_ColorMultiplier = 1f,
            m_FadeDuration = 0.1f,
        };

        public bool Equals(ColorBlock other) =>
            normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor &&
            selectedColor == other.selectedColor && disabledColor == other.disabledColor &&
            colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;

        public override bool Equals(object obj) => obj is ColorBlock other && Equals(other);

        public override int GetHashCode() => normalColor.GetHashCode() ^ pressedColor.GetHashCode();
    }

    /// <summary>
    /// SpriteState is internal in this stub and Selectable offers no property for it, while Unity's
    /// SpriteState is public and set through Selectable.spriteState.
    /// </summary>
    [Serializable]
    internal struct SpriteState : IEquatable<SpriteState>
    {
        [SerializeField] private Sprite m_HighlightedSprite;
        [SerializeField] private Sprite m_PressedSprite;
        [SerializeField] private Sprite m_SelectedSprite;
        [SerializeField] private Sprite m_DisabledSprite;

        internal Sprite highlightedSprite { get => m_HighlightedSprite; set => m_HighlightedSprite = value; }
        internal Sprite pressedSprite { get => m_PressedSprite; set => m_PressedSprite = value; }
        internal Sprite selectedSprite { get => m_SelectedSprite; set => m_SelectedSprite = value; }
        internal Sprite disabledSprite { get => m_DisabledSprite; set => m_DisabledSprite = value; }

        public bool Equals(SpriteState other) =>
            highlightedSprite == other.highlightedSprite && pressedSprite == other.pressedSprite &&
            selectedSprite == other.selectedSprite && disabledSprite == other.disabledSprite;
    }

    [Serializable]
    public struct Navigation : IEquatable<Navigation>
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        [SerializeField] private Mode m_Mode;
        [SerializeField] private Selectable m_SelectOnUp;
        [SerializeField] private Selectable m_SelectOnDown;
        [SerializeField] private Selectable m_SelectOnLeft;
        [SerializeField] private Selectable m_SelectOnRight;

        public Mode mode { get => m_Mode; set => m_Mode = value; }
        internal Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        internal Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        internal Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        internal Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }

        internal static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };

        public bool Equals(Navigation other) =>
            mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown &&
            selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
    }

    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler,
        IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        internal enum Transition { None, ColorTint, SpriteSwap, Animation }

        private protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private SpriteState m_SpriteState;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        private bool m_GroupsAllowInteraction = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }

        public ColorBlock colors
        {
            get => m_Colors;
            set
            {
                m_Colors = value;
                OnSetProperty();
            }
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set
            {
                m_TargetGraphic = value;
                OnSetProperty();
            }
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        internal Image image
        {
            get => m_TargetGraphic as Image;
            set => m_TargetGraphic = value;
        }

        [field: NonSerialized] private protected bool isPointerInside { get; set; }

        [field: NonSerialized] private protected bool isPointerDown { get; set; }

        [field: NonSerialized] private protected bool hasSelection { get; set; }

        /// <summary>Interactable when its own flag and every CanvasGroup above it (up to one that ignores parents) allow it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
                return false;
            // Unity caches this CanvasGroup walk when the groups change and returns the cached
            // flag with m_Interactable; this stub walks the groups on every call, and
            // m_GroupsAllowInteraction is never set to false, so the walk alone decides.
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group == null || !group.enabled)
                        continue;
                    if (!group.interactable)
                        return false;
                    if (group.ignoreParentGroups)
                        stop = true;
                }
                if (stop)
                    break;
            }
            return m_GroupsAllowInteraction;
        }

        private protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                    return SelectionState.Disabled;
                if (isPointerDown)
                    return SelectionState.Pressed;
                if (hasSelection)
                    return SelectionState.Selected;
                if (isPointerInside)
                    return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null)
                m_TargetGraphic = GetComponent<Graphic>();
        }

        /// <summary>
        /// Unity's OnEnable also adds the component to its static list of selectables, which
        /// navigation searches for neighbours; this stub keeps no such list and finds no neighbours
        /// on move.
        /// </summary>
        private protected override void OnEnable()
        {
            base.OnEnable();
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            InstantClearState();
            base.OnDisable();
        }

        private void OnSetProperty()
        {
            if (isActiveAndEnabled)
                DoStateTransition(currentSelectionState, true);
        }

        /// <summary>
        /// This stub only clears the three flags, unlike Unity, which also resets the look here: a
        /// white tint for ColorTint, no override sprite for SpriteSwap and the normal trigger for
        /// Animation. Here the graphic keeps its last tint or sprite after disabling.
        /// </summary>
        private protected virtual void InstantClearState()
        {
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
        }

        private protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy)
                return;
            // Transition.Animation does nothing in this stub, unlike Unity, which sets the
            // matching Animator trigger.
            switch (m_Transition)
            {
                case Transition.ColorTint:
                    if (m_TargetGraphic != null)
                    {
                        Color tint = state switch
                        {
                            SelectionState.Highlighted => m_Colors.highlightedColor,
                            SelectionState.Pressed => m_Colors.pressedColor,
                            SelectionState.Selected => m_Colors.selectedColor,
                            SelectionState.Disabled => m_Colors.disabledColor,
                            _ => m_Colors.normalColor,
                        };
                        m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
                    }
                    break;
                case Transition.SpriteSwap:
                    if (image != null)
                    {
                        image.overrideSprite = state switch
                        {
                            SelectionState.Highlighted => m_SpriteState.highlightedSprite,
                            SelectionState.Pressed => m_SpriteState.pressedSprite,
                            SelectionState.Selected => m_SpriteState.selectedSprite,
                            SelectionState.Disabled => m_SpriteState.disabledSprite,
                            _ => null,
                        };
                    }
                    break;
            }
        }

        private protected void EvaluateAndTransitionToSelectionState() => DoStateTransition(currentSelectionState, false);

        /// <summary>
        /// Null event data counts as a left-button press here. Unity reads eventData.button
        /// directly, so null throws there, and the same holds for the click handlers of Button and
        /// Toggle below.
        /// </summary>
        private static bool IsLeft(PointerEventData eventData) => eventData == null || eventData.button == PointerEventData.InputButton.Left;

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (!IsLeft(eventData))
                return;
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (!IsLeft(eventData))
                return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
                return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
            if (!IsActive() || !IsInteractable())
                return;
            // Both transitions run at once here, so the pressed tint is replaced at once by the
            // current state. Unity shows Pressed and returns to the current state from a coroutine
            // after colors.fadeDuration.
            DoStateTransition(SelectionState.Pressed, false);
            DoStateTransition(currentSelectionState, false);
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler, ICanvasElement
    {
        internal enum ToggleTransition { None, Fade }

        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] internal ToggleTransition toggleTransition = ToggleTransition.Fade;
        public Graphic graphic;

        [SerializeField] private ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        [SerializeField] private bool m_IsOn;

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                SetToggleGroup(value, true);
                PlayEffect(true);
            }
        }

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            if (m_Group != null)
                m_Group.UnregisterToggle(this);
            if (setMemberValue)
                m_Group = newGroup;
            if (newGroup != null && IsActive())
                newGroup.RegisterToggle(this);
            if (newGroup != null && isOn && IsActive())
                newGroup.NotifyToggleOn(this);
        }

        private void Set(bool value, bool sendCallback = true)
        {
            if (m_IsOn == value)
                return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            PlayEffect(toggleTransition == ToggleTransition.None);
            if (sendCallback)
                onValueChanged.Invoke(m_IsOn);
        }

        private void PlayEffect(bool instant)
        {
            if (graphic == null)
                return;
            graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, instant ? 0f : 0.1f, true);
        }

        private protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(m_Group, false);
            PlayEffect(true);
        }

        protected override void OnDisable()
        {
            SetToggleGroup(null, false);
            base.OnDisable();
        }

        private protected override void Start()
        {
            base.Start();
            PlayEffect(true);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable())
                return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();

        /// <summary>
        /// Empty in this stub; in the editor Unity invokes onValueChanged with the current isOn
        /// during the Prelayout update.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate executing) { }

        public virtual void LayoutComplete() { }

        public virtual void GraphicUpdateComplete() { }

        Transform ICanvasElement.transform => transform;
    }

    /// <summary>
    /// This stub has no ActiveToggles, GetFirstActiveToggle or SetAllTogglesOff, and allowSwitchOff
    /// is internal, while Unity's is public.
    /// </summary>
    [DisallowMultipleComponent]
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;

        [NonSerialized] private protected List<Toggle> m_Toggles = new List<Toggle>();

        internal bool allowSwitchOff
        {
            get => m_AllowSwitchOff;
            set => m_AllowSwitchOff = value;
        }

        private protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        private protected override void OnEnable()
        {
            EnsureValidState();
            base.OnEnable();
        }

        private void ValidateToggleIsInGroup(Toggle toggle)
        {
            if (toggle == null || !m_Toggles.Contains(toggle))
                throw new ArgumentException($"Toggle {toggle} is not part of ToggleGroup {this}");
        }

        internal void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            ValidateToggleIsInGroup(toggle);
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle)
                    continue;
                if (sendCallback)
                    other.isOn = false;
                else
                    other.SetIsOnWithoutNotify(false);
            }
        }

        internal void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        internal void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
                m_Toggles.Add(toggle);
        }

        internal void EnsureValidState()
        {
            if (!allowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0)
            {
                m_Toggles[0].isOn = true;
                NotifyToggleOn(m_Toggles[0]);
            }
            Toggle firstOn = null;
            foreach (Toggle toggle in m_Toggles.ToArray())
            {
                if (!toggle.isOn)
                    continue;
                if (firstOn == null)
                    firstOn = toggle;
                else
                    toggle.isOn = false;
            }
        }

        internal bool AnyTogglesOn() => m_Toggles.Find(x => x.isOn) != null;
    }
}
