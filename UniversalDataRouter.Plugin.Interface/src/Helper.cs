/*
 * Converts second counts as doubles into .NET DateTime ticks, either as a plain duration or as an
 * absolute UTC instant measured from one of two fixed epochs.
 */
using System;

namespace UniversalDataRouter.Plugin.Interface
{
    public static class Helper
    {
        /// <summary>
        /// Tick offsets of the two UTC epochs; adding a duration in ticks to one of them gives an
        /// absolute tick value usable with DateTime.
        /// </summary>
        private static readonly long _TicksUntil1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        private static readonly long _TicksUntil2000 = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        ///     Get time of seconds since start as ticks.
        /// </summary>
        /// <param name="time">Time as seconds.</param>
        /// <returns>Time as ticks.</returns>
        public static long TimeAsTicks(double time)
        {
            // A tick is 100 ns, so one second is 10,000,000 ticks. For example, 1.5 s gives
            // 15,000,000. The cast drops any fraction of a tick.
            return (long)(time * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        ///     Get time of seconds since 1970 as ticks.
        /// </summary>
        /// <param name="time">Time as seconds since 1970.</param>
        /// <returns>Time as ticks.</returns>
        public static long TimeSince1970AsTicks(double time)
        {
            // Example: 0 s gives exactly the Unix epoch's ticks, and 1.5 s gives those ticks plus
            // 15,000,000.
            return TimeAsTicks(time) + _TicksUntil1970;
        }

        /// <summary>
        ///     Get time of seconds since 2000 as ticks.
        /// </summary>
        /// <param name="time">Time as seconds since 2000.</param>
        /// <returns>Time as ticks.</returns>
        public static long TimeSince2000AsTicks(double time)
        {
            return TimeAsTicks(time) + _TicksUntil2000;
        }
    }
}
