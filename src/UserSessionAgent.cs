/*
 * Runs an agent inside a user's Windows session. The constructor loads collector plugins, maps
 * each datatype ID to its collector, finds the logon user when running as an administrator,
 * connects a JSON-RPC command router and starts a heartbeat watchdog, then blocks until a stop is
 * signaled. Commands run on other threads: CollectData finds the collector for a datatype and,
 * unless AsAdmin is set or no session user was found, runs it impersonating the logon user. Both
 * the Stop command and the watchdog end the wait by setting _stopSignaled and pulsing _signal.
 * Shutdown then runs in reverse order of startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.Timers;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Logging;

using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.UserSession;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent
{
    partial class UserSessionAgent
    {
        /// <summary>
        /// How long StartCommandDispatcher waits for the JSON-RPC channel to report ready; if it is
        /// not ready in 10 s, startup fails.
        /// </summary>
        const int JsonRPCReadyTimeoutInMs = 10000;


        private CommandRouter _commander;
        private readonly string[] _cmdlineArguments;
        /// <summary>
        /// Filled once at startup and only read afterwards. If two collectors report the same
        /// datatype ID, TryAdd keeps the first one.
        /// </summary>
        private readonly Dictionary<Guid, ICollector> _collectorMap = new Dictionary<Guid, ICollector>();
        private LeastDCFAgent _agent;
        private IDtpLog _log;
        /// <summary>
        /// Guards _stopSignaled. The constructor waits on it, while Stop and the heartbeat timer
        /// set the flag and pulse it from other threads.
        /// </summary>
        private readonly object _signal = new object();
        private bool _stopSignaled;


        #region User session handling

        /// <summary>
        /// Stays null unless the process runs as an administrator and the session token query
        /// succeeds; while it is null, CollectData runs under the process identity.
        /// </summary>
        private WindowsIdentity _sessionUserId;

        /// <summary>
        /// Needs _log, so it must run after StartDCFAgentAndPlugins.
        /// </summary>
        private void PrepareUserIdentity()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                var sessionId = (uint) Process.GetCurrentProcess().SessionId;
                _log.Trace($"current user is an admin, finding out the logon user of session {sessionId}...");
                // Asks for the token of the user logged on to this process's session. On failure
                // the method returns early and _sessionUserId stays null.
                var result = PInvoke.Kernel32.WTSQueryUserToken(sessionId, out var handle);
                if (!result)
                {
                    _log.Error("failed to query the user token");
                    return;
                }

                _sessionUserId = new WindowsIdentity(handle);

                _log.Debug("found logon user: '" + _sessionUserId.Name + "'");
                PInvoke.Kernel32.CloseHandle(handle);
            }
        }
        #endregion


        /// <summary>
        /// The constructor is the agent's whole lifetime and returns only after a stop. Any
        /// exception is logged and swallowed, and the shutdown steps after the wait are then
        /// skipped.
        /// </summary>
        public UserSessionAgent(string[] args)
        {
            try
            {
                _cmdlineArguments = args;
                // Must come first, because it creates _log, which every later step uses.
                StartDCFAgentAndPlugins();
                _log.Info($"{GetType().Assembly.Location} started: " +
                          $"Hello, this is in session {Process.GetCurrentProcess().SessionId}");
                _log.Trace("run as user identity: " + WindowsIdentity.GetCurrent().Name);

                PrepareUserIdentity();

                StartCommandDispatcher();
                StartMonitoringHeartBeat();

                // Wait until to stop; a stop signaled before this point is kept in _stopSignaled
                lock (_signal)
                {
                    // The loop covers a stop flagged before this lock was taken, since no pulse is
                    // then pending, and it also covers spurious wakeups.
                    while (!_stopSignaled)
                    {
                        Monitor.Wait(_signal);
                    }
                }

                _log.Info("start terminating UserSessionAgent...");
                StopMonitoringHeartBeat();
                StopCommandDispatcher();
                StopDCFAgentAndPlugins();
            }
            catch (Exception ex)
            {
                // _log is null if creating the agent failed before the log was made, so the
                // null-conditional is needed here.
                _log?.Error("User session agent terminated abnormally!").Debug(ex);
                if (ex.InnerException != null)
                {
                    _log?.Debug(ex.InnerException, "InnerException");
                }
            }
        }

        private void DatatypeValueChangedHandler(object sender, DatatypeValueChangedArg arg)
        {
        }
        private void StartDCFAgentAndPlugins()
        {
            try
            {
                // The log is built from this agent, so nothing can be logged until both lines have
                // run.
                _agent = new LeastDCFAgent(Program.PluginTypes);
                _log = DtpLog.Create(_agent, "UsrSess");
                _agent.StartThread();

                // Where is lazy, so Count() and the foreach below each run the filter over the
                // plugins.
                var plugins = _agent.LoadedPlugins.Where(x => x is ICollector);
                _log.Info($"Got {plugins.Count()} collector plugin(s)");

                var indent = new string(' ', 4);
                foreach (var plugin in plugins)
                {
                    var moduleName = plugin.GetModuleName();
                    _log.Info("From plugin " + Path.GetFileName(moduleName) + ":");
                    var collector = plugin as ICollector;
                    // The subscribed handler is empty, so value-change events are accepted and
                    // dropped.
                    collector.DatatypeValueChanged += DatatypeValueChangedHandler;
                    var metadata = collector.GetDatatypeMetadata();
                    _log.Info($"{indent}Class: '{collector.GetType().Name}'");
                    foreach (var metaItem in metadata)
                    {
                        _log.Info($"{indent}Datetype {metaItem.DatatypeId}: '{metaItem.Name}'");
                        // A collector reporting several datatypes is stored once for each of its
                        // IDs.
                        _collectorMap.TryAdd(metaItem.DatatypeId, collector);
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Info("got exception while starting agent and loading plugins").Debug(ex);
                // Only the log keeps the original exception; it is not passed on as the inner
                // exception.
                throw new DtpException("UserSessionAgent failed to start agent");
            }
        }

        #region Command dispatcher

        private void StartCommandDispatcher()
        {
            try
            {
                // If GetConfig returns null, the channel gets null for its certificate hashes.
                var channel = new JsonRPCClient(
                    GetConfig()?.ValidCertificateHashes,
                    _log
                );
                if (!channel.WaitForReady(JsonRPCReadyTimeoutInMs))
                    throw new TimeoutException("waiting for JsonRPC ready is timed out");
                _commander = new CommandRouter(channel, _log);
            }
            catch (Exception ex)
            {
                // Covers the timeout and any construction failure. The delegates below are
                // registered only after the router exists.
                throw new DtpException($"UserSessionAgent failed to start command dispatcher: {ex.Message}", ex);
            }

            // register command delegates
            _commander.RegisterCommandServerDelegate("Hello", Hello);
            _commander.RegisterCommandServerDelegate("HeartBeat", HeartBeat);

            // register data collection command delegates
            _commander.RegisterCommandServerDelegate("CollectData", CollectData);

            // register agent control command delegates
            _commander.RegisterCommandServerDelegate("Stop", Stop);
        }

        #endregion

        #region Heartbeat monitor

        /// <summary>
        /// One-shot timer (AutoReset false): each firing or heartbeat re-arms it by toggling
        /// Enabled, which restarts the interval.
        /// </summary>
        private readonly System.Timers.Timer _heartBeatTimer = new System.Timers.Timer();
        private readonly object _heartBeatSync = new object();
        private void StartMonitoringHeartBeat()
        {
            lock (_heartBeatSync)
            {
                // Calling this again while monitoring is active does nothing, so the Elapsed
                // handler is never attached twice.
                if (_heartBeatTimer.Enabled)
                {
                    return;
                }

                _log.Trace("Starting to monitor heart beat");

                // Counts the first possible miss from the moment monitoring starts, not from
                // process start.
                _latestHeartBeatTime = DateTime.Now;
                _heartBeatLostCount = 0;

                _heartBeatTimer.Elapsed += HeartBeatTimerElapsed;
                _heartBeatTimer.Interval = 40_000; // miliseconds
                _heartBeatTimer.AutoReset = false;
                _heartBeatTimer.Enabled = true;
            }
        }

        private void StopMonitoringHeartBeat()
        {
            lock (_heartBeatSync)
            {
                if (!_heartBeatTimer.Enabled)
                {
                    return;
                }

                _heartBeatTimer.Enabled = false;
                _heartBeatTimer.Elapsed -= HeartBeatTimerElapsed;
            }
        }

        /// <summary>
        /// Runs on a timer thread. Example with no heartbeats: misses happen at 40, 80 and 120 s.
        /// At the third, the count is 3 and the span is 120 s, so the agent stops. Any heartbeat
        /// resets both the count and the time.
        /// </summary>
        private void HeartBeatTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_heartBeatSync)
            {
                _log.Error("did not receive heart beat");
                _heartBeatLostCount++;

                // When a timer signal has been lost three times and the latest heart beat
                // at book is at least 2 minutes older than the signal time, stop this agent by self.
                var signalTime = e.SignalTime;
                const int totalLostTimes = 3;
                const int maximumSpanInSeconds = 120;
                // Both conditions must hold. Three misses alone are not enough if a heartbeat came
                // recently, for example when the timer fires late.
                if (_heartBeatLostCount >= totalLostTimes &&
                    (signalTime - _latestHeartBeatTime).TotalSeconds >= maximumSpanInSeconds
                )
                {
                    _log.Error($"did not receive heart beat for {_heartBeatLostCount} times, last heart beat was " +
                               $"received {(DateTime.Now - _latestHeartBeatTime).TotalMilliseconds / 1000}s ago, " +
                               "stop agent by self");
                    // This locks _signal while already holding _heartBeatSync. The constructor
                    // releases _signal during its wait, so the pulse reaches it.
                    lock (_signal)
                    {
                        _stopSignaled = true;
                        Monitor.Pulse(_signal);
                    }

                    // The timer is not re-armed, so it stays disabled after the stop decision.
                    return;
                }

                // Somehow resets the timer more simply since other callers of this function
                // handle multi-thread related stuff and that keeps consistent.
                _heartBeatTimer.Enabled = false;
                // Re-arms the one-shot timer so the next miss is counted one interval later.
                _heartBeatTimer.Enabled = true;
            }
        }
        #endregion

        /// <summary>
        /// Assumes _commander was set, which holds whenever startup reached the wait.
        /// </summary>
        private void StopCommandDispatcher()
        {
            _commander.Stop();
        }
        private void StopDCFAgentAndPlugins()
        {
            _agent?.StopThread();
        }

        #region Command delegates

        /// <summary>
        /// Answers with a fixed reply, so a caller can check that the command channel works.
        /// </summary>
        private string Hello(string cmd, Dictionary<string, dynamic> args)
        {
            return "Hi, here!";
        }


        /// <summary>
        /// Collects data with the given datatype ID on behalf of the current user identity
        /// and returns the collected items.
        /// </summary>
        /// <param name="args">
        /// Optional Items for this method are follows:
        /// [obj]  "DatatypeId":  string    // Datatype ID string for collecting
        /// [obj]  "ItemId":      string    // Item ID to be collected (Empty for all)
        /// </param>
        /// <returns>value</returns>
        private List<IDatatypeItem> CollectData(Dictionary<string, dynamic> args)
        {
            _log.Trace("collecting data in the context of user identity '" + WindowsIdentity.GetCurrent().Name + "'...");

            Guid? datatypeId = null;
            string itemId;

            // Get datatype ID
            try
            {
                // A missing key leaves datatypeId null, which the check below turns into a
                // DtpException.
                if (!args.TryGetValue("DatatypeId", out var value))
                {
                    datatypeId = null;
                }
                else
                {
                    // A value that is not a string becomes null, and then Guid throws; a badly
                    // formed string also throws. Both are wrapped at the end of the catch.
                    datatypeId = new Guid(value as string);
                }

                if (!datatypeId.HasValue)
                {
                    throw new DtpException(
                        "the argument 'DatatypeId' extracted from message is absent or invalid"
                    );
                }
            }
            catch (Exception ex)
            {
                _log.Error("CollectData: An exception was encountered.").Trace(ex);
                
                // Lets the absent-ID DtpException pass on unchanged instead of wrapping it a
                // second time.
                if (ex is DtpException)
                {
                    throw;
                }

                throw new DtpException("Invalid DatatypeId object in message", ex);
            }

            // Get item ID
            if (!args.TryGetValue("ItemId", out var dobj))
            {
                itemId = string.Empty;
            }
            else
            {
                // A value that is not a string becomes a null item ID, not an empty one.
                itemId = dobj as string;
            }

            // Get data collector object
            if (!_collectorMap.TryGetValue(datatypeId.Value, out var collector))
            {
                throw new DtpException($"No collector method for datatype: {datatypeId}");
            }

            _log.Trace($"Calling {nameof(CollectData)}(datatypeId: {datatypeId}, itemId: {itemId})...");
            
            // No cancellation is possible; the collector gets a default token.
            return collector.CollectData(datatypeId.Value, itemId, default(CancellationToken));
        }

        /// <summary>
        /// Used only when the process is an administrator and a session user was found, so
        /// _sessionUserId is not null here.
        /// </summary>
        private List<IDatatypeItem> ImpersonatedCollectData(Dictionary<string, dynamic> args)
        {
            return WindowsIdentity.RunImpersonated(
                _sessionUserId.AccessToken,
                () =>
                {
                    // Stops the registry from reusing cached predefined handles, so
                    // HKEY_CURRENT_USER opened inside the collector maps to the impersonated
                    // user's hive.
                    PInvoke.Advapi32.RegDisablePredefinedCache();
                    return CollectData(args);
                }
            );
        }

        /// <summary>
        /// Collects data with the given datatype ID on behalf of the current user identity or of 
        /// the logon user when current user is an admin, and returns the collected items.
        /// </summary>
        /// <param name="cmd">("CollectData")</param>
        /// <param name="args">
        /// Optional Items for this method are follows:
        /// [obj] "DatatypeId":  string    // Datatype ID string for collecting
        /// [obj] "ItemId":      string    // Item ID to be collected (Empty for all)
        /// [obj] "AsAdmin":     bool      // should be executed as the current (admin) identity
        /// </param>
        /// <returns>value</returns>
        private List<IDatatypeItem> CollectData(string cmd, Dictionary<string, dynamic> args)
        {
            if (!args.TryGetValue("AsAdmin", out dynamic value))
            {
                value = false;
            }

            // The dynamic value is converted at runtime; an AsAdmin value that is not a bool
            // throws here.
            bool asAdmin = value;
            if (asAdmin || _sessionUserId == null)
            {
                return CollectData(args);
            }

            return ImpersonatedCollectData(args);
        }

        /// <summary>
        /// Written by HeartBeat and read by the timer handler, always under _heartBeatSync.
        /// </summary>
        private DateTime _latestHeartBeatTime;
        private int _heartBeatLostCount;

        /// <summary>
        /// Receives heartbeat.
        /// </summary>
        /// <param name="cmd">("HeartBeat")</param>
        /// <param name="args">(null)</param>
        /// <returns>(null)</returns>
        private string HeartBeat(string cmd, Dictionary<string, dynamic> args)
        {
            _log.Trace("received heart beat");

            lock (_heartBeatSync)
            {
                // A heartbeat clears the miss count, so stopping needs three misses in a row.
                _heartBeatLostCount = 0;
                _latestHeartBeatTime = DateTime.Now;

                // Restarts the one-shot countdown so the next miss is counted 40 s after this
                // heartbeat, once monitoring has started; before that, StartMonitoringHeartBeat arms it.
                if (_heartBeatTimer.Enabled)
                {
                    _heartBeatTimer.Enabled = false;
                    _heartBeatTimer.Enabled = true;
                }
            }

            // Returns null; the heartbeat needs no reply.
            return null;
        }

        /// <summary>
        /// Can arrive at any time after the router starts. The flag set here is kept even if the
        /// constructor has not started waiting yet.
        /// </summary>
        private string Stop(string cmd, Dictionary<string, dynamic> args)
        {
            _log.Info($"received '{cmd}' command, stop agent by self");

            // Permit the main thread to change its state to stpped and exit
            lock (_signal)
            {
                _stopSignaled = true;
                Monitor.Pulse(_signal);
            }

            return null;
        }
        #endregion
    }
}
