// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Font): calls return their inputs; the host clicks buttons by label and reads the drawn texts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        /// <summary>
        /// Unity's GUIContent exposes text publicly and also carries an image and a tooltip, while
        /// this stub keeps only an internal text.
        /// </summary>
        internal string text { get; set; } = string.Empty;

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? string.Empty; }
    }

    /// <summary>A layout hint; GUILayout keeps no layout, so options are only carried.</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { FixedWidth, FixedHeight, MinWidth, MaxWidth, MinHeight, MaxHeight, StretchWidth, StretchHeight }
        internal readonly Kind kind;
        internal readonly object value;
        internal GUILayoutOption(Kind kind, object value) { this.kind = kind; this.value = value; }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        internal Texture2D background { get; set; }
        internal Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background, scaledBackgrounds = scaledBackgrounds };
    }

    /// <summary>Text and box settings; CalcSize estimates a size from the text length and font size.</summary>
    [Serializable]
    public class GUIStyle
    {

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            overflow = new RectOffset(other.overflow.left, other.overflow.right, other.overflow.top, other.overflow.bottom);
        }

        internal string name { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        internal float fixedWidth { get; set; }
        internal float fixedHeight { get; set; }
        internal bool stretchWidth { get; set; } = true;
        internal bool stretchHeight { get; set; }
        internal Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        internal GUIStyleState hover { get; set; } = new GUIStyleState();
        internal GUIStyleState active { get; set; } = new GUIStyleState();
        internal GUIStyleState focused { get; set; } = new GUIStyleState();
        internal GUIStyleState onNormal { get; set; } = new GUIStyleState();
        internal GUIStyleState onHover { get; set; } = new GUIStyleState();
        internal GUIStyleState onActive { get; set; } = new GUIStyleState();
        internal GUIStyleState onFocused { get; set; } = new GUIStyleState();
        internal RectOffset padding { get; set; } = new RectOffset();
        internal RectOffset margin { get; set; } = new RectOffset();
        internal RectOffset border { get; set; } = new RectOffset();
        internal RectOffset overflow { get; set; } = new RectOffset();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    }

    public sealed class Font : Object
    {
        public Font() { }
    }

    /// <summary>
    /// IMGUI without drawing. Host side: <see cref="ClickLabel"/> makes the next OnGUI pass's first (or n-th)
    /// button or toggle with that label report a click; <see cref="DrawnTexts"/> and <see cref="DrawnButtons"/> hold
    /// what the current pass showed. Each pass starts when the player loop raises PlayerLoop.OnGuiPass.
    /// </summary>
    public static class GUI
    {
        private static string pendingClick;
        private static string activeClick;
        private static int pendingSkip, activeSkip;
        private static string nextControlName;
        private static string focusedControl;
        private static GUISkin defaultSkin;

        /// <summary>The label and box texts shown in the current OnGUI pass, in order.</summary>
        public static List<string> DrawnTexts { get; } = new List<string>();

        /// <summary>The button and toggle labels shown in the current OnGUI pass, in order.</summary>
        internal static List<string> DrawnButtons { get; } = new List<string>();

        /// <summary>True once the click asked for by ClickLabel has been taken by a button or toggle.</summary>
        public static bool LastClickTaken { get; private set; }

        // Hooked when the stand-in assembly loads, so the first OnGUI pass already starts clean.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void HookPlayerLoop() => PlayerLoop.OnGuiPass += BeginPass;
#pragma warning restore CA2255

        /// <summary>For the host: the next OnGUI pass reports a click on the n-th button or toggle with this label.</summary>
        public static void ClickLabel(string label, int nth = 1)
        {
            pendingClick = label ?? string.Empty;
            pendingSkip = nth - 1;
            LastClickTaken = false;
        }

        /// <summary>Starts an OnGUI pass: clears the drawn lists, arms the pending click and makes the pass's event.</summary>
        internal static void BeginPass()
        {
            DrawnTexts.Clear();
            DrawnButtons.Clear();
            activeClick = pendingClick;
            activeSkip = pendingSkip;
            pendingClick = null;
            nextControlName = null;
            changed = false;
        }

        internal static bool TakeClick(string label)
        {
            if (activeClick == null || !string.Equals(activeClick, label ?? string.Empty, StringComparison.Ordinal)) return false;
            if (activeSkip-- > 0) return false;
            activeClick = null;
            LastClickTaken = true;
            changed = true;
            return true;
        }

        internal static string TakeControlName()
        {
            var n = nextControlName;
            nextControlName = null;
            return n;
        }

        /// <summary>Typed text goes to the focused control, or to every text field when none has focus.</summary>
        internal static string ApplyTyping(string text, string controlName)
        {
            if (focusedControl != null && !string.Equals(focusedControl, controlName, StringComparison.Ordinal)) return text ?? string.Empty;
            var result = new System.Text.StringBuilder(text ?? string.Empty);
            foreach (char c in Input.inputString ?? string.Empty)
            {
                if (c == '\b') { if (result.Length > 0) result.Length--; }
                else if (c != '\n' && c != '\r') result.Append(c);
            }
            if (result.ToString() != (text ?? string.Empty)) changed = true;
            return result.ToString();
        }

        public static GUISkin skin
        {
            // Unity returns its built-in skin here, while this stub creates an empty GUISkin on
            // first read, with plain default styles.
            get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => defaultSkin = value;
        }

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// In Unity GUI.changed is public, while here it is internal and is set only by a taken
        /// click or by typing that alters a text field.
        /// </summary>
        internal static bool changed { get; set; }

        public static void SetNextControlName(string name) => nextControlName = name;
        public static void FocusControl(string name) => focusedControl = string.IsNullOrEmpty(name) ? null : name;

        internal static string TextOf(GUIContent content) => content?.text ?? string.Empty;
        public static void Label(Rect position, string text, GUIStyle style) => DrawnTexts.Add(text ?? string.Empty);
        internal static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) DrawnTexts.Add(text); }
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static void Box(Rect position, GUIContent content) => Box(position, TextOf(content));

        internal static bool ButtonCore(string text)
        {
            TakeControlName();
            DrawnButtons.Add(text ?? string.Empty);
            // Unity's button returns true when the mouse is released over it, while here it is
            // true only when its label matches the click armed by ClickLabel. While GUI.enabled is
            // false the click is not taken, so it stays armed for a later button with that label
            // in the same pass.
            return enabled && TakeClick(text);
        }

        internal static bool ToggleCore(bool value, string text)
        {
            TakeControlName();
            DrawnButtons.Add(text ?? string.Empty);
            return enabled && TakeClick(text) ? !value : value;
        }

        /// <summary>
        /// Empty here, so nothing is drawn, unlike Unity's GUI.DrawTexture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(text ?? string.Empty);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(text ?? string.Empty);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.ButtonCore(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.ToggleCore(value, text);

        /// <summary>
        /// Unity edits the text from keyboard events on the focused field, while this stub applies
        /// Input.inputString on every pass, and to every field when nothing has focus.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.enabled ? GUI.ApplyTyping(text, GUI.TakeControlName()) : text;

        /// <summary>
        /// Returns the value unchanged, so the slider never moves here, while in Unity dragging it
        /// returns a new value between leftValue and rightValue.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>
        /// The scroll position passes through unchanged, while Unity returns the position the user
        /// scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        /// <summary>
        /// The options are created, but every GUILayout call here ignores them, while Unity sizes
        /// controls by them.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.FixedHeight, height);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchHeight, expand);
    }
}
