// Stand-in for UnityEngine.Input and KeyCode (key and scroll state come from the host's Simulate* calls; "down" and scroll last one frame).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Previous = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static float _pendingScroll;

        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool anyKeyDown => Down.Count > 0;
        public static bool GetKey(KeyCode key) => Previous.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Presses (held = true) or releases a key; takes effect from the next frame.</summary>
        public static void SimulateKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }

        /// <summary>Scrolls the wheel by y notches (positive = up) during the next frame.</summary>
        public static void SimulateScroll(float y) => _pendingScroll += y;

        internal static void BeginFrame()
        {
            Down.Clear();
            foreach (var k in Held)
            {
                if (!Previous.Contains(k)) Down.Add(k);
            }
            Previous.Clear();
            Previous.UnionWith(Held);
            mouseScrollDelta = new Vector2(0f, _pendingScroll);
            _pendingScroll = 0f;
        }
    }

    /// <summary>
    /// Members count up from zero here, so their numbers differ from Unity's (where A is 97 and
    /// Mouse0 is 323); code that casts ints or chars to KeyCode, or stores the number, gets other
    /// keys.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space,
        Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote,
        LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus,
        KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End,
        PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock, CapsLock, ScrollLock, RightShift, LeftShift, RightControl,
        LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows,
        RightWindows, AltGr, Help, Print, SysReq, Break, Menu,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
