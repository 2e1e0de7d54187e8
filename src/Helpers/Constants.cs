namespace IXVEVO.Landarex.Host.Agent.Helpers
{
    /// <summary>
    /// Int and String Constants
    /// </summary>
    internal class Constants
    {
        #region Strings Const

        #region Landarex Windows Service.
        /// <summary>  The hp display manager host agent </summary>
        internal const string HpDisplayManagerHostAgent = "HPDisplayManagerHostAgent";
        #endregion

        /// <summary>
        /// The ethernet
        /// </summary>
        internal const string Ethernet = "Ethernet";

        /// <summary>  Application Hive Path </summary>
        internal const string AppRegPath = @"SOFTWARE\IXVEVO\DisplayService";
        
        /// <summary>  The local application data  </summary>
        internal const string LocalAppData = "LocalAppData";
        
        /// <summary>  The watchdog application name  </summary>
        internal const string WatchDogAppName = "WatchDog";

        /// <summary>  WMI Physical Monitor Get WmiGetMonitorRawEEdidV1Block </summary>
        internal const string WmiGetMonitorRawEEdidV1Block = "WmiGetMonitorRawEEdidV1Block";

        /// <summary> A character includes block content and each byte has two characters ie FF is equal to EEDID Data</summary>
        internal const string BlockContent = "BlockContent";

        /// <summary> Instance Name   Ex Display1_1 </summary>
        internal const string InstanceName = "InstanceName";

        /// <summary> Block ID  ** 0 is only acceptable right now.  if firmware updated then we are going to load all blocks. </summary>
        internal const string BlockId = "BlockId";

        /// <summary> Active set True. </summary>
        internal const string Active = "Active";

        /// <summary>  The mmcs block starts with vcp, those vcp commands will be saved under mccs_vcp_dict  </summary>
        internal const string VcpStart = "vcp";
        
        /// <summary>  The mmcs block starts with prot   </summary>
        internal const string ProtStart = "prot";

        /// <summary>   The mmcs block starts with type  </summary>
        internal const string TypeStart = "type";

        /// <summary>   The mmcs block starts with cmds   </summary>
        internal const string CmdsStart = "cmds";

        /// <summary>   The mmcs block starts with model  </summary>
        internal const string ModelStart = "model";

        /// <summary>   The mmcs block starts with mccs_ver  </summary>
        internal const string MccsVersStart = "mccs_ver";

        /// <summary>   The mmcs block starts with window    </summary>
        internal const string WindowStart = "window";

        /// <summary>   The mmcs block starts with vcpname  </summary>
        internal const string VcpNameStart = "vcpname";

        /// <summary>  The mmcs block starts with mswhql   </summary>
        internal const string MswhqlStart = "mswhql";
        #endregion

        #region Int16 Const
        /// <summary> Default Packet Header Id  </summary>
        internal const int InitPacketHeaderId = 1;
        /// <summary> Default Packet Header Version   </summary>
        internal const int InitPacketHeaderVersion = 1;

        /// <summary> Maximum Buffer size to receive the messages from remote host  </summary>
        internal const int BufferSize = 1024;

        /// <summary>   Editing VCP Types for getting capabilities   </summary>
        internal const string Undefined = "UNDEFINED";

        /// <summary>   The dvi   </summary>
        internal const string Dvi = "DVI";

        /// <summary>   The hdmi a   </summary>
        internal const string HdmiA = "HDMI_A";

        /// <summary>   The hdmi b   </summary>
        internal const string HdmiB = "HDMI_B";

        /// <summary>   The mddi   </summary>
        internal const string Mddi = "MDDI";

        /// <summary>   The display port   </summary>
        internal const string DisplayPort = "DISPLAY_PORT";

        /// <summary>   The monochrome   </summary>
        internal const string Monochrome = "MONOCHROME";

        /// <summary>   The RGB   </summary>
        internal const string Rgb = "RGB";

        /// <summary>   The non RGB color   </summary>
        internal const string NonRgbColor = "NonRGB-OTHER_COLOR";

        /// <summary>   The non RGB undef   </summary>
        internal const string NonRgbUndef = "UNDEFINED_COLOR";

        /// <summary> Registry for handle passing key.  </summary>
        internal const string RegistryFirmwareUpdateHandle = "FWUPDATEHANDLE";

        /// <summary> True mean HPDisplayFwUpdate process accepting and processing the firmware update. </summary>
        internal const string RegistryFirmwareUpdateHandleTrueValue = "True";

        /// <summary> We have to wait for more seconds to update the new display configs.  </summary>
        internal const int HandleDisplayChangeStartingDelay = 5000;

        #region The SessionChange command will be accpeted by Windows Agent only.
        /// <summary> The Device Change should be 537 to notify the lid status(open and close)  </summary>
        internal const int DeviceChange = 0x219;
        /// <summary> The Display Change commands should be 126 to notify display change.  e.g connect to WiFi -> changes caused. </summary>
        internal const int DisplayChange = 126;

        /// <summary> The WmPowerBroadCast is used to track the power state of motherboard when it's sleep mode or hibernate mode.  </summary>
        internal const int WmPowerBroadCast = 536;

        /// <summary> The Power State command to show the system resumed automatically  </summary>
        internal const int PbtApmResumeAutomatic = 18;

        /// <summary> The Device Arrival commands to show the different media inserted or removed.  it could happen for removal of storage disks or usb media flash.  </summary>
        internal const int DeviceArrival = 0x8000;
        /// <summary> The Device Removal commands to show the different media inserted or removed.  it could happen for removal of storage disks or usb media flash.  </summary>
        internal const int DeviceRemoveComplete = 0x8004;
        #endregion

        /// <summary> External Monitor Order will be 0  </summary>
        internal const int External = 0;

        /// <summary> Internal Monitor Order will be 1  </summary>
        internal const int Internal = 1;
        #endregion

        #region Other Const
        /// <summary>   Some displays have only one display config which means monitor or laptop itself.   </summary>
        internal const int OnlyOneDisplay = 1;
        /// <summary>   Monitor is on so sensor code returns 1.   </summary>
        internal const long PowerOn = 1;
        /// <summary>   Monitor is off so sensor code returns 0.   </summary>
        internal const long PowerOff = 0;
        /// <summary>   1   </summary>
        internal const int One = 1;
        /// <summary>   2  </summary>
        internal const int Two = 2;
        /// <summary> When API returns wrong data. we gonna send -1 to Application to avoid mistakes </summary>
        internal const int Invalid = -1;

        /// <summary>   Application Name</summary>
        internal const string ApplicationName = "IXVEVO Display Service";

        /// <summary>   0  </summary>
        internal const int Zero = 0;

        /// <summary>   3</summary>
        internal const int Three = 3;

        /// <summary>   4</summary>
        internal const int Four = 4;

        /// <summary> 1 sec  </summary>
        internal const int Onesec = 1000;

        /// <summary> 3 sec  </summary>
        internal const int ThreeSec = 3000;

        /// <summary> 5 sec  </summary>
        internal const int Fivesec = 5000;

        /// <summary>    200 ms    </summary>
        internal const int Twohundread = 200;

        /// <summary>    500 ms    </summary>
        internal const int Fivehundread = 500;

        /// <summary> GenericPnP  </summary>
        public const string GenericPnP = "Generic PnP Monitor";

        /// <summary> A registry SOFTWARE,IXVEVO. </summary>
        public const string LogRegPath = @"SOFTWARE\IXVEVO";

        /// <summary> A registry "DisplayService" </summary>
        public const string Displays = "DisplayService";

        /// <summary> LogLevel registry to get "Debug" </summary>
        public const string LogLevel = "LogLevel";

        /// <summary> A log value as "\\IXVEVO\\IXVEVO Display Service" </summary>
        public const string LogPath = "\\IXVEVO\\IXVEVO Display Service";
        #endregion

        #region Scheduler Constants
        internal const string TaskDefinition = "Landarex Scheduler Task";
        /// <summary>
        /// Task names are this prefix followed by the scheduler unique name, and deletion searches
        /// with the same prefix.
        /// </summary>
        internal const string SchedulerTaskName = "DisplayServiceTask_";
        internal const int DefaultEndDateYear = 50;
        /// <summary>
        /// The scheduled task starts this executable from the application folder and passes it the
        /// serial number and VCP values.
        /// </summary>
        public const string SchedulerAppName = "HPDisplayManagerScheduler.exe";
        /// <summary>
        /// These two separators must not appear inside a serial number, or the stored arguments
        /// split in the wrong places.
        /// </summary>
        public const char SchedulerVcpCodeAndValueSplitter = '#';
        public const char SchedulerSerialNumberSplitter = '|';
        /// <summary>
        /// Tasks due within this many minutes are queued for the user warning; with a 60000 ms poll
        /// a task is found about five minutes ahead.
        /// </summary>
        public const int PriorMonitorOffNotificationMin = 5;
        #endregion

        /// <summary>
        /// The scheduler toast message for power off subvcp
        /// </summary>
        public const string SchedulerToastMessagePowerOff = "power off";
        /// <summary>
        /// The scheduler toast message for sleep subvcp
        /// </summary>
        public const string SchedulerToastMessageSleep = "sleep";

        /// <summary>
        /// The scheduler toast message part 1
        /// </summary>
        public const string SchedulerToastMessagePart1 = "monitor will";
        /// <summary>
        /// The scheduler toast message part 2
        /// </summary>
        public const string SchedulerToastMessagePart2 = "in";
        /// <summary>
        /// The scheduler toast message part 3
        /// </summary>
        public const string SchedulerToastMessagePart3 = "minutes";

        /// <summary>
        /// The hp logo path
        /// </summary>
        public const string HpLogoPath = "hplogo.png";

        #region PnP Notification Constants

        /// <summary>The notification will be accepted by the process used to create these handles</summary>
        internal const int DeviceNotifyWindowHandle = 0;
        
        #endregion

        #region PowerInfo Context Notification contstants
        /// <summary>The power broadcast message</summary>
        internal const int WmPowerBroadcast = 0x0218;

        /// <summary>
        /// Power setting change event has occurred.
        /// </summary>
        internal const int PbtPowerSettingChange = 0x8013;
        #endregion

        /// <summary>Key to figure out the security STA issue.</summary>
        internal const int THEFTSLEEP = 500;
        /// <summary>Key to figure capabilities API seconds.</summary>
        internal const int TwoMinute = 120000;

        /// <summary>
        /// These duplicate One, Two, Three, Four and Zero above under upper-case names, with the
        /// same values.
        /// </summary>
        internal const int FOUR = 4;
        internal const int ONE = 1;
        internal const int TWO = 2;
        internal const int THREE = 3;
        internal const int ZERO = 0;
        internal const int FIVE = 5;
    }//End of Constants
}
