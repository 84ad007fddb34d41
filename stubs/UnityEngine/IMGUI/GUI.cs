// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event, Font): calls return their inputs; the host clicks buttons by label and reads the drawn texts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum FocusType { Passive = 2, Keyboard = 1 }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    /// <summary>The event of the current OnGUI pass, made from the frame's input.</summary>
    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public string commandName { get; set; } = string.Empty;

        public static Event current { get; set; } = new Event();

        public void Use() => type = EventType.Used;

        /// <summary>The event for a pass: the first key pressed this frame, else a mouse press, else Repaint.</summary>
        internal static Event FromInput()
        {
            var e = new Event();
            var mouse = Input.mousePosition;
            e.mousePosition = new Vector2(mouse.x, Screen.height - mouse.y);
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) e.modifiers |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) e.modifiers |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) e.modifiers |= EventModifiers.Alt;
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b)) { e.type = EventType.MouseDown; e.button = b; e.clickCount = 1; return e; }
            }
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || key >= KeyCode.Mouse0) continue;
                if (Input.GetKeyDown(key))
                {
                    e.type = EventType.KeyDown;
                    e.keyCode = key;
                    string typed = Input.inputString;
                    if (!string.IsNullOrEmpty(typed)) e.character = typed[0];
                    return e;
                }
            }
            e.type = EventType.Repaint;
            return e;
        }
    }

    [Serializable]
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public string text { get; set; } = string.Empty;
        public Texture image { get; set; }
        public string tooltip { get; set; } = string.Empty;

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? string.Empty; }
        public GUIContent(string text, string tooltip) { this.text = text ?? string.Empty; this.tooltip = tooltip ?? string.Empty; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? string.Empty; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? string.Empty; this.image = image; this.tooltip = tooltip ?? string.Empty; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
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
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background, scaledBackgrounds = scaledBackgrounds };
    }

    /// <summary>Text and box settings; CalcSize estimates a size from the text length and font size.</summary>
    [Serializable]
    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle { name = "none" };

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
            clipping = other.clipping;
            imagePosition = other.imagePosition;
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

        public string name { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            string text = content?.text ?? string.Empty;
            int longest = 0, lines = 1, run = 0;
            foreach (char c in text)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                run++;
                if (run > longest) longest = run;
            }
            float w = fixedWidth > 0f ? fixedWidth : longest * size * 0.6f + padding.left + padding.right;
            float h = fixedHeight > 0f ? fixedHeight : lines * lineHeight + padding.top + padding.bottom;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;

        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalSlider { get; set; } = new GUIStyle { name = "verticalslider" };
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle { name = "verticalsliderthumb" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        public GUIStyle FindStyle(string styleName)
        {
            foreach (var s in new[] { box, button, label, textField, textArea, toggle, window, horizontalSlider, verticalSlider, scrollView })
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (var s in customStyles)
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public int lineHeight => (int)(fontSize * 1.2f);
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontSize = size, fontNames = fontnames ?? new string[0] };
        public static string[] GetOSInstalledFontNames() => new string[0];
        public bool HasCharacter(char c) => true;
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = string.Empty;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint;
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => screenPoint;
        public static void ExitGUI() { }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
        public static int GetControlID(FocusType focus) => 0;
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
        public static List<string> DrawnButtons { get; } = new List<string>();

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
        public static void BeginPass()
        {
            DrawnTexts.Clear();
            DrawnButtons.Clear();
            activeClick = pendingClick;
            activeSkip = pendingSkip;
            pendingClick = null;
            nextControlName = null;
            changed = false;
            Event.current = Event.FromInput();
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
            get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => defaultSkin = value;
        }

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = string.Empty;

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => focusedControl ?? string.Empty;
        public static void FocusControl(string name) => focusedControl = string.IsNullOrEmpty(name) ? null : name;
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }

        internal static string TextOf(GUIContent content) => content?.text ?? string.Empty;

        public static void Label(Rect position, string text) => DrawnTexts.Add(text ?? string.Empty);
        public static void Label(Rect position, string text, GUIStyle style) => DrawnTexts.Add(text ?? string.Empty);
        public static void Label(Rect position, GUIContent content) => DrawnTexts.Add(TextOf(content));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => DrawnTexts.Add(TextOf(content));
        public static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) DrawnTexts.Add(text); }
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static void Box(Rect position, GUIContent content) => Box(position, TextOf(content));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Box(position, TextOf(content));

        public static bool Button(Rect position, string text) => ButtonCore(text);
        public static bool Button(Rect position, string text, GUIStyle style) => ButtonCore(text);
        public static bool Button(Rect position, GUIContent content) => ButtonCore(TextOf(content));
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ButtonCore(TextOf(content));
        public static bool RepeatButton(Rect position, string text) => ButtonCore(text);

        internal static bool ButtonCore(string text)
        {
            TakeControlName();
            DrawnButtons.Add(text ?? string.Empty);
            return enabled && TakeClick(text);
        }

        internal static bool ToggleCore(bool value, string text)
        {
            TakeControlName();
            DrawnButtons.Add(text ?? string.Empty);
            return enabled && TakeClick(text) ? !value : value;
        }

        public static bool Toggle(Rect position, bool value, string text) => ToggleCore(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => ToggleCore(value, text);
        public static bool Toggle(Rect position, bool value, GUIContent content) => ToggleCore(value, TextOf(content));

        public static string TextField(Rect position, string text) => enabled ? ApplyTyping(text, TakeControlName()) : text;
        public static string TextField(Rect position, string text, int maxLength) => Clip(TextField(position, text), maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text);
        public static string TextArea(Rect position, string text) => TextField(position, text);
        public static string PasswordField(Rect position, string password, char maskChar) => TextField(position, password);

        internal static string Clip(string s, int maxLength) => maxLength > 0 && s.Length > maxLength ? s.Substring(0, maxLength) : s;

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        public static int Toolbar(Rect position, int selected, string[] texts) => SelectionCore(selected, texts);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => SelectionCore(selected, texts);

        internal static int SelectionCore(int selected, string[] texts)
        {
            TakeControlName();
            if (texts == null) return selected;
            for (int i = 0; i < texts.Length; i++)
            {
                DrawnButtons.Add(texts[i] ?? string.Empty);
                if (enabled && TakeClick(texts[i])) selected = i;
            }
            return selected;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, string text) { if (!string.IsNullOrEmpty(text)) DrawnTexts.Add(text); }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }

        public delegate void WindowFunction(int id);

        /// <summary>Draws the window's contents at once (its title counts as drawn text).</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            if (!string.IsNullOrEmpty(text)) DrawnTexts.Add(text);
            func?.Invoke(id);
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        private static string TextOf(GUIContent content) => content?.text ?? string.Empty;

        public static void Label(string text, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(text ?? string.Empty);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(text ?? string.Empty);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(TextOf(content));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.DrawnTexts.Add(TextOf(content));
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { if (!string.IsNullOrEmpty(text)) GUI.DrawnTexts.Add(text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(text, options);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => Box(TextOf(content), options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Box(TextOf(content), options);
        public static void Box(Texture image, params GUILayoutOption[] options) { }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.ButtonCore(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.ButtonCore(TextOf(content));
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.ButtonCore(TextOf(content));
        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.ButtonCore(string.Empty);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.ButtonCore(text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.ToggleCore(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ToggleCore(value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.ToggleCore(value, TextOf(content));

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.enabled ? GUI.ApplyTyping(text, GUI.TakeControlName()) : text;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Clip(TextField(text, options), maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => TextField(text, maxLength, options);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextField(text, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, options);
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => TextField(password, options);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static float VerticalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.SelectionCore(selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUI.SelectionCore(selected, texts);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text) { if (!string.IsNullOrEmpty(text)) GUI.DrawnTexts.Add(text); }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect, text);
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(id, screenRect, func, text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.FixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchWidth, expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.StretchHeight, expand);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => new Rect(0f, 0f, 1f, 1f);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { var s = style?.CalcSize(content) ?? Vector2.zero; return new Rect(0f, 0f, s.x, s.y); }
    }
}
