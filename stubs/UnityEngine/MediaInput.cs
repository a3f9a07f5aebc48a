// Plain stand-in for the Unity engine (not the real thing): the old Input class, with key state that tests and the example set.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>
    /// Keys are held while set down with the stand-in's SetKey. A press is read the way the engine
    /// samples input at the start of a frame: GetKeyDown is true during the one frame after the
    /// press (Time.frameCount + 1 at the time of SetKey); GetKey is true from the press on.
    /// </summary>
    public static class Input
    {
        static readonly Dictionary<KeyCode, int> _down = new Dictionary<KeyCode, int>();

        /// <summary>Stand-in only: press (true) or release (false) a key.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down) _down.Remove(key);
            else if (!_down.ContainsKey(key)) _down[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => _down.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => _down.TryGetValue(key, out var f) && f == Time.frameCount;
    }
}
