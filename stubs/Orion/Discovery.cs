// Stand-in for the platform's module registry and discovery plug-in loader: the installed modules
// and their discovery plug-ins are read from the program's configuration.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using ValteMex.Orion.Core.Models.Discovery;
using ValteMex.Orion.Discovery.Contract.DiscoveryPlugin;

namespace ValteMex.Orion.Discovery.Contract.DiscoveryPlugin
{
    /// <summary>
    /// A discovery plug-in of a module: the assembly (without .dll) and the type that implements it.
    /// </summary>
    public class DiscoveryPluginInfo
    {
        public string ModuleName { get; set; }
        public string PluginAssemblyName { get; set; }
        public string PluginTypeName { get; set; }
    }

    /// <summary>
    /// A discovery plug-in.
    /// </summary>
    public interface IDiscoveryPlugin
    {
    }
}

namespace ValteMex.Orion.Core.Models.Discovery
{
    /// <summary>
    /// An installed module and its discovery plug-ins.
    /// </summary>
    public class ModuleInfo
    {
        public string Name { get; set; }
        public List<DiscoveryPluginInfo> DiscoveryPlugins { get; set; }
    }
}

namespace ValteMex.Orion.Core.Common
{
    /// <summary>
    /// Where the platform is installed: appSettings InstallPath, else the program's folder.
    /// </summary>
    public static class OrionConfiguration
    {
        public static string InstallPath
        {
            get { return ConfigurationManager.AppSettings["InstallPath"] ?? AppDomain.CurrentDomain.BaseDirectory; }
        }
    }

    /// <summary>
    /// The installed modules: appSettings InstalledModules lists their names (comma separated) and
    /// "{name}.DiscoveryPlugins" their plug-ins as "Assembly,Type" pairs separated by ';'.
    /// </summary>
    public static class ModulesCollector
    {
        public static List<ModuleInfo> GetInstalledModules()
        {
            string names = ConfigurationManager.AppSettings["InstalledModules"] ?? string.Empty;
            return names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => GetModuleInfo(n.Trim())).ToList();
        }

        public static ModuleInfo GetModuleInfo(string moduleName)
        {
            string plugins = ConfigurationManager.AppSettings[moduleName + ".DiscoveryPlugins"];
            if (plugins == null)
                throw new ArgumentOutOfRangeException("moduleName", "Module " + moduleName + " is not installed");
            return new ModuleInfo
            {
                Name = moduleName,
                DiscoveryPlugins = plugins.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split(','))
                    .Select(p => new DiscoveryPluginInfo { ModuleName = moduleName, PluginAssemblyName = p[0].Trim(), PluginTypeName = p[1].Trim() })
                    .ToList()
            };
        }
    }
}

namespace ValteMex.Orion.Discovery.Framework.Pluggability
{
    /// <summary>
    /// Creates the plug-ins named by plug-in infos from their assemblies.
    /// </summary>
    public class DiscoveryPluginFactory
    {
        public IList<IDiscoveryPlugin> GetPlugins(IList<DiscoveryPluginInfo> pluginInfos)
        {
            return pluginInfos.Select(Create).Where(p => p != null).ToList();
        }

        internal static IDiscoveryPlugin Create(DiscoveryPluginInfo info)
        {
            string path = Path.Combine(Path.Combine(Core.Common.OrionConfiguration.InstallPath, info.ModuleName), info.PluginAssemblyName + ".dll");
            Assembly assembly = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(info.PluginAssemblyName);
            Type type = assembly.GetType(info.PluginTypeName, true);
            return Activator.CreateInstance(type, true) as IDiscoveryPlugin;
        }
    }

    /// <summary>
    /// Pairs each plug-in with the info it was created from.
    /// </summary>
    public static class DiscoveryPluginHelper
    {
        public static IDictionary<IDiscoveryPlugin, DiscoveryPluginInfo> CreatePairsPluginAndInfo(IList<IDiscoveryPlugin> plugins, IList<DiscoveryPluginInfo> pluginInfos)
        {
            return plugins.ToDictionary(p => p, p => pluginInfos.First(i => i.PluginTypeName == p.GetType().FullName));
        }
    }
}
