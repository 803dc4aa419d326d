// Stand-in for the maker's client framework logging (Log, LogFile): each entry is appended as one line,
// with its time, level, text and exception, to "<file name>.log" in the working directory.
using System;
using System.IO;

namespace Torritix.Client.Framework.Common
{
    public class LogFile
    {
        private readonly object _sync = new();
        private readonly string _path;

        /// <summary>The four trailing settings are not used by this stand-in.</summary>
        public LogFile(string name, string fileName, object? setting3, object? setting4, object? setting5, object? setting6)
        {
            _path = Path.Combine(Environment.CurrentDirectory, fileName + ".log");
        }

        internal void Append(string line)
        {
            lock (_sync)
            {
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }
    }

    public class Log
    {
        private readonly LogFile _logFile;

        public Log(string name, LogFile logFile, string context)
        {
            _logFile = logFile;
        }

        public void Info(string text) => Write("INFO", text);

        public void Error(string text) => Write("ERROR", text);

        public void Debug(Exception ex) => Write("DEBUG", null, ex);

        internal void Write(string level, string? text, Exception? ex = null)
        {
            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level}";
            foreach (var part in new object?[] { text, ex })
            {
                if (part != null)
                {
                    entry += " " + part;
                }
            }

            _logFile.Append(entry);
        }
    }
}
