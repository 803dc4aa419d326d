/*
 * Keeps the agent's plugins in one list in insertion order and answers type lookups by filtering
 * that list. AllPlugins exposes the list object itself, which the agent also locks while starting
 * and stopping; lookups and AddPlugin take no lock. OnPluginsStarted and OnPluginsStopped pass the
 * whole list to their handlers and wrap any handler exception in AllevexException, so callers see
 * one exception type with the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Interfaces;
using Torritix.Client.Framework.Common.PluginSource;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.TechHub.Common;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent;

internal class PluginManager : IPluginManager
{
    /// <summary>
    /// Additions keep their order and are not checked for duplicates, so "first match" in the
    /// lookups below means "added earliest".
    /// </summary>
    private readonly List<IFrameworkPlugin> _plugins = new();

    IPluginManagerConfig IPluginManager.PluginManagerConfig { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    int IPluginManager.Count => throw new NotImplementedException();

    IFrameworkPlugin IPluginManager.FindPluginByGuid(Guid pluginGuid)
    {
        throw new NotImplementedException();
    }

    Task<IFrameworkPlugin> IPluginManager.FindPluginByGuidAsync(Guid pluginGuid)
    {
        throw new NotImplementedException();
    }

    IFrameworkPlugin IPluginManager.FindPluginById(string id)
    {
        throw new NotImplementedException();
    }

    Task<IFrameworkPlugin> IPluginManager.FindPluginByIdAsync(string id)
    {
        throw new NotImplementedException();
    }

    IFrameworkPlugin IPluginManager.FindPluginByType(Type interfaceType, PluginResolution pluginResolution)
    {
        // Matches on the runtime type, so interfaces and base classes both count, and
        // pluginResolution is ignored. If two plugins implement the requested interface, the one
        // added first wins; null means no match. On an empty list the lambda never runs, so even a
        // null interfaceType returns null.
        return _plugins.Where(p => interfaceType.IsAssignableFrom(p.GetType())).FirstOrDefault();
    }

    Task<IFrameworkPlugin> IPluginManager.FindPluginByTypeAsync(Type interfaceType, PluginResolution pluginResolution)
    {
        throw new NotImplementedException();
    }

    T IPluginManager.FindPluginByType<T>(PluginResolution pluginResolution)
    {
        // The is-test filters first, so the Cast cannot fail. No match gives default(T), which is
        // null for reference types.
        return _plugins.Where(p => p is T).Cast<T>().FirstOrDefault();
    }

    Task<T> IPluginManager.FindPluginByTypeAsync<T>(PluginResolution pluginResolution)
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IPluginManager.FindPluginsByType(Type interfaceType, PluginResolution pluginResolution)
    {
        // Builds a fresh list, empty when nothing matches, so changes a caller makes to it do not
        // touch the manager's plugins.
        return _plugins.Where(p => interfaceType.IsAssignableFrom(p.GetType())).ToList();
    }

    Task<List<IFrameworkPlugin>> IPluginManager.FindPluginsByTypeAsync(Type interfaceType, PluginResolution pluginResolution)
    {
        throw new NotImplementedException();
    }

    List<T> IPluginManager.FindPluginsByType<T>(PluginResolution pluginResolution)
    {
        // Same filtering as the single generic lookup, but every match is returned in insertion
        // order, as a new list.
        return _plugins.Where(p => p is T).Cast<T>().ToList();
    }

    Task<List<T>> IPluginManager.FindPluginsByTypeAsync<T>(PluginResolution pluginResolution)
    {
        throw new NotImplementedException();
    }

    PluginInfo IPluginManager.GetPluginInfo(IFrameworkPlugin plugin)
    {
        throw new NotImplementedException();
    }

    bool IPluginManager.IsAssemblySignedAndTrusted(IFileLock fileLock, bool throwExceptions)
    {
        throw new NotImplementedException();
    }

    bool IPluginManager.IsThumbprintHashTrusted(string thumbprint)
    {
        throw new NotImplementedException();
    }

    bool IPluginManager.IsThumbprintHashTrusted(byte[] thumbprint)
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IPluginManager.LoadPluginsFromSources<T>(IEnumerable<PluginSource<T>> pluginSources)
    {
        throw new NotImplementedException();
    }

    void IPluginManager.RegisterDynamicPluginResolver(DynamicPluginResolverBase dynamicPluginResolver)
    {
        throw new NotImplementedException();
    }

    void IPluginManager.RemoveAllPlugins()
    {
        throw new NotImplementedException();
    }

    void IPluginManager.RemovePlugin(IFrameworkPlugin plugin)
    {
        throw new NotImplementedException();
    }

    bool IPluginManager.StartPlugin(IFrameworkPlugin loadedPlugin)
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IPluginManager.StartPlugins(List<IFrameworkPlugin> loadedPlugins)
    {
        throw new NotImplementedException();
    }

    bool IPluginManager.StopPlugin(IFrameworkPlugin loadedPlugin)
    {
        throw new NotImplementedException();
    }

    List<IFrameworkPlugin> IPluginManager.StopPlugins(List<IFrameworkPlugin> loadedPlugins)
    {
        throw new NotImplementedException();
    }

    void IPluginManager.UnregisterDynamicPluginResolver(DynamicPluginResolverBase dynamicPluginResolver)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Accepts null and repeated instances alike; the agent's constructor is its caller here.
    /// </summary>
    internal void AddPlugin(IFrameworkPlugin p) => _plugins.Add(p);
    /// <summary>
    /// The backing list itself, so anything added or removed through it changes what lookups and
    /// events see.
    /// </summary>
    internal List<IFrameworkPlugin> AllPlugins => _plugins;

    public event EventHandler<PluginsStartedEventArgs>? PluginsStarted;
    public event EventHandler<PluginsLoadedEventArgs>? PluginsLoaded;
    public event EventHandler<PluginsStoppedEventArgs>? PluginsStopped;

    /// <summary>
    /// Handlers receive the live list, including plugins whose start call threw. With no
    /// subscribers nothing happens. If a handler throws, the multicast invocation stops there, so
    /// later subscribers are not called before the exception is wrapped.
    /// </summary>
    internal void OnPluginsStarted()
    {
        try
        {
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs(_plugins));
        }
        catch (Exception e)
        {
            throw new AllevexException("got failure from plugin's PluginsStarted handler", e);
        }
    }

    /// <summary>
    /// Works like OnPluginsStarted: a throwing handler skips the remaining subscribers and surfaces
    /// as AllevexException wrapping the original exception.
    /// </summary>
    internal void OnPluginsStopped()
    {
        try
        {
            PluginsStopped?.Invoke(this, new PluginsStoppedEventArgs(_plugins));
        }
        catch (Exception e)
        {
            throw new AllevexException("got failure from plugin's PluginsStopped handler", e);
        }
    }
}
