// Stand-in for the Win32 display and DDC/CI calls (user32: display devices, monitors and display
// configuration; dxva2: physical monitors and VCP features; kernel32: GetLastError). These
// machines run the agent under Mono with no monitors and no Win32, so every call is answered from
// the monitors file (see MonitorsFile), which is read again whenever it changes. VCP values written
// through SetVCPFeature are kept per monitor uid for the life of the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using IXVEVO.Displays.Common.Interop.Enum;
using IXVEVO.Displays.Common.Interop.Structures;

namespace IXVEVO.Displays.Common.Interop
{
    /// <summary>
    /// The Win32 display and DDC/CI functions the agent and this library call, answered from the
    /// monitors file. Adapters are the distinct adapter names of the file, in file order; each has
    /// one HMONITOR and one physical monitor per monitor entry on it.
    /// </summary>
    public static class WinApi
    {
        private const int ErrorSuccess = 0;
        private const int ErrorInvalidHandle = 6;
        private const int ErrorGenFailure = 31;
        private const int ErrorNotSupported = 50;
        private const int ErrorInvalidParameter = 87;
        private const int ErrorInsufficientBuffer = 122;

        private const uint EddGetDeviceInterfaceName = 0x1;
        private const uint MonitorInfoPrimary = 0x1;
        private const uint OutputTechnologyInternal = 0x80000000;
        private const uint DisplayConfigPathActive = 0x1;
        private const uint ModeInfoTypeSource = 1;
        private const uint TargetNameFriendlyFromEdid = 0x1;
        private const uint TargetNameEdidIdsValid = 0x4;
        private const int McSetParameter = 1;
        private const long MonitorHandleBase = 0x10000;
        private const long PhysicalHandleBase = 0x20000;
        private const long PowerNotificationHandleBase = 0x30000;
        private const string MonitorClassGuid = "{4d36e96e-e325-11ce-bfc1-08002be10318}";

        private static readonly Luid AdapterLuid = new Luid { LowPart = 0x0000D1A0, HighPart = 0 };

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, long> MonitorNumbers = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> PhysicalNumbers = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DdcState> DdcStates = new Dictionary<string, DdcState>(StringComparer.OrdinalIgnoreCase);
        private static long powerNotifications;

        [ThreadStatic]
        private static uint lastError;

        /// <summary>Answers a sent message; always reports that the message was answered.</summary>
        public static int ReplyMessage(int result)
        {
            return 1;
        }

        /// <summary>Registers for power setting notifications; returns a new non-zero handle (no notifications come).</summary>
        public static IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid powerSettingGuid, PowerNotificationFlags flags)
        {
            lock (Sync)
            {
                powerNotifications++;
                return new IntPtr(PowerNotificationHandleBase + powerNotifications);
            }
        }

