namespace Skald.Server
{
    // A player who has not been online for a while and comes back gets one line, on join, saying how
    // long the world went on without them. Called before this login's LastSeen is written.
    internal static class Returns
    {
        private static readonly string[] Lines =
        {
            "{player} returns after {dayspan} away. Things died in the meantime.",
            "{player} is back after {dayspan}. The world did not wait.",
            "After {dayspan}, {player} crawls back to Valheim. The graves were getting lonely.",
            "{player} has returned, {dayspan} late. The trolls kept the seat warm."
        };

        public static string Check(PlayerRecord rec, long nowUnix, double thresholdDays)
        {
            if (rec.LastSeen <= 0)
            {
                return null;
            }
            double days = (nowUnix - rec.LastSeen) / 86400.0;
            if (days < thresholdDays)
            {
                return null;
            }
            int shown = System.Math.Max(1, (int)System.Math.Floor(days));
            return Phrases.Fill(Phrases.Pick("return", Lines), rec.Name, null, 0, shown);
        }
    }
}
