/*
 * Converts a number of seconds to a TimeSpan through whole ticks and rewraps any conversion
 * failure as a plain Exception.
 */
using System;

namespace Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter
{
    internal class Time
    {
        public static TimeSpan FromSeconds(Double seconds)
        {
            try
            {
                // For example, 1.5 seconds becomes 15,000,000 ticks; NaN or out-of-range values
                // throw here because the cast is checked.
                return TimeSpan.FromTicks(checked((long)(seconds * TimeSpan.TicksPerSecond)));
            }
            catch (Exception ex)
            {
                throw new Exception($"Could not set timespan value. Error: {ex.Message}");
            }
        }
    }
}
