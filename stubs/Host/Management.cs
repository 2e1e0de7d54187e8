// WMI stand-in: the System.Management types the agent calls, answering from the monitors file
// (IXVEVO.Displays.Common.Interop.MonitorsFile) instead of WMI. Mono's own System.Management throws
// NotImplementedException and these machines have no WMI, so the agent references this assembly.
// Only root\WMI's WmiMonitorConnectionParams and WmiMonitorDescriptorMethods (with its method
// WmiGetMonitorRawEEdidV1Block) are known, one instance per monitor of the file.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IXVEVO.Displays.Common.Interop;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL "SELECT ... FROM class" query; every instance carries all its class's properties.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>The instances of the queried class; empty for a class the stand-in does not know.</summary>
        public ManagementObjectCollection Get()
        {
            var className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var instances = new ManagementObjectCollection();
            foreach (var monitor in MonitorsFile.Monitors)
            {
                if (className == "WmiMonitorConnectionParams")
                {
                    instances.Add(new ManagementObject { ["InstanceName"] = monitor.WmiInstanceName, ["Active"] = true, ["VideoOutputTechnology"] = monitor.OutputTechnology });
                }
                else if (className == "WmiMonitorDescriptorMethods")
                {
                    instances.Add(new ManagementObject { ["InstanceName"] = monitor.WmiInstanceName, ["Active"] = true });
                }
            }

            return instances;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Result of a query; its items are ManagementBaseObjects, as in WMI.</summary>
    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>A WMI object: a class instance or a method's parameters.</summary>
    public class ManagementBaseObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set => Properties.Set(propertyName, value);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>WmiGetMonitorRawEEdidV1Block: the EDID block BlockId of this monitor (BlockContent, BlockType 1).</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var monitor = MonitorsFile.Monitors.FirstOrDefault(entry => entry.WmiInstanceName == (string)this["InstanceName"]);
            var blockId = Convert.ToInt32(inParameters["BlockId"]);
            if (methodName != "WmiGetMonitorRawEEdidV1Block" || monitor == null || blockId < 0 || (blockId + 1) * 128 > monitor.Edid.Length)
            {
                throw new ManagementException("Generic failure");
            }

            return new ManagementBaseObject { ["BlockContent"] = monitor.Edid.Skip(blockId * 128).Take(128).ToArray(), ["BlockType"] = (byte)1 };
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The named property; ManagementException when there is none, as in WMI.</summary>
        public PropertyData this[string propertyName] =>
            properties.TryGetValue(propertyName, out var property) ? property : throw new ManagementException("Not found");

        internal void Set(string propertyName, object value)
        {
            properties[propertyName] = new PropertyData { Name = propertyName, Value = value };
        }
    }

    public class PropertyData
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
