// Stand-in for the product's shared library (Torritix.TechHub): its logging wrapper, its exception,
// and the collector and datatype declarations that the agent and its plugins use.
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Common
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }

        public DtpException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Info(string text);
        IDtpLog Error(string text);
        IDtpLog Trace(string text);
        IDtpLog Trace(Exception ex);
        IDtpLog Debug(string text);
        IDtpLog Debug(Exception ex, string? text = null);
    }

    /// <summary>Writes to the log that the agent creates for the given id; every call returns the log, for chaining.</summary>
    public class DtpLog : IDtpLog
    {
        private readonly Log _log;

        private DtpLog(Log log) => _log = log;

        public static IDtpLog Create(IAgent agent, string id) => new DtpLog(agent.CreateLog(id));

        public IDtpLog Info(string text) => Write("INFO", text);
        public IDtpLog Error(string text) => Write("ERROR", text);
        public IDtpLog Trace(string text) => Write("TRACE", text);
        public IDtpLog Trace(Exception ex) => Write("TRACE", null, ex);
        public IDtpLog Debug(string text) => Write("DEBUG", text);
        public IDtpLog Debug(Exception ex, string? text = null) => Write("DEBUG", text, ex);

        private IDtpLog Write(string level, string? text, Exception? ex = null)
        {
            _log.Write(level, text, ex);
            return this;
        }
    }
}

namespace Torritix.TechHub.Metadata
{
    public interface IDatatypeItem
    {
        string ItemId { get; }
        string? Value { get; }
    }

    public class DatatypeMetadata
    {
        public DatatypeMetadata(Guid datatypeId, string name)
        {
            DatatypeId = datatypeId;
            Name = name;
        }

        public Guid DatatypeId { get; }
        public string Name { get; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    public interface ICollector
    {
        event EventHandler<DatatypeValueChangedArg> DatatypeValueChanged;
        List<DatatypeMetadata> GetDatatypeMetadata();
        List<IDatatypeItem> CollectData(Guid datatypeId, string itemId, CancellationToken cancellationToken);
    }

    public class DatatypeValueChangedArg : EventArgs
    {
    }
}
