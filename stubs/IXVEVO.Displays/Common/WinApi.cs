// Stand-in for the Win32 display and DDC/CI calls (user32: display devices, monitors and display
// configuration; dxva2: physical monitors and VCP features; kernel32: GetLastError). These
// machines run the agent under Mono with no monitors and no Win32, so every call is answered from
// the monitors file (see MonitorsFile). VCP values written through SetVCPFeature are kept per
// monitor uid for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IXVEVO.Displays.Common.Interop.Enum;
using IXVEVO.Displays.Common.Interop.Structures;

namespace IXVEVO.Displays.Common.Interop
{
    /// <summary>
    /// Each monitor of the file has its own adapter, HMONITOR (0x10000 + n) and physical monitor
    /// (0x20000 + n), n being fixed per uid for the life of the process.
    /// </summary>
    public static class WinApi
    {
        private const int Width = 1920;
        private const int Height = 1080;
        private static readonly Dictionary<string, int> Numbers = new Dictionary<string, int>();
        private static readonly Dictionary<string, Dictionary<int, uint>> Values = new Dictionary<string, Dictionary<int, uint>>();
        private static readonly Dictionary<string, Dictionary<byte, byte>> Pages = new Dictionary<string, Dictionary<byte, byte>>();

        public static int ReplyMessage(int result)
        {
            return 1;
        }

        /// <summary>Gives a registration handle; no power notifications come here.</summary>
        public static IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid powerSettingGuid, PowerNotificationFlags flags)
        {
            return new IntPtr(1);
        }

        /// <summary>
        /// Writes a VCP value. Bits 16-23 of newValue select a page of the code, bits 0-15 are the
        /// value; a non-zero page with value 0xFFFF only selects that page for later reads.
        /// </summary>
        public static bool SetVCPFeature(IntPtr monitorHandle, byte vcpCode, int newValue)
        {
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }

            var page = (byte)(newValue >> 16);
            lock (Values)
            {
                if (page == 0 || (newValue & 0xFFFF) != 0xFFFF)
                {
                    Values[monitor.Uid][MonitorEntry.Key(vcpCode, page)] = (uint)newValue & 0xFFFF;
                }

                Pages[monitor.Uid][vcpCode] = page;
            }

