/*
 * Finds the attached monitors, builds a MonitorModel for each one, and turns the models into
 * MonitorDto objects that carry their supported VCP features. The constructor runs the whole
 * pipeline in a fixed order. First, Win32 display enumeration pairs each monitor's device id with
 * a physical-monitor handle. Next, WMI supplies the EDID block and the connection data. Each
 * serial's values are then either read back from the registry or built from the EDID and the DDC
 * capability string, and afterwards written back. Models whose capability string or DDC read keeps
 * failing are dropped, and per-monitor capability maps held in fields feed the DTO list and a
 * lock-guarded serial-to-handle map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Common.Interop.Enum;
using IXVEVO.Displays.Common.Interop.Structures;
using IXVEVO.Displays.CommandEngine.IDP_Validation;
using IXVEVO.Displays.Crypto;
using EdidData = IXVEVO.Displays.CommandEngine.DTO.EdidData;
using LocationDto = IXVEVO.Displays.CommandEngine.DTO.LocationDto;
    
using IXVEVO.Displays.Display;
using IXVEVO.Displays.Display.Structures;
using IXVEVO.Displays.Display.VCPManager;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Log;
using IXVEVO.Displays.Utilities;
using IXVEVO.Displays.VcpManager;
using IXVEVO.Landarex.Host.Agent.Unity;
namespace IXVEVO.Landarex.Host.Agent.DisplayManager
{
    /// <summary>
    /// All discovery runs inside the constructor, so a new instance already holds MonitorModelSet
    /// and MonitorDtoList. Feature values are read later through FillFeatureAndSubFeatureValue, and
    /// Dispose releases every physical monitor handle fetched during construction.
    /// </summary>
    public class DisplayModelMaker : IDisposable
    {
        /// <summary>
        /// Shared by MonitorEnum and FillHandleDeviceCollection. Each call to
        /// GetNumberOfPhysicalMonitorsFromHMONITOR overwrites it, so it always holds the count for
        /// the HMONITOR queried most recently.
        /// </summary>
        private uint physicalMonitorsCount = 0;
        private PhysicalMonitor[] physicalMonitorArray;
        /// <summary>
        /// Keeps every array that was filled, including repeated fetches for the same HMONITOR in
        /// duplicate mode, so that Dispose can release all of their handles.
        /// </summary>
        private readonly List<PhysicalMonitor[]> physicalMonitorArrays = new List<PhysicalMonitor[]>();
        /// <summary>
        /// Maps a serial number to its physical monitor handle, and the first model with a given
        /// serial wins. Every access locks on this dictionary itself, because public callers read
        /// and remove entries while FillMonitorDto rebuilds it.
        /// </summary>
        private readonly Dictionary<string, IntPtr> serialNumHandleCollection = new Dictionary<string, IntPtr>();
        private readonly EdidReader edidReader;
        /// <summary>
        /// Static, so it is shared by all instances. GetMonitorsWithHandle resets it before each
        /// enumeration, and MonitorEnum appends one entry per accepted monitor.
        /// </summary>
        private static List<MonitorInfoWithHandle> _monitorInfos;
        private readonly string regPath;
        /// <summary>
        /// Two-digit uppercase hex VCP codes that FillV1FeatureSubFeature and
        /// FillV2FeatureSubFeature keep; any other code in the capability string is ignored.
        /// Matching is exact string comparison, so a key such as "e5" would not match "E5".
        /// </summary>
        private readonly List<string> requiredVCP = new List<string>
            {"10","12","66","F0","EA","87","16","18","1A","2E","DC","14","E5","62","8D","72","CA","04","05","08","FA","FB","E8","AA","A4","EF","E1","CC","F3"};
        
        /// <summary>
        /// Maps each VCP code to the list of value codes in its parenthesised group, or to null
        /// when the code has no group. It is reset to null and rebuilt for each model in
        /// FillMonitorFeatureDto.
        /// </summary>
        private Dictionary<string, List<string>> vcpSubVcpV1;
               
        /// <summary>
        /// Maps each VCP code to a dictionary of its sub codes, and each sub code maps to its own
        /// value-code list or to null. A top-level code without a group maps to null. The field
        /// stays null unless FillMonitorFeatureDto chose V2 parsing for the current model.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> vcpSubVcpV2;

        private readonly ILogger logger;
        /// <summary>
        /// Maps a uid to its WMI VideoOutputTechnology value. A monitor whose uid is missing here
        /// is never added to MonitorModelSet.
        /// </summary>
        private Dictionary<string, uint> videoOutput = new Dictionary<string, uint>();
        /// <summary>
        /// Topology id from GetDisplayMode. It must be set before enumeration, because MonitorEnum
        /// compares it with the external topology.
        /// </summary>
        private DisplayConfigTopologyId DisplayMode;

        public HostData HostDataDetails { get; set; }
        public List<FeatureValueDto> FeatureValueList { get; set; }
        public List<MonitorDto> MonitorDtoList { get; set; }
        public List<MonitorModel> MonitorModelSet { get; set; }
        public Dictionary<MonitorInfoEx, PhysicalMonitor[]> MonitorHandleNameList { get; set; }
        /// <summary>
        /// Maps a uid to its Screen. Its keys decide which uids CheckRegistry completes.
        /// </summary>
        public Dictionary<string, Screen> ResolutionUidCollection { get; set; }

        /// <summary>
        /// Runs the full discovery synchronously, including fixed sleeps: 3 s in
        /// GetVideoOutputTechnology, 2 s per failed WMI read, 1 s per empty capability read and 3 s
        /// per DDC retry. Construction can therefore take many seconds. The order matters:
        /// back-light reads and the registry save work on the models that LoadDisplays finished,
        /// and FillMonitorDto needs their capability strings and IsHpManufactured flags.
        /// </summary>
        public DisplayModelMaker(ILogger loggerInstance)
        {
            logger = loggerInstance;
            edidReader = UnityManager.EdidReaderInstance;
            regPath = Properties.Settings.Default.registryPath;
            // An empty or missing setting falls back to the built-in registry path.
            if (string.IsNullOrEmpty(regPath))
            {
                regPath = Helpers.Constants.AppRegPath;
            }
            LoadDisplays();
            FillDisplayBackLightDetails();
            SaveValuesInRegistry();
            FillMonitorDto();

        }

        /// <summary>
        /// Order of steps: host data comes first because ConstructDisplayModel copies it into each
        /// model. DisplayMode comes before FillHandleDeviceCollection because MonitorEnum reads it.
        /// MonitorModelSet and ResolutionUidCollection must both exist before CheckRegistry walks
        /// the uids.
        /// </summary>
        internal void LoadDisplays()
        {
            logger.WriteLog(EventLevel.Informational, "Executing LoadDisplays method");
            GetHostData();
            DisplayMode = GetDisplayMode();
            logger.WriteLog(EventLevel.Informational, $"Display Mode -> :{DisplayMode}");
            FillHandleDeviceCollection();
            FillUidofDisplay();
            ConstructDisplayModel();
            CheckRegistry(ResolutionUidCollection?.Keys);
        }
    
        /// <summary>
        /// Sets IsHpManufactured on the first model whose serial equals serialNum, using the
        /// comma-separated manufacturer list that CheckManufatcur reads from settings.
        /// </summary>
        private void SetManufacturerType(string serialNum)
        {
            foreach (MonitorModel eachMonitor in MonitorModelSet)
            {
                if (serialNum.Equals(eachMonitor.SerialNumber))
                {
                    eachMonitor.IsHpManufactured = CheckManufatcur(eachMonitor.Manufacturer);
                    break;
                }
            }
        }

        /// <summary>
        /// Completes each model named by a uid key. It reads the EDID over WMI, derives the serial
        /// and then takes one of two paths: a cached registry copy, or ConstructModel. Both paths
        /// end in a manufacturer check and a DDC check, and either one can remove the model. The
        /// try wraps the whole loop, so an exception for one uid skips all remaining uids.
        /// </summary>
        internal void CheckRegistry(Dictionary<string, Screen>.KeyCollection keys)
        {
            logger.WriteLog(EventLevel.Informational, "Inside CheckRegistry");
            try
            {
                foreach (var uid in keys)
                {
                    // The EDID read has to run first, because GetSerialNumber parses the serial
                    // out of the EdidBlock it stores.
                    FillWmiofDisplay(uid);
                    var serial = string.Empty;
                    GetSerialNumber(uid, out serial);
                    // The cached values are used only when a key for this serial exists and its
                    // stored SERIALNUMBER equals the serial parsed from the EDID; otherwise the
                    // model is built from scratch.
                    if (RegistryHandler.CheckExistance(serial, regPath) && RegistryHandler.Read(serial, "SERIALNUMBER", regPath) == serial)
                    {
                        logger.WriteLog(EventLevel.Informational, serial + " is Already there in registry,hence reading from registry.");
                        ReadValuesFromRegistry(serial);
                        SetManufacturerType(serial);
                        CheckDdcWorking(serial);
                    }
                    else
                    {
                        ConstructModel(uid);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Makes exactly four read attempts for each model with this uid, whatever the result. Each
        /// success overwrites EdidBlock and ActiveStatus, and each failure waits 2 s, so four
        /// failures take 8 s.
        /// </summary>
        internal void FillWmiofDisplay(string displayUid)
        {
            foreach (MonitorModel monitor in MonitorModelSet)
            {
                if (monitor.Uid.Equals(displayUid))
                {
                    var retry = 0;
                    do
                    {
                       WmiDisplayData wmiDisplayData = edidReader.ReadEdidInfo(displayUid);
                        if (wmiDisplayData != null)
                        {
                            logger.WriteLog(EventLevel.Error, monitor.Uid + " WMI read :Success");
                            monitor.EdidBlock = wmiDisplayData.EdidBlockData;
                            monitor.ActiveStatus = wmiDisplayData.IsActive;
                        }
                        else
                        {
                            logger.WriteLog(EventLevel.Error, monitor.Uid + " WMI read :Failed");
                            Thread.Sleep(2000);
                        }
                        retry++;
                    }
                    while (retry != 4);
                }
            }
        }

        /// <summary>
        /// Looks up the first model with this uid and parses its serial from the EDID. It returns
        /// true only for a non-empty serial. When no model matches, the out value is empty and the
        /// result is false.
        /// </summary>
        internal bool GetSerialNumber(string displayUid, out string serialNumber)
        {
            var status = false;
            serialNumber = string.Empty;
            var results = MonitorModelSet.Where(model => model.Uid.Equals(displayUid));
            if (results.Any())
            {
                serialNumber = EdidParser.GetSerialNumber(results.First());
                if (serialNumber != string.Empty)
                {
                    status = true;
                }
            }
            return status;
        }

        internal void FillUidofDisplay()
        {
           ResolutionUidCollection = FillUidResolutionCollection();
        }

        /// <summary>
        /// Gathers the domain, host name and an IPv4 address into HostDataDetails, which
        /// ConstructDisplayModel later copies into each model.
        /// </summary>
        internal void GetHostData()
        {
            string domain = Environment.UserDomainName;
            var computerName = Dns.GetHostName();
            string ipAddress = DisplayIpAddresses();
            // DisplayIpAddresses returns an empty string when no interface matches, so "UnKnown"
            // is stored instead.
            if (string.IsNullOrEmpty(ipAddress))
            {
                ipAddress = "UnKnown";
            }

            logger.WriteLog(EventLevel.Informational, "Getting Host Details ..hostName :" + computerName + " ,domain :" + domain + " ,address:" + ipAddress);
            HostDataDetails = new HostData(computerName, domain, ipAddress);
        }

        /// <summary>
        /// Walks the interfaces in the order the system lists them and returns the first
        /// non-loopback IPv4 address on the first interface whose name contains
        /// Helpers.Constants.Ethernet. Addresses on other interfaces are never returned, so a host
        /// with no matching interface yields an empty string.
        /// </summary>
        public string DisplayIpAddresses()
        {
            StringBuilder ipAddresses = new StringBuilder();
            var ethernetIP = string.Empty;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                    {
                        if (ni.Name.Contains(Helpers.Constants.Ethernet))
                        {
                            ethernetIP = ip.Address.ToString();
                            return ethernetIP;
                        }
                        ipAddresses.AppendLine(ip.Address + " (" + ni.Name + ")");
                    }
                }
            }
            return ethernetIP;
        }

        /// <summary>
        /// Copies the map under the lock, so a caller can iterate the result while other threads
        /// remove entries or FillMonitorDto rebuilds the map.
        /// </summary>
        public Dictionary<string, IntPtr> GetSerialNumberHandle()
        {
            Dictionary<string, IntPtr> local;
            lock (serialNumHandleCollection)
            {
                local = new Dictionary<string, IntPtr>(serialNumHandleCollection);
            }
            return local;
        }

        /// <summary>
        /// A removed serial is then skipped by FillFeatureAndSubFeatureValue. The next
        /// FillMonitorDto clears the map and adds it back.
        /// </summary>
        public void RemoveFromSerialNumberHandle(string serialNumber)
        {
            lock (serialNumHandleCollection)
            {
                if (serialNumHandleCollection.ContainsKey(serialNumber))
                {
                    serialNumHandleCollection.Remove(serialNumber);
                    logger.WriteLog(EventLevel.Informational, "Removed monitor SN : " + serialNumber + " from Handle map collection");
                }
            }
        }

        /// <summary>
        /// Returns the topology id that QueryDisplayConfig writes for QDC_DATABASE_CURRENT. The
        /// value starts at 0 and stays 0 when the buffer-size query fails.
        /// </summary>
        public DisplayConfigTopologyId GetDisplayMode()
        {
            DisplayConfigTopologyId myCurrentDisplayMode = 0;

            int err = WinApi.GetDisplayConfigBufferSizes(QueryDeviceConfigFlags.QDC_DATABASE_CURRENT, out uint pathCount, out uint modeCount);
            if (err == (int)ErrorCodes.ERROR_SUCCESS)
            {
                // QueryDisplayConfig needs path and mode buffers of the reported sizes, even
                // though only the topology id is used here.
                DisplayConfigPathInfo[] displayPaths = new DisplayConfigPathInfo[pathCount];
                DisplayConfigModeInfo[] displayModes = new DisplayConfigModeInfo[modeCount];
                int pathStructSize = Marshal.SizeOf(typeof(DisplayConfigPathInfo));
                int modeStructSize = Marshal.SizeOf(typeof(DisplayConfigModeInfo));

                err = WinApi.QueryDisplayConfig(QueryDeviceConfigFlags.QDC_DATABASE_CURRENT, ref pathCount, displayPaths, ref modeCount, displayModes, ref myCurrentDisplayMode);
            }
            return myCurrentDisplayMode;
        }
        /// <summary>
        /// Rebuilds MonitorModelSet from the enumerated monitors. Each entry fetches its physical
        /// monitor array and checks that its uid is new and known to WMI. It then takes the handle
        /// at index count. Any exception ends the loop, and the models added so far are kept.
        /// </summary>
        internal void FillHandleDeviceCollection()
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, "Entering FillHandleDeviceNameCollection");
                MonitorModelSet = new List<MonitorModel>();
                // In duplicate mode MonitorEnum adds one entry per monitor that shares an
                // HMONITOR, and those entries sit next to each other in this array.
                MonitorInfoWithHandle[] monitorsWithHandle = GetMonitorsWithHandle();
                // Loaded before the loop because each entry is filtered on it. This call includes
                // a fixed 3 s sleep.
                videoOutput = GetVideoOutputTechnology();

                if (monitorsWithHandle.Length != 0)
                {
                    // Index into the physical monitor array for the current entry. In duplicate
                    // mode it walks across consecutive entries of the same HMONITOR, and it is 0
                    // otherwise.
                    var count = 0;
                    foreach (MonitorInfoWithHandle info in monitorsWithHandle)
                    {
                        // The thrown exception lands in the outer catch, so the remaining monitors
                        // are not processed.
                        if (!WinApi.GetNumberOfPhysicalMonitorsFromHMONITOR(info.MonitorHandle, ref physicalMonitorsCount))
                        {
                            WinApi.GetLastError();
                            Marshal.GetLastWin32Error();
                            throw new Exception("Cannot get monitor count!");
                        }

                        // physicalMonitorArray is overwritten for each HMONITOR; each filled array is
                        // also kept in physicalMonitorArrays, which Dispose frees.
                        physicalMonitorArray = new PhysicalMonitor[physicalMonitorsCount];
                        if (WinApi.GetPhysicalMonitorsFromHMONITOR(info.MonitorHandle, physicalMonitorsCount, physicalMonitorArray))
                        {
                            physicalMonitorArrays.Add(physicalMonitorArray);
                            var haveMore = false;
                            var retry = false;
                            var monitorModel = new MonitorModel()
                            {
                                DeviceName = info.MonitorInfo.DeviceName,
                                UserFriendlyName = info.UseFriendlyName,
                                Uid = info.Uid
                            };
                            
                            logger.WriteLog(EventLevel.Informational, monitorModel.Uid + " : Processing");
                            logger.WriteLog(EventLevel.Informational, $"{monitorsWithHandle.Count()} : {physicalMonitorsCount}");
                            // A uid that is already in MonitorModelSet is skipped. Because
                            // haveMore then stays false, count also resets to 0.
                            foreach (MonitorModel eachItem in MonitorModelSet)
                            {
                                if (eachItem.Uid == monitorModel.Uid)
                                {
                                    logger.WriteLog(EventLevel.Informational, monitorModel.Uid + " : Allready exists");
                                    retry = true;
                                    break;
                                }
                            }
                            logger.WriteLog(EventLevel.Informational, $"{monitorsWithHandle.Count()} : {physicalMonitorsCount}");
                            if (!retry)
                            {
                                if (physicalMonitorsCount > 1)
                                {
                                    haveMore = true;
                                    logger.WriteLog(EventLevel.Informational, "#######DUPLICATE#####");
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Informational, "#######OTHER#####");
                                }
                                if (videoOutput != null)
                                {
                                    // Example: two cloned monitors A and B share one HMONITOR with
                                    // physicalMonitorsCount 2. A takes array[0] and count becomes
                                    // 1, then B takes array[1]. The length check keeps count
                                    // inside the array.
                                    if (videoOutput.ContainsKey(monitorModel.Uid) && physicalMonitorArray.Length > count)
                                    {
                                        monitorModel.MonitorHandle = physicalMonitorArray[count].hPhysicalMonitor;
                                        logger.WriteLog(EventLevel.Informational, "####Adding " + monitorModel.Uid + " in MonitorModelSet");
                                        MonitorModelSet.Add(monitorModel);
                                    }
                                }
                            }
                            // Continuing the example, count reaches 2 after B, which equals
                            // physicalMonitorsCount, so it wraps to 0 for the next HMONITOR. A
                            // single-monitor entry always resets count to 0.
                            if (haveMore)
                            {
                                count++;
                                if (count == physicalMonitorsCount)
                                {
                                    count = 0;
                                }
                            }
                            else
                            {
                                count = 0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            logger.WriteLog(EventLevel.Informational, "Leaving FillHandleDeviceNameCollection");
        }

        /// <summary>
        /// Maps the uid of each attached monitor to the Screen for its device name. The first uid
        /// seen wins, and entries whose DeviceID contains "Default_Monitor" are left out. An
        /// exception returns the entries gathered so far.
        /// </summary>
        internal Dictionary<string, Screen> FillUidResolutionCollection()
        {
            var uidResolutionCollection = new Dictionary<string, Screen>();
            try
            {
                logger.WriteLog(EventLevel.Informational, "Filling UID-Resolution collection");
                DisplayDevice displayDevice = default(DisplayDevice);
                displayDevice.cb = Marshal.SizeOf(displayDevice);
                // The outer loop walks adapters. The inner call passes the adapter name with flag
                // 1, which asks EnumDisplayDevices for the monitor's device interface name in
                // DeviceID.
                for (uint id = 0; WinApi.EnumDisplayDevices(null, id, ref displayDevice, 0); ++id)
                {
                    // The adapter name is kept in a local because the same struct is reused as the
                    // output buffer for the monitor query.
                    var deviceName = displayDevice.DeviceName;
                    for (uint monitorId = 0;
                        WinApi.EnumDisplayDevices(deviceName, monitorId, ref displayDevice, 1);
                        ++monitorId)
                    {
                        if (!(string.IsNullOrEmpty(displayDevice.DeviceName.ToString())
                              && string.IsNullOrEmpty(displayDevice.DeviceID.ToString())))
                        {
                            string[] instanceIdParts = null;
                            Screen displayResolution = GetDisplayResolution(displayDevice.DeviceName);
                            // Example DeviceID "\\?\DISPLAY#XYZ0001#4&aa&0&UID256#{...}":
                            // splitting on '#' gives "4&aa&0&UID256" at index 2, and splitting
                            // that on '&' gives the uid "UID256" at index 3. An id with fewer
                            // parts throws into the catch.
                            if (displayDevice.DeviceID.Contains("#") && displayDevice.DeviceID.Contains("&"))
                            {
                                var deviceIdParts = displayDevice.DeviceID.Split('#');
                                instanceIdParts = deviceIdParts[2].Split('&');
                            }

                            if (instanceIdParts != null && (!uidResolutionCollection.ContainsKey(instanceIdParts[3]))
                                              && !displayDevice.DeviceID.Contains("Default_Monitor"))
                            {
                                uidResolutionCollection.Add(instanceIdParts[3], displayResolution);
                                logger.WriteLog(EventLevel.Informational, instanceIdParts[3]);
                            }

                            // cb must hold the struct size before every EnumDisplayDevices call,
                            // and clearing the struct also drops values left over from the
                            // previous monitor.
                            displayDevice = default(DisplayDevice);
                            displayDevice.cb = Marshal.SizeOf(displayDevice);
                        }
                    }
                }
                logger.WriteLog(EventLevel.Informational, "Leaving FillUidResolutionCollection");
            }
            catch (Exception ex)
            {
                logger.LogException("Unable to set display feature. ", ex);
            }
            return uidResolutionCollection;
        }

        /// <summary>
        /// EnumDisplayMonitors calls MonitorEnum synchronously for each HMONITOR, so the static
        /// list is complete when this method returns a copy of it.
        /// </summary>
        private MonitorInfoWithHandle[] GetMonitorsWithHandle()
        {
            _monitorInfos = new List<MonitorInfoWithHandle>();
            WinApi.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, MonitorEnum, IntPtr.Zero);
            return _monitorInfos.ToArray();
        }

        /// <summary>
        /// Finds the active paths whose source GDI name equals sourceDeviceName and reads the
        /// target's friendly name. There is no break, so when several paths share the source, as in
        /// duplicate mode, the last match wins. connectionType becomes 1 only when outputTechnology
        /// equals 0x80000000. The method returns an empty name when no path matches and throws
        /// Win32Exception when a query fails.
        /// </summary>
        public string GetMonitorFriendlyName(string sourceDeviceName, out string monitorFriendlyName, out int connectionType)
        {
            monitorFriendlyName = string.Empty;
            connectionType = 0;

            var status = WinApi.GetDisplayConfigBufferSizes(QueryDeviceConfigFlags.QDC_ONLY_ACTIVE_PATHS, out uint numPathArrayElements, out uint numModeInfoArrayElements);

            if (status != (int)ErrorCodes.ERROR_SUCCESS)
                throw new Win32Exception(status);

            var pathArray = new DisplayConfigPathInfo[numPathArrayElements];
            var modeInfoArray = new DisplayConfigModeInfo[numModeInfoArrayElements];
            status = WinApi.QueryDisplayConfig(QueryDeviceConfigFlags.QDC_ONLY_ACTIVE_PATHS, ref numPathArrayElements, pathArray, ref numModeInfoArrayElements, modeInfoArray, IntPtr.Zero);
            if (status != (int)ErrorCodes.ERROR_SUCCESS)
                throw new Win32Exception(status);

            foreach (DisplayConfigPathInfo path in pathArray)
            {
                // header.size must be set to the struct size before DisplayConfigGetDeviceInfo is
                // called.
                var sourceName = new DisplayconfigSourceDeviceName
                {
                    header =
                    {
                        type = DisplayconfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME
                    }
                };
                sourceName.header.size = (uint)Marshal.SizeOf(sourceName);
                sourceName.header.adapterId = path.sourceInfo.adapterId;
                sourceName.header.id = path.sourceInfo.id;

                status = WinApi.DisplayConfigGetDeviceInfo(ref sourceName);

                if (string.CompareOrdinal(sourceDeviceName, sourceName.viewGdiDeviceName) != 0)
                    continue;

                // The target request uses the source's adapterId together with the target id from
                // the same path.
                var targetName = new DisplayconfigTargetDeviceName
                {
                    header =
                    {
                        type = DisplayconfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                        size = (uint)Marshal.SizeOf(typeof(DisplayconfigTargetDeviceName)),
                        adapterId = path.sourceInfo.adapterId,
                        id = path.targetInfo.id
                    }
                };

                WinApi.DisplayConfigGetDeviceInfo(ref targetName);
                monitorFriendlyName = targetName.monitorFriendlyDeviceName;
                if ((int)path.targetInfo.outputTechnology == unchecked((int)0x80000000))
                {
                    connectionType = 1;
                }
            }
            return monitorFriendlyName;
        }

        /// <summary>
        /// Callback for EnumDisplayMonitors. It adds zero or more MonitorInfoWithHandle entries for
        /// one HMONITOR. First it indexes every monitor device on every adapter by DeviceID. In
        /// duplicate mode each monitor on this output is added. In any other mode it adds at most
        /// one monitor, chosen from its state flags, the device already found and the external
        /// topology. Entries whose uid cannot be extracted are skipped.
        /// </summary>
        private bool MonitorEnum(IntPtr hMonitor, IntPtr hdcMonitor, ref Rect lprcMonitor, IntPtr dwData)
        {
            var monitorInfoEx = new MonitorInfoEx();
            monitorInfoEx.Size = Marshal.SizeOf(monitorInfoEx);
            WinApi.GetMonitorInfo(hMonitor, ref monitorInfoEx);

            var displayDevice = new DisplayDevice { cb = Marshal.SizeOf(typeof(DisplayDevice)) };
            var displayIDs = new Dictionary<string, DisplayDevice>();
            // Builds displayIDs from every adapter and monitor, so the single-monitor branches
            // below can check the state flags of all monitors, not only those on this output.
            for (uint id = 0; WinApi.EnumDisplayDevices(null, id, ref displayDevice, 0); ++id)
            {
                var deviceName = displayDevice.DeviceName;
                for (uint monitorId = 0;
                    WinApi.EnumDisplayDevices(deviceName, monitorId, ref displayDevice, 1);
                    ++monitorId)
                {
                    if (!(string.IsNullOrEmpty(displayDevice.DeviceName.ToString())
                          && string.IsNullOrEmpty(displayDevice.DeviceID.ToString())))
                    {
                        if (!displayIDs.ContainsKey(displayDevice.DeviceID))
                        {
                            logger.WriteLog(EventLevel.Informational, $"{displayDevice.DeviceID} - {displayDevice.DeviceName} - {displayDevice.StateFlags}");
                            displayIDs.Add(displayDevice.DeviceID, displayDevice);
                        }

                        displayDevice = default(DisplayDevice);
                        displayDevice.cb = Marshal.SizeOf(displayDevice);
                    }
                }
            }
            // The adapter's GDI name is kept because monitorInfoEx.DeviceName is overwritten with
            // a monitor name below.
            var nameOfDevice = monitorInfoEx.DeviceName;
            // Fetches the first monitor on this adapter output. displayDevice then holds that
            // monitor for the branches below.
            if (WinApi.EnumDisplayDevices(monitorInfoEx.DeviceName, 0, ref displayDevice, 1))
            {
                monitorInfoEx.DeviceName = displayDevice.DeviceName;
            }
            // Writes the shared physicalMonitorsCount field, which decides between duplicate mode
            // and single mode.
            WinApi.GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, ref physicalMonitorsCount);
            logger.WriteLog(EventLevel.Informational, $"physicalMonitorsCount ={physicalMonitorsCount}");
            // Duplicate mode: each monitor on this output gets its own entry with the same
            // hMonitor and its own uid, which FillHandleDeviceCollection then pairs with
            // successive physical handles.
            if (physicalMonitorsCount > 1)
            {
                for (uint monitorId = 0;
                    WinApi.EnumDisplayDevices(nameOfDevice, monitorId, ref displayDevice, 1);
                    ++monitorId)
                {
                    var duplicateMonitorInfoEx = monitorInfoEx;
                    duplicateMonitorInfoEx.DeviceName = displayDevice.DeviceName;
                    var uid = GetUidFromDeviceId(displayDevice.DeviceID);
                    logger.WriteLog(EventLevel.Informational, "Duplicate mode #Adding to monitorInfos - " + displayDevice.DeviceName+" UID:"+uid);
                    if (!string.IsNullOrEmpty(uid))
                        _monitorInfos.Add(new MonitorInfoWithHandle(hMonitor, duplicateMonitorInfoEx, displayDevice.DeviceString, uid));
                }
            }
            else
            {
                // Counts the monitors whose StateFlags equal exactly
                // ATTACHED_TO_DESKTOP_AND_MIRRORING_DRIVER. Any other combination of flags does
                // not count.
                var counter = 0;
                foreach (var key in displayIDs.Keys)
                {
                    if (displayIDs[key].StateFlags == DisplayDeviceStateFlags.ATTACHED_TO_DESKTOP_AND_MIRRORING_DRIVER)
                    {
                        counter++;
                    }
                }
                logger.WriteLog(EventLevel.Informational, $"equalcount ={counter} - DisplayIDs.Count = {displayIDs.Count}");
                // When every monitor has those flags, only the first monitor of this output is
                // added, unless its device name is already listed.
                if (counter == displayIDs.Count)
                {
                    if (!CheckMonitorInfos(displayDevice.DeviceName))
                    {
                        monitorInfoEx.DeviceName = displayDevice.DeviceName;
                        var uid = GetUidFromDeviceId(displayDevice.DeviceID);
                        logger.WriteLog(EventLevel.Informational, "1st caseExtented_ShowOnly1_2#Adding to monitorInfos - Name :" + monitorInfoEx.DeviceName + " UID:" + uid);
                        if (!string.IsNullOrEmpty(uid))
                            _monitorInfos.Add(new MonitorInfoWithHandle(hMonitor, monitorInfoEx, displayDevice.DeviceString, uid));
                    }
                }
                else
                {
                    // Otherwise the loop stops after the first flagged, not-yet-listed monitor
                    // that either matches this output's monitor or is taken because the topology
                    // is external.
                    foreach (var key in displayIDs.Keys)
                    {
                        if (displayIDs[key].StateFlags ==
                            DisplayDeviceStateFlags.ATTACHED_TO_DESKTOP_AND_MIRRORING_DRIVER)
                        {
                            if (!CheckMonitorInfos(displayIDs[key].DeviceName))
                            {
                                if (displayIDs[key].DeviceName == displayDevice.DeviceName)
                                {
                                    monitorInfoEx.DeviceName = displayDevice.DeviceName;
                                    var uid = GetUidFromDeviceId(displayDevice.DeviceID);
                                    if (!string.IsNullOrEmpty(uid))
                                        _monitorInfos.Add(new MonitorInfoWithHandle(hMonitor, monitorInfoEx, displayDevice.DeviceString, uid));
                                    break;
                                }
                                if (DisplayMode == DisplayConfigTopologyId.DISPLAYCONFIG_TOPOLOGY_EXTERNAL)
                                {
                                    monitorInfoEx.DeviceName = displayIDs[key].DeviceName;
                                    // Here the uid comes from the flagged entry's own key, not
                                    // from the monitor found for this output.
                                    var uid = GetUidFromDeviceId(key);
                                    logger.WriteLog(EventLevel.Informational, "currentDisplayMode = External (show only2) ###Adding to monitorInfos - Name :" + monitorInfoEx.DeviceName + " UID:" + uid);
                                    if (!string.IsNullOrEmpty(uid))
                                        _monitorInfos.Add(new MonitorInfoWithHandle(hMonitor, monitorInfoEx, displayDevice.DeviceString, uid));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Returning true keeps EnumDisplayMonitors moving to the next HMONITOR.
            return true;
        }
        
        /// <summary>
        /// Returns the uid part of an interface DeviceID, such as "UID256" from
        /// "\\?\DISPLAY#XYZ0001#4&amp;aa&amp;0&amp;UID256#{...}". It returns an empty string when
        /// the id lacks '#' or '&amp;'. An id with fewer than three '#' parts or four '&amp;' parts
        /// throws.
        /// </summary>
        private string GetUidFromDeviceId(string deviceId)
        {
            if (deviceId.Contains("#") && deviceId.Contains("&"))
            {
                var deviceIdParts = deviceId.Split('#');
                var instanceIdParts = deviceIdParts[2].Split('&');
                if (instanceIdParts != null)
                {
                    return instanceIdParts[3];
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// True when an entry in the static list already has this exact device name. This keeps one
        /// monitor from being added twice across HMONITOR callbacks.
        /// </summary>
        private bool CheckMonitorInfos(string deviceName)
        {
            var isfound = false;
            foreach (var monitorInfoWithHandle in _monitorInfos)
            {
                if (monitorInfoWithHandle.MonitorInfo.DeviceName.Equals(deviceName))
                {
                    logger.WriteLog(EventLevel.Informational, $"{deviceName} already exists.");
                    isfound = true;
                    break;
                }
            }
            return isfound;
        }

        /// <summary>
        /// Reads WmiMonitorConnectionParams and maps each trimmed uid to its VideoOutputTechnology.
        /// Entries with 0x80000000 or 11 are left out. An exception ends the scan and returns the
        /// entries gathered so far.
        /// </summary>
        private Dictionary<string, uint> GetVideoOutputTechnology()
        {
            var videoOutput = new Dictionary<string, uint>();
            Thread.Sleep(Helpers.Constants.ThreeSec);
            try
            {
                // Query for all the monitors (desktop and non desktop) from wmi database
                using var wmiQuery = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams");
                using var wmiResults = wmiQuery.Get();
                foreach (var wmiObject in wmiResults)
                {
                    using var wmiItem = wmiObject;
                    string[] deviceDetailKeys = null;
                    // A null InstanceName or VideoOutputTechnology value throws here, which ends
                    // the scan.
                    var instanceName = wmiItem.Properties[Helpers.Constants.InstanceName].Value.ToString();
                    var videoOutputTech = Convert.ToUInt32(wmiItem.Properties["VideoOutputTechnology"].Value);
                    if ((!string.IsNullOrEmpty(instanceName.ToString())) && (!string.IsNullOrEmpty(videoOutputTech.ToString())) && ((videoOutputTech != 0x80000000) && (videoOutputTech != 11)))
                    {
                        // Example instance name "DISPLAY\XYZ0001\4&aa&0&UID256_0": splitting on
                        // '&' gives "UID256_0" at index 3, and the '_' trim below reduces it to
                        // "UID256", the same form that GetUidFromDeviceId yields.
                        if (instanceName.Contains("&"))
                        {
                            deviceDetailKeys = instanceName.Split('&');
                        }
                        // Only collect the valid monitors UID
                        if (deviceDetailKeys != null)
                        {
                            var uid = deviceDetailKeys[3]; // Unique ID of monitor
                            if (uid.Contains('_'))
                            {
                                var uidParts = uid.Split('_');
                                if (uidParts[0] != null)
                                {
                                    uid = uidParts[0];
                                }
                            }
                            // Only the first instance of each trimmed uid is kept.
                            if (!videoOutput.ContainsKey(uid))
                            {
                                videoOutput.Add(uid, videoOutputTech);
                                logger.WriteLog(EventLevel.Informational, $"Filling UID-Video collection{uid} : {videoOutputTech}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
            return videoOutput;
        }

        /// <summary>
        /// For each model with no MachineName, copies the host details and replaces
        /// UserFriendlyName with the DisplayConfig friendly name when that name is non-empty.
        /// ConnectionType is set to 0 for these models. An exception, including a Win32Exception
        /// from GetMonitorFriendlyName, ends the loop.
        /// </summary>
        internal void ConstructDisplayModel()
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, "\tInside ConstructDisplayModel");
                var monitorModels = new List<MonitorModel>(MonitorModelSet);

                foreach (var eachMonitor in MonitorModelSet)
                {
                    if (string.IsNullOrEmpty(eachMonitor.Uid)||eachMonitor.Uid=="")
                    {
                        logger.WriteLog(EventLevel.Informational, "UID is null,so removing from MonitorModelSet");
                        MonitorModelSet.Remove(eachMonitor);
                    }
                }



                // The loop walks the copy taken before the removals, so models dropped just above
                // are still visited.
                foreach (var monitor in monitorModels)
                {
                    logger.WriteLog(EventLevel.Informational, "####### Display uid : " + monitor.Uid+" ###### ");
                    if (string.IsNullOrEmpty(monitor.MachineName))
                    {
                        logger.WriteLog(EventLevel.Informational, "IP exists,hence reading details..");
                        monitor.HostIpAddress = HostDataDetails.IpAddress;
                        monitor.MachineName = HostDataDetails.MachineName;
                        monitor.DomainName = HostDataDetails.DomainName;
                        GetMonitorFriendlyName(monitor.DeviceName, out var monitorFriendlyName, out _);
                        if (!string.IsNullOrEmpty(monitorFriendlyName))
                        {
                            monitor.UserFriendlyName = monitorFriendlyName;
                        }
                        logger.WriteLog(EventLevel.Informational, "UserFriendlyName is " + monitor.UserFriendlyName);
                        monitor.ConnectionType = 0;
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
            }
        }

        /// <summary>
        /// Fills status and back-light hours for each remaining model. One exception stops the loop
        /// for all later models.
        /// </summary>
        internal void FillDisplayBackLightDetails()
        {
            logger.WriteLog(EventLevel.Informational, "Inside FillDisplayDllDetails");
            try
            {
                if (MonitorModelSet != null)
                {
                    foreach (var eachModel in MonitorModelSet)
                    {
                        FillAssetManagement(eachModel);
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
            }
        }

        /// <summary>
        /// Builds the model for one uid when no registry copy exists. It parses the EDID, fills in
        /// naming fallbacks, then runs the manufacturer and DDC checks. After that it reads the
        /// capability string, up to three attempts, and removes the model if the string stays
        /// empty.
        /// </summary>
        internal void ConstructModel(string monitorModelUid)
        {
            try
            {
                var monitorModels = new List<MonitorModel>(MonitorModelSet);
                logger.WriteLog(EventLevel.Informational, $"Creating monitor model with all collected data. count:  {MonitorModelSet.Count}");
                foreach (var monitor in monitorModels)
                {
                    logger.WriteLog(EventLevel.Informational, "Inside ConstructModel->Filling ProductNameDescription " + monitor.Uid);
                    if (monitorModelUid.Equals((monitor.Uid)))
                    {
                        UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, "\t ####### Display UID: " + monitor.Uid);
                        EdidParser.FillEdidData(monitor);
                        // Naming fallbacks: with no product name and no serial, the product name
                        // becomes "UnKnown", the serial becomes the uid and an empty
                        // UserFriendlyName becomes GenericPnP. With no product name but a serial,
                        // UserFriendlyName becomes the serial. With a product name,
                        // UserFriendlyName becomes the product name.
                        if (monitor.ProductNameDescription == "" ||
                            string.IsNullOrEmpty(monitor.ProductNameDescription))
                        {
                            UnityManager.LoggerInstance.WriteLog(EventLevel.Informational, monitor.Uid + " \t ProductNameDescription Empty! ");
                            monitor.ProductNameDescription = "UnKnown";
                            if (string.IsNullOrEmpty(monitor.SerialNumber) || monitor.SerialNumber == "")
                            {
                                monitor.SerialNumber = monitor.Uid;
                                if (string.IsNullOrEmpty(monitor.UserFriendlyName) || monitor.UserFriendlyName == "")
                                {
                                    logger.WriteLog(EventLevel.Informational, "Edid is failing assigning genricpnp as Monitor model UserFriendlyName: " + monitor.SerialNumber);
                                    monitor.UserFriendlyName = Helpers.Constants.GenericPnP;
                                }
                            }
                            else
                            {
                                monitor.UserFriendlyName = monitor.SerialNumber;
                                logger.WriteLog(EventLevel.Informational, "Monitor model UserFriendlyName: " + monitor.SerialNumber);
                            }
                        }
                        else
                        {
                            monitor.UserFriendlyName = monitor.ProductNameDescription;
                            logger.WriteLog(EventLevel.Informational, "Monitor model UserFriendlyName: " + monitor.UserFriendlyName);
                        }
                        if (string.IsNullOrEmpty(monitor.SerialNumber) || monitor.SerialNumber == "")
                        {
                            monitor.SerialNumber = monitor.Uid;
                            logger.WriteLog(EventLevel.Informational, "Monitor model SerialNumber: " + monitor.SerialNumber);
                        }
                        if (string.IsNullOrEmpty(monitor.UserFriendlyName) || monitor.UserFriendlyName == "")
                        {
                            monitor.UserFriendlyName = Helpers.Constants.GenericPnP;
                            logger.WriteLog(EventLevel.Informational, "Edid is failing assigning genricpnp as Monitor model UserFriendlyName: " + monitor.SerialNumber);
                        }
                        
                       // CheckDdcWorking may remove this model, in which case the capability loop
                       // below no longer finds the uid.
                       SetManufacturerType(monitor.SerialNumber);
                       CheckDdcWorking(monitor.SerialNumber);
                        break;
                    }
                }
                

                // Iterates a copy so the model can be removed from MonitorModelSet inside the
                // loop.
                var remainingModels = new List<MonitorModel>(MonitorModelSet);
                foreach (var monitor in remainingModels)
                {
                    if (monitorModelUid.Equals((monitor.Uid)))
                    {
                        var count = 0;
                        do
                        {
                            // Up to three reads, with a 1 s sleep after each empty result,
                            // including the third; three failures cost about 3 s.
                            monitor.CapabilityString = MonitorHandler.GetMonitorCapabilities(monitor.MonitorHandle);
                            count++;
                            if (string.IsNullOrEmpty(monitor.CapabilityString))
                            {
                                logger.WriteLog(EventLevel.Informational, "Capability string is null");
                                Thread.Sleep(Helpers.Constants.Onesec);
                                continue;
                            }
                            break;
                        }
                        while (count != 3);
                        if (!string.IsNullOrEmpty(monitor.CapabilityString))
                        {
                            break;
                        }
                        logger.WriteLog(EventLevel.Warning, "Removing " + monitor.Uid);
                        MonitorModelSet.Remove(monitor);
                        logger.WriteLog(EventLevel.Warning, $"Capability string read attempts completed removing monitor from MonitorModelSet ,count ={MonitorModelSet.Count}");
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
            }

        }

        /// <summary>
        /// Loads the cached values for the first model whose serial matches. It returns false on an
        /// exception, and fields already read stay set.
        /// </summary>
        internal bool ReadValuesFromRegistry(string serialNum)
        {
            try
            {
                foreach (MonitorModel eachMonitor in MonitorModelSet)
                {
                    if (eachMonitor.SerialNumber == serialNum)
                    {
                        eachMonitor.CapabilityString = RegistryHandler.Read(eachMonitor.SerialNumber, "CAPABILITYSTRING",regPath);
                        // SERIALNUMBER is re-read, and the reads that follow use the re-read value
                        // as the key. CheckRegistry has already ensured it equals the requested
                        // serial.
                        eachMonitor.SerialNumber = RegistryHandler.Read(eachMonitor.SerialNumber, "SERIALNUMBER",regPath);
                        eachMonitor.PartNumber = RegistryHandler.Read(eachMonitor.SerialNumber, "PARTNUMBER",regPath);
                        eachMonitor.Manufacturer = RegistryHandler.Read(eachMonitor.SerialNumber, "MANUFACTURER",regPath);
                        eachMonitor.ProductNameDescription = RegistryHandler.Read(eachMonitor.SerialNumber, "PRODUCTNAMEDESCRIPTION",regPath);
                        eachMonitor.YoM = RegistryHandler.Read(eachMonitor.SerialNumber, "YOM",regPath);
                        eachMonitor.UserFriendlyName = RegistryHandler.Read(eachMonitor.SerialNumber, "USERFRIENDLYNAME",regPath);
                        eachMonitor.DscString = RegistryHandler.Read(eachMonitor.SerialNumber, "DSCSTRING",regPath);
                        eachMonitor.ProductCodeIdString = RegistryHandler.Read(eachMonitor.SerialNumber, "PRODUCTCODEIDSTRING",regPath);
                        eachMonitor.ScreenSize = RegistryHandler.Read(eachMonitor.SerialNumber, "SCREENSIZE",regPath);
                        // A missing value converts to 0, and a non-numeric value throws, which
                        // makes the method return false.
                        eachMonitor.ConnectionType = Convert.ToInt32(RegistryHandler.Read(eachMonitor.SerialNumber, "CONNECTIONTYPE",regPath));
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes each model's fields under a key named by its serial, so models read from the
        /// cache are written back unchanged. A single failure returns false and skips the remaining
        /// models and the base flag.
        /// </summary>
        internal bool SaveValuesInRegistry()
        {
            logger.WriteLog(EventLevel.Informational, "Inside SaveValuesInRegistry");
            try
            {
                foreach (MonitorModel eachMonitor in MonitorModelSet)
                {
                    RegistryHandler.Write(eachMonitor.SerialNumber, "CAPABILITYSTRING", eachMonitor.CapabilityString,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "SERIALNUMBER", eachMonitor.SerialNumber,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "PARTNUMBER", eachMonitor.PartNumber,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "MANUFACTURER", eachMonitor.Manufacturer,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "PRODUCTNAMEDESCRIPTION", eachMonitor.ProductNameDescription,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "YOM", eachMonitor.YoM,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "USERFRIENDLYNAME", eachMonitor.UserFriendlyName,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "DSCSTRING", eachMonitor.DscString,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "PRODUCTCODEIDSTRING", eachMonitor.ProductCodeIdString,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "SCREENSIZE", eachMonitor.ScreenSize,regPath);
                    RegistryHandler.Write(eachMonitor.SerialNumber, "CONNECTIONTYPE", eachMonitor.ConnectionType,regPath);
                }
                // The base flag is written only after all models are saved.
                RegistryHandler.WriteBaseKey(Helpers.Constants.RegistryFirmwareUpdateHandle, Helpers.Constants.RegistryFirmwareUpdateHandleTrueValue,regPath);
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds MonitorDtoList and the serial-to-handle map from MonitorModelSet, parsing each
        /// model's capability string into features and sub-features. Any exception ends the loop
        /// and keeps the DTOs added so far. An empty set throws before the list is replaced, while
        /// a null set leaves an empty list.
        /// </summary>
        internal void FillMonitorDto()
        {
            logger.WriteLog(EventLevel.Informational, "Inside FillMonitorDto");
            try
            {
                if (MonitorModelSet?.Count == 0)
                {
                    logger.WriteLog(EventLevel.Warning, "Model set count is Zero!!!");
                    throw new Exception();
                }
                MonitorDtoList = new List<MonitorDto>();
                lock (serialNumHandleCollection)
                {
                    // Cleared before the rebuild, so serials removed through
                    // RemoveFromSerialNumberHandle come back.
                    serialNumHandleCollection.Clear();
                }
                if (MonitorModelSet != null)
                    foreach (var model in MonitorModelSet)
                    {
                        var monitordto = new MonitorDto
                        {
                            MonitorHandle = model.MonitorHandle,
                            ActiveStatus = model.ActiveStatus,
                            BackLightHours = model.BackLightHours,
                            DeviceName = model.DeviceName
                        };
                        if (model.SerialNumber != null)
                        {
                            lock (serialNumHandleCollection)
                            {
                                if (!serialNumHandleCollection.ContainsKey(model.SerialNumber))
                                {
                                    serialNumHandleCollection.Add(model.SerialNumber, model.MonitorHandle);
                                }
                            }
                        }
                        // PartNumber is read over DDC only when the model lacks one.
                        monitordto.PartNumber = model.PartNumber;
                        if (string.IsNullOrEmpty(model.PartNumber))
                        {
                            // Blocks on the asynchronous DDC read until the part number string is
                            // returned.
                            monitordto.PartNumber = UnityManager.VcpHandlerInstance.ReadStringValueOfVcp((VcpFunction)VcpCommandCollection.DISPLAY_PART_NUMBER, model.IsHpManufactured, model.ProductNameDescription, model.MonitorHandle).Result;
                        }

                        monitordto.DisplayStatus = (DisplayStatus)model.DisplayStatus;
                        logger.WriteLog(EventLevel.Informational, $"{monitordto.DeviceName} display status = {monitordto.DisplayStatus}");
                        monitordto.DscString = model.DscString;
                        monitordto.IsHpManufactured = model.IsHpManufactured;
                        monitordto.EdidBlock = model.EdidBlock;
                        monitordto.EdidVersion = model.EdidVersion;

                        monitordto.HostPc = new HostPcDto()
                        {
                            DomainName = model.DomainName,
                            HostIp = model.HostIpAddress,
                            HostPcId = 0,
                            MachineName = model.MachineName,
                            LoggedInUser = Environment.UserName
                        };
                        monitordto.IsDigital = model.IsDigital;
                        monitordto.IsPrimary = model.IsPrimary;
                        monitordto.LastActiveUserName = monitordto.HostPc.LoggedInUser;
                        monitordto.Location = new LocationDto
                        {
                            LocationId = 0,
                            LocationName = "",
                            LocDesc = ""
                        };
                        monitordto.Manufacture = model.Manufacturer;
                        monitordto.Model = new ModelDto
                        {
                            ModelId = 0,
                            ModelName = model.ProductNameDescription
                        };

                        monitordto.Firmware = new FirmwareDto
                        {
                            FirmwareId = 0,
                            Version = "",
                            Model = monitordto.Model,
                            LastUpdate = DateTime.Now
                        };
                        logger.WriteLog(EventLevel.Informational, model.CapabilityString);
                        // Must run right before the feature fill, because it resets and rebuilds
                        // the shared V1/V2 maps and sets IsLegacy for this model.
                        FillMonitorFeatureDto(model);
                        monitordto.MonitorFeatures = new List<MonitorFeatureDto>();
                        monitordto.SubFeatures = new List<SubFeatureDto>();
                        // V2 parsing is used only for IXVEVO monitors with nested capability
                        // groups. In every other case V1 is used, and it throws into the outer
                        // catch if vcpSubVcpV1 is null. That exception stops the DTO list at the
                        // current monitor.
                        if (vcpSubVcpV2 != null)
                        {
                            FillV2FeatureSubFeature(monitordto);
                        }
                        else
                        {
                            FillV1FeatureSubFeature(monitordto);
                        }

                        monitordto.MonitorId = 0;
                        monitordto.ProductCodeId = model.ProductCodeId;
                        monitordto.ProductCodeIdString = model.ProductCodeIdString;
                        monitordto.ProductNameDescription = model.ProductNameDescription;
                        monitordto.Resolution = model.Resolution;
                        monitordto.ScreenSize = model.ScreenSize;
                        monitordto.SerialNumber = model.SerialNumber;
                        monitordto.SerialNumberId = model.SerialNumberId;
                        monitordto.Uid = model.Uid;
                        monitordto.UserFriendlyName = model.UserFriendlyName;
                        monitordto.VcpCommandStatus = model.VcpCommandStatus;
                        monitordto.YoM = model.YoM;
                        monitordto.IsLegacy = model.IsLegacy;
                        logger.WriteLog(EventLevel.Informational, "Adding monitordto: " + monitordto.ProductNameDescription);
                        MonitorDtoList.Add(monitordto);
                    }
            }
            catch (Exception exp)
            {
                logger.LogException(exp);
            }
        }

        /// <summary>
        /// Resolves a VCP byte, plus a sub byte in version 2, to a VcpFunction value through the
        /// map class that DllLoaderInstance returns for this monitor. It returns 0 when there is no
        /// map, and FillFeatureAndSubFeatureValue skips features whose enum is 0.
        /// </summary>
        private int GetVcpValues(bool isHpDisplay, string productNameDescription, byte vcpByte, byte subcodeByte, bool isVersion2)
        {

            var result = 0;
            var vcpMap = UnityManager.DllLoaderInstance.GetClassInstance(isHpDisplay, productNameDescription);
            if (vcpMap == null)
            {
                return result;
            }
            if (isVersion2)
            {
                result = (int)vcpMap.GetVcpFunctionOfByte(vcpByte, subcodeByte);
            }
            else
            {
                result = (int)vcpMap.GetVcpFunctionOfByte(vcpByte);
            }
            return result;
        }
        /// <summary>
        /// Resolves a value byte within a feature to a SubVcpFunction value through the same map
        /// class, and returns 0 when there is no map.
        /// </summary>
        private int GetSubVcpValues(bool isHpDisplay, string productNameDescription, byte subcodeByte, VcpFunction vcpCommand)
        {

            var result = 0;
            var vcpMap = UnityManager.DllLoaderInstance.GetClassInstance(isHpDisplay, productNameDescription);
            if (vcpMap == null)
            {
                return result;
            }

            result = (int)vcpMap.GetSubVcpFunctionOfByte(subcodeByte, vcpCommand);
            return result;
        }
        /// <summary>
        /// Looks up the feature type for a VcpFunction. The found flag and the VCP bytes that the
        /// lookup also returns are ignored.
        /// </summary>
        private FeatureType GetFeatureType(VcpFunction vcpFunction, bool isHPDisplay, string productNameDescription)
        {
            var isFound = false;
            var featureType = default(FeatureType);

            byte vcpByte = 0;
            byte subVcpByte = 0;
            var vcpMap = UnityManager.DllLoaderInstance.GetClassInstance(isHPDisplay, productNameDescription);
            vcpMap.GetHexValueOfVcpFunction(vcpFunction, ref isFound, ref featureType, ref vcpByte,
                ref subVcpByte);
            return featureType;
        }
        /// <summary>
        /// Turns the nested V2 map into features. A top-level code gets one feature with no
        /// sub-features. Each sub code of a group gets its own MonitorFeatureDto. With no value
        /// list, the sub code becomes a sub-feature of the plain VCP feature. With a value list,
        /// the feature comes from the VCP and sub-code pair, and each listed value becomes a
        /// sub-feature. Example: "14":{"05":null,"08":null} adds two features for code 0x14, each
        /// carrying one sub-feature.
        /// </summary>
        private void FillV2FeatureSubFeature(MonitorDto monitordto)
        {
            logger.WriteLog(EventLevel.Informational, "Inside FillV2FeatureSubFeature");
            foreach (var vcpKey in vcpSubVcpV2.Keys)
            {
                if (!requiredVCP.Contains(vcpKey))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(vcpKey))
                {
                    continue;
                }
                byte vcpByte = 0;
                var subVcpDictionary = vcpSubVcpV2[vcpKey];
                // A key that is not valid hex throws here, and FillMonitorDto's catch then ends
                // the DTO loop.
                vcpByte = byte.Parse(vcpKey, NumberStyles.HexNumber);
                byte subvcpByte = 0;

                if (subVcpDictionary == null)
                {
                    var monitorFeature = new MonitorFeatureDto { Feature = new FeatureDto { FeatureId = 0 } };
                    monitorFeature.Feature.FeatureEnum = GetVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName,
                        vcpByte, subvcpByte, false);
                    monitorFeature.Feature.FeatureType = GetFeatureType((VcpFunction)monitorFeature.Feature.FeatureEnum, monitordto.IsHpManufactured, monitordto.Model.ModelName);
                    monitorFeature.Feature.FeatureName = Enum.GetName(typeof(VcpFunction), monitorFeature.Feature.FeatureEnum);
                    if (monitorFeature.Feature.FeatureName is null)
                    {
                        continue;
                    }
                    monitorFeature.Feature.FeatureDesc = monitorFeature.Feature.FeatureName;
                    monitordto.MonitorFeatures.Add(monitorFeature);
                }
                else
                {
                    foreach (var subvcpKey in subVcpDictionary.Keys)
                    {
                        var monitorFeature = new MonitorFeatureDto { Feature = new FeatureDto { FeatureId = 0 } };
                        var byteValueList = subVcpDictionary[subvcpKey];
                        if (byteValueList == null)
                        {
                            // Sub codes of "DC" without a value list are skipped, and no feature
                            // is added for them.
                            if (string.IsNullOrEmpty(subvcpKey)||vcpKey=="DC")
                            {
                                continue;
                            }

                            subvcpByte = 0;
                            monitorFeature.Feature.FeatureEnum = GetVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName,
                                vcpByte, subvcpByte, false);
                            monitorFeature.Feature.FeatureType = GetFeatureType((VcpFunction)monitorFeature.Feature.FeatureEnum, monitordto.IsHpManufactured, monitordto.Model.ModelName);
                            monitorFeature.Feature.FeatureName = Enum.GetName(typeof(VcpFunction), monitorFeature.Feature.FeatureEnum);
                            monitorFeature.Feature.FeatureDesc = monitorFeature.Feature.FeatureName;
                            if (monitorFeature.Feature.FeatureName is null)
                            {
                                continue;
                            }

                            // Convert.ToByte with base 16 accepts the "0x" prefix, so "05" becomes
                            // 5.
                            var vcpByte1 = Convert.ToByte("0x" + subvcpKey, 16);
                            var subVcpList = new SubFeatureDto
                            {
                                SubFeatureId = 0,
                                SubFeatureEnum = GetSubVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName, vcpByte1, (VcpFunction)monitorFeature.Feature.FeatureEnum),
                                MonitorFeature = monitorFeature
                            };
                            subVcpList.SubFeatureName = Displays.Enum.GetDescriptor.GetDescription((SubVcpFunction)subVcpList.SubFeatureEnum);
                            if (subVcpList.SubFeatureEnum != -1)
                            {
                                monitordto.SubFeatures.Add(subVcpList);
                            }
                        }
                        else
                        {
                            // In this branch the sub code selects the feature itself, so version-2
                            // lookup uses both bytes.
                            subvcpByte = byte.Parse(subvcpKey, NumberStyles.HexNumber);
                            monitorFeature.Feature.FeatureEnum = GetVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName,
                                vcpByte, subvcpByte, true);
                            monitorFeature.Feature.FeatureType = GetFeatureType((VcpFunction)monitorFeature.Feature.FeatureEnum, monitordto.IsHpManufactured, monitordto.Model.ModelName);
                            monitorFeature.Feature.FeatureName = Enum.GetName(typeof(VcpFunction), monitorFeature.Feature.FeatureEnum);
                            monitorFeature.Feature.FeatureDesc = monitorFeature.Feature.FeatureName;
                            if (monitorFeature.Feature.FeatureName is null)
                            {
                                continue;
                            }

                            foreach (var strvcpByte in byteValueList)
                            {
                                if (!string.IsNullOrEmpty(strvcpByte))
                                {
                                    var vcpByte1 = Convert.ToByte("0x" + strvcpByte, 16);
                                    var subVcpList = new SubFeatureDto
                                    {
                                        SubFeatureId = 0,
                                        SubFeatureEnum = GetSubVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName, vcpByte1, (VcpFunction)monitorFeature.Feature.FeatureEnum),
                                        MonitorFeature = monitorFeature
                                    };
                                    subVcpList.SubFeatureName = Displays.Enum.GetDescriptor.GetDescription((SubVcpFunction)subVcpList.SubFeatureEnum);
                                    if (subVcpList.SubFeatureEnum != -1)
                                    {
                                        monitordto.SubFeatures.Add(subVcpList);
                                    }
                                }
                            }
                        }
                        monitordto.MonitorFeatures.Add(monitorFeature);
                    }
                }
            }
            logger.WriteLog(EventLevel.Informational, "Leaving FillV2FeatureSubFeature");
        }
        /// <summary>
        /// Turns the flat V1 map into one feature per kept code, each listed value code becoming a
        /// sub-feature. Example: {"10":null,"14":["05","08"]} gives a feature for 0x10 with no
        /// sub-features and a feature for 0x14 with up to two.
        /// </summary>
        private void FillV1FeatureSubFeature(MonitorDto monitordto)
        {
            logger.WriteLog(EventLevel.Informational, "Inside FillV1FeatureSubFeature");
            foreach (var vcpKey in vcpSubVcpV1.Keys)
            {
                if (!requiredVCP.Contains(vcpKey))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(vcpKey))
                {
                    continue;
                }
                var monitorFeature = new MonitorFeatureDto { Feature = new FeatureDto { FeatureId = 0 } };
                var vcpByte = byte.Parse(vcpKey, NumberStyles.HexNumber);
                monitorFeature.Feature.FeatureEnum = GetVcpValues(monitordto.IsHpManufactured,
                    monitordto.Model.ModelName, vcpByte, 0, false);
                monitorFeature.Feature.FeatureName = Enum.GetName(typeof(VcpFunction), monitorFeature.Feature.FeatureEnum);
                monitorFeature.Feature.FeatureDesc = monitorFeature.Feature.FeatureName;
                if (monitorFeature.Feature.FeatureName is null)
                {
                    continue;
                }

                var subVcpList = vcpSubVcpV1[vcpKey];
                monitorFeature.Feature.FeatureType = GetFeatureType((VcpFunction)monitorFeature.Feature.FeatureEnum, monitordto.IsHpManufactured, monitordto.Model.ModelName);
                
                if (subVcpList != null)
                {
                    foreach (var subvcp in subVcpList)
                    {
                        if (!string.IsNullOrEmpty(subvcp))
                        {
                            var vcpByte1 = Convert.ToByte("0x" + subvcp, 16);
                            var subvcpFeature = new SubFeatureDto
                            {
                                SubFeatureId = 0,
                                SubFeatureEnum = GetSubVcpValues(monitordto.IsHpManufactured, monitordto.Model.ModelName, vcpByte1, (VcpFunction)monitorFeature.Feature.FeatureEnum),
                                MonitorFeature = monitorFeature
                            };
                            subvcpFeature.SubFeatureName = Displays.Enum.GetDescriptor.GetDescription((SubVcpFunction)subvcpFeature.SubFeatureEnum);
                            if (subvcpFeature.SubFeatureEnum != -1)
                            {
                                monitordto.SubFeatures.Add(subvcpFeature);
                            }
                        }
                    }
                }
                monitordto.MonitorFeatures.Add(monitorFeature);
            }
            logger.WriteLog(EventLevel.Informational, "Leaving FillV1FeatureSubFeature");
        }

        /// <summary>
        /// Reads the current value of every feature of each DTO whose serial is still in the handle
        /// map. It then starts ApplyInitialValueToMonitor for that monitor on the thread pool
        /// without waiting. It returns the list, or null on an exception.
        /// </summary>
        public List<FeatureValueDto> FillFeatureAndSubFeatureValue(List<MonitorDto> monitorDtoList)
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, ("inside FillFeatureAndSubFeatureValue"));

                // Takes a snapshot under the lock, so a concurrent RemoveFromSerialNumberHandle
                // cannot change the map during the reads.
                var serialNumberHandleCollectionCopy = new Dictionary<string, IntPtr>();
                lock (serialNumHandleCollection)
                {
                    serialNumberHandleCollectionCopy = new Dictionary<string, IntPtr>(serialNumHandleCollection);
                }


                FeatureValueList = new List<FeatureValueDto>();
                foreach (var monitordto in monitorDtoList)
                {
                    if (!serialNumberHandleCollectionCopy.ContainsKey(monitordto.SerialNumber))
                    {
                        continue;
                    }
                    logger.WriteLog(EventLevel.Informational, $"#-----Monitor----{monitordto.SerialNumber}--Name :{monitordto.ProductNameDescription}-Status:{monitordto.DisplayStatus.GetDescription()}----");
                    var displayHandler = serialNumberHandleCollectionCopy[monitordto.SerialNumber];

                    foreach (var monitorFeatureDto in monitordto.MonitorFeatures)
                    {
                        // Features that resolved to 0, meaning no VCP map was available, are
                        // skipped.
                        if (monitorFeatureDto.Feature.FeatureEnum == 0)
                        {
                            continue;
                        }

                        var featureValueDto = new FeatureValueDto
                        {
                            Type = FeatureValueType.Monitor,
                            TypeId = monitordto.MonitorId,
                            FeatureValueId = 0,
                            Feature = monitorFeatureDto.Feature
                        };


                        // String features go through the string read. All others go through
                        // ExecuteGetVcp, which also reports the maximum value.
                        if (featureValueDto.Feature?.FeatureType == FeatureType.String)
                        {
                            featureValueDto.StringValue = GetFeatureStringValue(featureValueDto, monitordto.IsHpManufactured,
                                monitordto.ProductNameDescription, displayHandler);
                        }
                        else
                        {
                            featureValueDto.Value = GetFeatureValue(featureValueDto, monitordto.IsHpManufactured,
                                monitordto.ProductNameDescription, displayHandler, out int maxValue);
                            featureValueDto.MaxValue = maxValue;
                        }


                        if (featureValueDto.Feature != null)
                        {
                            logger.WriteLog(EventLevel.Informational, ($"{Enum.GetName(typeof(VcpFunction), featureValueDto.Feature.FeatureEnum)}, {featureValueDto.Feature.FeatureEnum}, {featureValueDto.Value}"));
                        }

                        if (featureValueDto.Value == -1)
                        {
                            logger.WriteLog(EventLevel.Informational, ($"Get VCP failed!: {monitorFeatureDto.Feature.FeatureName}"));
                        }

                        // For legacy monitors, an input-select or power-mode value that is not
                        // among the monitor's listed sub-feature values is replaced by -1.
                        if (monitordto.IsLegacy)
                        {
                            var feature = (VcpFunction)featureValueDto.Feature.FeatureEnum;
                            if (feature.Equals(VcpFunction.DISPLAY_INPUT_SELECT) || feature.Equals(VcpFunction.POWER_MODE_GET_SET) || (feature.Equals(VcpFunction.POWER_MODE1_GET_SET)))
                            {
                                var subfeatures = monitordto.SubFeatures.Where(p => p.MonitorFeature.Feature.FeatureEnum == (int)feature);
                                if (subfeatures != null)
                                {
                                    var result = subfeatures.Any(x => x.SubFeatureEnum == featureValueDto.Value);
                                    if (!result)
                                    {
                                        featureValueDto.Value = -1;
                                    }
                                }
                            }
                        }

                        FeatureValueList.Add(featureValueDto);
                    }
                    // The task runs alongside the reads for the next monitor, and this method does
                    // not wait for it.
                    Task.Run(() => { ApplyInitialValueToMonitor(monitordto); });
                }
                return FeatureValueList;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }

        private int GetFeatureValue(FeatureValueDto featureValueDto, bool isHPDisplay, string monitorProductDescription,
            IntPtr displayHandler, out int maxValue)
        {
            maxValue = 0;
            var result = UnityManager.VcpHandlerInstance.ExecuteGetVcp((VcpFunction)featureValueDto.Feature.FeatureEnum, isHPDisplay,
                monitorProductDescription, displayHandler, out maxValue, out var _);
            return result;
        }

        /// <summary>
        /// Blocks on the asynchronous read. An exception is logged and an empty string is returned.
        /// </summary>
        private string GetFeatureStringValue(FeatureValueDto featureValueDto, bool isHPDisplay,
            string monitorProductDescription, IntPtr displayHandler)
        {
            var result = string.Empty;
            try
            {
                result = UnityManager.VcpHandlerInstance.ReadStringValueOfVcp((VcpFunction)featureValueDto.Feature.FeatureEnum, isHPDisplay,
                    monitorProductDescription, displayHandler).Result;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            return result;
        }

        /// <summary>
        /// Pushes the host's current day of week, hour and minute to monitors that list the
        /// matching timestamp features. The day is sent as the VcpFunction value for that weekday,
        /// not as a number from 0 to 6.
        /// </summary>
        internal void ApplyInitialValueToMonitor(MonitorDto monitorDto)
        {
            if (monitorDto?.MonitorFeatures?.Count > 0)
            {
                if (monitorDto.MonitorFeatures.Where(x => x.Feature != null &&
                                                          x.Feature.FeatureEnum == (int)VcpFunction.DISPLAY_SENSOR_TIMESTAMP).Any())
                {
                    var dayOfWeek = 0;
                    switch (DateTime.Now.DayOfWeek)
                    {
                        case DayOfWeek.Sunday:
                            dayOfWeek = (int)VcpFunction.DAY_SUNDAY;
                            break;
                        case DayOfWeek.Monday:
                            dayOfWeek = (int)VcpFunction.DAY_MONDAY;
                            break;
                        case DayOfWeek.Tuesday:
                            dayOfWeek = (int)VcpFunction.DAY_TUESDAY;
                            break;
                        case DayOfWeek.Wednesday:
                            dayOfWeek = (int)VcpFunction.DAY_WEDNESDAY;
                            break;
                        case DayOfWeek.Thursday:
                            dayOfWeek = (int)VcpFunction.DAY_THURSDAY;
                            break;
                        case DayOfWeek.Friday:
                            dayOfWeek = (int)VcpFunction.DAY_FRIDAY;
                            break;
                        case DayOfWeek.Saturday:
                            dayOfWeek = (int)VcpFunction.DAY_SATURDAY;
                            break;
                    }
                    UnityManager.VcpHandlerInstance.ExecuteSetVcp(VcpFunction.DISPLAY_SENSOR_TIMESTAMP, dayOfWeek, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);

                }

                if (monitorDto.MonitorFeatures.Where(x => x.Feature != null && x.Feature.FeatureEnum == (int)VcpFunction.DISPLAY_SENSOR_TIMESTAMP_HOUR).Any())
                {
                    // 24-hour values: at 14:05 the monitor receives hours 14 and minutes 5.
                    var hours = Convert.ToInt32(DateTime.Now.ToString("HH"));
                    var minutes= Convert.ToInt32(DateTime.Now.ToString("mm"));
                    UnityManager.VcpHandlerInstance.ExecuteSetVcp(VcpFunction.DISPLAY_SENSOR_TIMESTAMP_HOUR, hours, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                    UnityManager.VcpHandlerInstance.ExecuteSetVcp(VcpFunction.DISPLAY_SENSOR_TIMESTAMP_MINUTE, minutes, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                }

            }
        }

        /// <summary>
        /// Maps each two-character code that is directly followed by '(' to the full text of its
        /// balanced group. Example: "101214(05080B)60(1112)" gives
        /// {"14":"14(05080B)","60":"60(1112)"}, and a nested group such as "DC(00(01)02)" is kept
        /// whole under "DC". An exception returns null.
        /// </summary>
        private Dictionary<string, string> FillBraces(string vcp)
        {
            try
            {
                var beyondFirstPairDataList = new Dictionary<string, string>();
                for (var index = 0; index < vcp.Length; index++)
                {
                    var leftBraceCount = 0;
                    var rightBraceCount = 0;
                    var leftRightComplete = false;
                    if (vcp[index] == '(')
                    {
                        // A '(' in the first two positions makes the index negative, which lands
                        // in the catch and returns null.
                        var firstChar = vcp[index - 2];
                        var secondChar = vcp[index - 1];
                        var beyondFirstPairData = new StringBuilder();
                        beyondFirstPairData.Append(firstChar);
                        beyondFirstPairData.Append(secondChar);
                        for (var start = index; start < vcp.Length; start++)
                        {
                            // index advances together with start, so the outer scan resumes
                            // after the group. Nested groups are not mapped at this level.
                            index++;
                            if (vcp[start] == ')')
                            {
                                rightBraceCount++;
                                beyondFirstPairData.Append(vcp[start]);
                            }
                            else
                            {
                                if (vcp[start] == '(')
                                {
                                    leftBraceCount++;
                                    leftRightComplete = true;
                                }
                                beyondFirstPairData.Append(vcp[start]);
                            }

                            // The group ends once the closing count matches the opening count, and
                            // leftRightComplete ensures at least one '(' was seen.
                            if (leftBraceCount == rightBraceCount && leftRightComplete)
                            {
                                var key = beyondFirstPairData[0] + beyondFirstPairData[1].ToString();
                                // A repeated code keeps its first group.
                                if (beyondFirstPairDataList.ContainsKey(key))
                                {
                                    break;
                                   
                                }
                                beyondFirstPairDataList.Add(key, beyondFirstPairData.ToString());
                                break;
                            }
                        }
                    }
                }
                return beyondFirstPairDataList;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Exact, case-sensitive match against the comma-separated setting, so spaces after the
        /// commas become part of the entries.
        /// </summary>
        public bool CheckManufatcur(string manufacture)
        {
            var monitorManufacturer = Properties.Settings.Default.Manufacture.Split(',').ToList();
            return monitorManufacturer.Contains(manufacture);
        }
        /// <summary>
        /// Parses the inside of a nested group into sub codes. Example: "00(0102)03" with
        /// secondPairs {"00":"00(0102)"} gives {"00":["01","02"],"03":null}. A sub code followed by
        /// '(' but absent from secondPairs throws, and the method returns null.
        /// </summary>
        private Dictionary<string, List<string>> CreateSecondVcp(string insideVcp, string data, Dictionary<string, string> secondPairs)
        {
            var vcpSubVcp = new Dictionary<string, List<string>>();
            try
            {
                for (var i = 0; i < insideVcp.Length - 1; i++)
                {
                    if (i + 1 > insideVcp.Length)
                    {
                        break;
                    }

                    if (insideVcp[i] == ' ')
                    {
                        continue;
                    }

                    string subVcpKey = insideVcp[i] + insideVcp[i + 1].ToString();
                    if (i + 2 > insideVcp.Length)
                    {
                        continue;
                    }

                    if (i + 2 != insideVcp.Length && insideVcp[i + 2] == '(')
                    {
                        var subVcpValue = secondPairs[subVcpKey];

                        // Substring(3, Length - 4) removes the two code characters, the '(' and
                        // the closing ')': "00(0102)" becomes "0102".
                        var subsubValue = subVcpValue.Substring(3, subVcpValue.Length - 4);
                        // Advances past the whole group; together with the loop's own increment,
                        // scanning resumes at the next code.
                        i += subVcpValue.Length - 1;
                        var subsubList = CreateFirstVcp(subsubValue);
                        if (subsubList != null && subsubList.Count > 0 && (!vcpSubVcp.ContainsKey(subVcpKey)))
                        {
                            vcpSubVcp.Add(subVcpKey, subsubList);
                        }

                    }
                    else
                    {
                        // A plain code uses two characters, so i is advanced by one here and the
                        // loop adds the second step.
                        i++;
                        if (i >= insideVcp.Length)
                        {
                            break;
                        }
                        if (!subVcpKey.Contains('(') && !subVcpKey.Contains(')') && (!vcpSubVcp.ContainsKey(subVcpKey)))
                        {
                            vcpSubVcp.Add(subVcpKey, null);
                        }
                    }
                }
                return vcpSubVcp;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Splits a flat group body into two-character codes, skipping spaces and any pair that
        /// contains a parenthesis. Example: "05080B" gives ["05","08","0B"]. A trailing single
        /// character is ignored.
        /// </summary>
        private List<string> CreateFirstVcp(string insideVcp)
        {
            try
            {
                var subVcpList = new List<string>();
                for (var i = 0; i < insideVcp.Length - 1; i++)
                {
                    if (i + 1 > insideVcp.Length)
                    {
                        break;
                    }

                    if (insideVcp[i] == ' ')
                    {
                        continue;
                    }

                    string subVcpKey = insideVcp[i] + insideVcp[i + 1].ToString();

                    i++;
                    if (i >= insideVcp.Length)
                    {
                        break;
                    }
                    if (!subVcpKey.Contains('(') && !subVcpKey.Contains(')'))
                    {
                        subVcpList.Add(subVcpKey);
                    }
                }
                return subVcpList;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Builds the V2 map from the whole vcp body, using FillBraces results for the first and
        /// second levels. Example: "1014(0508)DC(00(0102)03)" gives
        /// {"10":null,"14":{"05":null,"08":null},"DC":{"00":["01","02"],"03":null}}. An exception
        /// returns null, which FillMonitorFeatureDto turns into a failure.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> MakeV2VcpData(string vcp, Dictionary<string, string> firstPairs, Dictionary<string, Dictionary<string, string>> secondPairs)
        {
            try
            {
                var vcpSubVcp = new Dictionary<string, Dictionary<string, List<string>>>();
                for (var i = 0; i < vcp.Length - 1; i++)
                {
                    if (i + 1 > vcp.Length)
                    {
                        break;
                    }

                    if (vcp[i] == ' ')
                    {
                        continue;
                    }

                    string vcpKey = vcp[i] + vcp[i + 1].ToString();
                    if (string.IsNullOrEmpty(vcpKey))
                    {
                        continue;
                    }

                    if (i + 2 > vcp.Length)
                    {
                        continue;
                    }

                    char nextChar = '\0';
                    try
                    {
                        nextChar = vcp[i + 2];
                    }
                    catch (Exception ex)
                    {
                        logger.LogException(ex);
                    }

                    // A code not followed by '(' maps to null, and the first occurrence wins.
                    if (nextChar != '(')
                    {
                        i++;
                        if (i >= vcp.Length)
                        {
                            break;
                        }
                        if (!vcpKey.Contains('(') && !vcpKey.Contains(')') && (!vcpSubVcp.ContainsKey(vcpKey)))
                        {
                            vcpSubVcp.Add(vcpKey, null);
                        }
                        continue;
                    }

                    // A code followed by '(' but missing from firstPairs is not skipped as a
                    // group; the scan moves on by one character.
                    if (!firstPairs.ContainsKey(vcpKey))
                    {
                        continue;
                    }
                    var subList = new Dictionary<string, List<string>>();
                    // A group without inner groups becomes a dictionary of its value codes, each
                    // mapped to null.
                    if (secondPairs.ContainsKey(vcpKey) && secondPairs[vcpKey].Count == 0)
                    {
                        var vcpData = firstPairs[vcpKey];
                        var dataVcp = vcpData.Substring(3, vcpData.Length - 4);
                        i += vcpData.Length - 1;
                        var subsubList = CreateFirstVcp(dataVcp);
                        if (subsubList != null && subsubList.Count > 0)
                        {
                            foreach (var value in subsubList)
                            {
                                if (!subList.ContainsKey(value))
                                {
                                    subList.Add(value, null);
                                }
                            }
                        }

                        if (!vcpSubVcp.ContainsKey(vcpKey))
                        {
                            vcpSubVcp.Add(vcpKey, subList);
                        }
                    }

                    // A group with inner groups is handed to CreateSecondVcp, and is added only
                    // when that call returns at least one entry.
                    if (secondPairs.ContainsKey(vcpKey) && secondPairs[vcpKey].Count != 0)
                    {
                        var vcpData = firstPairs[vcpKey];
                        var dataVcp = vcpData.Substring(3, vcpData.Length - 4);
                        i += vcpData.Length - 1;
                        var vcpSubVcpleft = CreateSecondVcp(dataVcp, vcpKey, secondPairs[vcpKey]);

                        if (vcpSubVcpleft != null && vcpSubVcpleft.Count > 0)
                        {
                            if (!vcpSubVcp.ContainsKey(vcpKey))
                            {
                                vcpSubVcp.Add(vcpKey, vcpSubVcpleft);
                            }
                        }
                    }
                }
                return vcpSubVcp;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Builds vcpSubVcpV1 from the whole vcp body. Plain codes map to null, and grouped codes
        /// map to their value codes; any inner group is reduced to its code. Example: "1014(0508)"
        /// gives {"10":null,"14":["05","08"]}. On an exception the entries added so far remain.
        /// </summary>
        private void MakeV1VcpData(string vcp, Dictionary<string, string> firstPairs)
        {
            try
            {
                vcpSubVcpV1 = new Dictionary<string, List<string>>();
                for (var i = 0; i < vcp.Length - 1; i++)
                {
                    if (i + 1 > vcp.Length)
                    {
                        break;
                    }

                    if (vcp[i] == ' ')
                    {
                        continue;
                    }

                    string vcpKey = vcp[i] + vcp[i + 1].ToString();
                    if (string.IsNullOrEmpty(vcpKey))
                    {
                        continue;
                    }
                    if (i + 2 > vcp.Length)
                    {
                        continue;
                    }

                    char nextChar = '\0';
                    try
                    {
                        nextChar = vcp[i + 2];
                    }
                    catch (Exception)
                    {
                        logger.WriteLog(EventLevel.Verbose, "Index error");
                    }
                    if (nextChar != '(')
                    {
                        i++;
                        if (i >= vcp.Length)
                        {
                            break;
                        }
                        if (!vcpKey.Contains('(') && !vcpKey.Contains(')') && (!vcpSubVcpV1.ContainsKey(vcpKey)))
                        {
                            vcpSubVcpV1.Add(vcpKey, null);
                        }
                        continue;
                    }

                    if (!firstPairs.ContainsKey(vcpKey))
                    {
                        continue;
                    }
                    var vcpData = firstPairs[vcpKey];
                    var dataVcp = vcpData.Substring(3, vcpData.Length - 4);
                    i += vcpData.Length - 1;
                    var subList = CreateFirstVcp(dataVcp);
                    if (!vcpSubVcpV1.ContainsKey(vcpKey))
                    {
                        vcpSubVcpV1.Add(vcpKey, subList);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }
        /// <summary>
        /// Extracts the body of the vcp tag from a whitespace-free capability string. Tag positions
        /// are sorted to find the tag that follows vcp. Returns an empty string on failure or when
        /// neither extraction branch applies.
        /// </summary>
        private string GetVcpString(string capabilityString)
        {
            try
            {
                var indexOfTypeTag = capabilityString.IndexOf(Helpers.Constants.TypeStart, StringComparison.Ordinal);
                var indexOfProtTag = capabilityString.IndexOf(Helpers.Constants.ProtStart, StringComparison.Ordinal);
                var indexOfCmdsTag = capabilityString.IndexOf(Helpers.Constants.CmdsStart, StringComparison.Ordinal);
                var indexOfVcpTag = capabilityString.IndexOf(Helpers.Constants.VcpStart, StringComparison.Ordinal);
                var indexOfModelTag = capabilityString.IndexOf(Helpers.Constants.ModelStart, StringComparison.Ordinal);
                var indexOfMccsTag = capabilityString.IndexOf(Helpers.Constants.MccsVersStart, StringComparison.Ordinal);
                var indexOfWindowTag = capabilityString.IndexOf(Helpers.Constants.WindowStart, StringComparison.Ordinal);
                var indexOfVcpNameTag = capabilityString.IndexOf(Helpers.Constants.VcpNameStart, StringComparison.Ordinal);
                var indexOfMswhqlTag = capabilityString.IndexOf(Helpers.Constants.MswhqlStart, StringComparison.Ordinal);

                // Tags that are absent have index -1, so they sort before every tag that is
                // present.
                var tagsOrderByIndex = new Dictionary<string, int>()
                {
                    {Helpers.Constants.TypeStart, indexOfTypeTag},
                    {Helpers.Constants.ProtStart, indexOfProtTag},
                    {Helpers.Constants.CmdsStart, indexOfCmdsTag},
                    {Helpers.Constants.VcpStart, indexOfVcpTag},
                    {Helpers.Constants.ModelStart, indexOfModelTag},
                    {Helpers.Constants.MccsVersStart, indexOfMccsTag},
                    {Helpers.Constants.WindowStart, indexOfWindowTag},
                    {Helpers.Constants.VcpNameStart, indexOfVcpNameTag},
                    {Helpers.Constants.MswhqlStart, indexOfMswhqlTag}
                }.OrderBy(x => x.Value);

                var loopEnded = false;
                var nextTagFoundAfterVcp = string.Empty;
                var vcpTagIndex = -1;
                // vcpTagIndex ends as the vcp tag's position in the sorted order, and
                // nextTagFoundAfterVcp is the tag right after it, if any.
                foreach (var pair in tagsOrderByIndex)
                {
                    if (loopEnded)
                    {
                        nextTagFoundAfterVcp = pair.Key;
                        break;
                    }

                    if (pair.Key.Equals(Helpers.Constants.VcpStart))
                    {
                        loopEnded = true;
                    }
                    vcpTagIndex++;
                }

                if (loopEnded)
                {

                    if (!string.IsNullOrEmpty(nextTagFoundAfterVcp))
                    {
                        // Takes what SubstringExtensions.Between yields for the bounds "vcp(" and
                        // ')' followed by the next tag's text.
                        return SubstringExtensions.Between(capabilityString, "vcp(", ")" + nextTagFoundAfterVcp);
                    }
                    var indexOfVcpData = capabilityString.IndexOf("vcp(", StringComparison.Ordinal) + 4;

                    if (vcpTagIndex == tagsOrderByIndex.Count() - 1)
                    {
                        // When vcp is the last tag, the string's final character is dropped and
                        // everything after "vcp(" is returned.
                        return capabilityString.Remove(capabilityString.Length - 1).Substring(indexOfVcpData);
                    }


                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            return string.Empty;
        }
        /// <summary>
        /// Prepares the capability data for one model. It sets IsLegacy from whether the vcp body
        /// has nested groups, builds the first-level and second-level group maps, and fills either
        /// vcpSubVcpV2 or vcpSubVcpV1. Failures are logged, and both maps may remain null.
        /// </summary>
        private void FillMonitorFeatureDto(MonitorModel model)
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, "Inside FillMonitorFeatureDTO");

                vcpSubVcpV2 = null;
                vcpSubVcpV1 = null;
                var manufacturer = model.Manufacturer;
                var capabilityString = Regex.Replace(model.CapabilityString, @"\s", "");
                var vcpData = GetVcpString(capabilityString);

                if (string.IsNullOrEmpty(vcpData))
                {
                    throw new Exception();
                }
                var vcpBeyondBraceData = Regex.Replace(vcpData, @"\s", "");
                var hasNestedGroups = false;
                // Matches a code whose group contains at least one inner group, for example
                // "DC(00(0102)03)". A flat group such as "14(0508)" does not match.
                var nestedGroupPattern = "([A-Fa-f0-9]{2}\\(([A-Fa-f0-9]+\\([A-Fa-f0-9]+\\))+[A-Fa-f0-9]*\\))";
                var matches = Regex.Matches(vcpBeyondBraceData, nestedGroupPattern);
                if (matches != null && matches.Count > 0)
                {
                    hasNestedGroups = true;
                    model.IsLegacy = false;
                }
                else
                {
                    model.IsLegacy = true;
                }
                
                var vcpFirstBraceData = FillBraces(vcpBeyondBraceData);
                var vcpSecondBraceData = new Dictionary<string, Dictionary<string, string>>();
                foreach (var vcpKey in vcpFirstBraceData.Keys)
                {
                    var firstBracesValue = vcpFirstBraceData[vcpKey];
                    var subBraceValue = firstBracesValue.Substring(3, firstBracesValue.Length - 4);
                    // Each first-level group body, for example "0102" from "14(0102)", is scanned
                    // again for inner groups, giving the second level that MakeV2VcpData needs.
                    vcpSecondBraceData.Add(vcpKey, FillBraces(subBraceValue));
                }

                logger.WriteLog(EventLevel.Informational, "Manufacturer: " + manufacturer + " ProductNameDescription: " + model.ProductNameDescription);
                // Only IXVEVO monitors with nested groups get the V2 map; every other monitor,
                // nested groups or not, gets the V1 map.
                if (model.IsHpManufactured && hasNestedGroups)
                {
                    var vcpHandler = new VcpHandler(UnityManager.DllLoaderInstance, logger);
                    var versionValue = vcpHandler.ExecuteGetVcp(VcpFunction.DISPLAY_VENDOR_MODEL_VERSION,
                model.IsHpManufactured, model.ProductNameDescription, model.MonitorHandle, out int _, out bool _);
                    // The version word is split into bytes in little-endian order. Example: 515
                    // (0x0203) gives bytes 03 and 02, so VcpVersion becomes 2.3.
                    if ((versionValue < 9999) && (versionValue != 0))
                    {
                        logger.WriteLog(EventLevel.Informational, $"Reg exp version success: {versionValue}");
                        var versionBytes = BitConverter.GetBytes(versionValue);
                        if (versionBytes.Length >= 1)
                        {
                            model.VcpVersion = new Version(versionBytes[1], versionBytes[0]);
                            logger.WriteLog(EventLevel.Informational, $"New VCP model found, Version No:{model.VcpVersion.Major}.{model.VcpVersion.Minor}");
                        }
                    }

                    vcpSubVcpV2 = MakeV2VcpData(vcpBeyondBraceData, vcpFirstBraceData, vcpSecondBraceData);
                    logger.WriteLog(EventLevel.Informational, ("Left MakeV2VcpData"));
                    // An empty V2 map throws, which leaves vcpSubVcpV2 null and vcpSubVcpV1 unset.
                    if (vcpSubVcpV2 == null || vcpSubVcpV2.Count == 0)
                    {
                        logger.WriteLog(EventLevel.Warning, "MakeV2VcpData returns null!! ");
                        throw new Exception();
                    }
                }
                else
                {
                    MakeV1VcpData(vcpBeyondBraceData, vcpFirstBraceData);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            logger.WriteLog(EventLevel.Informational, "Leaving FillMonitorFeatureDTO");
        }

        /// <summary>
        /// Reads brightness from the first model with this serial to test DDC. A second try follows
        /// after 3 s, and the model is removed from MonitorModelSet if both reads fail. A copy is
        /// iterated so that the removal is allowed.
        /// </summary>
        internal void CheckDdcWorking(string serialNumber)
        {
            try
            {
                var monitorCollection = new List<MonitorModel>(MonitorModelSet);
                foreach (var monitor in monitorCollection)
                {
                    if (!serialNumber.Equals(monitor.SerialNumber))
                    {
                        continue;
                    }

                    //Check DDC straightforward
                    UnityManager.VcpHandlerInstance.ExecuteGetVcp(VcpFunction.TV_BRIGHTNESS,
                monitor.IsHpManufactured, monitor.ProductNameDescription, monitor.MonitorHandle, out var _, out var firstReadOk);
                    monitor.IsDdcWorking = firstReadOk;
                    logger.WriteLog(EventLevel.Informational, $"{monitor.ProductNameDescription} # DDC is Working :{monitor.IsDdcWorking}");
                    if (monitor.IsDdcWorking)
                    {
                        break;
                    }
                    logger.WriteLog(EventLevel.Informational, $"Retrying DDC check....");
                    Thread.Sleep(Helpers.Constants.ThreeSec);
                    //Check DDC, second time.
                    UnityManager.VcpHandlerInstance.ExecuteGetVcp(VcpFunction.TV_BRIGHTNESS,
                   monitor.IsHpManufactured, monitor.ProductNameDescription, monitor.MonitorHandle, out var _, out var secondReadOk);
                    monitor.IsDdcWorking = secondReadOk;
                    logger.WriteLog(EventLevel.Informational, $"{monitor.ProductNameDescription}## DDC is Working :{monitor.IsDdcWorking}");
                    if (monitor.IsDdcWorking)
                    {
                        break;
                    }

                    logger.WriteLog(EventLevel.Informational, "###---Removing Item from main list---###");
                    MonitorModelSet.Remove(monitor);
                    break;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }


        /// <summary>
        /// Marks the model as genuine and stores the DISPLAY_HOUR_POWERED reading as its back-light
        /// hours.
        /// </summary>
        private void FillAssetManagement(MonitorModel model)
        {
            model.DisplayStatus = (long)DisplayStatus.DISPLAY_STATUS_GENUINE;
            logger.WriteLog(EventLevel.Informational, $"{model.DeviceName} Display status = {model.DisplayStatus}");

            model.BackLightHours =
                UnityManager.VcpHandlerInstance.ExecuteGetVcp(VcpFunction.DISPLAY_HOUR_POWERED, model.IsHpManufactured,
                    model.ProductNameDescription, model.MonitorHandle, out _, out bool _);

        }
        /// <summary>
        /// Returns the Screen that ScreenObject.GetMonitor finds for this display name.
        /// </summary>
        private Screen GetDisplayResolution(string displayName)
        {
            var screenObject = new ScreenObject();
            screenObject.ScreenInstance = screenObject.GetMonitor(displayName);
            return screenObject.ScreenInstance;
        }
        /// <summary>
        /// Releases the physical monitor handles and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Frees the physical monitor handles of every array fetched in
        /// FillHandleDeviceCollection. The handles copied into MonitorDto and into the
        /// serial-to-handle map become invalid afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each stored array is released with its own length, including arrays fetched more
                // than once for the same HMONITOR.
                foreach (var monitorArray in physicalMonitorArrays)
                {
                    var handles = monitorArray;
                    WinApi.DestroyPhysicalMonitors((uint)handles.Length, ref handles);
                }
            }
        }
    }
}
