/*
 * Runs two agent processes side by side, sends HeartBeat to one of them every 30 seconds and never
 * to the other. It then checks that only the silent process exits and logs the missed-beat
 * message.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UserSessionAgent.Tests;

public class WatchdogTests
{
    [Fact]
    public void AnAgentWithoutHeartBeatsStopsByItselfWhileOneWithThemGoesOn()
    {
        using var beating = new AgentProcess();
        using var silent = new AgentProcess();

        // Heart beats at 0, 30, 60, 90 and 120 s, then 130 s in all.
        for (var beat = 0; beat < 5; beat++)
        {
            Assert.Equal(JTokenType.Null, beating.Call("HeartBeat")["result"]!.Type);
            Thread.Sleep(TimeSpan.FromSeconds(beat < 4 ? 30 : 10));
        }

        Assert.Equal("Hi, here!", (string?)beating.Call("Hello")["result"]);
        // The silent process gets up to 10 more seconds, 140 s in all, to exit by itself.
        Assert.True(silent.WaitForExit(TimeSpan.FromSeconds(10)));
        Assert.Contains("did not receive heart beat for 3 times", silent.Log);
        Assert.DoesNotContain("did not receive heart beat", beating.Log);
    }
}
