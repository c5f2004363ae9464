/*
 * Named result of a calculation on a topic item. Result is untyped, so any value or object can be
 * stored and serialized.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.TopicPayload
{
    /// <summary>
    /// Calc type
    /// </summary>
    public class TopicCalcItemModel
    {
        /// <summary>
        /// Calc item name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Calc type
        /// </summary>
        public string Type { get; set; }

        public object Result { get; set; }
    }
}
