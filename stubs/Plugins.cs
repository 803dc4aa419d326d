// Stand-ins for the product's three collector plugins (the real ones read devices and the session's
// software): each declares one datatype and lists its items from the host's registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Plugins
{
    public record RegistryItem(string ItemId, string? Value) : IDatatypeItem;

    /// <summary>A collector plugin of one datatype whose items are read from the registry on each request.</summary>
    public abstract class RegistryCollectorPlugin : IAgentPlugin, ICollector
    {
        private readonly DatatypeMetadata _datatype;

        protected RegistryCollectorPlugin(Guid datatypeId, string name)
        {
            _datatype = new DatatypeMetadata(datatypeId, name);
        }

        public event EventHandler<DatatypeValueChangedArg>? DatatypeValueChanged;

        public void OnStartPlugin()
        {
        }

        public void OnStopPlugin()
        {
        }

        public List<DatatypeMetadata> GetDatatypeMetadata() => new() { _datatype };

        /// <summary>All items for an empty itemId, else only the item with that ItemId.</summary>
        public List<IDatatypeItem> CollectData(Guid datatypeId, string itemId, CancellationToken cancellationToken)
        {
            return ReadItems().Where(i => string.IsNullOrEmpty(itemId) || i.ItemId == itemId).ToList<IDatatypeItem>();
        }

        protected abstract IEnumerable<RegistryItem> ReadItems();

        /// <summary>Each subkey of the key at path, with the value of the given name, when the key exists.</summary>
        protected static IEnumerable<(string Name, object? Value)> SubkeyValues(RegistryKey root, string path, string valueName)
        {
            using var key = root.OpenSubKey(path);
            foreach (var name in key?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var subkey = key!.OpenSubKey(name);
                yield return (name, subkey?.GetValue(valueName));
            }
        }
    }

    public class SoftwareInventoryPlugin : RegistryCollectorPlugin
    {
        private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public SoftwareInventoryPlugin(IAgent agent) : base(new Guid("8d6885fd-dcdb-4f5a-af08-831d7e7b3b28"), "Installed software")
        {
        }

        protected override IEnumerable<RegistryItem> ReadItems() =>
            SubkeyValues(Registry.CurrentUser, UninstallPath, "DisplayName")
                .Concat(SubkeyValues(Registry.LocalMachine, UninstallPath, "DisplayName"))
                .Select(s => new RegistryItem(s.Name, s.Value as string));
    }

    public class MonitorPlugin : RegistryCollectorPlugin
    {
        private const string DisplayPath = @"SYSTEM\CurrentControlSet\Enum\DISPLAY";

        public MonitorPlugin(IAgent agent) : base(new Guid("a4de7327-ab10-47c4-9341-dba62f773127"), "Monitors")
        {
        }

        protected override IEnumerable<RegistryItem> ReadItems()
        {
            using var display = Registry.LocalMachine.OpenSubKey(DisplayPath);
            foreach (var monitor in display?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                foreach (var instance in SubkeyValues(display!, monitor, "DeviceDesc"))
                {
                    yield return new RegistryItem($@"{monitor}\{instance.Name}", instance.Value as string);
                }
            }
        }
    }

    public class AmdGraphicPerfPlugin : RegistryCollectorPlugin
    {
        private const string DisplayAdapterClassPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public AmdGraphicPerfPlugin(IAgent agent) : base(new Guid("a7173e1e-4dcb-4588-92d6-af9933981b74"), "Display adapters")
        {
        }

        protected override IEnumerable<RegistryItem> ReadItems() =>
            SubkeyValues(Registry.LocalMachine, DisplayAdapterClassPath, "DriverDesc")
                .Where(a => a.Value != null)
                .Select(a => new RegistryItem(a.Name, a.Value as string));
    }
}
