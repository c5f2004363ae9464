/*
 * Pairs one timestamp with a fixed-size array of channel values. The array is created once with
 * channelsCount zeros and can only be filled in place, not replaced. A negative count throws
 * OverflowException, and an unset Timestamp holds zero seconds and zero fractions.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Data
{
    /// <summary>
    /// Defines a measurement consisting of a timestamp and values of channels.
    /// </summary>
    public class Measurement
    {
        public Measurement(int channelsCount)
        {
            ChannelValues = new double[channelsCount];
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        public NtpTimeStamp Timestamp { get; set; }

        /// <summary>
        /// Gets the values of the channels.
        /// </summary>
        /// <remarks>
        /// The number of values corresponds to the number of channels.
        /// </remarks>
        public double[] ChannelValues { get; }
    }
}
