/*
 * Creates one instance of each given plugin type, passing the agent itself to that type's
 * constructor, and registers each instance in a PluginManager. StartThread and StopThread then
 * walk the manager's list while holding a lock on that list. They call each plugin's start or stop
 * hook, then raise the manager's started or stopped event. Plugins reach the same manager through
 * IPluginManagerExposer and share one log through CreateLog. Neither StartThread nor StopThread
 * checks whether the other has already run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Plugins.UserSessionAgentProxy;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent;
internal class LeastDCFAgent : IAgent, IPluginManagerExposer, IAgentConfigExposer
{
    /// <summary>
    /// Holds every plugin created by the constructor, and its AllPlugins list object is also the
    /// lock that StartThread and StopThread share, so a start pass and a stop pass cannot
    /// interleave.
    /// </summary>
    private readonly PluginManager _pluginManager = new();
    /// <summary>
    /// The single log for the agent and all of its plugins, because CreateLog(id, type) hands this
    /// same instance to every caller.
    /// </summary>
    private readonly Log _log;

    internal LeastDCFAgent(IEnumerable<Type> pluginTypes)
    {
        // Created before the loop so that type checks and construction failures below can already
        // be logged.
        _log = CreateLog();

        foreach (var t in pluginTypes)
        {
            // A type that does not implement IAgentPlugin is logged and skipped instead of
            // throwing, so one bad entry does not stop the remaining types from loading.
            if (!t.IsAssignableTo(typeof(IAgentPlugin)))
            {
                _log.Error($"type '{t.Name}' is not derived from IAgentPlugin and the instance of this type is not created");
                continue;
            }

            try
            {
                _log.Info($"Initializing {t.Name}");
                // Needs a constructor that accepts this agent as its single argument. A missing
                // constructor, or an exception thrown inside the plugin's constructor, lands in
                // the catch below. The plugin runs while this constructor is still in its loop, so
                // a plugin that looks up others through the manager finds only the plugins created
                // before it. Listing a type twice creates two instances.
                var instance = (IAgentPlugin)Activator.CreateInstance(t, this)!;
                _pluginManager.AddPlugin(instance);
            }
            catch (Exception ex)
            {
                // The failure reason goes to Debug and only the type name to Error. The loop
                // continues, so the failed type is simply absent from the manager.
                _log.Error($"failed to initialize plugin {t.Name}");
                _log.Debug(ex);
                continue;
            }
        }
    }

    internal void StartThread()
    {
        // AddPlugin and the manager's lookup methods do not take this lock, so it only orders
        // start against stop.
        lock (_pluginManager.AllPlugins)
        {
            // Plugins start in the order they were added.
            foreach (var p in _pluginManager.AllPlugins)
            {
                // Only IAgentPlugin entries get a start call; any other IFrameworkPlugin in the
                // list is skipped without a log entry.
                try
                {
                    (p as IAgentPlugin)?.OnStartPlugin();
                }
                catch (Exception ex)
                {
                    // A throwing plugin is logged under its assembly's module name and the loop
                    // moves on. That plugin still appears in the list passed to PluginsStarted
                    // handlers.
                    _log.Error($"failed to start plugin {p.GetModuleName()}");
                    _log.Debug(ex);
                    continue;
                }
            }

            // Raised inside the lock, after all start calls, so handlers see every plugin already
            // started; a handler exception escapes as AllevexException and is not caught here.
            _pluginManager.OnPluginsStarted();
        }
    }

    internal void StopThread()
    {
        lock (_pluginManager.AllPlugins)
        {
            // Stops run in the same order as starts, not in reverse, so a plugin is stopped before
            // plugins that were added after it.
            foreach (var p in _pluginManager.AllPlugins)
            {
                try
                {
                    (p as IAgentPlugin)?.OnStopPlugin();
                }
                catch (Exception ex)
                {
                    // As with starting, one failing stop does not prevent the remaining plugins
                    // from being stopped.
                    _log.Error($"failed to stop plugin {p.GetModuleName()}");
                    _log.Debug(ex);
                    continue;
                }
            }

            // Raised after every stop call and still inside the lock. A handler exception leaves
            // StopThread as AllevexException, just as it does for the started event.
            _pluginManager.OnPluginsStopped();
        }
    }

    string IAgent.AgentAssemblyBuildDate => throw new NotImplementedException();
    string IAgent.AgentAssemblyFileVersion => throw new NotImplementedException();
    string IAgent.AgentDataDirectory => throw new NotImplementedException();
    string IAgent.CompanyName => throw new NotImplementedException();
    bool IAgent.IsStarted => throw new NotImplementedException();
    OpSysType IAgent.OsType => throw new NotImplementedException();
    string IAgent.ProductName => throw new NotImplementedException();
    string IAgent.ProductVersion => throw new NotImplementedException();
    RegistryKey IAgent.RegKeyAgentParam => throw new NotImplementedException();
    RegistryKey IAgent.RegKeyAppProduct => null;
    string IAgent.RegPathAgentParam => throw new NotImplementedException();
    string IAgent.RegPathAppProduct => throw new NotImplementedException();
    RebootSettings IAgent.RebootSettings { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    string IAgent.ServiceName => throw new NotImplementedException();
    AgentState IAgent.State => throw new NotImplementedException();

    public event EventHandler<AgentNotification> AgentNotificationsEventHandler;

    Guid IAgent.AgentUniqueGuid => throw new NotImplementedException();

    IRegistryWrapper IAgent.ApplicationRegistry => throw new NotImplementedException();

    IAgentConfig IAgentConfigExposer.AgentConfig => throw new NotImplementedException();

    bool IAgent.IsRebootDialogActive => throw new NotImplementedException();

    bool IAgent.IsUserProcessRunning => throw new NotImplementedException();

    RegistryKey IAgent.RegKeyAgentData => throw new NotImplementedException();

    Guid IAgent.UserProcessMutexGuid => throw new NotImplementedException();

    IOobeDetection IAgent.OobeDetection => throw new NotImplementedException();

    /// <summary>
    /// Plugins that received this agent in their constructor reach the very manager that holds
    /// them, so type lookups see every plugin added so far.
    /// </summary>
    IPluginManager IPluginManagerExposer.PluginManager => _pluginManager;

    /// <summary>
    /// Both arguments are ignored, so every plugin that asks for a log writes to the agent's own
    /// log file.
    /// </summary>
    public Log CreateLog(string id, Type? type = null) => _log;

    /// <summary>
    /// The same fixed name is used for the log file and for the log itself, so output from all
    /// plugins is gathered in one place.
    /// </summary>
    private static Log CreateLog()
    {
        var logFile = new LogFile("ALLEVEX.Instrumentation.UserSessionAgent", "ALLEVEX.Instrumentation.UserSessionAgent", null, null, null, null);

        return new Log("ALLEVEX.Instrumentation.UserSessionAgent", logFile, string.Empty);
    }

    bool IAgent.DisplayToasterMsg(IAgentPlugin plugin, ToasterMsgRequest toasterInfo, bool broadcast)
    {
        throw new NotImplementedException();
    }

    object IAgent.DynamicValueGet(string key)
    {
        throw new NotImplementedException();
    }

    object IAgent.DynamicValueGet(string key, Type objType)
    {
        throw new NotImplementedException();
    }

    void IAgent.DynamicValueSet(string key, object value)
    {
        throw new NotImplementedException();
    }

    IFrameworkPlugin IAgent.FindPluginByGuid(Guid guid)
    {
        throw new NotImplementedException();
    }

    IFrameworkPlugin IAgent.FindPluginById(string id)
    {
        throw new NotImplementedException();
    }

    IFrameworkPlugin IAgent.FindPluginByType(Type interfaceType)
    {
        throw new NotImplementedException();
    }

    T IAgent.FindPluginByType<T>()
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IAgent.FindPluginsByType(Type interfaceType)
    {
        throw new NotImplementedException();
    }

    List<AgentPluginInfo> IAgent.GetPluginInformation(Type? interfaceType)
    {
        throw new NotImplementedException();
    }

    bool IAgent.GetRegKeyBoolean(string valueName)
    {
        throw new NotImplementedException();
    }

    int IAgent.GetRegKeyInt(string valueName)
    {
        throw new NotImplementedException();
    }

    string IAgent.GetRegKeyString(string valueName)
    {
        throw new NotImplementedException();
    }

    bool IAgent.IsWindowsServiceInstalled(string serviceName)
    {
        throw new NotImplementedException();
    }

    bool IAgent.IsWindowsServiceRunning(string serviceName)
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IAgent.LoadPlugins<T>(IEnumerable<PluginSource<T>> pluginSources)
    {
        throw new NotImplementedException();
    }

    void IAgent.NotifyPluginStateChanged()
    {
        throw new NotImplementedException();
    }

    void IAgent.RaiseEvent(string eventName, object sender, EventManagerArgs e, bool broadcast)
    {
        throw new NotImplementedException();
    }

    void IAgent.RegisterForEvent(string eventName, EventManagerHandler handler)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SecureFileDelete(string fileName, SecureWipeMethod method, int nrPasses)
    {
        throw new NotImplementedException();
    }

    Task<bool> IAgent.SecureFileDeleteAsync(string fileName, SecureWipeMethod method, CancellationToken token, int nrPasses)
    {
        throw new NotImplementedException();
    }

    object IAgent.SecureFileLoad(Log logFile, Type t, string fileName)
    {
        throw new NotImplementedException();
    }

    object IAgent.SecureFileLoad(Log logFile, Type t, string fileName, bool throwExceptions)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SecureFileSave(Log logFile, object o, string fileName)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SecureFileSave(Log logFile, object o, string fileName, bool throwExceptions)
    {
        throw new NotImplementedException();
    }

    object IAgent.SendAgentPluginMessage(Guid pluginGuid, int msg, object o1)
    {
        throw new NotImplementedException();
    }

    bool IAgent.StartPlugin(IAgentPlugin plugin)
    {
        throw new NotImplementedException();
    }

    bool IAgent.StartWindowsService(string serviceName, int maxSecondsToWait)
    {
        throw new NotImplementedException();
    }

    bool IAgent.StopPlugin(IAgentPlugin plugin)
    {
        throw new NotImplementedException();
    }

    void IAgent.UnregisterForEvent(string eventName, EventManagerHandler handler)
    {
        throw new NotImplementedException();
    }

    void IAgent.StopAgent()
    {
        throw new NotImplementedException();
    }

    void IAgent.RunAndBlock()
    {
        throw new NotImplementedException();
    }

    bool IAgent.RequestCancelReboot()
    {
        throw new NotImplementedException();
    }

    bool IAgent.RequestSystemLock(string prompt, int numSeconds)
    {
        throw new NotImplementedException();
    }

    bool IAgent.RequestSystemRestart(string prompt)
    {
        throw new NotImplementedException();
    }

    bool IAgent.RequestSystemShutdown(string prompt)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SendUserProcessRequest(UserProcessRequest request, UserProcessRequestData data)
    {
        throw new NotImplementedException();
    }

    void IAgent.SecureDataDelete(Log log, string identifier)
    {
        throw new NotImplementedException();
    }

    object IAgent.SecureDataLoad(Log log, Type t, string identifier)
    {
        throw new NotImplementedException();
    }

    object IAgent.SecureDataLoad(Log log, Type t, string identifier, bool throwExceptions)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SecureDataSave(Log log, object o, string identifier)
    {
        throw new NotImplementedException();
    }

    bool IAgent.SecureDataSave(Log log, object o, string identifier, bool throwExceptions)
    {
        throw new NotImplementedException();
    }

    UserProcessRequestFilter IAgent.SetUserProcessRequestFilter(UserProcessRequestFilter proc)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns the manager's live list, the same object used as the start/stop lock, not a copy.
    /// </summary>
    internal List<IFrameworkPlugin> LoadedPlugins => _pluginManager.AllPlugins;
}
