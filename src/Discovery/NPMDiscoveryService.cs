using System.IO;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Discovery.Contract.DiscoveryPlugin;

namespace ValteMex.NPM.Common.Discovery
{
    /// <summary>
    /// Marks the discovery plug-in of NPM among the installed discovery plug-ins.
    /// </summary>
    public interface INpmDiscovery
    {
    }
}

namespace ValteMex.NPM.BusinessLayer.Discovery
{
    /// <summary>
    /// Tells discovery jobs where NPM's discovery plug-in is.
    /// </summary>
    public static class NPMDiscoveryService
    {
        /// <summary>
        /// The plug-in assembly's file in its module's folder under the install path.
        /// </summary>
        public static string GetFullPathToModuleDiscoveryAssembly(DiscoveryPluginInfo dpi)
        {
            return Path.Combine(Path.Combine(OrionConfiguration.InstallPath, dpi.ModuleName), dpi.PluginAssemblyName + ".dll");
        }

        /// <summary>
        /// The type name of the plug-in that the discovery job loads.
        /// </summary>
        public static string GetLiteDiscoveryPluginName(DiscoveryPluginInfo dpi)
        {
            return dpi.PluginTypeName;
        }
    }
}
