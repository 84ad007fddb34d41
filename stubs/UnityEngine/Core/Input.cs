// Stand-in for UnityEngine.Input (legacy input manager): a state the host and tests set, with edges computed per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334,
        JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        // Host-side pending state (what is physically held) and queued presses, applied at the start of each frame.
        static readonly HashSet<KeyCode> s_Physical = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool down)> s_Queue = new List<(KeyCode, bool)>();
        // Frame state the game reads.
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static Vector3 s_MousePosition, s_PendingMousePosition, s_LastMousePosition;
        static Vector2 s_Scroll, s_PendingScroll;
        static string s_InputString = "", s_PendingInputString = "";
        static Touch[] s_Touches = Array.Empty<Touch>();
        static Touch[] s_PendingTouches;
        static float s_AxisH, s_AxisV;

        // ---------------------------------------------------------------- host/test setters
        /// <summary>Presses or releases a key (mouse buttons are KeyCode.Mouse0..6). Each change shows as one edge in a later frame.</summary>
        public static void SetKey(KeyCode key, bool down) { s_Queue.Add((key, down)); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetMousePosition(Vector3 position) { s_PendingMousePosition = position; }
        /// <summary>Scroll delta reported during the next frame only.</summary>
        public static void SetMouseScroll(Vector2 delta) { s_PendingScroll = delta; }
        /// <summary>Characters typed, reported by inputString during the next frame only.</summary>
        public static void SetInputString(string text) { s_PendingInputString = (s_PendingInputString ?? "") + (text ?? ""); }

        /// <summary>Called by the player loop at the start of a frame: applies one queued change per key and computes edges.</summary>
        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            var changed = new HashSet<KeyCode>();
            var rest = new List<(KeyCode, bool)>();
            foreach (var (key, down) in s_Queue)
            {
                if (changed.Contains(key)) { rest.Add((key, down)); continue; }
                bool held = s_Held.Contains(key);
                if (down == held) continue;
                changed.Add(key);
                if (down) { s_Held.Add(key); s_Down.Add(key); }
                else { s_Held.Remove(key); s_Up.Add(key); }
            }
            s_Queue.Clear();
            s_Queue.AddRange(rest);

            s_LastMousePosition = s_MousePosition;
            s_MousePosition = s_PendingMousePosition;
            s_Scroll = s_PendingScroll;
            s_PendingScroll = new Vector2(0f, 0f);
            s_InputString = s_PendingInputString ?? "";
            s_PendingInputString = "";
            if (s_PendingTouches != null) { s_Touches = s_PendingTouches; s_PendingTouches = null; }

            float dt = Time.unscaledDeltaTime;
            s_AxisH = Smooth(s_AxisH, RawAxis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow), dt);
            s_AxisV = Smooth(s_AxisV, RawAxis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow), dt);
        }

        internal static void Reset()
        {
            s_Physical.Clear(); s_Queue.Clear(); s_Held.Clear(); s_Down.Clear(); s_Up.Clear();
            s_MousePosition = s_PendingMousePosition = s_LastMousePosition = new Vector3(0f, 0f, 0f);
            s_Scroll = s_PendingScroll = new Vector2(0f, 0f);
            s_InputString = s_PendingInputString = "";
            s_Touches = Array.Empty<Touch>(); s_PendingTouches = null;
            s_AxisH = s_AxisV = 0f;
        }

        static float RawAxis(KeyCode pos, KeyCode pos2, KeyCode neg, KeyCode neg2)
        {
            float v = 0f;
            if (s_Held.Contains(pos) || s_Held.Contains(pos2)) v += 1f;
            if (s_Held.Contains(neg) || s_Held.Contains(neg2)) v -= 1f;
            return v;
        }

        // Input Manager defaults for keyboard axes: sensitivity 3, gravity 3, snap on.
        static float Smooth(float current, float target, float dt)
        {
            const float sensitivity = 3f, gravity = 3f;
            if (target != 0f && current != 0f && Math.Sign(target) != Math.Sign(current)) current = 0f;
            if (target == 0f)
            {
                float step = gravity * dt;
                return Math.Abs(current) <= step ? 0f : current - Math.Sign(current) * step;
            }
            float next = current + Math.Sign(target) * sensitivity * dt;
            return Math.Max(-1f, Math.Min(1f, next));
        }

        // ---------------------------------------------------------------- keys and buttons
        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// This is internal in this stub, while Input.inputString is public in Unity.
        /// </summary>
        internal static string inputString => s_InputString;

        // ---------------------------------------------------------------- axes
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return s_AxisH;
                case "Vertical": return s_AxisV;
                default: return GetAxisRaw(axisName);
            }
        }

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return RawAxis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return RawAxis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return (s_MousePosition.x - s_LastMousePosition.x) * 0.1f;
                case "Mouse Y": return (s_MousePosition.y - s_LastMousePosition.y) * 0.1f;
                case "Mouse ScrollWheel": return s_Scroll.y * 0.1f;
            }
            // Only the axes listed above exist here, so names that Unity's default Input Manager
            // defines, such as "Fire1" or "Jump", throw in this stub instead of returning a value.
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        // ---------------------------------------------------------------- mouse and touch
        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_Scroll;
        public static int touchCount => s_Touches.Length;
        public static Touch[] touches => (Touch[])s_Touches.Clone();
        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Length) throw new ArgumentException("Index out of bounds.");
            return s_Touches[index];
        }
    }
}
