// Stand-in for the agent's channel to its service (JsonRPCClient, CommandRouter): JSON-RPC 2.0 over the
// process's standard input and output, one message a line, served one request at a time on a background
// thread. A pipe has no certificate to check, so the hashes it is given are only logged.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.TechHub.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins.UserSession
{
    public class JsonRPCClient
    {
        private readonly ManualResetEventSlim _ready = new();
        private readonly object _replying = new();
        private bool _stopped;

        /// <summary>Finds the delegate of a method; until it is set, every request is answered "method not found".</summary>
        internal volatile Func<string, Func<string, Dictionary<string, dynamic>, object?>?>? FindDelegate;

        public JsonRPCClient(IEnumerable<string>? validCertificateHashes, IDtpLog log)
        {
            foreach (var hash in validCertificateHashes ?? Array.Empty<string>())
            {
                log.Info($"valid certificate hash: {hash}");
            }

            new Thread(Serve) { IsBackground = true }.Start();
        }

        public bool WaitForReady(int timeoutInMs) => _ready.Wait(timeoutInMs);

        /// <summary>Returns once the reply in progress is written; no request is served after it.</summary>
        public void Stop()
        {
            lock (_replying)
            {
                _stopped = true;
            }
        }

        private void Serve()
        {
            using var input = new StreamReader(Console.OpenStandardInput());
            _ready.Set();
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                lock (_replying)
                {
                    if (_stopped)
                    {
                        return;
                    }

                    Console.Out.WriteLine(Answer(line).ToString(Formatting.None));
                    Console.Out.Flush();
                }
            }
        }

        private JObject Answer(string line)
        {
            JToken? id = null;
            try
            {
                var request = JObject.Parse(line);
                id = request["id"];
                var method = (string?)request["method"] ?? string.Empty;
                var serverDelegate = FindDelegate?.Invoke(method);
                if (serverDelegate == null)
                {
                    return Reply(id, "error", Error(-32601, $"Method not found: {method}"));
                }

                var args = request["params"]?.ToObject<Dictionary<string, dynamic>>() ?? new Dictionary<string, dynamic>();
                var result = serverDelegate(method, args);
                return Reply(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
            }
            catch (Exception ex)
            {
                return Reply(id, "error", Error(-32000, ex.Message));
            }
        }

        private static JObject Error(int code, string message) => new() { ["code"] = code, ["message"] = message };

        private static JObject Reply(JToken? id, string name, JToken value) =>
            new() { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), [name] = value };
    }

    public class CommandRouter
    {
        private readonly ConcurrentDictionary<string, Func<string, Dictionary<string, dynamic>, object?>> _delegates = new();
        private readonly JsonRPCClient _channel;

        public CommandRouter(JsonRPCClient channel, IDtpLog log)
        {
            _channel = channel;
            channel.FindDelegate = method => _delegates.GetValueOrDefault(method);
        }

        public void RegisterCommandServerDelegate(string command, Func<string, Dictionary<string, dynamic>, object?> serverDelegate)
        {
            _delegates[command] = serverDelegate;
        }

        public void Stop() => _channel.Stop();
    }
}
