/*
 * End-to-end tests that start the agent through AgentProcess and check its replies and its log.
 * They cover the start-up log, the Hello, unknown-method and Stop calls, a start that fails on a
 * missing config file, and CollectData for monitors and installed software, including its argument
 * errors. Each test runs its own agent process, but all of them share the one Wine prefix, so a
 * registry value added by one test stays there for later ones.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UserSessionAgent.Tests;

/// <summary>The agent's jobs end to end, as its service runs them under Wine.</summary>
public class AgentTests
{
    /// <summary>
    /// Written as reg.exe expects it, with the root abbreviated to HKCU; the software plugin reads
    /// the same path under the current user.
    /// </summary>
    private const string UninstallKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void StartLogsTheSessionUserThePluginsTheirDatatypesAndTheConfiguredHashes()
    {
        var config = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config.json");
        // A raw string literal, so the JSON needs no escaping; the agent gets this file as its
        // first argument, and the test expects each hash in the log.
        File.WriteAllText(config, """{"ValidCertificateHashes":["0A1B2C","3D4E5F"]}""");
        using var agent = new AgentProcess(config);

        Assert.Contains("this is in session 1", agent.Log);
        Assert.Contains("found logon user", agent.Log);
        Assert.Contains("Got 3 collector plugin(s)", agent.Log);
        Assert.All(new[] { "Display adapters", "Monitors", "Installed software" }, name => Assert.NotEmpty(agent.DatatypeId(name)));
        Assert.Contains("valid certificate hash: 0A1B2C", agent.Log);
        Assert.Contains("valid certificate hash: 3D4E5F", agent.Log);
    }

    [Fact]
    public void HelloIsAnsweredAndAnUnknownMethodIsAnError()
    {
        using var agent = new AgentProcess();

        Assert.Equal("Hi, here!", (string?)agent.Call("Hello")["result"]);
        // -32601 is the JSON-RPC 2.0 code for a method that does not exist.
        Assert.Equal(-32601, (int)agent.Call("Unknown")["error"]!["code"]!);
    }

    [Fact]
    public void StopIsAnsweredThenTheAgentTerminates()
    {
        using var agent = new AgentProcess();

        // Stop's reply must carry a JSON null result, and only after that does the process end,
        // with exit code 0.
        Assert.Equal(JTokenType.Null, agent.Call("Stop")["result"]!.Type);
        Assert.True(agent.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, agent.ExitCode);
        Assert.Contains("start terminating UserSessionAgent...", agent.Log);
    }

    [Fact]
    public void AMissingConfigFileEndsTheStartAbnormally()
    {
        // The path is relative to the agent's fresh working directory, so the file never exists
        // there; the wait for the heartbeat line is skipped because a failed start never reaches
        // it.
        using var agent = new AgentProcess("missing.json", waitUntilServing: false);

        Assert.True(agent.WaitForExit(TimeSpan.FromSeconds(90)));
        Assert.Contains("UserSessionAgent failed to start command dispatcher", agent.Log);
        Assert.Contains("User session agent terminated abnormally!", agent.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CollectDataListsTheMonitorsAllOrByItemId(bool asAdmin)
    {
        using var agent = new AgentProcess();
        var datatypeId = agent.DatatypeId("Monitors");

        // An empty ItemId asks for every monitor; each id is expected to contain a backslash, and
        // the test runs with AsAdmin both true and false.
        var all = (JArray)agent.Call("CollectData", new { DatatypeId = datatypeId, ItemId = "", AsAdmin = asAdmin })["result"]!;
        // Needs at least one monitor to be listed; with none, First is null and the next line
        // throws.
        var first = all.First!;
        Assert.Contains(@"\", (string?)first["ItemId"]);
        var one = agent.Call("CollectData", new { DatatypeId = datatypeId, ItemId = (string?)first["ItemId"], AsAdmin = asAdmin })["result"]!;
        // Asking by that id must give a one-element array that is deep-equal to the first item.
        Assert.True(JToken.DeepEquals(new JArray(first), one));
        Assert.Empty(agent.Call("CollectData", new { DatatypeId = datatypeId, ItemId = "absent", AsAdmin = asAdmin })["result"]!);
    }

    [Fact]
    public void CollectDataListsSoftwareOfTheSessionUser()
    {
        // Adds the uninstall entry before the agent starts; /f overwrites an existing value, so
        // reruns in the shared prefix do not fail.
        AgentProcess.RunWine("reg", "add", UninstallKey + @"\AgentTestApp", "/v", "DisplayName", "/d", "Agent Test App", "/f");
        using var agent = new AgentProcess();

        var items = agent.Call("CollectData", new { DatatypeId = agent.DatatypeId("Installed software"), ItemId = "AgentTestApp" })["result"]!;

        // Single also checks that exactly one item matches that id.
        Assert.Equal("Agent Test App", (string?)items.Single()["Value"]);
    }

    [Fact]
    public void CollectDataWithoutAValidKnownDatatypeIdIsAnError()
    {
        using var agent = new AgentProcess();

        // The three cases are no DatatypeId, a DatatypeId that is not a GUID, and a GUID that no
        // plugin declares; each must come back as a -32000 error with exactly this message.
        Assert.Equal("the argument 'DatatypeId' extracted from message is absent or invalid", Error(agent.Call("CollectData", new { ItemId = "" })));
        Assert.Equal("Invalid DatatypeId object in message", Error(agent.Call("CollectData", new { DatatypeId = "not a guid" })));
        var unknown = Guid.NewGuid();
        Assert.Equal($"No collector method for datatype: {unknown}", Error(agent.Call("CollectData", new { DatatypeId = unknown.ToString() })));
    }

    /// <summary>
    /// -32000 is the code the channel gives to any exception thrown while it serves a request.
    /// </summary>
    private static string? Error(JObject reply)
    {
        Assert.Equal(-32000, (int)reply["error"]!["code"]!);
        return (string?)reply["error"]!["message"];
    }
}