            return true;
        }

        /// <summary>
        /// Reads a VCP value on the page selected for the code: the last value written, else the
        /// file's; fails when there is neither.
        /// </summary>
        public static bool GetVCPFeatureAndVCPFeatureReply(IntPtr monitorHandle, byte vcpCode, IntPtr vcpCodeType, out uint currentValue, out uint maximumValue)
        {
            currentValue = 0;
            maximumValue = 0;
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }

            lock (Values)
            {
                Pages[monitor.Uid].TryGetValue(vcpCode, out var page);
                var key = MonitorEntry.Key(vcpCode, page);
                var isKnown = monitor.VcpValues.TryGetValue(key, out var initial);
                var isWritten = Values[monitor.Uid].TryGetValue(key, out var written);
                currentValue = isWritten ? written : initial.Value;
                maximumValue = isKnown ? initial.Max : 0xFFFF;
                return isKnown || isWritten;
            }
        }

        public static bool GetCapabilitiesStringLength(IntPtr monitorHandle, out uint length)
        {
            var monitor = DdcMonitor(monitorHandle);
            length = (uint)(monitor?.Capabilities.Length + 1 ?? 0);
            return monitor != null;
        }

        public static bool CapabilitiesRequestAndCapabilitiesReply(IntPtr monitorHandle, StringBuilder capabilities, uint length)
        {
            var monitor = DdcMonitor(monitorHandle);
            capabilities.Append(monitor?.Capabilities);
            return monitor != null;
        }

        /// <summary>Stand-in for a DDC/CI table read of a text VCP value.</summary>
        public static bool ReadVcpText(IntPtr monitorHandle, byte vcpCode, out string value)
        {
            value = null;
            var monitor = DdcMonitor(monitorHandle);
            return monitor != null && monitor.TextValues.TryGetValue(vcpCode, out value);
        }

        public static int GetDisplayConfigBufferSizes(QueryDeviceConfigFlags flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
        {
            numPathArrayElements = numModeInfoArrayElements = (uint)MonitorsFile.Monitors.Count;
            return 0;
        }

        /// <summary>One active path per monitor; the topology is extended for two or more monitors.</summary>
        public static int QueryDisplayConfig(QueryDeviceConfigFlags flags, ref uint numPathArrayElements, DisplayConfigPathInfo[] pathInfoArray, ref uint numModeInfoArrayElements, DisplayConfigModeInfo[] modeInfoArray, ref DisplayConfigTopologyId currentTopologyId)
        {
            currentTopologyId = MonitorsFile.Monitors.Count > 1 ? DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_EXTEND : DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_EXTERNAL;
            return QueryDisplayConfig(flags, ref numPathArrayElements, pathInfoArray, ref numModeInfoArrayElements, modeInfoArray, IntPtr.Zero);
        }

        public static int QueryDisplayConfig(QueryDeviceConfigFlags flags, ref uint numPathArrayElements, DisplayConfigPathInfo[] pathInfoArray, ref uint numModeInfoArrayElements, DisplayConfigModeInfo[] modeInfoArray, IntPtr currentTopologyId)
        {
            var monitors = MonitorsFile.Monitors;
            numPathArrayElements = (uint)Math.Min(monitors.Count, pathInfoArray.Length);
            for (var i = 0; i < numPathArrayElements; i++)
            {
                pathInfoArray[i].sourceInfo.id = (uint)i;
                pathInfoArray[i].targetInfo.id = (uint)i;
                pathInfoArray[i].targetInfo.outputTechnology = monitors[i].OutputTechnology;
            }

            return 0;
        }

        public static int DisplayConfigGetDeviceInfo(ref DisplayconfigSourceDeviceName deviceName)
        {
            deviceName.viewGdiDeviceName = MonitorsFile.Monitors.ElementAtOrDefault((int)deviceName.header.id)?.AdapterName;
            return 0;
        }

        public static int DisplayConfigGetDeviceInfo(ref DisplayconfigTargetDeviceName deviceName)
        {
            deviceName.monitorFriendlyDeviceName = MonitorsFile.Monitors.ElementAtOrDefault((int)deviceName.header.id)?.FriendlyName;
            return 0;
        }

        public static bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, ref uint numberOfPhysicalMonitors)
        {
            numberOfPhysicalMonitors = 1;
            return Find(0x10000, hMonitor) != null;
        }

        public static bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint physicalMonitorArraySize, PhysicalMonitor[] physicalMonitorArray)
        {
            var monitor = Find(0x10000, hMonitor);
            if (monitor == null)
            {
                return false;
            }

            physicalMonitorArray[0].hPhysicalMonitor = Handle(0x20000, monitor);
            physicalMonitorArray[0].szPhysicalMonitorDescription = monitor.DeviceString;
            return true;
        }

        public static bool DestroyPhysicalMonitors(uint physicalMonitorArraySize, ref PhysicalMonitor[] physicalMonitorArray)
        {
            return true;
        }

        public static uint GetLastError()
        {
            return 0;
        }

        /// <summary>
        /// With no device: the adapters (one per monitor); with an adapter name: its monitor, whose
        /// DeviceID is the monitor's interface path.
        /// </summary>
        public static bool EnumDisplayDevices(string device, uint devNum, ref DisplayDevice displayDevice, uint flags)
        {
            var monitors = MonitorsFile.Monitors;
            var monitor = device == null ? monitors.ElementAtOrDefault((int)devNum) : devNum == 0 ? monitors.FirstOrDefault(entry => entry.AdapterName == device) : null;
            if (monitor == null)
            {
                return false;
            }

            displayDevice.DeviceName = device == null ? monitor.AdapterName : monitor.AdapterName + @"\Monitor0";
            displayDevice.DeviceString = monitor.DeviceString;
            displayDevice.StateFlags = device == null ? DisplayDeviceStateFlags.AttachedToDesktop : DisplayDeviceStateFlags.ATTACHED_TO_DESKTOP_AND_MIRRORING_DRIVER;
            displayDevice.DeviceID = device == null ? string.Empty : monitor.DeviceId;
            return true;
        }

        public static bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc callback, IntPtr dwData)
        {
            var monitors = MonitorsFile.Monitors;
            for (var i = 0; i < monitors.Count; i++)
            {
                var rect = new Rect { Left = i * Width, Right = (i + 1) * Width, Bottom = Height };
                if (!callback(Handle(0x10000, monitors[i]), IntPtr.Zero, ref rect, dwData))
                {
                    break;
                }
            }

            return true;
        }

        /// <summary>The monitors stand side by side, the first one primary.</summary>
        public static bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx monitorInfo)
        {
            var monitors = MonitorsFile.Monitors.ToList();
            var monitor = Find(0x10000, hMonitor);
            if (monitor == null)
            {
                return false;
            }

            var index = monitors.IndexOf(monitor);
            monitorInfo.Monitor = monitorInfo.WorkArea = new Rect { Left = index * Width, Right = (index + 1) * Width, Bottom = Height };
            monitorInfo.Flags = index == 0 ? 1u : 0u;
            monitorInfo.DeviceName = monitor.AdapterName;
            return true;
        }

        private static IntPtr Handle(int kind, MonitorEntry monitor)
        {
            lock (Values)
            {
                if (!Numbers.TryGetValue(monitor.Uid, out var number))
                {
                    Numbers[monitor.Uid] = number = Numbers.Count + 1;
                    Values[monitor.Uid] = new Dictionary<int, uint>();
                    Pages[monitor.Uid] = new Dictionary<byte, byte>();
                }

                return new IntPtr(kind + number);
            }
        }

        private static MonitorEntry Find(int kind, IntPtr handle)
        {
            return MonitorsFile.Monitors.FirstOrDefault(monitor => Handle(kind, monitor) == handle);
        }

        /// <summary>The attached monitor of a physical handle, when its DDC/CI answers.</summary>
        private static MonitorEntry DdcMonitor(IntPtr physicalHandle)
        {
            var monitor = Find(0x20000, physicalHandle);
            return monitor != null && monitor.Ddc ? monitor : null;
        }
    }
}
