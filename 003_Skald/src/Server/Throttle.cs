using System.Collections.Generic;

namespace Skald.Server
{
    // Rate limiting for packets that arrive from the other side, per sender and kind. Allow returns
    // false while a packet of the same kind from the same sender is too recent.
    internal static class Throttle
    {
        public const float Hello = 2f;
        public const float Report = 2f;
        public const float Death = 10f;
        public const float Kill = 0.5f;
        public const float Boss = 10f;
        public const float Command = 1f;
        public const float Panel = 0.5f;

        private static readonly Dictionary<string, float> Last = new Dictionary<string, float>();

        public static bool Allow(long sender, string kind, float minSeconds)
        {
            if (Last.Count > 2000)
            {
                Last.Clear();
            }

            string key = kind + ":" + sender;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (Last.TryGetValue(key, out float prev) && now - prev < minSeconds)
            {
                return false;
            }
            Last[key] = now;
            return true;
        }

        public static void Reset()
        {
            Last.Clear();
        }
    }
}
