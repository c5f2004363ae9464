/*
 * Keeps a registry of plugins found in DLL files. LoadPlugins loads every DLL in a folder, creates
 * one instance of each type implementing IPlugin and registers its type by the instance's Name,
 * with the first name winning. CreateRouterPlugin later looks a name up, creates a fresh instance
 * of the registered type and accepts it only if it is a client, server or processing plugin. Load
 * failures are logged and skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface
{
    /// <summary>
    ///     Creates a IPlugin based on the concrete type.
    /// </summary>
    public static class PluginFactory
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Grows with every LoadPlugins call and is never cleared, so later scans also instantiate
        /// types from earlier folders.
        /// </summary>
        private static readonly List<Assembly> _Assemblies = new List<Assembly>();

        /// <summary>
        /// Maps a plugin's Name to its type; names are case-sensitive, since the dictionary uses
        /// the default comparer.
        /// </summary>
        private static readonly Dictionary<string, PluginInfo> _Plugins = new Dictionary<string, PluginInfo>();

        /// <summary>
        ///     Loads all plugins from the specified path and created accessible types.
        /// </summary>
        /// <param name="path">Folder to scan for plugins.</param>
        public static void LoadPlugins(string path)
        {
            // A missing folder adds no assemblies, but registration still runs over assemblies
            // loaded earlier.
            if (Directory.Exists(path))
                _Assemblies.AddRange(Directory
                    .GetFiles(path, "*.dll")
                    .Select(LoadPlugin)
                    .Where(assembly => assembly != null));

            //Register valid plugins
            foreach (var plugin in CreatePlugins()) RegisterPlugin(plugin);
        }

        /// <summary>
        ///     Discovers all plugins within loaded assemblies and creates accessible type within PluginInfo.
        /// </summary>
        public static IEnumerable<IPlugin> CreatePlugins()
        {
            var plugins = new List<IPlugin>();
            try
            {
                // Any type assignable to IPlugin is tried, including interfaces, abstract classes
                // and open generic types; the per-type catches below skip those that cannot be
                // created.
                foreach (var type in _Assemblies
                             .SelectMany(GetLoadableTypes, (assembly, type) => new { assembly, type })
                             .Where(c => typeof(IPlugin).IsAssignableFrom(c.type))
                             .Select(c => c.type))
                {
                    try
                    {
                        // These instances only supply a Name for registration. CreatePlugin
                        // creates a separate instance each time it is called.
                        if (Activator.CreateInstance(type) is IPlugin plugin) plugins.Add(plugin);
                    }
                    catch (ArgumentException e)
                    {
                        _Log.Warn($"Could not create generic base class plugin: {type.FullName}", e);
                    }
                    catch (MissingMethodException e)
                    {
                        _Log.Warn($"Could not create interface plugin: {type.FullName}", e);
                    }
                    catch (TargetInvocationException e)
                    {
                        _Log.Warn($"Could not create plugin: {type.FullName}", e);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any other exception from the type scan ends the whole scan, and only the plugins
                // created up to that point are returned.
                _Log.Error("Could not create all loaded plugins", exception);
            }

            return plugins;
        }

        /// <summary>
        ///     Creates a instance of the selected ClientPlugin.
        /// </summary>
        /// <param name="pluginName">Name of the plugin to create.</param>
        public static IPlugin CreateRouterPlugin(string pluginName)
        {
            // All three failure cases return null after a warning, so callers must check for null
            // rather than catch.
            if (string.IsNullOrEmpty(pluginName))
            {
                _Log.Warn("No valid plugin name given.");
                return null;
            }

            var plugin = CreatePlugin(pluginName);
            if (plugin == null)
            {
                _Log.Warn($"Plugin \"{pluginName}\" not found.");
                return null;
            }

            // Registered plugins implementing none of these three interfaces can be looked up but
            // are never returned.
            if (!(plugin is IClientPlugin) && !(plugin is IServerPlugin) && !(plugin is IProcessingPlugin))
            {
                _Log.Warn($"Plugin \"{pluginName}\" does not implement the client, server or processing plugin interface.");
                return null;
            }

            return plugin;
        }

        /// <summary>
        ///     Gets the types of an assembly; when some of them cannot load, the others are scanned.
        /// </summary>
        /// <param name="assembly">The loaded plugin assembly.</param>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                _Log.Warn($"Could not load all types from: {assembly.FullName}", e);
                return e.Types.Where(type => type != null);
            }
        }

        /// <summary>
        ///     Loads a plugin assembly from file.
        /// </summary>
        /// <param name="filename">The plugins filename.</param>
        private static Assembly LoadPlugin(string filename)
        {
            _Log.Info("Loading plugins from: " + filename);
            try
            {
                // Returning null on failure lets LoadPlugins filter the file out. A
                // BadImageFormatException, such as from a DLL that is not a .NET assembly, is only
                // a warning, while any other failure is logged as an error.
                return Assembly.LoadFrom(filename);
            }
            catch (BadImageFormatException e)
            {
                _Log.Warn($"Could not load plugins from: {filename}", e);
                return null;
            }
            catch (Exception e)
            {
                _Log.Error($"Could not load plugins from: {filename}", e);
                return null;
            }
        }

        /// <summary>
        ///     Registers a plugin.
        /// </summary>
        /// <param name="plugin">The plugin instance.</param>
        private static void RegisterPlugin(IPlugin plugin)
        {
            var pluginName = plugin.Name;
            // Duplicate names are ignored, so the first type registered under a name stays, even
            // across several LoadPlugins calls.
            if (_Plugins.ContainsKey(pluginName))
                return;
            var pluginType = plugin.GetType();
            var assembly = pluginType.Assembly;
            _Plugins.Add(pluginName, new PluginInfo(assembly, pluginType));
            _Log.Info($"Plugin registered: {pluginName}; {assembly.FullName}; {pluginType.FullName}");
        }

        /// <summary>
        ///     Creates a instance of the selected plugin.
        /// </summary>
        /// <param name="pluginName">Name of the plugin to create.</param>
        private static IPlugin CreatePlugin(string pluginName)
        {
            // Returns null for unknown names. A known type gets a new instance through its
            // parameterless constructor on every call.
            return !_Plugins.ContainsKey(pluginName) ? null : Activator.CreateInstance(_Plugins[pluginName].Type) as IPlugin;
        }

        /// <summary>
        ///     Holds type and assembly information.
        /// </summary>
        private class PluginInfo
        {
            public PluginInfo(Assembly assembly, Type type)
            {
                Assembly = assembly;
                Type = type;
            }

            /// <summary>
            ///     The loaded plugins assembly file.
            /// </summary>
            /// <returns>Loaded plugin assembly.</returns>
            public Assembly Assembly { get; }

            /// <summary>
            ///     The loaded plugins type.
            /// </summary>
            public Type Type { get; }
        }
    }
}
