// Part of the monitors stand-in: these machines have no monitors, no Win32 display API and no WMI,
// so the attached monitors are described in an XML file (monitors.xml in the program's folder, or the
// file named by the IXVEVO_MONITORS environment variable). This loader reads it; the WinApi
// stand-in (user32/dxva2 display and DDC/CI calls) and the WMI stand-in (System.Management in
// IXVEVO.HostStubs) answer from what it returns. The file is read again whenever it changes, so a
// test can plug or unplug a monitor by editing it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace IXVEVO.Displays.Common.Interop
{
    public static class MonitorsFile
    {
        /// <summary>Environment variable that names another monitors file.</summary>
        public const string EnvironmentVariable = "IXVEVO_MONITORS";

        private static readonly object Sync = new object();
        private static IReadOnlyList<MonitorEntry> current = new List<MonitorEntry>();
        private static string loaded;

        public static string FilePath => Environment.GetEnvironmentVariable(EnvironmentVariable) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitors.xml");

        /// <summary>
        /// The monitors attached now, in file order; none when the file is missing. A file that
        /// cannot be read (while it is being rewritten) keeps the last list.
        /// </summary>
        public static IReadOnlyList<MonitorEntry> Monitors
        {
            get
            {
                lock (Sync)
                {
                    var file = new FileInfo(FilePath);
                    var version = file.FullName + (file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : ":missing");
                    if (version != loaded)
                    {
                        try
                        {
                            current = file.Exists ? XDocument.Load(file.FullName).Root.Elements("monitor").Select(element => new MonitorEntry(element)).ToList() : new List<MonitorEntry>();
                            loaded = version;
                        }
                        catch (Exception ex) when (ex is IOException || ex is XmlException)
                        {
                        }
                    }

                    return current;
                }
            }
        }
    }

    /// <summary>One monitor of the file, on its own adapter.</summary>
    public sealed class MonitorEntry
    {
        internal MonitorEntry(XElement element)
        {
            AdapterName = (string)element.Attribute("adapter");
            PnpId = (string)element.Attribute("pnpId");
            Instance = (string)element.Attribute("instance");
            Uid = Instance.Split('&')[3];
            DeviceString = (string)element.Attribute("deviceString") ?? string.Empty;
            FriendlyName = (string)element.Attribute("friendlyName") ?? string.Empty;
            OutputTechnology = Number((string)element.Attribute("outputTechnology") ?? "0");
            Ddc = (bool?)element.Attribute("ddc") ?? true;
            var edid = new string(((string)element.Element("edid") ?? string.Empty).Where(digit => !char.IsWhiteSpace(digit)).ToArray());
            Edid = Enumerable.Range(0, edid.Length / 2).Select(i => Convert.ToByte(edid.Substring(i * 2, 2), 16)).ToArray();
            Capabilities = ((string)element.Element("capabilities") ?? string.Empty).Trim();
            VcpValues = element.Elements("vcp").ToDictionary(
                vcp => Key(Convert.ToByte((string)vcp.Attribute("code"), 16), Convert.ToByte((string)vcp.Attribute("page") ?? "0", 16)),
                vcp => (Number((string)vcp.Attribute("value")), Number((string)vcp.Attribute("max") ?? "0xFFFF")));
            TextValues = element.Elements("text").ToDictionary(text => Convert.ToByte((string)text.Attribute("code"), 16), text => (string)text.Attribute("value"));
        }

        public string AdapterName { get; }

        public string PnpId { get; }

        public string Instance { get; }

        /// <summary>The fourth '&amp;' part of the instance, as DMM takes it.</summary>
        public string Uid { get; }

        public string DeviceId => @"\\?\DISPLAY#" + PnpId + "#" + Instance + "#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";

        public string WmiInstanceName => @"DISPLAY\" + PnpId + @"\" + Instance + "_0";

        public string DeviceString { get; }

        public string FriendlyName { get; }

        public uint OutputTechnology { get; }

        /// <summary>Whether DDC/CI answers.</summary>
        public bool Ddc { get; }

        public byte[] Edid { get; }

        public string Capabilities { get; }

        /// <summary>Initial VCP values and maxima by Key(code, page).</summary>
        public Dictionary<int, (uint Value, uint Max)> VcpValues { get; }

        public Dictionary<byte, string> TextValues { get; }

        public static int Key(byte code, byte page)
        {
            return code << 8 | page;
        }

        private static uint Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.Parse(text.Substring(2), NumberStyles.HexNumber) : uint.Parse(text);
        }
    }
}
