/*
 * Runs the published agent under Wine as a child process and talks JSON-RPC to it over redirected
 * standard input and output, one line per message. A Wine prefix in the temp folder is booted once
 * per test run through a Lazy and shared by every agent. Each agent gets a fresh temp working
 * directory, and its log file there is read back to follow its progress. Call numbers requests in
 * order and takes the next output line as the reply, so calls on one agent must not overlap.
 * Dispose kills the whole process tree if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UserSessionAgent.Tests;

/// <summary>
/// The published agent run under Wine in a temp working directory, the test playing its service:
/// requests are written to its input and replies read from its output.
/// </summary>
internal sealed class AgentProcess : IDisposable
{
    private static readonly string WinePrefix = Path.Combine(Path.GetTempPath(), "UserSessionAgent.Tests.wine");
    /// <summary>
    /// Booted at most once per test process, on first use; false when wineboot took longer than
    /// five minutes, which then fails the asserts in the constructor and in RunWine.
    /// </summary>
    private static readonly Lazy<bool> WineBooted = new(() => Start("wineboot", ["-i"], Path.GetTempPath()).WaitForExit(300_000));

    /// <summary>
    /// Resolved when the class is first used; if no published agent is found, that first use fails
    /// with a TypeInitializationException wrapping the FileNotFoundException.
    /// </summary>
    private static readonly string AgentExe = FindAgentExe();
    private readonly Process _process;
    private readonly string _logPath;
    /// <summary>
    /// Last request id sent; ids start at 1, and each Call checks that the reply carries its own
    /// id.
    /// </summary>
    private int _nextId;

    public AgentProcess(string? configFile = null, bool waitUntilServing = true)
    {
        var workingDirectory = Directory.CreateTempSubdirectory("agent").FullName;
        // The log file name the agent writes into its working directory.
        _logPath = Path.Combine(workingDirectory, "ALLEVEX.Instrumentation.UserSessionAgent.log");
        Assert.True(WineBooted.Value);
        _process = Start("wine", configFile == null ? [AgentExe] : [AgentExe, configFile], workingDirectory);
        if (waitUntilServing)
        {
            // Blocks for up to 90 seconds until the log shows that heartbeat monitoring began;
            // tests that expect the start to fail pass false and skip this.
            WaitForLog("Starting to monitor heart beat");
        }
    }

    /// <summary>
    /// Empty until the agent has created its log.
    /// </summary>
    public string Log => File.Exists(_logPath) ? File.ReadAllText(_logPath) : string.Empty;

    /// <summary>Sends one request and returns its reply.</summary>
    public JObject Call(string method, object? parameters = null)
    {
        var id = ++_nextId;
        var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters != null)
        {
            request["params"] = JObject.FromObject(parameters);
        }

        _process.StandardInput.WriteLine(request.ToString(Newtonsoft.Json.Formatting.None));
        _process.StandardInput.Flush();
        // Reads exactly one line for this request and waits up to 30 seconds, after which Result
        // throws an AggregateException wrapping a TimeoutException.
        var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
        // A null line means the agent's output ended, for example after it exited.
        var reply = JObject.Parse(line ?? throw new EndOfStreamException("the agent closed its output"));
        Assert.Equal(id, (int)reply["id"]!);
        return reply;
    }

    /// <summary>The DatatypeId that the agent's log names for the datatype of that name.</summary>
    public string DatatypeId(string name) =>
        Regex.Match(Log, $@"Datetype ([0-9a-f-]{{36}}): '{name}'").Groups[1].Value;

    public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);

    public int ExitCode => _process.ExitCode;

    private void WaitForLog(string text)
    {
        var deadline = DateTime.Now.AddSeconds(90);
        while (!Log.Contains(text))
        {
            // Fails the test, showing the whole log, once 90 seconds pass or the agent exits
            // without having written the text; otherwise polls every 200 ms.
            Assert.True(DateTime.Now < deadline && !_process.HasExited, $"the log never said '{text}':\n{Log}");
            Thread.Sleep(200);
        }
    }

    /// <summary>Runs a Wine command in the tests' own prefix.</summary>
    public static void RunWine(params string[] args)
    {
        Assert.True(WineBooted.Value);
        Assert.True(Start("wine", args, Path.GetTempPath()).WaitForExit(60_000));
    }

    private static Process Start(string command, string[] args, string workingDirectory)
    {
        var start = new ProcessStartInfo(command, args)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // WINEDEBUG=-all turns off Wine's debug channels, and WINEPREFIX keeps every Wine run of
        // the tests in one prefix, apart from the user's own.
        start.Environment["WINEDEBUG"] = "-all";
        start.Environment["WINEPREFIX"] = WinePrefix;
        return Process.Start(start)!;
    }

    private static string FindAgentExe()
    {
        // Climbs from the test binary's folder through each parent until one holds
        // out/agent/UserSessionAgent.exe, so the agent can be published in any ancestor folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var exe = Path.Combine(dir.FullName, "out", "agent", "UserSessionAgent.exe");
            if (File.Exists(exe))
            {
                return exe;
            }
        }

        throw new FileNotFoundException("publish the agent to out/agent first");
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            // Kill(true) also ends the processes that wine started for the agent.
            _process.Kill(true);
        }

        _process.Dispose();
    }
}
