/*
 * Watches window messages for display, device and power changes and raises DisplayChanged so
 * subscribers can react. WndProc is meant to be hooked into a window's message loop: it forwards
 * WM_COPYDATA text to the Unity command handler, passes power broadcasts to the lid tracking, and
 * signals display or device changes directly. Lid events arrive only after
 * RegisterForPowerNotifications has registered the main window for the lid GUID, and a lid close
 * raises DisplayChanged after a delay.
 */
using System;
using System.Diagnostics.Tracing;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Common.Interop.Structures;
using IXVEVO.Displays.Log;
using IXVEVO.Landarex.Host.Agent.Unity;

namespace IXVEVO.Landarex.Host.Agent.DisplayManager
{
    public class DisplayChangeWatcher
    {
        /// <summary>
        /// Stays null until the first lid report, so that first report only records the state and
        /// raises nothing.
        /// </summary>
        private bool? previousLidState = null;
        public delegate void DisplayChangeEventHandler();
        public event DisplayChangeEventHandler DisplayChanged;

        /// <summary>
        /// Used both to register for the power setting and to match PowerSetting in incoming
        /// broadcasts.
        /// </summary>
        private Guid guidLidSwitchStateChange = new Guid(0xBA3E0F4D, 0xB817, 0x4094, 0xA2, 0xD1, 0xD5, 0x63, 0x79, 0xE6, 0xA0, 0xF3);

        private readonly ILogger logger;
        public DisplayChangeWatcher(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Never sets handled, so every message still goes on to default processing after this
        /// runs.
        /// </summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Constants.WM_COPYDATA)
            {
                logger.WriteLog(EventLevel.Informational, $"DisplayChangeWatcher::WndProc Received windows message for Scheduler");
                CopyDataStruct cds = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                string message = cds.lpData;
                // Replying before the handler runs lets the sending process continue instead of
                // waiting for the scheduler command to finish.
                WinApi.ReplyMessage(1);
                UnityManager.CommandHandlerInstance.ProcessSchedulerWindowsMessage(message);
            }

            if (msg == Constants.WM_POWERBROADCAST)
                OnPowerBroadcast(wParam, lParam);

            if (msg != Constants.WM_DISPLAYCHANGE && msg !=Constants.WM_DEVICECHANGE)
                return IntPtr.Zero;

            // Only a completed device removal is ignored; device arrival and any other wParam fall
            // through and raise DisplayChanged.
            switch (wParam.ToInt32())
            {
                case Constants.DBT_DEVICEARRIVAL:
                    break;
                case Constants.DBT_DEVICEREMOVECOMPLETE:
                    return IntPtr.Zero;
            }

            DisplayChanged?.Invoke();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Registers the first open MainWindow; if none is open, nothing is registered and no lid
        /// broadcasts arrive.
        /// </summary>
        internal void RegisterForPowerNotifications()
        {
            foreach (var window in System.Windows.Application.Current.Windows)
            {
                if (window is MainWindow mainWindow)
                {
                    WinApi.RegisterPowerSettingNotification(new WindowInteropHelper(mainWindow).Handle,
                                                             ref guidLidSwitchStateChange,
                                                             PowerNotificationFlags.DEVICE_NOTIFY_WINDOW_HANDLE);
                    break;
                }
            }
        }

        private void OnPowerBroadcast(IntPtr wParam, IntPtr lParam)
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, $"OnPowerBroadcast Event {wParam.ToInt32()} : {Constants.PBT_POWERSETTINGCHANGE}");

                if (wParam.ToInt32() == Constants.PBT_POWERSETTINGCHANGE)
                {
                    PowerBroadCastSettings settings =
                        (PowerBroadCastSettings)Marshal.PtrToStructure(lParam, typeof(PowerBroadCastSettings));

                    if (settings.PowerSetting == guidLidSwitchStateChange)
                    {
                        bool isLidOpen = settings.Data != 0;

                        // Fires only on a real change: previous true and now closed gives true ==
                        // true, previous false and now open gives false == false, and null matches
                        // neither.
                        if (!isLidOpen == previousLidState)
                            LidStatusChanged(isLidOpen);

                        previousLidState = isLidOpen;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void LidStatusChanged(bool isLidOpen)
        {
            logger.WriteLog(EventLevel.Informational, string.Format(isLidOpen ? "{0}: Lid opened!" : "{0}: Lid closed!", DateTime.Now));

            if (isLidOpen)
                return;

            // Blocks the calling thread, which is usually the message thread, for four seconds
            // before subscribers are told of the change.
            System.Threading.Thread.Sleep(4000);
            DisplayChanged?.Invoke();
        }
    }

}
