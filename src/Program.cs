/*
 * Exits with a console message when run in session 0, the non-interactive services session, and
 * otherwise constructs UserSessionAgent with the command-line arguments.
 */
using System;
using System.Collections.Generic;
using Torritix.TechHub.Plugins;
using System.Diagnostics;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent;

internal class Program
{
    internal static readonly List<Type> PluginTypes = new()
    {
        typeof(AmdGraphicPerfPlugin),
        typeof(MonitorPlugin),
        typeof(SoftwareInventoryPlugin)
    };
    
    private static void Main(string[] args)
    {
        if (Process.GetCurrentProcess().SessionId == 0)
        {
            Console.WriteLine("This program should not be running in session 0");
            return;
        }

        new UserSessionAgent(args);
    }
}
