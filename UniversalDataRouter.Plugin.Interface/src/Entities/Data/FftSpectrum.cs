/*
 * Holds spectrum data. Spectrum starts as an empty array rather than null, and
 * NumberOfSpectrumPoints is set separately from the array length.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Data
{
    /// <summary>
    /// Defines the FFT spectrum.
    /// </summary>
    public class FftSpectrum
    {
        public double FrequencyResolution { get; set; }

        public int NumberOfSpectrumPoints { get; set; }

        public double[] Spectrum { get; set; } = new double[0];
    }
}
