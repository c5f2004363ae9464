/*
 * Mutable pair of double coordinates, both zero by default.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Data
{
    /// <summary>
    /// Defines a two dimensional point.
    /// </summary>
    public class Point
    {
        public double X { get; set; }

        public double Y { get; set; }
    }
}
