using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent
{
    partial class UserSessionAgent
    {
        /// <summary>
        /// Reads the JSON config file named by the first command-line argument; null when there is
        /// no argument.
        /// </summary>
        private UserSessionAgentConfig GetConfig()
        {
            if (_cmdlineArguments.Length == 0)
            {
                return null;
            }

            return JsonSerializer.Deserialize<UserSessionAgentConfig>(File.ReadAllText(_cmdlineArguments[0]));
        }
    }

    internal class UserSessionAgentConfig
    {
        public List<string> ValidCertificateHashes { get; set; }
    }
}
