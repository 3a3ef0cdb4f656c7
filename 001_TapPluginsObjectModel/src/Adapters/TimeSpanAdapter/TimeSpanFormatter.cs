using System;
using System.Collections.Generic;
using System.Globalization;

namespace Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter
{
    /// <summary>
    /// Writes a duration as its days, hours, minutes and seconds, e.g. "1 h 30 min" or "1.5 s";
    /// durations under a second are written in milliseconds. TimeSpanParser reads every form back.
    /// </summary>
    internal static class TimeSpanFormatter
    {
        // Unit names for days, hours, minutes, seconds and milliseconds at each verbosity.
        static readonly Dictionary<FormatVerbosities, string[]> units = new Dictionary<FormatVerbosities, string[]>
        {
            [FormatVerbosities.SuperBrief] = new[] { "d", "h", "m", "s", "ms" },
            [FormatVerbosities.Brief] = new[] { "d", "h", "m", "s", "ms" },
            [FormatVerbosities.Normal] = new[] { "d", "h", "min", "s", "ms" },
            [FormatVerbosities.Verbose] = new[] { "days", "hours", "minutes", "seconds", "milliseconds" },
        };

        public static string Format(TimeSpan timeSpan, FormatVerbosities verbosity = FormatVerbosities.Normal)
        {
            if (timeSpan < TimeSpan.Zero)
                return "-" + Format(timeSpan.Negate(), verbosity);
            var names = units[verbosity];
            var separator = verbosity == FormatVerbosities.SuperBrief ? "" : " ";
            if (timeSpan < TimeSpan.FromSeconds(1))
                return Part(timeSpan.Ticks / (double)TimeSpan.TicksPerMillisecond, names[4], separator).TrimEnd();

            var parts = new List<string>();
            if (timeSpan.Days > 0) parts.Add(Part(timeSpan.Days, names[0], separator));
            if (timeSpan.Hours > 0) parts.Add(Part(timeSpan.Hours, names[1], separator));
            if (timeSpan.Minutes > 0) parts.Add(Part(timeSpan.Minutes, names[2], separator));
            var seconds = (timeSpan.Ticks % TimeSpan.TicksPerMinute) / (double)TimeSpan.TicksPerSecond;
            if (seconds > 0) parts.Add(Part(seconds, names[3], separator));
            return string.Join(separator, parts);
        }

        static string Part(double value, string unit, string separator) =>
            Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture) + separator + unit;
    }
}
