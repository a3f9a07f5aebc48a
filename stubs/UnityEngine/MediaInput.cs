// Plain stand-in for the Unity engine (not the real thing): the old Input class, with key state that tests and the example set.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        Alpha0 = 48,
        A = 97, B, D = 100, E, J = 106, K, L, R = 114, S, U = 117, W = 119,
        RightAlt = 307, LeftAlt,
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
