/*
 * Turns duration text into a TimeSpan. The text is split into number–unit pairs, each number is
 * scaled by its unit's length in seconds, and the pairs are summed; one leading minus negates the
 * total.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter
{
    /// <summary>
    /// Reads a duration such as "1.5 h 30min", "2 days" or "250 ms" (a bare number is seconds);
    /// the inverse of TimeSpanFormatter. Unknown units and empty text throw FormatException.
    /// </summary>
    internal static class TimeSpanParser
    {
        static double SecondsPer(string unit)
        {
            switch (unit.ToLowerInvariant())
            {
                // Units are lowered before matching, and an empty unit means seconds, so a bare
                // "5" is 5 s.
                case "": case "s": case "sec": case "secs": case "second": case "seconds": return 1;
                case "ms": case "millisecond": case "milliseconds": return 1e-3;
                case "us": case "µs": case "microsecond": case "microseconds": return 1e-6;
                case "m": case "min": case "mins": case "minute": case "minutes": return 60;
                case "h": case "hour": case "hours": return 3600;
                case "d": case "day": case "days": return 86400;
                default: throw new FormatException($"Unknown time unit '{unit}'.");
            }
        }

        public static TimeSpan Parse(string text)
        {
            var trimmed = (text ?? "").Trim();
            bool negative = trimmed.StartsWith("-");
            // The minus applies to the whole sum: "-1 h 30 min" gives -5400 s.
            if (negative) trimmed = trimmed.Substring(1);
            var parts = NumberUnitSplitter.Split(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (parts.Count == 0)
                throw new FormatException("Missing number");
            // For "1.5 h 30min": 1.5 × 3600 + 30 × 60 = 7200 s.
            var seconds = parts.Sum(p => p.Item1 * SecondsPer(p.Item2));
            return Time.FromSeconds(negative ? -seconds : seconds);
        }
    }
}
