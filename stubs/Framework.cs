// Stand-in for the maker's client framework (Torritix.Client.Framework): the declarations that the
// agent host (LeastDCFAgent) and its plugin manager implement, with the types their members name.
// Types whose members nothing calls are left empty.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.TechHub.Plugins.UserSessionAgentProxy;

namespace Torritix.Client.Framework.Common
{
    public interface IFrameworkPlugin
    {
    }

    public interface IPluginManager
    {
        IPluginManagerConfig PluginManagerConfig { get; set; }
        int Count { get; }
        IFrameworkPlugin FindPluginByGuid(Guid pluginGuid);
        Task<IFrameworkPlugin> FindPluginByGuidAsync(Guid pluginGuid);
        IFrameworkPlugin FindPluginById(string id);
        Task<IFrameworkPlugin> FindPluginByIdAsync(string id);
        IFrameworkPlugin FindPluginByType(Type interfaceType, PluginResolution pluginResolution);
        Task<IFrameworkPlugin> FindPluginByTypeAsync(Type interfaceType, PluginResolution pluginResolution);
        T FindPluginByType<T>(PluginResolution pluginResolution);
        Task<T> FindPluginByTypeAsync<T>(PluginResolution pluginResolution);
        List<IFrameworkPlugin> FindPluginsByType(Type interfaceType, PluginResolution pluginResolution);
        Task<List<IFrameworkPlugin>> FindPluginsByTypeAsync(Type interfaceType, PluginResolution pluginResolution);
        List<T> FindPluginsByType<T>(PluginResolution pluginResolution);
        Task<List<T>> FindPluginsByTypeAsync<T>(PluginResolution pluginResolution);
        PluginInfo GetPluginInfo(IFrameworkPlugin plugin);
        bool IsAssemblySignedAndTrusted(IFileLock fileLock, bool throwExceptions);
        bool IsThumbprintHashTrusted(string thumbprint);
        bool IsThumbprintHashTrusted(byte[] thumbprint);
        List<IFrameworkPlugin> LoadPluginsFromSources<T>(IEnumerable<PluginSource<T>> pluginSources);
        void RegisterDynamicPluginResolver(DynamicPluginResolverBase dynamicPluginResolver);
        void RemoveAllPlugins();
        void RemovePlugin(IFrameworkPlugin plugin);
        bool StartPlugin(IFrameworkPlugin loadedPlugin);
        List<IFrameworkPlugin> StartPlugins(List<IFrameworkPlugin> loadedPlugins);
        bool StopPlugin(IFrameworkPlugin loadedPlugin);
        List<IFrameworkPlugin> StopPlugins(List<IFrameworkPlugin> loadedPlugins);
        void UnregisterDynamicPluginResolver(DynamicPluginResolverBase dynamicPluginResolver);

        event EventHandler<PluginsStartedEventArgs>? PluginsStarted;
        event EventHandler<PluginsLoadedEventArgs>? PluginsLoaded;
        event EventHandler<PluginsStoppedEventArgs>? PluginsStopped;
    }

    public enum PluginResolution
    {
    }

    public class PluginInfo
    {
    }

    public abstract class DynamicPluginResolverBase
    {
    }

    public abstract class PluginsEventArgs : EventArgs
    {
        protected PluginsEventArgs(List<IFrameworkPlugin> plugins) => Plugins = plugins;

        public List<IFrameworkPlugin> Plugins { get; }
    }

    public class PluginsStartedEventArgs : PluginsEventArgs
    {
        public PluginsStartedEventArgs(List<IFrameworkPlugin> plugins) : base(plugins)
        {
        }
    }

    public class PluginsStoppedEventArgs : PluginsEventArgs
    {
        public PluginsStoppedEventArgs(List<IFrameworkPlugin> plugins) : base(plugins)
        {
        }
    }

    public class PluginsLoadedEventArgs : EventArgs
    {
    }

