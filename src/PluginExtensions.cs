/*
 * Returns the manifest module name of the assembly defining a plugin's runtime type, used in the
 * agent's log messages.
 */
namespace Torritix.TechHub.Instrumentation.UserSessionAgent;

using Client.Framework.Common;
using Client.Framework.Interfaces;
using System.Reflection;
using Metadata;

internal static class PluginExtensions
{
    public static string GetModuleName(this IFrameworkPlugin p)
    {
        return Assembly.GetAssembly(p.GetType())!.ManifestModule.Name;
    }
}
