// WMI stand-in: the System.Management types the agent calls, answering from the monitors file
// (IXVEVO.Displays.Common.Interop.MonitorsFile) instead of WMI. Mono's own System.Management throws
// NotImplementedException and these machines have no WMI, so the agent references this assembly.
// Only root\WMI's WmiMonitorConnectionParams and WmiMonitorDescriptorMethods (with its method
// WmiGetMonitorRawEEdidV1Block) are known, one instance per monitor of the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IXVEVO.Displays.Common.Interop;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL "SELECT ... FROM class" query. The property list is ignored: every instance
    /// carries all of its class's properties.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectQuery = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string scope;
        private readonly string queryString;

        /// <summary>Creates a searcher for a query in a namespace such as root\WMI.</summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        /// <summary>The instances of the queried class; empty for a class the stand-in does not know.</summary>
        public ManagementObjectCollection Get()
        {
            var match = SelectQuery.Match(queryString ?? string.Empty);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            return new ManagementObjectCollection(MonitorsWmi.Instances(scope, match.Groups[1].Value));
        }

        /// <summary>Nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Result of a query.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        /// <summary>Enumerates the instances.</summary>
        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Enumerator whose Current is a ManagementBaseObject, as in WMI.
        /// </summary>
        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementBaseObject> items;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                this.items = items;
            }

            /// <summary>The current instance.</summary>
            public ManagementBaseObject Current
            {
                get
                {
                    if (position < 0 || position >= items.Count)
                    {
                        throw new InvalidOperationException();
                    }
                    return items[position];
                }
            }

            object IEnumerator.Current => Current;

            /// <summary>Moves to the next instance.</summary>
            public bool MoveNext()
            {
                if (position < items.Count)
                {
                    position++;
                }
                return position < items.Count;
            }

            /// <summary>Moves before the first instance.</summary>
            public void Reset()
            {
                position = -1;
            }
        }
    }

    /// <summary>
    /// A WMI object: a class instance or a method's parameters.
    /// </summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className, IEnumerable<KeyValuePair<string, object>> properties)
        {
            ClassName = className;
            Properties = new PropertyDataCollection(properties);
        }

        internal string ClassName { get; }

        /// <summary>The object's properties.</summary>
        public PropertyDataCollection Properties { get; }

        /// <summary>Gets or sets a property's value; an unknown name throws ManagementException.</summary>
        public object this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set => Properties[propertyName].Value = value;
        }

        /// <summary>A property's value; an unknown name throws ManagementException.</summary>
        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    /// <summary>
    /// A class instance, whose methods can be invoked.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, IEnumerable<KeyValuePair<string, object>> properties)
            : base(className, properties)
        {
        }

        /// <summary>An object for the method's in-parameters (all null); an unknown method throws ManagementException.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return MonitorsWmi.MethodParameters(ClassName, methodName);
        }

        /// <summary>Runs a method and returns its out-parameters.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return MonitorsWmi.Invoke(this, methodName, inParameters);
        }
    }

    /// <summary>
    /// Options of a method call (none are used).
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// The properties of a WMI object.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(IEnumerable<KeyValuePair<string, object>> properties)
        {
            this.properties = properties.Select(p => new PropertyData(p.Key, p.Value)).ToList();
        }

        /// <summary>The property of that name (case-insensitive); an unknown name throws ManagementException.</summary>
        public PropertyData this[string propertyName]
        {
            get
            {
                var property = properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ManagementException("Not found");
                }
                return property;
            }
        }
    }

    /// <summary>
    /// One property of a WMI object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>Property name.</summary>
        public string Name { get; }

        /// <summary>Property value.</summary>
        public object Value { get; set; }
    }

    /// <summary>
    /// A WMI error.
    /// </summary>
    [Serializable]
    public class ManagementException : SystemException
    {
        /// <summary>Creates the exception with a message.</summary>
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The monitor classes of root\WMI, built from the monitors file.
    /// </summary>
    internal static class MonitorsWmi
    {
        private const string WmiNamespace = @"root\WMI";
        private const string ConnectionParams = "WmiMonitorConnectionParams";
        private const string DescriptorMethods = "WmiMonitorDescriptorMethods";
        private const string RawEdidMethod = "WmiGetMonitorRawEEdidV1Block";
        private const int EdidBlockSize = 128;
        private const byte EdidBlockType = 1;

        internal static List<ManagementBaseObject> Instances(string scope, string className)
        {
            var instances = new List<ManagementBaseObject>();
            var scopePath = (scope ?? string.Empty).Trim().TrimStart('\\');
            if (scopePath.StartsWith(@".\", StringComparison.Ordinal))
            {
                scopePath = scopePath.Substring(2);
            }
            if (!string.Equals(scopePath, WmiNamespace, StringComparison.OrdinalIgnoreCase))
            {
                return instances;
            }

            foreach (var monitor in MonitorsFile.Monitors)
            {
                if (string.Equals(className, ConnectionParams, StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(new ManagementObject(ConnectionParams, new[]
                    {
                        Property("Active", true),
                        Property("InstanceName", monitor.WmiInstanceName),
                        Property("VideoOutputTechnology", monitor.OutputTechnology)
                    }));
                }
                else if (string.Equals(className, DescriptorMethods, StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(new ManagementObject(DescriptorMethods, new[]
                    {
                        Property("Active", true),
                        Property("InstanceName", monitor.WmiInstanceName)
                    }));
                }
            }
            return instances;
        }

        internal static ManagementBaseObject MethodParameters(string className, string methodName)
        {
            CheckMethod(className, methodName);
            return new ManagementBaseObject("__PARAMETERS", new[] { Property("BlockId", null) });
        }

        /// <summary>
        /// WmiGetMonitorRawEEdidV1Block: the 128-byte EDID block BlockId of the instance's monitor,
        /// as it is in the monitors file now.
        /// </summary>
        internal static ManagementBaseObject Invoke(ManagementObject instance, string methodName, ManagementBaseObject inParameters)
        {
            CheckMethod(instance.ClassName, methodName);
            var blockIdValue = inParameters?["BlockId"];
            if (blockIdValue == null)
            {
                throw new ManagementException("Invalid method Parameter(s)");
            }
            int blockId;
            try
            {
                blockId = Convert.ToInt32(blockIdValue);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new ManagementException("Invalid method Parameter(s)");
            }

            var instanceName = (string)instance["InstanceName"];
            var monitor = MonitorsFile.Monitors.FirstOrDefault(m => string.Equals(m.WmiInstanceName, instanceName, StringComparison.OrdinalIgnoreCase));
            if (monitor == null)
            {
                throw new ManagementException("Not found");
            }
            var blocks = monitor.Edid.Length / EdidBlockSize;
            if (blockId < 0 || blockId >= blocks)
            {
                throw new ManagementException("Generic failure");
            }

            var content = new byte[EdidBlockSize];
            Array.Copy(monitor.Edid, blockId * EdidBlockSize, content, 0, EdidBlockSize);
            return new ManagementBaseObject("__PARAMETERS", new[]
            {
                Property("BlockContent", content),
                Property("BlockType", EdidBlockType)
            });
        }

        private static void CheckMethod(string className, string methodName)
        {
            if (!string.Equals(className, DescriptorMethods, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(methodName, RawEdidMethod, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Method not found");
            }
        }

        private static KeyValuePair<string, object> Property(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }
    }
}
