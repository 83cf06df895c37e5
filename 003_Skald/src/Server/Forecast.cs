/*
 * Fits a least-squares line to time-stamped values and turns it into a growth rate and an estimate
 * of when a threshold will be crossed. Linear fills a ForecastResult; Growth and Describe only
 * read that result and turn it into short phrases, and both give the same not-enough-history text
 * whenever Enough is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Skald.Server
{
    // Fit a straight line to timestamped readings and say where it is heading.
    internal static class Forecast
    {
        // Two days of at least a dozen spread-out readings, before the slope means
        // anything - a handful of hours of warmup says how the world just began,
        // not where it is going.
        public const int MinPoints = 12;
        public const double MinSpanDays = 2.0;

        // Least squares over (unix seconds, value).
        public static ForecastResult Linear(IList<KeyValuePair<long, double>> points, double threshold)
        {
            ForecastResult f = new ForecastResult();
            f.DaysUntil = double.PositiveInfinity;
            if (points == null || points.Count == 0)
            {
                return f;
            }

            long first = points[0].Key;
            long last = points[points.Count - 1].Key;
            f.Latest = points[points.Count - 1].Value;
            f.SpanDays = (last - first) / 86400.0;
            if (points.Count < MinPoints || f.SpanDays < MinSpanDays)
            {
                return f;
            }

            double n = points.Count;
            double sumX = 0;
            double sumY = 0;
            double sumXX = 0;
            double sumXY = 0;
            foreach (KeyValuePair<long, double> p in points)
            {
                double x = (p.Key - first) / 86400.0; // days since the first reading
                double y = p.Value;
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
            }

            // This is zero when every x is the same; the guard then leaves Enough false.
            double denominator = n * sumXX - sumX * sumX;
            if (Math.Abs(denominator) < 1e-9)
            {
                return f;
            }

            f.Enough = true;
            // Example: twelve or more evenly spaced readings rising from 100 on day 0 to 300 on
            // day 4 give a slope of 50 per day. With a threshold of 500 and Latest 300, DaysUntil
            // is 200 / 50 = 4.
            f.SlopePerDay = (n * sumXY - sumX * sumY) / denominator;

            // Being at or over the threshold counts as reached whatever the slope. A flat or
            // falling slope leaves DaysUntil at infinity.
            if (f.Latest >= threshold)
            {
                f.DaysUntil = 0;
            }
            else if (f.SlopePerDay > 1e-6)
            {
                f.DaysUntil = (threshold - f.Latest) / f.SlopePerDay;
            }

            return f;
        }

        public static string Growth(ForecastResult f)
        {
            if (!f.Enough)
            {
                return "not enough history yet (needs about 2 days of samples)";
            }
            if (f.SlopePerDay < 1.0)
            {
                return "holding steady";
            }
            // Rounds first, then formats N0 with invariant grouping, so 1234.6 gives "about 1,235
            // new objects a day".
            return "about " + Math.Round(f.SlopePerDay).ToString("N0", CultureInfo.InvariantCulture) + " new objects a day";
        }

        public static string Describe(ForecastResult f)
        {
            if (!f.Enough)
            {
                return "not enough history yet (needs about 2 days of samples)";
            }
            if (f.DaysUntil <= 0)
            {
                return "already past it";
            }
            if (double.IsInfinity(f.DaysUntil))
            {
                return "not rising, so no limit in sight";
            }
            if (f.DaysUntil < 14)
            {
                return "about " + Phrases.Plural((int)Math.Round(f.DaysUntil), "day");
            }
            // Weeks are rounded, so 40 days gives 40 / 7 ≈ 5.7, about 6 weeks; 182 days or more is
            // reported as more than 6 months.
            if (f.DaysUntil < 182)
            {
                return "about " + Phrases.Plural((int)Math.Round(f.DaysUntil / 7.0), "week");
            }
            return "more than 6 months";
        }
    }
}
