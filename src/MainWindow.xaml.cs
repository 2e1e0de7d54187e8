/*
 * Sets up the agent's long-running background work when the main window is built: display-change
 * watching, OSD polling, watchdog supervision, scheduler notifications and a periodic theft PIN
 * resync. The logger, server connection, command handler and other services come from UnityManager
 * as shared singletons, so state passes to the rest of the agent through those objects. Display
 * add and remove events from the command handler push the monitor list to the server. Once the
 * page loads, a separate thread connects to the server and starts its connection poll. Scheduler
 * events show a toast before a scheduled power change and later send the matching power VCP
 * command, and closing the window kills the whole process.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using IXVEVO.DisplayManager.FwUpdate;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Display.VCPManager;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Utilities;
using IXVEVO.Landarex.Host.Agent.Communication;
using IXVEVO.Landarex.Host.Agent.DisplayManager;
using IXVEVO.Landarex.Host.Agent.Helpers;
using IXVEVO.Landarex.Host.Agent.Properties;
using IXVEVO.Landarex.Host.Agent.Scheduler;
using IXVEVO.Landarex.Host.Agent.Unity;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace IXVEVO.Landarex.Host.Agent
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Singleton connection from UnityManager, used to send the monitor list on display
        /// changes, to start OSD polling and to connect and poll after the page loads.
        /// </summary>
        private readonly ServerConnectionHandler server;
        /// <summary>
        /// Singleton command handler whose AddEvent and RemoveEvent trigger monitor list updates;
        /// it also finds monitors by serial number for scheduler events.
        /// </summary>
        private readonly CommandHandler commandHandler;
        /// <summary>
        /// Created once by StartTheftPinSync; its Elapsed handler runs on a thread-pool thread, not
        /// the UI thread.
        /// </summary>
        private Timer theftSyncTimer;
        private readonly Displays.Log.ILogger logger;
        /// <summary>
        /// The watchdog process being tracked; StartWatchDog replaces it on each call, including
        /// the restart after an exit.
        /// </summary>
        private Process watchDogProcess;

        /// <summary>
        /// Steps run in the order below; an exception at any step is logged, the later steps do not
        /// run, and the window object is still created.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // Index [0] below throws when this assembly carries no ProductReleaseVer
                // attribute, and the catch logs that exception.
                var productRelease = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(Properties.ProductReleaseVer), false).Cast<Properties.ProductReleaseVer>();
                logger = UnityManager.LoggerInstance;
                logger.WriteLog(EventLevel.Informational, Constants.HpDisplayManagerHostAgent + " V " + productRelease.ToArray()[0].Version);
                logger.WriteLog(EventLevel.Informational, "Main window loading...");
                server = UnityManager.ServerConnectionHandlerInstance;
                commandHandler = UnityManager.CommandHandlerInstance;

                // Closing the window ends the whole process; see MainWindowClosed.
                Closed += MainWindowClosed;
                commandHandler.AddEvent += CommandHandlerAddEvent;
                commandHandler.RemoveEvent += CommandHandlerRemoveEvent;

                // Runs on its own thread because StartDisplayWatcher sleeps first, and sleeping
                // here would block the constructor on the UI thread.
                var watcher = new Thread(StartDisplayWatcher);
                watcher.Start();

                // Deleting the DisplayInitialServiceTask scheduled task runs on a separate thread,
                // so the constructor does not wait for it.
                var deleteStarter = new Thread(DeleteStarterScheduler);
                deleteStarter.Start();

                server.StartOsdPoll();

                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Initializing watchdog.");
                StartWatchDog();

                SubscribeMonitorOffNotification();                
                StartTheftPinSync();
                logger.WriteLog(EventLevel.Informational, "Leaving Mainwindow constuctor...");
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        private void StartTheftPinSync()
        {
            // The interval is in milliseconds, so TwoMinute (120000) reapplies the stored PINs
            // every two minutes.
            theftSyncTimer = new Timer(Constants.TwoMinute);
            theftSyncTimer.Elapsed += TheftPinSync;
            theftSyncTimer.Start();
            logger.WriteLog(EventLevel.Informational, "Theft Pin sync timer started");
        }

        /// <summary>
        /// For each monitor from DisplayModelMaker, its serial number must exist under AppRegPath,
        /// TheftStatus must equal the description of TheftDeterrentAction.Enabled, and TheftPin
        /// must be non-empty. The PIN is then decrypted, split and written as two VCP values. The
        /// try wraps the whole loop, so an exception on one monitor ends this pass and the
        /// remaining monitors wait for the next tick.
        /// </summary>
        private void TheftPinSync(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                var displayModelMaker = UnityManager.DisplayModelMakerInstance;
                // A new VcpHandler is built directly on each tick rather than resolved from the
                // container.
                var vcpHandler = new VcpHandler(UnityManager.DllLoaderInstance, logger);
                CipherHandler cipherHandler = new CipherHandler();
                foreach (var monitorData in displayModelMaker?.MonitorDtoList)
                {
                    if (RegistryHandler.CheckExistance(monitorData.SerialNumber, Constants.AppRegPath))
                    {
                        var result = RegistryHandler.Read(monitorData.SerialNumber, "TheftStatus", Constants.AppRegPath);

                        if (GetDescriptor.GetDescription(TheftDeterrentAction.Enabled) == result)
                        {
                            var theftPin = RegistryHandler.Read(monitorData?.SerialNumber, "TheftPin", Constants.AppRegPath);


                            if (!string.IsNullOrEmpty(theftPin))
                            {
                                var passwordDecrypted = cipherHandler?.DecryptData(theftPin);
                                // For a decrypted "1234", lowVal becomes 12 and highVal becomes
                                // 34.
                                if (SplitPassword(passwordDecrypted, out int lowVal, out int highVal))
                                {
                                    // The low part is written first, then comes a pause, then the
                                    // high part, all to the same monitor handle.
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SetTheftPinLow, lowVal, monitorData.IsHpManufactured, monitorData.ProductNameDescription, monitorData.MonitorHandle);
                                    Thread.Sleep(Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SetTheftPinHigh, highVal, monitorData.IsHpManufactured, monitorData.ProductNameDescription, monitorData.MonitorHandle);
                                    logger.WriteLog(EventLevel.Informational, "TheftPinSync:" + monitorData.ProductNameDescription + " theft pin applied ");
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Warning, "TheftPinSync:" + monitorData.ProductNameDescription + " password parsing failed!");
                                }
                            }
                            else
                            {
                                logger.WriteLog(EventLevel.Warning, "TheftPinSync:" + monitorData.ProductNameDescription + " Theft encrypted pin from registry is null/empty");
                            }
                        }
                        else
                        {
                            logger.WriteLog(EventLevel.Informational, "TheftPinSync:" + monitorData.ProductNameDescription + " - Theft is not enabled in monitor");
                        }
                    }
                    else
                    {
                        logger.WriteLog(EventLevel.Warning, "TheftPinSync:monitor " + monitorData.ProductNameDescription + " serial number: " + monitorData.SerialNumber + " not found in registry");
                    }
                }
            }
            catch (Exception exception)
            {
                logger.LogException(exception);
            }
        }

        /// <summary>
        /// Splits a numeric PIN of four or more characters into two integers by position. Four
        /// characters split 2+2, five split 2+3, and six or more split 3+3 using only the first
        /// six. For example, "12345" gives 12 and 345, and "1234567" gives 123 and 456. Fewer than
        /// four characters returns false with both outputs set to 0.
        /// </summary>
        private bool SplitPassword(string password, out int lowPass, out int highPass)
        {
            try
            {
                // A null password throws here and ends in the catch, which returns false.
                int pinLength = password.Length;
                if (pinLength >= 4)
                {
                    if (pinLength == 4)
                    {
                        lowPass = Int32.Parse(password.Substring(0, 2));
                        highPass = Int32.Parse(password.Substring(2, 2));
                    }
                    else if (pinLength == 5)
                    {
                        lowPass = Int32.Parse(password.Substring(0, 2));
                        highPass = Int32.Parse(password.Substring(2, 3));
                    }
                    else
                    {
                        lowPass = Int32.Parse(password.Substring(0, 3));
                        highPass = Int32.Parse(password.Substring(3, 3));
                    }
                }
                else
                {
                    lowPass = 0;
                    highPass = 0;
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // A non-numeric part makes Int32.Parse throw; both outputs are set to 0 because
                // out parameters must be assigned on every path.
                lowPass = 0;
                highPass = 0;
                logger.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Runs on the thread that raises SystemEvents, and the six-second sleep blocks that thread
        /// before display-change handling runs. Modes other than Resume are ignored.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Resume From Sleep Detected!!!!!!");
                Thread.Sleep(6000);
                commandHandler.OnDisplayChangeOccured();
            }
        }

        /// <summary>
        /// Add and remove both send the full monitor list with the same flag; exceptions are logged
        /// here and not passed back to the command handler that raised the event.
        /// </summary>
        private void CommandHandlerRemoveEvent()
        {
            try
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Display removed...");
                server.SendMonitorDto(true);
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        private void CommandHandlerAddEvent()
        {
            try
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Display added...");
                server.SendMonitorDto(true);
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Waits Fivesec on the worker thread, then registers on the UI thread through
        /// Dispatcher.Invoke, because only the thread that owns the window can reach its
        /// HwndSource. If the window has no HwndSource yet, the hook is skipped without an error.
        /// </summary>
        private void StartDisplayWatcher()
        {
            try
            {
                Thread.Sleep(Constants.Fivesec);
                Dispatcher.Invoke(() =>
                {
                    UnityManager.DisplayChangeWatcherInstance.RegisterForPowerNotifications();
                    var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                    source?.AddHook(UnityManager.DisplayChangeWatcherInstance.WndProc);
                });
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        private void DeleteStarterScheduler()
        {
            try
            {
                UnityManager.SchedulerHandlerInstance.DeleteSchedulerWithName("DisplayInitialServiceTask");
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Starts WatchDog.exe from the application folder when no process named WatchDogAppName
        /// exists, and otherwise attaches to the first match. EnableRaisingEvents must be set or
        /// Exited never fires. With it set, WatchDogExited calls back here, so the watchdog is
        /// started again each time it ends.
        /// </summary>
        private void StartWatchDog()
        {
            try
            {
                var processes = Process.GetProcessesByName(Constants.WatchDogAppName);
                if (processes.Length == 0)
                {
                    watchDogProcess = Process.Start(AppDomain.CurrentDomain.BaseDirectory + "WatchDog.exe");
                }
                else
                {
                    watchDogProcess = processes[0];
                }
                watchDogProcess.EnableRaisingEvents = true;
                watchDogProcess.Exited += WatchDogExited;
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread; each new Process object gets its own handler, so every
        /// tracked process is subscribed once.
        /// </summary>
        private void WatchDogExited(object sender, EventArgs e)
        {
            StartWatchDog();
        }

        /// <summary>
        /// Kill ends the process at once, which also stops the threads, timer and polls started by
        /// this window.
        /// </summary>
        private void MainWindowClosed(object sender, EventArgs e)
        {
            UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Executing MainWindowClosed event");
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Connecting runs on a new thread, so the Loaded handler returns without waiting for the
        /// server.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "Executing SendInitMsg");
                var processThread = new Thread(ProcessServerInt);
                processThread.Start();
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Nothing awaits this async void method, so the try here is the only place its exceptions
        /// are caught. ConfigureAwait(false) resumes on a pool thread after Connect completes, and
        /// only then does the connection poll get a thread of its own.
        /// </summary>
        private async void ProcessServerInt()
        {
            try
            {
                await server.Connect(Settings.Default.serverAddressPath).ConfigureAwait(false);
                var pollThread = new Thread(server.ConnectionPoll);
                pollThread.Start();
                Thread.Sleep(Constants.Onesec);
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Starts the scheduler's time-notification polling at MonitorOffNotifyPollInterval for the
        /// task SchedulerTaskName, then attaches the warning and expiry handlers.
        /// </summary>
        private void SubscribeMonitorOffNotification()
        {
            var schedulerHandler = UnityManager.SchedulerHandlerInstance;
            schedulerHandler.InitializeSchedulerTimeNotification(Settings.Default.MonitorOffNotifyPollInterval, Constants.SchedulerTaskName);
            schedulerHandler.OnSchedulerMonitorOffNotified += OnSchedulerNotificationReceived;
            schedulerHandler.OnSchedulerExpired += OnSchedulerExpiredReceived;
        }

        /// <summary>
        /// Shows a toast warning before a scheduled power change. Nothing is shown when the data is
        /// null or the serial number matches no current monitor.
        /// </summary>
        private void OnSchedulerNotificationReceived(SchedulerData schedulerData)
        {
            try
            {
                if (schedulerData != null)
                {
                    UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "MainWindow::OnSchedulerNotificationReceived - Received notification for Monitor SN: " + schedulerData.SerialNumber);

                    var monitorDto = commandHandler.GetMonitorBySerialnumber(schedulerData.SerialNumber);
                    if (monitorDto != null)
                    {
                        UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "MainWindow::OnSchedulerNotificationReceived - Received notification for Monitor SN: " + schedulerData.SerialNumber);

                        var mode = schedulerData.SchedulerMode == SubVcpFunction.MonitorOn ? Constants.SchedulerToastMessagePowerOff : Constants.SchedulerToastMessageSleep;
                        TimeSpan duration = schedulerData.NextRunTime - DateTime.Now;
                        // The whole span in minutes, to the nearest minute: a run 1 h 5 min ahead
                        // shows 65, and 4 min 50 s ahead shows 5.
                        int minutes = (int)Math.Round(duration.TotalMinutes);

                        string message = monitorDto.ProductNameDescription + " " + Constants.SchedulerToastMessagePart1 + " " + String.Format("{0} {1} {2} {3}", mode, Constants.SchedulerToastMessagePart2, minutes, Constants.SchedulerToastMessagePart3);
                        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.HpLogoPath);

                        // A new toast handler is resolved on each call, because IToastHandler is
                        // not registered as a singleton.
                        UnityManager.ToastHandlerInstance.PopupToast(message, Constants.ApplicationName, string.Empty, iconPath);
                    }
                }
            }
            catch(Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }

        /// <summary>
        /// Waits a full minute on the raising thread before looking up the monitor by serial
        /// number, so a monitor removed during the wait is skipped. MonitorOn mode sends the on
        /// command and any other mode sends the off command. The scheduled task is deleted by name
        /// only when the monitor was found, so the task for an absent monitor stays in place.
        /// </summary>
        private void OnSchedulerExpiredReceived(SchedulerData schedulerData)
        {
            try
            {
                if (schedulerData != null)
                {
                    UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "MainWindow::OnSchedulerExpiredReceived - Received expired scheduler notification for Monitor SN: " + schedulerData.SerialNumber);

                    Thread.Sleep(60000); // give time for notification to be displayed before monitor is on/off

                    var monitorDto = commandHandler.GetMonitorBySerialnumber(schedulerData.SerialNumber);
                    if (monitorDto != null)
                    {
                        if (schedulerData.SchedulerMode == SubVcpFunction.MonitorOn)
                        {
                            commandHandler.ExecuteSetVcp(VcpFunction.MonitorOn, (int)VcpAction.MonitorOn, monitorDto);
                        }
                        else
                        {
                            // power off monitor immediately
                            commandHandler.ExecuteSetVcp(VcpFunction.MonitorOff, (int)VcpAction.MonitorOff, monitorDto);
                        }

                        UnityManager.SchedulerHandlerInstance.DeleteSchedulerWithName(schedulerData.SchedulerName);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityManager.LoggerInstance.LogException(ex);
            }
        }
    }
}
