/*
 * Stores a time as whole seconds plus a 32-bit binary fraction, where one fraction unit is 2^-32
 * of a second, and converts to and from nanoseconds and doubles. TimeStamp builds such values from
 * the system clock at millisecond resolution. The conversions use Convert.ToUInt32, which rounds
 * to the nearest value and throws OverflowException when a result falls outside the uint range.
 */
using System;

namespace UniversalDataRouter.Plugin.Interface.Entities.Data
{
    /// <summary>
    /// Represents a NTPv4 time stamp consisting of 32bit seconds and 32bit fractions of a second.
    /// The seconds represent the time in UTC with epoch January 1, 1900.
    /// </summary>
    /// <remarks>
    /// Internet RFC 5905 <a href="https://tools.ietf.org/html/rfc5905#section-6" />
    /// </remarks>
    public readonly struct NtpTimeStamp
    {
        public NtpTimeStamp(uint seconds, uint fractions)
        {
            Seconds = seconds;
            NtpFractions = fractions;
        }

        /// <summary>
        /// For 1,500,000,000 ns, Seconds is 1, the remaining 500,000,000 ns is 0.5 s, and 0.5 ×
        /// 2^32 gives 2147483648 fractions.
        /// </summary>
        public NtpTimeStamp(ulong nanoSeconds)
        {
            Seconds = Convert.ToUInt32(nanoSeconds / 1000000000);
            NtpFractions = Convert.ToUInt32((nanoSeconds - Convert.ToUInt64(Seconds * 1e9)) / 1e9 * Math.Pow(2, 32));
        }

        /// <summary>
        /// For 2.25, Seconds is 2, and 0.25 × 2^32 gives 1073741824 fractions.
        /// </summary>
        public NtpTimeStamp(double value)
        {
            Seconds = Convert.ToUInt32(Math.Truncate(value));
            NtpFractions = Convert.ToUInt32((value - Seconds) * Math.Pow(2, 32));
        }

        public uint Seconds { get; }

        public uint NtpFractions { get; }

        /// <summary>
        /// Maps the fractions back to nanoseconds; for example, 2147483648 becomes 500,000,000.
        /// </summary>
        public uint NanosecondFractions => Convert.ToUInt32(NtpFractionsAsDouble * 1e9);

        public double AsDouble => Seconds + NtpFractionsAsDouble;

        private double NtpFractionsAsDouble => NtpFractions * Math.Pow(2.0, -32.0);

        public string ToString(IFormatProvider provider)
        {
            return (Seconds + NtpFractionsAsDouble).ToString(provider);
        }
    }

    /// <summary>
    /// Defines methods for converting to or from a timestamp.
    /// </summary>
    public static class TimeStamp
    {
        /// <summary>
        /// Gets the current timestamp.
        /// </summary>
        public static NtpTimeStamp GetNtpTimeStampNow()
        {
            // Uses local wall-clock time, so the result differs from the UTC variant by the local
            // offset.
            long unixTimeStampMilliseconds = (DateTime.Now.Ticks - new DateTime(1970,1,1).Ticks) / TimeSpan.TicksPerMillisecond;
            return GetNtpTimeStamp(unixTimeStampMilliseconds);
        }

        /// <summary>
        /// Gets the current timestamp.
        /// </summary>
        public static NtpTimeStamp GetNtpTimeStampUtcNow()
        {
            long unixTimeStampMilliseconds = (DateTime.UtcNow.Ticks - new DateTime(1970,1,1).Ticks) / TimeSpan.TicksPerMillisecond;
            return GetNtpTimeStamp(unixTimeStampMilliseconds);
        }

        /// <summary>
        /// Seconds count from the NTP epoch, so the seconds from 1900 to the Unix epoch are added
        /// to those of the Unix milliseconds. For 1500 ms, Seconds is 2208988801, and 500 × 2^32 /
        /// 1000 gives 2147483648 fractions.
        /// </summary>
        private static NtpTimeStamp GetNtpTimeStamp(long unixTimeStampMilliseconds)
        {
            var timestamp_sec = unixTimeStampMilliseconds / 1000;
            double timestamp_fraction_sec = (unixTimeStampMilliseconds - timestamp_sec * 1000) * Math.Pow(2, 32) / 1000;

            return new NtpTimeStamp(Convert.ToUInt32(timestamp_sec + (new DateTime(1970,1,1).Ticks - new DateTime(1900,1,1).Ticks) / TimeSpan.TicksPerSecond),Convert.ToUInt32(timestamp_fraction_sec));
        }
    }
}