        /// <summary>
        /// Writes a VCP value. Bits 16-23 of newValue select a page of the code, bits 0-15 are the value;
        /// a non-zero page with value 0xFFFF only selects that page for later reads.
        /// </summary>
        public static bool SetVCPFeature(IntPtr monitorHandle, byte vcpCode, int newValue)
        {
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }
            var page = (byte)((newValue >> 16) & 0xFF);
            var low = (uint)(newValue & 0xFFFF);
            lock (Sync)
            {
                var state = StateOf(monitor);
                if (page == 0 || low != 0xFFFF)
                {
                    state.Values[Key(vcpCode, page)] = low;
                }
                state.SelectedPages[vcpCode] = page;
            }
            return true;
        }

        /// <summary>
        /// Reads a VCP value on the page currently selected for the code: the last value written,
        /// else the file's initial value. Fails when neither exists.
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
            lock (Sync)
            {
                var state = StateOf(monitor);
                state.SelectedPages.TryGetValue(vcpCode, out var page);
                var initial = monitor.VcpValues.FirstOrDefault(v => v.Code == vcpCode && v.Page == page);
                if (state.Values.TryGetValue(Key(vcpCode, page), out var written))
                {
                    currentValue = written;
                }
                else if (initial != null)
                {
                    currentValue = initial.Value;
                }
                else
                {
                    lastError = ErrorNotSupported;
                    return false;
                }
                maximumValue = initial?.Max ?? 0xFFFF;
            }
            if (vcpCodeType != IntPtr.Zero)
            {
                Marshal.WriteInt32(vcpCodeType, McSetParameter);
            }
            return true;
        }

        /// <summary>Length of the monitor's capability string, including the terminating null.</summary>
        public static bool GetCapabilitiesStringLength(IntPtr monitorHandle, out uint length)
        {
            length = 0;
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(monitor.Capabilities))
            {
                lastError = ErrorNotSupported;
                return false;
            }
            length = (uint)monitor.Capabilities.Length + 1;
            return true;
        }

        /// <summary>Copies the monitor's capability string; length must cover it and its terminating null.</summary>
        public static bool CapabilitiesRequestAndCapabilitiesReply(IntPtr monitorHandle, StringBuilder capabilities, uint length)
        {
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(monitor.Capabilities))
            {
                lastError = ErrorNotSupported;
                return false;
            }
            if (capabilities == null || length < monitor.Capabilities.Length + 1)
            {
                lastError = ErrorInsufficientBuffer;
                return false;
            }
            capabilities.Clear();
            capabilities.Append(monitor.Capabilities);
            return true;
        }

        /// <summary>
        /// Stand-in for a DDC/CI table read of a text VCP value: the monitor's text for the code.
        /// False when the monitor has none.
        /// </summary>
        public static bool ReadVcpText(IntPtr monitorHandle, byte vcpCode, out string value)
        {
            value = null;
            var monitor = DdcMonitor(monitorHandle);
            if (monitor == null)
            {
                return false;
            }
            var text = monitor.TextValues.FirstOrDefault(t => t.Code == vcpCode);
            if (text == null)
            {
                lastError = ErrorNotSupported;
                return false;
            }
            value = text.Text;
            return true;
        }

        /// <summary>Path and mode counts: one of each per monitor.</summary>
        public static int GetDisplayConfigBufferSizes(QueryDeviceConfigFlags flags, out uint numPathArrayElements, out uint numModeInfoArrayElements)
        {
            var count = (uint)MonitorsFile.Monitors.Count;
            numPathArrayElements = count;
            numModeInfoArrayElements = count;
            return ErrorSuccess;
        }

        /// <summary>
        /// One active path per monitor (source id = its adapter's index, target id = its index) and
        /// the topology: clone when an adapter has several monitors, extend for several adapters,
        /// else external (internal when the only monitor is an internal panel).
        /// </summary>
        public static int QueryDisplayConfig(QueryDeviceConfigFlags flags, ref uint numPathArrayElements, DisplayConfigPathInfo[] pathInfoArray, ref uint numModeInfoArrayElements, DisplayConfigModeInfo[] modeInfoArray, ref DisplayConfigTopologyId currentTopologyId)
        {
            var monitors = MonitorsFile.Monitors;
            var status = FillDisplayConfig(monitors, ref numPathArrayElements, pathInfoArray, ref numModeInfoArrayElements, modeInfoArray);
            if (status == ErrorSuccess && monitors.Count > 0)
            {
                var adapters = Adapters(monitors);
                if (adapters.Count < monitors.Count)
                {
                    currentTopologyId = DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_CLONE;
                }
                else if (adapters.Count > 1)
                {
                    currentTopologyId = DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_EXTEND;
                }
                else
                {
                    currentTopologyId = monitors[0].OutputTechnology == OutputTechnologyInternal
                        ? DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_INTERNAL
                        : DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_EXTERNAL;
                }
            }
            return status;
        }

        /// <summary>Same as the other form, without the topology.</summary>
        public static int QueryDisplayConfig(QueryDeviceConfigFlags flags, ref uint numPathArrayElements, DisplayConfigPathInfo[] pathInfoArray, ref uint numModeInfoArrayElements, DisplayConfigModeInfo[] modeInfoArray, IntPtr currentTopologyId)
        {
            return FillDisplayConfig(MonitorsFile.Monitors, ref numPathArrayElements, pathInfoArray, ref numModeInfoArrayElements, modeInfoArray);
        }

        /// <summary>Source name: the GDI name of the adapter whose index is header.id.</summary>
        public static int DisplayConfigGetDeviceInfo(ref DisplayconfigSourceDeviceName deviceName)
        {
            if (deviceName.header.type != DisplayconfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME)
            {
                return ErrorInvalidParameter;
            }
            var adapters = Adapters(MonitorsFile.Monitors);
            if (deviceName.header.id >= adapters.Count)
            {
                return ErrorInvalidParameter;
            }
            deviceName.viewGdiDeviceName = adapters[(int)deviceName.header.id];
            return ErrorSuccess;
        }

        /// <summary>Target name: friendly name, output technology, EDID ids and device path of the monitor whose index is header.id.</summary>
        public static int DisplayConfigGetDeviceInfo(ref DisplayconfigTargetDeviceName deviceName)
        {
            if (deviceName.header.type != DisplayconfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME)
            {
                return ErrorInvalidParameter;
            }
            var monitors = MonitorsFile.Monitors;
            if (deviceName.header.id >= monitors.Count)
            {
                return ErrorInvalidParameter;
            }
            var monitor = monitors[(int)deviceName.header.id];
            deviceName.flags = 0;
            deviceName.outputTechnology = monitor.OutputTechnology;
            deviceName.edidManufactureId = 0;
            deviceName.edidProductCodeId = 0;
            if (monitor.Edid.Length >= 12)
            {
                deviceName.flags = TargetNameFriendlyFromEdid | TargetNameEdidIdsValid;
                deviceName.edidManufactureId = (ushort)(monitor.Edid[8] | (monitor.Edid[9] << 8));
                deviceName.edidProductCodeId = (ushort)(monitor.Edid[10] | (monitor.Edid[11] << 8));
            }
            deviceName.connectorInstance = 0;
            deviceName.monitorFriendlyDeviceName = monitor.FriendlyName;
            deviceName.monitorDevicePath = monitor.DeviceId;
            return ErrorSuccess;
        }

        /// <summary>Number of physical monitors on an HMONITOR: the monitors on its adapter.</summary>
        public static bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, ref uint numberOfPhysicalMonitors)
        {
            var onAdapter = MonitorsOf(hMonitor);
            if (onAdapter == null)
            {
                lastError = ErrorInvalidHandle;
                return false;
            }
            numberOfPhysicalMonitors = (uint)onAdapter.Count;
            return true;
        }

        /// <summary>Fills the physical monitor handles (stable per monitor uid) and descriptions of an HMONITOR.</summary>
        public static bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint physicalMonitorArraySize, PhysicalMonitor[] physicalMonitorArray)
        {
            var onAdapter = MonitorsOf(hMonitor);
            if (onAdapter == null)
            {
                lastError = ErrorInvalidHandle;
                return false;
            }
            if (physicalMonitorArray == null || physicalMonitorArraySize < onAdapter.Count || physicalMonitorArray.Length < onAdapter.Count)
            {
                lastError = ErrorInvalidParameter;
                return false;
            }
            for (var i = 0; i < onAdapter.Count; i++)
            {
                physicalMonitorArray[i].hPhysicalMonitor = PhysicalHandle(onAdapter[i].Uid);
                physicalMonitorArray[i].szPhysicalMonitorDescription = onAdapter[i].DeviceString;
            }
            return true;
        }

        /// <summary>Releases physical monitor handles; the stand-in's handles stay valid, so this only succeeds.</summary>
        public static bool DestroyPhysicalMonitors(uint physicalMonitorArraySize, ref PhysicalMonitor[] physicalMonitorArray)
        {
            return true;
        }

        /// <summary>Error code of the last failed call on this thread.</summary>
        public static uint GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// With device null: the adapters, by index. With an adapter name: its monitors, by index
        /// (DeviceID is the device interface path when flags has EDD_GET_DEVICE_INTERFACE_NAME).
        /// False past the end or for an unknown name.
        /// </summary>
        public static bool EnumDisplayDevices(string device, uint devNum, ref DisplayDevice displayDevice, uint flags)
        {
            var monitors = MonitorsFile.Monitors;
            var adapters = Adapters(monitors);
            if (device == null)
            {
                if (devNum >= adapters.Count)
                {
                    return false;
                }
                var first = monitors.First(m => SameName(m.AdapterName, adapters[(int)devNum]));
                displayDevice.DeviceName = first.AdapterName;
                displayDevice.DeviceString = first.AdapterString;
                displayDevice.StateFlags = devNum == 0
                    ? DisplayDeviceStateFlags.AttachedToDesktop | DisplayDeviceStateFlags.PrimaryDevice
                    : DisplayDeviceStateFlags.AttachedToDesktop;
                displayDevice.DeviceID = string.Empty;
                displayDevice.DeviceKey = string.Empty;
                return true;
            }

            var onAdapter = monitors.Where(m => SameName(m.AdapterName, device)).ToList();
            if (devNum >= onAdapter.Count)
            {
                return false;
            }
            var monitor = onAdapter[(int)devNum];
            var index = IndexOf(monitors, monitor);
            displayDevice.DeviceName = monitor.AdapterName + @"\Monitor" + devNum;
            displayDevice.DeviceString = monitor.DeviceString;
            displayDevice.StateFlags = DisplayDeviceStateFlags.ATTACHED_TO_DESKTOP_AND_MIRRORING_DRIVER;
            displayDevice.DeviceID = (flags & EddGetDeviceInterfaceName) != 0
                ? monitor.DeviceId
                : @"MONITOR\" + monitor.PnpId + @"\" + MonitorClassGuid + @"\" + index.ToString("D4");
            displayDevice.DeviceKey = @"\Registry\Machine\System\CurrentControlSet\Control\Class\" + MonitorClassGuid + @"\" + index.ToString("D4");
            return true;
        }

        /// <summary>
        /// Calls the callback once per adapter's HMONITOR (stable per adapter name) with its desktop
        /// rectangle, until it returns false.
        /// </summary>
        public static bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc callback, IntPtr dwData)
        {
            if (callback == null)
            {
                return false;
            }
            var monitors = MonitorsFile.Monitors;
            foreach (var adapter in Adapters(monitors))
            {
                var rect = DesktopRect(monitors, adapter);
                if (!callback(MonitorHandle(adapter), IntPtr.Zero, ref rect, dwData))
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>Fills the adapter name, desktop rectangle and primary flag of an HMONITOR.</summary>
        public static bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx monitorInfo)
        {
            var monitors = MonitorsFile.Monitors;
            var adapters = Adapters(monitors);
            var index = adapters.FindIndex(a => MonitorHandle(a) == hMonitor);
            if (index < 0)
            {
                lastError = ErrorInvalidHandle;
                return false;
            }
            var rect = DesktopRect(monitors, adapters[index]);
            monitorInfo.Monitor = rect;
            monitorInfo.WorkArea = rect;
            monitorInfo.Flags = index == 0 ? MonitorInfoPrimary : 0;
            monitorInfo.DeviceName = monitors.First(m => SameName(m.AdapterName, adapters[index])).AdapterName;
            return true;
        }

        private static int FillDisplayConfig(IReadOnlyList<MonitorEntry> monitors, ref uint numPathArrayElements, DisplayConfigPathInfo[] pathInfoArray, ref uint numModeInfoArrayElements, DisplayConfigModeInfo[] modeInfoArray)
        {
            var count = monitors.Count;
            if (pathInfoArray == null || modeInfoArray == null
                || numPathArrayElements < count || pathInfoArray.Length < count
                || numModeInfoArrayElements < count || modeInfoArray.Length < count)
            {
                return ErrorInsufficientBuffer;
            }
            var adapters = Adapters(monitors);
            for (var i = 0; i < count; i++)
            {
                var sourceId = (uint)adapters.FindIndex(a => SameName(a, monitors[i].AdapterName));
                pathInfoArray[i] = new DisplayConfigPathInfo
                {
                    sourceInfo = new DisplayConfigPathSourceInfo { adapterId = AdapterLuid, id = sourceId, modeInfoIdx = (uint)i },
                    targetInfo = new DisplayConfigPathTargetInfo
                    {
                        adapterId = AdapterLuid,
                        id = (uint)i,
                        modeInfoIdx = (uint)i,
                        outputTechnology = monitors[i].OutputTechnology,
                        targetAvailable = true
                    },
                    flags = DisplayConfigPathActive
                };
                modeInfoArray[i] = new DisplayConfigModeInfo
                {
                    infoType = ModeInfoTypeSource,
                    id = sourceId,
                    adapterId = AdapterLuid,
                    modeInfo = new byte[48]
                };
            }
            numPathArrayElements = (uint)count;
            numModeInfoArrayElements = (uint)count;
            return ErrorSuccess;
        }

        /// <summary>Distinct adapter names in file order.</summary>
        private static List<string> Adapters(IReadOnlyList<MonitorEntry> monitors)
        {
            var adapters = new List<string>();
            foreach (var monitor in monitors)
            {
                if (!adapters.Any(a => SameName(a, monitor.AdapterName)))
                {
                    adapters.Add(monitor.AdapterName);
                }
            }
            return adapters;
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static int IndexOf(IReadOnlyList<MonitorEntry> monitors, MonitorEntry monitor)
        {
            for (var i = 0; i < monitors.Count; i++)
            {
                if (ReferenceEquals(monitors[i], monitor))
                {
                    return i;
                }
            }
            return -1;
        }

        private static IntPtr MonitorHandle(string adapterName)
        {
            return new IntPtr(MonitorHandleBase + NumberOf(MonitorNumbers, adapterName));
        }

        private static IntPtr PhysicalHandle(string uid)
        {
            return new IntPtr(PhysicalHandleBase + NumberOf(PhysicalNumbers, uid));
        }

        /// <summary>Number given to a name the first time it is seen, kept for the process.</summary>
        private static long NumberOf(Dictionary<string, long> numbers, string name)
        {
            lock (Sync)
            {
                if (!numbers.TryGetValue(name, out var number))
                {
                    number = numbers.Count + 1;
                    numbers.Add(name, number);
                }
                return number;
            }
        }

        /// <summary>The monitors on the adapter of an HMONITOR, or null for an unknown handle.</summary>
        private static List<MonitorEntry> MonitorsOf(IntPtr hMonitor)
        {
            var monitors = MonitorsFile.Monitors;
            var adapter = Adapters(monitors).FirstOrDefault(a => MonitorHandle(a) == hMonitor);
            return adapter == null ? null : monitors.Where(m => SameName(m.AdapterName, adapter)).ToList();
        }

        /// <summary>The attached monitor of a physical handle if it answers DDC/CI; else null (and the last error set).</summary>
        private static MonitorEntry DdcMonitor(IntPtr physicalHandle)
        {
            var monitor = MonitorsFile.Monitors.FirstOrDefault(m => PhysicalHandle(m.Uid) == physicalHandle);
            if (monitor == null)
            {
                lastError = ErrorInvalidHandle;
                return null;
            }
            if (!monitor.Ddc)
            {
                lastError = ErrorGenFailure;
                return null;
            }
            return monitor;
        }

        private static DdcState StateOf(MonitorEntry monitor)
        {
            if (!DdcStates.TryGetValue(monitor.Uid, out var state))
            {
                state = new DdcState();
                DdcStates.Add(monitor.Uid, state);
            }
            return state;
        }

        private static int Key(byte code, byte page)
        {
            return (code << 8) | page;
        }

        /// <summary>
        /// Desktop rectangle of an adapter: adapters side by side from (0,0) in file order, each as
        /// large as the preferred timing of its first monitor's EDID (1024x768 without one).
        /// </summary>
        private static Rect DesktopRect(IReadOnlyList<MonitorEntry> monitors, string adapterName)
        {
            var left = 0;
            foreach (var adapter in Adapters(monitors))
            {
                var size = PreferredSize(monitors.First(m => SameName(m.AdapterName, adapter)).Edid);
                if (SameName(adapter, adapterName))
                {
                    return new Rect { Left = left, Top = 0, Right = left + size.Width, Bottom = size.Height };
                }
                left += size.Width;
            }
            return default(Rect);
        }

        private static (int Width, int Height) PreferredSize(byte[] edid)
        {
            if (edid != null && edid.Length >= 128 && (edid[54] != 0 || edid[55] != 0))
            {
                var width = edid[56] | ((edid[58] & 0xF0) << 4);
                var height = edid[59] | ((edid[61] & 0xF0) << 4);
                if (width > 0 && height > 0)
                {
                    return (width, height);
                }
            }
            return (1024, 768);
        }

        /// <summary>DDC/CI state of one monitor: written values by (code, page) and the selected page per code.</summary>
        private sealed class DdcState
        {
            public readonly Dictionary<int, uint> Values = new Dictionary<int, uint>();
            public readonly Dictionary<byte, byte> SelectedPages = new Dictionary<byte, byte>();
        }
    }
}
