// Stand-in for UnityEngine's input, cursor, screen and application state: plain fields that whoever
// plays the host sets (keys held or pressed this frame, batch mode). Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324
    }

    public static class Input
    {
        /// <summary>Keys held down now (the host's player sets these).</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        /// <summary>Keys that went down this frame; the frame loop clears them after the frame.</summary>
        public static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode;
    }
}
