// Part of the monitors stand-in: these machines have no monitors, no Win32 display API and no WMI,
// so the attached monitors are described in an XML file (monitors.xml in the program's folder, or the
// file named by the IXVEVO_MONITORS environment variable). This loader reads it; the WinApi
// stand-in (user32/dxva2 display and DDC/CI calls) and the WMI stand-in (System.Management in
// IXVEVO.HostStubs) answer from what it returns. The file is read again whenever it changes, so a
// test can plug or unplug a monitor by editing it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace IXVEVO.Displays.Common.Interop
{
    /// <summary>
    /// Loads the monitors file and keeps the current list of attached monitors.
    /// </summary>
    public static class MonitorsFile
    {
        /// <summary>Environment variable that names the monitors file.</summary>
        public const string EnvironmentVariable = "IXVEVO_MONITORS";

        /// <summary>Interface class GUID of monitors, the last part of a monitor device ID.</summary>
        public const string MonitorInterfaceGuid = "{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

        private static readonly object Sync = new object();
        private static IReadOnlyList<MonitorEntry> current = new ReadOnlyCollection<MonitorEntry>(new List<MonitorEntry>());
        private static string loadedPath;
        private static DateTime loadedWriteTime;
        private static long loadedLength = -1;

        /// <summary>
        /// Path of the monitors file: IXVEVO_MONITORS when set, else monitors.xml in the program's folder.
        /// </summary>
        public static string FilePath
        {
            get
            {
                var fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (!string.IsNullOrWhiteSpace(fromEnvironment))
                {
                    return fromEnvironment;
                }
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitors.xml");
            }
        }

        /// <summary>
        /// The monitors attached now, in file order. The file is read again when its path, last
        /// write time or length changed. A missing file means no monitors. A file that cannot be
        /// parsed (for example while a test is rewriting it) keeps the previous list and is retried
        /// on the next call.
        /// </summary>
        public static IReadOnlyList<MonitorEntry> Monitors
        {
            get
            {
                lock (Sync)
                {
                    var path = FilePath;
                    var info = new FileInfo(path);
                    if (!info.Exists)
                    {
                        if (loadedPath != path || loadedLength != -1)
                        {
                            current = new ReadOnlyCollection<MonitorEntry>(new List<MonitorEntry>());
                            loadedPath = path;
                            loadedWriteTime = default(DateTime);
                            loadedLength = -1;
                        }
                        return current;
                    }

                    var writeTime = info.LastWriteTimeUtc;
                    var length = info.Length;
                    if (path == loadedPath && writeTime == loadedWriteTime && length == loadedLength)
                    {
                        return current;
                    }

                    try
                    {
                        current = Load(path);
                        loadedPath = path;
                        loadedWriteTime = writeTime;
                        loadedLength = length;
                    }
                    catch (Exception ex) when (ex is IOException || ex is XmlException || ex is FormatException || ex is UnauthorizedAccessException)
                    {
                        Trace.TraceError("Monitors file " + path + " could not be read: " + ex.Message);
                    }
                    return current;
                }
            }
        }

        /// <summary>
        /// Parses a monitors file. Attributes adapter, pnpId and instance are required; codes and
        /// pages are hexadecimal, values and maxima decimal unless written with a 0x prefix.
        /// A monitor whose uid repeats an earlier one is skipped.
        /// </summary>
        public static IReadOnlyList<MonitorEntry> Load(string path)
        {
            XDocument document;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                document = XDocument.Load(stream);
            }

            var monitors = new List<MonitorEntry>();
            if (document.Root == null)
            {
                return new ReadOnlyCollection<MonitorEntry>(monitors);
            }

            foreach (var element in document.Root.Elements("monitor"))
            {
                var entry = ParseMonitor(element);
                if (monitors.Any(m => string.Equals(m.Uid, entry.Uid, StringComparison.OrdinalIgnoreCase)))
                {
                    Trace.TraceWarning("Monitors file " + path + ": uid " + entry.Uid + " repeats, skipped.");
                    continue;
                }
                monitors.Add(entry);
            }
            return new ReadOnlyCollection<MonitorEntry>(monitors);
        }

        private static MonitorEntry ParseMonitor(XElement element)
        {
            var adapter = Required(element, "adapter");
            var pnpId = Required(element, "pnpId");
            var instance = Required(element, "instance");
            var instanceParts = instance.Split('&');
            var uid = (string)element.Attribute("uid");
            if (string.IsNullOrEmpty(uid))
            {
                uid = instanceParts.Length >= 4 ? instanceParts[3] : instance;
            }

            var vcpValues = element.Elements("vcp").Select(v => new MonitorVcpValue(
                ParseHexByte(Required(v, "code")),
                v.Attribute("page") == null ? (byte)0 : ParseHexByte((string)v.Attribute("page")),
                ParseNumber((string)v.Attribute("value")),
                v.Attribute("max") == null ? (uint?)null : ParseNumber((string)v.Attribute("max")))).ToList();

            var textValues = element.Elements("text").Select(t => new MonitorTextValue(
                ParseHexByte(Required(t, "code")),
                (string)t.Attribute("value") ?? t.Value)).ToList();

            var ddcText = (string)element.Attribute("ddc");
            bool ddc = true;
            if (!string.IsNullOrEmpty(ddcText) && !bool.TryParse(ddcText.Trim(), out ddc))
            {
                throw new FormatException("ddc must be true or false: " + ddcText);
            }

            var outputText = (string)element.Attribute("outputTechnology");
            return new MonitorEntry
            {
                AdapterName = adapter,
                AdapterString = (string)element.Attribute("adapterString") ?? string.Empty,
                PnpId = pnpId,
                Instance = instance,
                Uid = uid,
                DeviceId = @"\\?\DISPLAY#" + pnpId + "#" + instance + "#" + MonitorInterfaceGuid,
                WmiInstanceName = @"DISPLAY\" + pnpId + @"\" + instance + "_0",
                DeviceString = (string)element.Attribute("deviceString") ?? string.Empty,
                FriendlyName = (string)element.Attribute("friendlyName") ?? string.Empty,
                OutputTechnology = string.IsNullOrEmpty(outputText) ? 0u : ParseNumber(outputText),
                Ddc = ddc,
                Edid = ParseHexBytes((string)element.Element("edid") ?? string.Empty),
                Capabilities = ((string)element.Element("capabilities") ?? string.Empty).Trim(),
                VcpValues = new ReadOnlyCollection<MonitorVcpValue>(vcpValues),
                TextValues = new ReadOnlyCollection<MonitorTextValue>(textValues)
            };
        }

        private static string Required(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            if (string.IsNullOrEmpty(value))
            {
                throw new FormatException("<" + element.Name + "> lacks the attribute " + name + ".");
            }
            return value;
        }

        private static byte ParseHexByte(string text)
        {
            return checked((byte)ParseHex(text));
        }

        private static uint ParseHex(string text)
        {
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            return uint.Parse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        private static uint ParseNumber(string text)
        {
            if (text == null)
            {
                throw new FormatException("A vcp entry lacks its value.");
            }
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ParseHex(text)
                : uint.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        private static byte[] ParseHexBytes(string text)
        {
            var digits = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (digits.Length % 2 != 0)
            {
                throw new FormatException("EDID hex has an odd number of digits.");
            }
            var bytes = new byte[digits.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(digits.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            }
            return bytes;
        }
    }

    /// <summary>
    /// One monitor of the monitors file.
    /// </summary>
    public sealed class MonitorEntry
    {
        /// <summary>GDI name of the adapter output it hangs on, e.g. \\.\DISPLAY1.</summary>
        public string AdapterName { get; internal set; }

        /// <summary>DeviceString of the adapter (empty when the file gives none).</summary>
        public string AdapterString { get; internal set; }

        /// <summary>PnP id: EDID manufacturer letters and product code, e.g. HWP3140.</summary>
        public string PnpId { get; internal set; }

        /// <summary>Device instance, e.g. 5&amp;1a2b3c&amp;0&amp;UID4352.</summary>
        public string Instance { get; internal set; }

        /// <summary>Unique id: the fourth '&amp;' part of the instance, e.g. UID4352.</summary>
        public string Uid { get; internal set; }

        /// <summary>Device interface path, \\?\DISPLAY#pnp#instance#{monitor interface GUID}.</summary>
        public string DeviceId { get; internal set; }

        /// <summary>WMI instance name, DISPLAY\pnp\instance_0.</summary>
        public string WmiInstanceName { get; internal set; }

        /// <summary>DeviceString of the monitor, e.g. Generic PnP Monitor.</summary>
        public string DeviceString { get; internal set; }

        /// <summary>Friendly name (DisplayConfig target name).</summary>
        public string FriendlyName { get; internal set; }

        /// <summary>Video output technology (DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY value).</summary>
        public uint OutputTechnology { get; internal set; }

        /// <summary>False when the monitor does not answer DDC/CI.</summary>
        public bool Ddc { get; internal set; }

        /// <summary>EDID bytes, 128 per block (empty when the file gives none).</summary>
        public byte[] Edid { get; internal set; }

        /// <summary>MCCS capability string (empty when the file gives none).</summary>
        public string Capabilities { get; internal set; }

        /// <summary>Initial VCP values.</summary>
        public IReadOnlyList<MonitorVcpValue> VcpValues { get; internal set; }

        /// <summary>Text values of VCP codes.</summary>
        public IReadOnlyList<MonitorTextValue> TextValues { get; internal set; }
    }

    /// <summary>
    /// Initial value of a VCP code (on a page of a paged vendor code; page 0 otherwise).
    /// </summary>
    public sealed class MonitorVcpValue
    {
        /// <summary>Creates an entry.</summary>
        public MonitorVcpValue(byte code, byte page, uint value, uint? max)
        {
            Code = code;
            Page = page;
            Value = value;
            Max = max;
        }

        /// <summary>VCP code.</summary>
        public byte Code { get; }

        /// <summary>Page (sub-code), 0 for plain codes.</summary>
        public byte Page { get; }

        /// <summary>Current value at start.</summary>
        public uint Value { get; }

        /// <summary>Maximum value, null when the file gives none.</summary>
        public uint? Max { get; }
    }

    /// <summary>
    /// Text value of a VCP code.
    /// </summary>
    public sealed class MonitorTextValue
    {
        /// <summary>Creates an entry.</summary>
        public MonitorTextValue(byte code, string text)
        {
            Code = code;
            Text = text;
        }

        /// <summary>VCP code.</summary>
        public byte Code { get; }

        /// <summary>The text.</summary>
        public string Text { get; }
    }
}
