// Replaces the display models and the DDC/CI monitor access of the maker's IXVEVO.Displays library.
// ScreenObject (Windows Forms screens) and ToastHandler (Windows toasts) are host stand-ins.
using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Common.Interop.Structures;
using IXVEVO.Displays.Display.VCPManager;

namespace IXVEVO.Displays.Display
{
    public class MonitorModel
    {
        public string Uid { get; set; }
        public string DeviceName { get; set; }
        public string UserFriendlyName { get; set; }
        public IntPtr MonitorHandle { get; set; }
        public string SerialNumber { get; set; }
        public int SerialNumberId { get; set; }
        public string Manufacturer { get; set; }
        public bool IsHpManufactured { get; set; }
        public string ProductNameDescription { get; set; }
        public int ProductCodeId { get; set; }
        public string ProductCodeIdString { get; set; }
        public string CapabilityString { get; set; }
        public string PartNumber { get; set; }
        public string YoM { get; set; }
        public string DscString { get; set; }
        public string ScreenSize { get; set; }
        public int ConnectionType { get; set; }
        public string MachineName { get; set; }
        public string HostIpAddress { get; set; }
        public string DomainName { get; set; }
        public byte[] EdidBlock { get; set; }
        public string EdidVersion { get; set; }
        public bool ActiveStatus { get; set; }
        public long DisplayStatus { get; set; }
        public int BackLightHours { get; set; }
        public bool IsDigital { get; set; }
        public bool IsPrimary { get; set; }
        public string Resolution { get; set; }
        public string VcpCommandStatus { get; set; }
        public bool IsLegacy { get; set; }
        public Version VcpVersion { get; set; }
        public bool IsDdcWorking { get; set; }
    }

    public class HostData
    {
        public HostData(string machineName, string domainName, string ipAddress)
        {
            MachineName = machineName;
            DomainName = domainName;
            IpAddress = ipAddress;
        }

        public string MachineName { get; set; }
        public string DomainName { get; set; }
        public string IpAddress { get; set; }
    }

    /// <summary>DDC/CI reads on a physical monitor handle.</summary>
    public static class MonitorHandler
    {
        /// <summary>The current and maximum value of a VCP code; null when the monitor does not answer.</summary>
        public static VcpFeatureModel GetVcpFeature(IntPtr monitorHandle, byte vcpCode)
        {
            if (!WinApi.GetVCPFeatureAndVCPFeatureReply(monitorHandle, vcpCode, IntPtr.Zero, out var current, out var maximum))
            {
                return null;
            }

            return new VcpFeatureModel { CurrentValue = current, MaximumValue = maximum };
        }

        /// <summary>The monitor's capability string; empty when it does not answer.</summary>
        public static string GetMonitorCapabilities(IntPtr monitorHandle)
        {
            if (!WinApi.GetCapabilitiesStringLength(monitorHandle, out var length))
            {
                return string.Empty;
            }

            var capabilities = new StringBuilder((int)length);
            return WinApi.CapabilitiesRequestAndCapabilitiesReply(monitorHandle, capabilities, length) ? capabilities.ToString() : string.Empty;
        }
    }

    /// <summary>
    /// Finds the Windows Forms screen of a display device. Stand-in: the screens are those of the
    /// monitors stand-in (WinApi), since these machines have no Win32 monitor enumeration.
    /// </summary>
    public class ScreenObject
    {
        public Screen ScreenInstance { get; set; }

        /// <summary>
        /// The screen a display device belongs to: the adapter's (\\.\DISPLAY1 for
        /// \\.\DISPLAY1\Monitor0); null when there is none.
        /// </summary>
        public Screen GetMonitor(string displayName)
        {
            Screen screen = null;
            WinApi.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdc, ref Rect rect, IntPtr data) =>
            {
                var info = new MonitorInfoEx();
                if (WinApi.GetMonitorInfo(hMonitor, ref info) && (displayName == info.DeviceName || displayName.StartsWith(info.DeviceName + @"\", StringComparison.Ordinal)))
                {
                    // Screen has no public constructor; Mono's Windows Forms builds one with this.
                    screen = (Screen)Activator.CreateInstance(typeof(Screen), BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new object[] { (info.Flags & 1) != 0, info.DeviceName, ToRectangle(info.Monitor), ToRectangle(info.WorkArea) }, null);
                }

                return screen == null;
            }, IntPtr.Zero);
            return screen;
        }

        private static Rectangle ToRectangle(Rect rect)
        {
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
    }
}

namespace IXVEVO.Displays.Display.Structures
{
    public class MonitorInfoWithHandle
    {
        public MonitorInfoWithHandle(IntPtr monitorHandle, MonitorInfoEx monitorInfo, string useFriendlyName, string uid)
        {
            MonitorHandle = monitorHandle;
            MonitorInfo = monitorInfo;
            UseFriendlyName = useFriendlyName;
            Uid = uid;
        }

        public IntPtr MonitorHandle { get; set; }
        public MonitorInfoEx MonitorInfo { get; set; }
        public string UseFriendlyName { get; set; }
        public string Uid { get; set; }
    }
}

namespace IXVEVO.Displays.Display.Toast
{
    using System.Diagnostics.Tracing;
    using IXVEVO.Displays.Log;

    public interface IToastHandler
    {
        bool PopupToast(string message, string title);
        bool PopupToast(string message, string title, string attribution, string iconPath);
    }

    /// <summary>
    /// Stand-in for Windows toast notifications: writes each toast to standard output and the log.
    /// </summary>
    public class ToastHandler : IToastHandler
    {
        private readonly ILogger logger;

        public ToastHandler(ILogger logger)
        {
            this.logger = logger;
        }

        public bool PopupToast(string message, string title)
        {
            return PopupToast(message, title, string.Empty, string.Empty);
        }

        public bool PopupToast(string message, string title, string attribution, string iconPath)
        {
            var text = $"TOAST [{title}] {message}" + (string.IsNullOrEmpty(iconPath) ? string.Empty : $" (icon {iconPath})");
            Console.WriteLine(text);
            logger.WriteLog(EventLevel.Informational, text);
            return true;
        }
    }
}
