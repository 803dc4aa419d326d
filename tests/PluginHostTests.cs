/*
 * Tests that an agent built from a list of plugin types creates each usable plugin with the agent
 * itself, skips types it cannot use, and keeps the rest in list order. The nested plugin doubles
 * record start and stop in a Started flag, or throw from their constructor or lifecycle methods.
 * Tests reach the plugin manager by casting the agent to IPluginManagerExposer, then subscribe to
 * PluginsStarted and PluginsStopped before calling StartThread and StopThread.
 */
using System;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Instrumentation.UserSessionAgent;
using Xunit;

namespace UserSessionAgent.Tests;

public class PluginHostTests
{
    public class StartedPlugin : IAgentPlugin
    {
        public StartedPlugin(IAgent agent) => Agent = agent;

        public IAgent Agent { get; }
        public bool Started { get; private set; }
        public void OnStartPlugin() => Started = true;
        public void OnStopPlugin() => Started = false;
    }

    public class OtherStartedPlugin : StartedPlugin
    {
        public OtherStartedPlugin(IAgent agent) : base(agent)
        {
        }
    }

    public class FailingStartPlugin : IAgentPlugin
    {
        public FailingStartPlugin(IAgent agent)
        {
        }

        public void OnStartPlugin() => throw new InvalidOperationException("start failed");
        public void OnStopPlugin() => throw new InvalidOperationException("stop failed");
    }

    public class FailingConstructorPlugin : StartedPlugin
    {
        public FailingConstructorPlugin(IAgent agent) : base(agent) => throw new InvalidOperationException("no");
    }

    [Fact]
    public void BadTypesAreSkippedAndTheOthersLoadWithTheAgent()
    {
        // typeof(string) does not implement IAgentPlugin and FailingConstructorPlugin throws while
        // being built, so only the last two types are expected, in the order given.
        var agent = new LeastDCFAgent([typeof(string), typeof(FailingConstructorPlugin), typeof(StartedPlugin), typeof(OtherStartedPlugin)]);

        Assert.Equal([typeof(StartedPlugin), typeof(OtherStartedPlugin)], agent.LoadedPlugins.Select(p => p.GetType()));
        Assert.All(agent.LoadedPlugins, p => Assert.Same(agent, ((StartedPlugin)p).Agent));
    }

    [Fact]
    public void AFailingPluginDoesNotKeepTheOthersFromStartingOrStopping()
    {
        var agent = new LeastDCFAgent([typeof(FailingStartPlugin), typeof(StartedPlugin), typeof(OtherStartedPlugin)]);
        var manager = (PluginManager)((IPluginManagerExposer)agent).PluginManager;
        var startedEvents = 0;
        manager.PluginsStarted += (_, e) =>
        {
            startedEvents++;
            // The handler checks, when the event fires, that every StartedPlugin is already
            // started, even though FailingStartPlugin threw first in the list.
            Assert.All(e.Plugins.OfType<StartedPlugin>(), p => Assert.True(p.Started));
        };
        var stoppedEvents = 0;
        manager.PluginsStopped += (_, _) => stoppedEvents++;

        agent.StartThread();
        Assert.Equal(1, startedEvents);
        agent.StopThread();

        Assert.Equal(1, stoppedEvents);
        // FailingStartPlugin also throws from OnStopPlugin, yet both StartedPlugin instances must
        // end with Started false.
        Assert.All(agent.LoadedPlugins.OfType<StartedPlugin>(), p => Assert.False(p.Started));
    }

    [Fact]
    public void APluginsStartedHandlerFailureComesOutAsAllevexException()
    {
        var agent = new LeastDCFAgent([typeof(StartedPlugin)]);
        var failure = new InvalidOperationException("handler failed");
        ((PluginManager)((IPluginManagerExposer)agent).PluginManager).PluginsStarted += (_, _) => throw failure;

        // The handler's exception is expected to come out wrapped, with the very same instance as
        // InnerException.
        var ex = Assert.Throws<AllevexException>(agent.StartThread);
        Assert.Same(failure, ex.InnerException);
    }

    [Fact]
    public void LookupByTypeGivesTheFirstMatchInInsertionOrderOrNull()
    {
        var agent = new LeastDCFAgent([typeof(FailingStartPlugin), typeof(OtherStartedPlugin), typeof(StartedPlugin)]);
        var manager = ((IPluginManagerExposer)agent).PluginManager;

        // OtherStartedPlugin derives from StartedPlugin and is listed before it, so the lookup
        // matches subtypes and returns the earlier one.
        Assert.IsType<OtherStartedPlugin>(manager.FindPluginByType(typeof(StartedPlugin), default));
        Assert.IsType<OtherStartedPlugin>(manager.FindPluginByType<StartedPlugin>(default));
        // FailingConstructorPlugin is not in this agent's list, so both lookup forms give null.
        Assert.Null(manager.FindPluginByType(typeof(FailingConstructorPlugin), default));
        Assert.Null(manager.FindPluginByType<FailingConstructorPlugin>(default));
    }
}
