/*
 * Sample value types; Unknown is 0, which is the default when unset.
 */
namespace UniversalDataRouter.Plugin.Interface.Entities.Enums
{
    public enum DataType
    {
        Unknown,
        Double,
        Float
    }
}