    public class AllevexException : Exception
    {
        public AllevexException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Torritix.Client.Framework.Common.Interfaces
{
    public interface IPluginManagerConfig
    {
    }
}

namespace Torritix.Client.Framework.Common.PluginSource
{
    public class PluginSource<T>
    {
    }
}

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileLock
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgentPlugin : IFrameworkPlugin
    {
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public interface IPluginManagerExposer
    {
        IPluginManager PluginManager { get; }
    }

    public interface IAgentConfigExposer
    {
        IAgentConfig AgentConfig { get; }
    }

    public interface IAgent
    {
        string AgentAssemblyBuildDate { get; }
        string AgentAssemblyFileVersion { get; }
        string AgentDataDirectory { get; }
        string CompanyName { get; }
        bool IsStarted { get; }
        OpSysType OsType { get; }
        string ProductName { get; }
        string ProductVersion { get; }
        RegistryKey RegKeyAgentParam { get; }
        RegistryKey RegKeyAppProduct { get; }
        string RegPathAgentParam { get; }
        string RegPathAppProduct { get; }
        RebootSettings RebootSettings { get; set; }
        string ServiceName { get; }
        AgentState State { get; }
        Guid AgentUniqueGuid { get; }
        IRegistryWrapper ApplicationRegistry { get; }
        bool IsRebootDialogActive { get; }
        bool IsUserProcessRunning { get; }
        RegistryKey RegKeyAgentData { get; }
        Guid UserProcessMutexGuid { get; }
        IOobeDetection OobeDetection { get; }

        event EventHandler<AgentNotification> AgentNotificationsEventHandler;

        Log CreateLog(string id, Type? type = null);
        bool DisplayToasterMsg(IAgentPlugin plugin, ToasterMsgRequest toasterInfo, bool broadcast);
        object DynamicValueGet(string key);
        object DynamicValueGet(string key, Type objType);
        void DynamicValueSet(string key, object value);
        IFrameworkPlugin FindPluginByGuid(Guid guid);
        IFrameworkPlugin FindPluginById(string id);
        IFrameworkPlugin FindPluginByType(Type interfaceType);
        T FindPluginByType<T>();
        List<IFrameworkPlugin> FindPluginsByType(Type interfaceType);
        List<AgentPluginInfo> GetPluginInformation(Type? interfaceType);
        bool GetRegKeyBoolean(string valueName);
        int GetRegKeyInt(string valueName);
        string GetRegKeyString(string valueName);
        bool IsWindowsServiceInstalled(string serviceName);
        bool IsWindowsServiceRunning(string serviceName);
        List<IFrameworkPlugin> LoadPlugins<T>(IEnumerable<PluginSource<T>> pluginSources);
        void NotifyPluginStateChanged();
        void RaiseEvent(string eventName, object sender, EventManagerArgs e, bool broadcast);
        void RegisterForEvent(string eventName, EventManagerHandler handler);
        bool SecureFileDelete(string fileName, SecureWipeMethod method, int nrPasses);
        Task<bool> SecureFileDeleteAsync(string fileName, SecureWipeMethod method, CancellationToken token, int nrPasses);
        object SecureFileLoad(Log logFile, Type t, string fileName);
        object SecureFileLoad(Log logFile, Type t, string fileName, bool throwExceptions);
        bool SecureFileSave(Log logFile, object o, string fileName);
        bool SecureFileSave(Log logFile, object o, string fileName, bool throwExceptions);
        object SendAgentPluginMessage(Guid pluginGuid, int msg, object o1);
        bool StartPlugin(IAgentPlugin plugin);
        bool StartWindowsService(string serviceName, int maxSecondsToWait);
        bool StopPlugin(IAgentPlugin plugin);
        void UnregisterForEvent(string eventName, EventManagerHandler handler);
        void StopAgent();
        void RunAndBlock();
        bool RequestCancelReboot();
        bool RequestSystemLock(string prompt, int numSeconds);
        bool RequestSystemRestart(string prompt);
        bool RequestSystemShutdown(string prompt);
        bool SendUserProcessRequest(UserProcessRequest request, UserProcessRequestData data);
        void SecureDataDelete(Log log, string identifier);
        object SecureDataLoad(Log log, Type t, string identifier);
        object SecureDataLoad(Log log, Type t, string identifier, bool throwExceptions);
        bool SecureDataSave(Log log, object o, string identifier);
        bool SecureDataSave(Log log, object o, string identifier, bool throwExceptions);
        UserProcessRequestFilter SetUserProcessRequestFilter(UserProcessRequestFilter proc);
    }

    public interface IAgentConfig
    {
    }

    public interface IRegistryWrapper
    {
    }

    public interface IOobeDetection
    {
    }

    public enum OpSysType
    {
    }

    public enum AgentState
    {
    }

    public enum SecureWipeMethod
    {
    }

    public class RebootSettings
    {
    }

    public class AgentNotification
    {
    }

    public class ToasterMsgRequest
    {
    }

    public class AgentPluginInfo
    {
    }

    public class EventManagerArgs
    {
    }

    public delegate void EventManagerHandler();
}

// The user process types that IAgent names, in the namespace of the service's proxy for this agent,
// which LeastDCFAgent imports.
namespace Torritix.TechHub.Plugins.UserSessionAgentProxy
{
    public enum UserProcessRequest
    {
    }

    public class UserProcessRequestData
    {
    }

    public delegate void UserProcessRequestFilter();
}
