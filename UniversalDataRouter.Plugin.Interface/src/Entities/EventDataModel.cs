namespace UniversalDataRouter.Plugin.Interface.Entities
{
    /// <summary>
    /// Example base class for event specific data - for documentation purpose only
    /// Implement required event data like below:
    /// <code>
    /// public class PreparationEventData : EventDataModel
    /// {
    ///     public double SampleTimeDiffInMs { get; set; }
    /// }
    /// </code>
    /// </summary>
    public class EventDataModel
    {
    }

}
