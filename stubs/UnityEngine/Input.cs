// Stand-in for the engine's Input and Time: the host presses keys (down for exactly one frame) and
// advances the clock each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly object s_lock = new object();
        static HashSet<KeyCode> s_queued = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { lock (s_lock) return s_down.Contains(key); }
        public static bool GetKey(KeyCode key) => GetKeyDown(key);

        /// <summary>Host: the key goes down on the next frame, and up after it.</summary>
        public static void Press(KeyCode key) { lock (s_lock) s_queued.Add(key); }

        /// <summary>Host: called at the start of every frame.</summary>
        public static void NextFrame()
        {
            lock (s_lock) { s_down = s_queued; s_queued = new HashSet<KeyCode>(); }
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;

        /// <summary>Host: advances the clock by one frame of dt seconds.</summary>
        public static void Advance(float dt)
        {
            deltaTime = dt;
            realtimeSinceStartup += dt;
            time += dt;
        }
    }
}
