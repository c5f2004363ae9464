/*
 * Identity shared by all plugins; Name also serves as the id in problems and exceptions.
 */
namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IPlugin
    {
        string Name { get; }

        string Description { get; }

        IPluginInfo Info { get; }
    }
}
