using System;

namespace Skald.Server
{
    // Long runs alive: a line at each milestone, reset on death. Streaks count world time rather
    // than wall time, so the days reported are in-game days.
    internal static class Streaks
    {
        public static readonly int[] Milestones = { 5, 10, 20, 30, 50, 75, 100 };

        private static readonly string[] Lines =
        {
            "{player} has survived {dayspan} without dying. Something out there is taking notes.",
            "{dayspan}, and {player} is still breathing. Valheim considers this an oversight.",
            "{player}: {dayspan} without a death. The crows are getting impatient.",
            "{player} has gone {dayspan} without dying. Every creature in the Tenth World is now very interested."
        };

        public static int Days(double worldSeconds, double dayLength)
        {
            return dayLength > 0 ? (int)Math.Floor(worldSeconds / dayLength) : 0;
        }

        // Banks the world time and returns a line when a new milestone has been passed, otherwise null.
        public static string Advance(PlayerRecord rec, double worldDelta, double dayLength)
        {
            if (worldDelta <= 0)
            {
                return null;
            }

            rec.StreakWorldSeconds += worldDelta;
            if (rec.StreakWorldSeconds > rec.BestStreakWorldSeconds)
            {
                rec.BestStreakWorldSeconds = rec.StreakWorldSeconds;
            }

            int days = Days(rec.StreakWorldSeconds, dayLength);
            int milestone = 0;
            foreach (int m in Milestones)
            {
                if (days >= m && m > rec.StreakMilestone)
                {
                    milestone = m;
                }
            }
            if (milestone == 0)
            {
                return null;
            }

            rec.StreakMilestone = milestone;
            return Phrases.Fill(Phrases.Pick("streak", Lines), rec.Name, null, 0, milestone);
        }

        // Resets the streak and returns how many days it lasted.
        public static int End(PlayerRecord rec, double dayLength)
        {
            int days = Days(rec.StreakWorldSeconds, dayLength);
            rec.StreakWorldSeconds = 0;
            rec.StreakMilestone = 0;
            return days;
        }
    }
}
