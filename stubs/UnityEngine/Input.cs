// Stand-in for Unity: the legacy Input class, KeyCode and Cursor. Nothing is read from a device: the
// host queues the user's commands through UnityEngine.StandIn.UserInput, and each frame starts by
// turning them into the key, button, mouse and axis state that Input answers with (see GuiHost.cs).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Key codes with the names and numbers Unity gives them (saved bindings store the number).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    public static class Input
    {
        // The state of this frame, set by InputBeginFrame (GuiHost.cs). Mouse buttons are kept as Mouse0..Mouse6.
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        /// <summary>Mouse position on screen, top-left origin (as GUI and the player's `mouse X Y` count).</summary>
        internal static Vector2 s_MouseTopLeft = new Vector2(960f, 540f);
        internal static Vector2 s_Look;
        internal static Vector2 s_Scroll;

        internal static void ResetState()
        {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear();
            s_MouseTopLeft = new Vector2(Screen.width / 2f, Screen.height / 2f);
            s_Look = Vector2.zero; s_Scroll = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;

        /// <summary>Bottom-left origin, as Unity gives it.</summary>
        public static Vector3 mousePosition => new Vector3(s_MouseTopLeft.x, Screen.height - s_MouseTopLeft.y, 0f);

        /// <summary>The default input axes: no smoothing, so GetAxis answers as GetAxisRaw.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Pair(KeyCode.D, KeyCode.RightArrow) - Pair(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.UpArrow) - Pair(KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return s_Look.x;
                case "Mouse Y": return s_Look.y;
                case "Mouse ScrollWheel": return s_Scroll.y * 0.1f;
                // Here an axis name that is not listed gives 0, whereas Unity throws an
                // ArgumentException for an axis that is not set up in its input settings.
                default: return 0f;
            }
        }
        static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        public static bool GetButton(string buttonName) => Button(buttonName, s_Held);
        public static bool GetButtonDown(string buttonName) => Button(buttonName, s_Down);
        static bool Button(string name, HashSet<KeyCode> set)
        {
            switch (name)
            {
                case "Jump": return set.Contains(KeyCode.Space);
                case "Fire1": return set.Contains(KeyCode.Mouse0) || set.Contains(KeyCode.LeftControl);
                case "Fire2": return set.Contains(KeyCode.Mouse1) || set.Contains(KeyCode.LeftAlt);
                case "Fire3": return set.Contains(KeyCode.Mouse2) || set.Contains(KeyCode.LeftShift);
                case "Submit": return set.Contains(KeyCode.Return) || set.Contains(KeyCode.KeypadEnter);
                case "Cancel": return set.Contains(KeyCode.Escape);
                // Here a button name that is not listed gives false, whereas Unity throws an
                // ArgumentException for a button that is not set up in its input settings.
                default: return false;
            }
        }
    }

    /// <summary>Key names as Unity's Input.GetKey(string) takes them ("space", "left shift", "a", "1", "[1]", "mouse 0" …), for the host's commands.</summary>
    internal static class KeyNames
    {
        internal static KeyCode Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Input Key named:  is unknown");
            string n = name.Trim().ToLowerInvariant();
            if (n.Length == 1)
            {
                char c = n[0];
                if (c >= 'a' && c <= 'z') return KeyCode.A + (c - 'a');
                if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
                if (c < 128) return (KeyCode)c;
            }
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int b) && b >= 0 && b <= 6) return KeyCode.Mouse0 + b;
            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "left cmd": return KeyCode.LeftCommand;
                case "right cmd": return KeyCode.RightCommand;
                case "enter": return KeyCode.KeypadEnter;
                case "page up": return KeyCode.PageUp;
                case "page down": return KeyCode.PageDown;
                case "caps lock": return KeyCode.CapsLock;
                case "numlock": return KeyCode.Numlock;
                case "scroll lock": return KeyCode.ScrollLock;
            }
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    /// <summary>
    /// Unity's CursorLockMode also has Confined, which this enum lacks.
    /// </summary>
    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
