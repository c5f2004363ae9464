/*
 * MeasurementStartTime is a plain double, and this code gives it no unit or reference point.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities
{
    /// <summary>
    /// Can be used by plugins to receive settings during preparations phase
    /// </summary>
    public class PreparationsModel
    {
        public double MeasurementStartTime { get; set; }
    }
}
