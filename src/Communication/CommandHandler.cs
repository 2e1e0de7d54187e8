/*
 * Turns server packets and local display events into monitor settings applied over VCP, and sends
 * framed replies back. Incoming packets are deserialized, matched by serial number against the
 * shared monitor list of the display model, and applied through the VCP handler. Each reply is
 * built from a response header that echoes the request's PacketId and Version and whose DataLength
 * is the payload size, followed by the payload, and is passed to AckSendEvent. Display hot-plug
 * notifications are debounced by a 4-second timer, after which the stored screen collection is
 * compared with a fresh one to update monitor status and raise AddEvent or RemoveEvent. Several
 * paths pause the server connection's OSD polling while they talk to monitors and restart it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using IXVEVO.Displays.CommandEngine.DTO;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.CommandEngine.Util;
using IXVEVO.Displays.CommandEngine.Utility;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Common.Interop;
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Display;
using IXVEVO.Displays.Display.Toast;
using IXVEVO.Displays.Display.VCPManager;
using IXVEVO.Displays.Enum;
using IXVEVO.Displays.Log;
using IXVEVO.Displays.Utilities;
using IXVEVO.Landarex.Host.Agent.DisplayManager;
using IXVEVO.Landarex.Host.Agent.Scheduler;
using IXVEVO.Landarex.Host.Agent.Unity;
using IXVEVO.Landarex.Host.FwUpdate;

namespace IXVEVO.Landarex.Host.Agent.Communication
{
    /// <summary>
    /// Command Handler
    /// </summary>
	class CommandHandler
    {
        /// <summary>
        /// Handlers receive one complete outgoing frame: the header bytes from
        /// HeaderPacket.GetBytes followed by the serialized payload. Every sender here raises the
        /// event with BeginInvoke and returns without waiting for delivery. BeginInvoke on a
        /// delegate requires it to hold a single target, so the event is expected to have exactly
        /// one subscriber.
        /// </summary>
        public delegate void AckSendEventHandler(byte[] returnBuffer);
        public delegate void DisplayRemoveEventHndlr();
        public delegate void DisplayAddEventHndlr();
        public event AckSendEventHandler AckSendEvent;
		/// <summary>
		/// Raised synchronously from CheckDisplayChange or RemoveDisply after disconnected monitors
		/// have been marked NotConnected. Because that code runs from the timer's Elapsed callback,
		/// handlers run on a thread-pool thread.
		/// </summary>
		public event DisplayRemoveEventHndlr RemoveEvent;
		/// <summary>
		/// Raised after the display model has been reloaded, filled and saved to the registry,
		/// either because screens were added or because the screen set changed at an equal count.
		/// </summary>
		public event DisplayAddEventHndlr AddEvent;
		/// <summary>
		/// Shared display model taken from UnityManager. Its MonitorDtoList is the lookup table for
		/// every serial-number match in this class, and its ResolutionUidCollection is the baseline
		/// that display-change detection compares against.
		/// </summary>
		private readonly DisplayModelMaker displayModel;
        private readonly ILogger logger;
        private readonly ISchedulerHandler schedulerHandler;
        private readonly IToastHandler toastHandler;
        private readonly VcpHandler vcpHandler;
        /// <summary>
        /// Source of the DisplayChanged notifications that feed the debounce logic in
        /// OnDisplayChangeOccured.
        /// </summary>
        private DisplayChangeWatcher changeWatcher;
        /// <summary>
        /// Non-null only while a debounce window is open. Null means the next display-change
        /// notification starts a new window.
        /// </summary>
        private System.Timers.Timer displayChangeTimer;

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandHandler(ILogger loggerInstance, ISchedulerHandler schedulerHandler, IToastHandler toastHandler, DllLoader dllLoader, VcpHandler vcpHandler)
        {
            logger = loggerInstance;
            this.schedulerHandler = schedulerHandler;
            this.toastHandler = toastHandler;
            // Both objects come from UnityManager instances, so the monitor list and screen
            // collection that this class mutates are the same ones other parts of the agent read.
            displayModel = UnityManager.DisplayModelMakerInstance;
            changeWatcher = UnityManager.DisplayChangeWatcherInstance;
            // From this point every display-change notification goes through
            // OnDisplayChangeOccured, which only opens the debounce window; the actual comparison
            // runs later on the timer.
            changeWatcher.DisplayChanged += OnDisplayChangeOccured;
            this.vcpHandler = vcpHandler;
        }

        /// <summary>
        /// Process Scheduler windows message
        /// </summary>
        /// <param name="message">message recived</param>
        public void ProcessSchedulerWindowsMessage(string message)
        {
            try
            {
                logger.WriteLog(EventLevel.Informational, "CommandHandler::ProcessSchedulerWindowsMessage - Start");

                // A null or empty message is logged as an error and nothing is applied; the method
                // still logs its End line.
                if (!string.IsNullOrEmpty(message))
                {
                    //Message - HP3140SAR|301#3600~302#2~303#2
                    string[] schedulerMessageSplit = message.Split('|');
                    // The message is a serial number, a pipe, then tilde-separated code#value
                    // pairs. For example "ABC1|16#50~18#40" splits into the serial "ABC1" and the
                    // pairs "16#50" and "18#40". A message without a pipe makes index 1 throw,
                    // which the catch below logs, so no code is applied at all.
                    string[] vcpCodes = schedulerMessageSplit[1].Split('~');
                    // The new List copies the references at this moment, so changes to the model's
                    // list during the loop do not affect the lookup. The MonitorDto objects
                    // themselves are still shared with the model.
                    List<MonitorDto> monitorDtos = new List<MonitorDto>(displayModel.MonitorDtoList);
                    foreach (string vcpCode in vcpCodes)
                    {
                        string[] vcpValArray = vcpCode.Split('#');
                        // A pair without '#', or with a value that is not an integer, is skipped
                        // without a log line. Enum.TryParse accepts either a member name or a
                        // numeric string, and a number parses even when no VcpFunction member has
                        // that value, so "16#50" yields (VcpFunction)16 with value 50.
                        if (vcpValArray.Length > 1 && Enum.TryParse(vcpValArray[0], out VcpFunction vcpFunction) && int.TryParse(vcpValArray[1], out int vcpValue))
                        {
                            logger.WriteLog(EventLevel.Informational, $"CommandHandler::ProcessSchedulerWindowsMessage - VCP Code is : {vcpFunction}, Value : {vcpValue}");
                            if (vcpHandler != null)
                            {
                                // The serial is taken again and trimmed for each pair, so " ABC1 "
                                // still matches "ABC1". The comparison with SerialNumber uses
                                // string ==, which is ordinal and case-sensitive.
                                var serialNumber = schedulerMessageSplit[0].Trim();
                                var matchingMonitorDtos = monitorDtos?.Where(x => x.SerialNumber == serialNumber).ToList();
                                if (matchingMonitorDtos.Any())
                                {
                                    // When several monitors share the serial, only the first one
                                    // in list order receives the value; the rest are not touched.
                                    var monitorDto = matchingMonitorDtos.First();
                                    if (vcpHandler.ExecuteSetVcp(vcpFunction, vcpValue,
                                       monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle))
                                    {
                                        logger.WriteLog(EventLevel.Informational,
                                            "CommandHandler::ProcessSchedulerWindowsMessage - Successfully applied VCP" +
                                            $"Handle : {monitorDto.MonitorHandle}, Product name : {monitorDto.ProductNameDescription}");
                                    }
                                    else
                                    {
                                        logger.WriteLog(EventLevel.Error,
                                            "CommandHandler::ProcessSchedulerWindowsMessage - Failed VCP Execution " +
                                            $"Handle : {monitorDto.MonitorHandle}, Product name : {monitorDto.ProductNameDescription}");
                                    }
                                }
                                else
                                {
                                    logger.WriteLog(EventLevel.Error, "CommandHandler::ProcessSchedulerWindowsMessage - No monitors found with Serial : " + serialNumber);
                                }
                            }
                            else
                            {
                                logger.WriteLog(EventLevel.Error, "CommandHandler::ProcessSchedulerWindowsMessage - VCP handler instance is null");
                            }
                        }
                    }
                }
                else
                {
                    logger.WriteLog(EventLevel.Error, "CommandHandler::ProcessSchedulerWindowsMessage - Received an empty message");
                }

                logger.WriteLog(EventLevel.Informational, "CommandHandler::ProcessSchedulerWindowsMessage - End");
            }
            catch (Exception ex)
            {
                // Every exception ends here and is only logged. The caller gets no result, and
                // pairs after the failing one are not applied.
                logger?.LogException(ex);
            }
        }

        /// <summary>
        /// On display change event occured
        /// </summary>
        internal void OnDisplayChangeOccured()
        {
            logger.WriteLog(EventLevel.Informational, $"On Display Change Occurred @: {DateTime.Now}");
            // Debounce: the first notification opens a 4000 ms window, and notifications that
            // arrive while the timer exists are dropped. A burst of hot-plug events therefore
            // produces one CheckDisplayChange, about 4 seconds after the first event of the burst.
            if (displayChangeTimer == null)
            {
                // 4000d is in milliseconds, and setting Enabled to true starts the timer. Elapsed
                // is raised on a thread-pool thread, so CheckDisplayChange and the events it
                // raises do not run on the thread that reported the change.
                displayChangeTimer = new System.Timers.Timer(4000d);
                displayChangeTimer.Elapsed += DisplayChangeTimerElapsed;
                displayChangeTimer.Enabled = true;
                logger.WriteLog(EventLevel.Informational, $"Creaing a new timer @: {DateTime.Now}");
            }
            else
            {
                logger.WriteLog(EventLevel.Informational, "Timer already running.Hence not considering this event");
            }

        }

        /// <summary>
        /// Display change timer elapsed
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">elapsed event</param>
        private void DisplayChangeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // AutoReset keeps its default of true, so the timer would fire again every 4 seconds.
            // Disabling and disposing it on the first tick makes it a one-shot timer. The null
            // check skips a callback that arrives after the field has already been cleared.
            if (displayChangeTimer != null)
            {
                displayChangeTimer.Enabled = false;
                displayChangeTimer.Dispose();
                // The field is cleared before CheckDisplayChange runs, so a change reported during
                // the check opens a new window instead of being dropped. That change is then
                // compared against whatever baseline this run leaves behind.
                displayChangeTimer = null;
                CheckDisplayChange();
            }
        }

        /// <summary>
        /// Check whether display changed
        /// </summary>
        internal void CheckDisplayChange()
        {
            logger.WriteLog(EventLevel.Informational, $"......CheckDisplayChange.... @: {DateTime.Now}");
            try
            {
                // OSD polling stays stopped for the whole comparison. The finally block restarts
                // it on every exit, including after an exception has been logged.
                UnityManager.ServerConnectionHandlerInstance.StopOsdPoll();

                //Old resolution collection
                Dictionary<string, System.Windows.Forms.Screen> oldResUid = displayModel.ResolutionUidCollection;
                // The old collection is logged key by key before the new one is built, so the log
                // shows both sets side by side for each change event.
                logger.WriteLog(EventLevel.Informational, $"###---Old ResolutionUidCollection Collection---### count ={oldResUid.Count}");
                foreach (string key in oldResUid?.Keys)
                {
                    logger.WriteLog(EventLevel.Informational, key);
                }

                //Current resolution collection
                Dictionary<string, System.Windows.Forms.Screen> currentResolutionUidCollection = displayModel.FillUidResolutionCollection();
                // FillUidResolutionCollection produces the current uid-to-Screen map that every
                // branch below compares with the old one.
                logger.WriteLog(EventLevel.Informational, $"###---New ResolutionUidCollection Collection---### count ={currentResolutionUidCollection.Count}");
                foreach (string key in currentResolutionUidCollection?.Keys)
                {
                    logger.WriteLog(EventLevel.Informational, key);
                }

                // Keys.SequenceEqual compares keys in enumeration order, so two collections with
                // the same keys in a different order count as different. For example, old {A,B}
                // and new {A,C} both have count 2 but are not the same, so the equal-count branch
                // reloads the model.
                var areDictionariesSame = oldResUid.Count == currentResolutionUidCollection.Count && oldResUid.Keys.SequenceEqual(currentResolutionUidCollection.Keys);
                logger.WriteLog(EventLevel.Informational, "Whether Previous and Current Dictionaries are same ? :" + areDictionariesSame.ToString());

                if (currentResolutionUidCollection != null)
                {
                    // Decision table: 0 current screens marks every monitor NotConnected and
                    // raises RemoveEvent; fewer screens than before goes to RemoveDisply; more
                    // screens reloads the model and raises AddEvent; the same count with different
                    // keys also reloads and raises AddEvent; the same count with the same keys
                    // raises nothing.
                    if (currentResolutionUidCollection.Count == 0)
                    {
                        logger.WriteLog(EventLevel.Error, "No display is available");
                        // With no screens left, every monitor in the list is marked NotConnected
                        // and its serial is removed from the serial-number handle table, whatever
                        // its previous status was.
                        foreach (var monitorDto in displayModel.MonitorDtoList)
                        {
                            monitorDto.DisplayStatus = DisplayStatus.NotConnected;
                            logger.WriteLog(EventLevel.Informational, "#Screen disconnected from SerialNumberHandle " + monitorDto.DeviceName +
                                "  uid: " + monitorDto.Uid + " name: " + monitorDto.ProductNameDescription+ " status :"+ GetDescriptor.GetDescription(monitorDto.DisplayStatus));
                            displayModel.RemoveFromSerialNumberHandle(monitorDto.SerialNumber);
                        }
                        RemoveEvent?.Invoke();
                    }
                    else if (currentResolutionUidCollection.Count != oldResUid.Count)
                    {
                        logger.WriteLog(EventLevel.Informational, "Monitor change detected");
                        if (currentResolutionUidCollection.Count < oldResUid.Count)
                        {
                            // Example: old {A,B,C} and current {A,C} has count 2 < 3, so
                            // RemoveDisply marks B as disconnected and stores {A,C} as the new
                            // baseline.
                            RemoveDisply(currentResolutionUidCollection);
                        }
                        else if (currentResolutionUidCollection.Count > oldResUid.Count)
                        {
                            logger.WriteLog(EventLevel.Informational, "On Display added condition");
                            // newDisplay holds the current entries whose keys are missing from the
                            // model's stored collection at this point. The reload below rebuilds
                            // the model from the display data as a whole; newDisplay is not passed
                            // to it.
                            var newDisplay = currentResolutionUidCollection.Where(entry => !displayModel.ResolutionUidCollection.ContainsKey(entry.Key))
                                                       .ToDictionary(entry => entry.Key, entry => entry.Value);
                            if (newDisplay != null)
                            {
                                // The reload runs in a fixed order: load displays, fill backlight
                                // details, build the MonitorDto list, save to the registry.
                                // AddEvent is raised only after the save, so handlers see the
                                // rebuilt monitor list.
                                displayModel.LoadDisplays();
                                displayModel.FillDisplayBackLightDetails();
                                displayModel.FillMonitorDto();
                                displayModel.SaveValuesInRegistry();
                                logger.WriteLog(EventLevel.Informational, "sending add event message");
                                AddEvent?.Invoke();
                            }
                        }
                    }
                    else if (currentResolutionUidCollection.Count == oldResUid.Count)
                    {
                        logger.WriteLog(EventLevel.Informational, "UID cout equal case");
                        if (!areDictionariesSame)
                        {
                            // This is the same reload sequence as the added-screen branch. It runs
                            // when the number of screens is unchanged but a uid differs, for
                            // example when one monitor is swapped for another.
                            displayModel.LoadDisplays();
                            displayModel.FillDisplayBackLightDetails();
                            displayModel.FillMonitorDto();
                            displayModel.SaveValuesInRegistry();
                            logger.WriteLog(EventLevel.Informational, "sending add event message");
                            AddEvent?.Invoke();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the comparison or the reload is logged, no event is raised for
                // this change, and the finally block still restarts polling.
                logger.LogException("Monitor change Detected Error!! ", ex);
            }
            finally
            {
                UnityManager.ServerConnectionHandlerInstance.StartOsdPoll();
            }
        }

        /// <summary>
        /// Reconciles monitor status with the current screen map after a removal. A monitor whose
        /// Uid is a current key is marked Connected and flagged as checked, so later keys skip it.
        /// A monitor whose Uid is absent from the map is marked NotConnected and its serial is
        /// removed from the handle table. For example, monitors A, B and C with current {A,C} leave
        /// A and C Connected and B NotConnected. The map then becomes the stored baseline, and
        /// RemoveEvent is raised.
        /// </summary>
        private void RemoveDisply(Dictionary<string, System.Windows.Forms.Screen> resUidColl)
        {
            logger.WriteLog(EventLevel.Informational, "Display remove condition..");
            // removedDisplay holds the stored entries that are missing from the current map. It
            // gates the reconciliation below; its contents are not used further.
            var removedDisplay = displayModel.ResolutionUidCollection.Where(entry => !resUidColl.ContainsKey(entry.Key))
                                       .ToDictionary(entry => entry.Key, entry => entry.Value);
            if (removedDisplay != null)
            {
                foreach (KeyValuePair<string, System.Windows.Forms.Screen> resUid in resUidColl)
                {
                    logger.WriteLog(EventLevel.Informational, "#checking " + resUid.Key + ": " + resUid.Value.DeviceName);
                    foreach (var monitorDto in displayModel.MonitorDtoList)
                    {
                        // Monitors already matched to an earlier current key are skipped, so a
                        // monitor is marked Connected at most once per pass.
                        if (!monitorDto.IsCheckedConnectionStatus)
                        {
                            if (monitorDto.Uid == resUid.Key)
                            {
                                monitorDto.DisplayStatus = DisplayStatus.Connected;
                                monitorDto.IsCheckedConnectionStatus = true;
                            }
                            else if (!resUidColl.ContainsKey(monitorDto.Uid))
                            {
                                logger.WriteLog(EventLevel.Informational, "#Screen disconnected" + monitorDto.DeviceName + " uid:" + monitorDto.Uid);
                                monitorDto.DisplayStatus = DisplayStatus.NotConnected;
                                displayModel.RemoveFromSerialNumberHandle(monitorDto.SerialNumber);
                            }
                        }
                    }
                }

                // The checked flags only matter within one pass. Resetting them here lets the next
                // RemoveDisply call start with every monitor unchecked.
                foreach (var item in displayModel.MonitorDtoList)
                {
                    item.IsCheckedConnectionStatus = false;
                }

                logger.WriteLog(EventLevel.Informational, "sending remove event message");
                // The baseline is replaced before RemoveEvent fires. Handlers, and the next
                // CheckDisplayChange, therefore compare against the reduced set.
                displayModel.ResolutionUidCollection = resUidColl;
                RemoveEvent?.Invoke();
            }
        }

        /// <summary>
        /// Construct init package
        /// </summary>
        /// <returns>serialized packet</returns>
        internal byte[] ConstructInitPackage()
        {
            logger.WriteLog(EventLevel.Informational, "Inside ConstructInitPackage");
            try
            {
                // The host name comes from the first MonitorModelSet entry. If it is null or
                // empty, the method returns null and no init packet is built, so callers must
                // handle a null result.
                var parserEngine = new PacketParserEngine
                {
                    InitializePacket = new InitializePacket
                    {
                        HostName = GetHostMachineName()
                    }
                };

                logger.WriteLog(EventLevel.Informational, "Host Name: " + parserEngine.InitializePacket.HostName);

                if (string.IsNullOrEmpty(parserEngine.InitializePacket.HostName))
                {
                    logger.WriteLog(EventLevel.Warning, "Host machine name is empty!!!");
                    return null;
                }

                // The IP address is also taken from the first MonitorModelSet entry. It is only
                // logged, not validated.
                parserEngine.InitializePacket.IpAddress = GetHostIp();

                logger.WriteLog(EventLevel.Informational, "Host IP: " + parserEngine.InitializePacket.IpAddress);

                // Frame layout: a header with the init packet id and version and
                // CommandType.Initialize, whose DataLength is the payload byte count, then the
                // payload. For example, a 120-byte payload gives DataLength 120 and a frame of the
                // header bytes plus 120 bytes.
                var payload = parserEngine.SerializeToStream().ToArray();
                var returnPacket = new List<byte>();
                var header = new HeaderPacket
                {
                    PacketId = Helpers.Constants.InitPacketHeaderId,
                    CommandType = CommandType.Initialize,
                    Version = Helpers.Constants.InitPacketHeaderVersion,
                    DataLength = (uint)payload.Length
                };

                returnPacket.AddRange(header.GetBytes());
                returnPacket.AddRange(payload);
                logger.WriteLog(EventLevel.Informational, "Leaving ConstructInitPackage");
                return returnPacket.ToArray();
            }
            catch (Exception ex)
            {
                // Any exception also yields null, the same result as an empty host name.
                logger.LogException(ex); return null;
            }
        }

        /// <summary>
		/// Process Message
		/// </summary>
		/// <param name="bytes">Serialized packet</param>
		/// <param name="header">Header Packet</param>
		internal bool ProcessServerMessage(byte[] bytes, HeaderPacket header)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessServerMessage");
            var retVal = false;
            try
            {
                // Polling is paused before deserialization and resumed in the finally block, so it
                // is restarted even when the packet cannot be parsed.
                UnityManager.ServerConnectionHandlerInstance.StopOsdPoll();
                // The deserialized object is cast to PacketParserEngine. Any other type throws
                // InvalidCastException, which is caught below, and the method returns false
                // without sending a reply.
                var requestPacket = (PacketParserEngine)bytes.DeserializeFromStream();
                var commandType = header.CommandType;
                // The response header echoes the request's PacketId and Version, which ties each
                // ack to its request. DataLength is filled in later, once per ack, by
                // ParseCommand.
                var returnHeader = new HeaderPacket
                {
                    PacketId = header.PacketId,
                    CommandType = CommandType.Response,
                    Version = header.Version
                };

                // Only CommandType.Command is acted on. Any other type is deserialized, gets no
                // reply, and the method returns false.
                if (commandType == CommandType.Command)
                {
                    retVal = ParseCommand(requestPacket.CommandPacket, returnHeader);
                }

                logger.WriteLog(EventLevel.Informational, "Leaving ProcessServerMessage");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
			finally
			{
                UnityManager.ServerConnectionHandlerInstance.StartOsdPoll();
            }
			// retVal is whatever ParseCommand returned. It stays false when an exception was
			// caught or the command type was not Command.
			return retVal;
        }

        /// <summary>
        /// Process Theft Deterrent Command
        /// </summary>
        /// <param name="bytes"> Serialized Theft Deterrent packet</param>
        /// <param name="header">Header Packet</param>
        internal bool ProcessTheftDeterrent(byte[] bytes, HeaderPacket header)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessTheftDeterrent");
            var retVal = false;
            try
            {
                // Polling is paused here as in ProcessServerMessage. The header's CommandType is
                // not checked; the packet is always treated as a theft-deterrent request.
                UnityManager.ServerConnectionHandlerInstance.StopOsdPoll();
                var requestPacket = (PacketParserEngine)bytes.DeserializeFromStream();
                var returnHeader = new HeaderPacket
                {
                    PacketId = header.PacketId,
                    CommandType = CommandType.Response,
                    Version = header.Version
                };

                // Acks are sent per monitor from inside ApplyTheftDeterrent; this method only
                // passes on its result.
                retVal = ApplyTheftDeterrent(requestPacket.TheftDeterrent, returnHeader);
                logger.WriteLog(EventLevel.Informational, "Leaving ProcessTheftDeterrent");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
			finally
			{
                UnityManager.ServerConnectionHandlerInstance.StartOsdPoll();
            }
            return retVal;
        }

        /// <summary>
        /// Send Monitor DTO
        /// </summary>
        /// <returns>True if success, else false</returns>
        internal bool SendMonitorDto()
        {
            logger.WriteLog(EventLevel.Informational, "Inside SendMonitorDto");
            var returnVal = false;
            // PacketId 2, CommFromHostToServer and version 1 are fixed values for this unsolicited
            // monitor-list message.
            var headerPacket = new HeaderPacket
            {
                PacketId = 2,
                CommandType = CommandType.CommFromHostToServer,
                Version = 1
            };

            var returnPacket = new List<byte>();
            // Unlike the other senders, this serializes the monitor list itself rather than a
            // PacketParserEngine wrapper.
            var payload = displayModel.MonitorDtoList.SerializeToStream().ToArray();

            // An empty serialization returns false and sends nothing. A true result only means the
            // frame was handed to AckSendEvent, not that it was delivered.
            if (payload.Length != 0)
            {
                returnVal = true;
                headerPacket.DataLength = (uint)payload.Length;

                returnPacket.AddRange(headerPacket.GetBytes());
                returnPacket.AddRange(payload);

                // BeginInvoke runs the handler on a thread-pool thread. The completion callback
                // calls EndInvoke, which finishes the call and rethrows there any exception from
                // the handler.
                AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                {
                    AckSendEvent.EndInvoke(x);
                }, null);
            }

            logger.WriteLog(EventLevel.Informational, "Leaving SendMonitorDto");
            return returnVal;
        }

        /// <summary>
        /// Send Monitor DTO Update
        /// </summary>
        /// <returns>True if success, else false</returns>
        internal bool SendMonitorDtoUpdate()
        {
            logger.WriteLog(EventLevel.Informational, "Inside SendMonitorDtoUpdate");
            var returnVal = false;
            // This uses the same PacketId 2 as SendMonitorDto, but the DataResult command type
            // with a RequestMonitorStatusUpdate payload.
            var headerPacket = new HeaderPacket
            {
                PacketId = 2,
                CommandType = CommandType.DataResult,
                Version = 1
            };

            var returnPacket = new List<byte>();
            var packetParserEngine = new PacketParserEngine
            {
                DataResult = new DataResult
                {
                    RequestType = DataRequestType.RequestMonitorStatusUpdate
                }
            };

            var monitorList = new List<MonitorDto>();
            // Every monitor is logged with its status. Only those with a non-empty serial number
            // are put in the outgoing list; for example, three monitors with one empty serial send
            // two entries.
            for (int i = 0; i < displayModel.MonitorDtoList.Count; i++)
            {
                logger.WriteLog(EventLevel.Informational, "Sending UID :" + displayModel.MonitorDtoList[i].Uid + "  SerNum: " + displayModel.MonitorDtoList[i].SerialNumber + " Name : "+ displayModel.MonitorDtoList[i].ProductNameDescription + " status = " +GetDescriptor.GetDescription(displayModel.MonitorDtoList[i].DisplayStatus));
                if (!string.IsNullOrEmpty(displayModel.MonitorDtoList[i].SerialNumber))
                {
                    logger.WriteLog(EventLevel.Informational, "Adding to sending list");
                    monitorList.Add(displayModel.MonitorDtoList[i]);
                }
                else
                {
                    logger.WriteLog(EventLevel.Informational, "Not Sending, Since SerialNum is null");
                }
            }

            packetParserEngine.DataResult.Monitors = monitorList;
            // The filtered list is serialized inside a DataResult. An empty list still serializes
            // to a packet, so the update is sent even when no monitor qualified.
            var payload = packetParserEngine.SerializeToStream().ToArray();
            if (payload.Length != 0)
            {
                returnVal = true;
                headerPacket.DataLength = (uint)payload.Length;
                returnPacket.AddRange(headerPacket.GetBytes());
                returnPacket.AddRange(payload);

                AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                {
                    AckSendEvent.EndInvoke(x);
                }, null);
            }

            logger.WriteLog(EventLevel.Informational, "Leaving SendMonitorDtoUpdate");
            return returnVal;
        }

        /// <summary>
        /// Process feature and subfeature value
        /// </summary>
        /// <param name="monitorDtoList">monitor dto list</param>
        /// <returns>true if success, else false</returns>
        internal bool ProcessFeatureAndSubFeatureValue(List<MonitorDto> monitorDtoList)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessFeatureAndSubFeatureValue");
            // The display model turns the given monitors into feature and sub-feature values, and
            // SendFetureAndSubFeature frames and sends them. The result is the send result.
            List<FeatureValueDto> featureValueDtOs = displayModel.FillFeatureAndSubFeatureValue(monitorDtoList);
            var retVal = SendFetureAndSubFeature(featureValueDtOs);
            logger.WriteLog(EventLevel.Informational, "Leaving ProcessFeatureAndSubFeatureValue");
            return retVal;
        }

        /// <summary>
        /// Sends the feature and sub feature
        /// </summary>
        /// <param name="featureValueDtOs">FeatureValueDtos list</param>
        /// <returns>true if success, else false</returns>
        internal bool SendFetureAndSubFeature(List<FeatureValueDto> featureValueDtOs)
        {
            var returnVal = false;
            try
            {
                logger.WriteLog(EventLevel.Informational, "Inside SendFetureAndSubFeature");
                // A null or empty collection logs a warning and returns false with no packet.
                // Otherwise the values go out as DataResult with RequestFeatureAndSubFeatureData
                // under PacketId 1.
                if (featureValueDtOs?.Count > 0)
                {
                    var headerPacket = new HeaderPacket
                    {
                        PacketId = 1,
                        CommandType = CommandType.DataResult,
                        Version = 1
                    };

                    var packetParserEngine = new PacketParserEngine { DataResult = new DataResult { RequestType = DataRequestType.RequestFeatureAndSubFeatureData, FeatureValues = featureValueDtOs } };
                    var returnPacket = new List<byte>();
                    var payload = packetParserEngine.SerializeToStream().ToArray();
                    if (payload.Length != 0)
                    {
                        returnVal = true;
                        headerPacket.DataLength = (uint)payload.Length;
                        returnPacket.AddRange(headerPacket.GetBytes());
                        returnPacket.AddRange(payload);

                        AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                        {
                            AckSendEvent.EndInvoke(x);
                        }, null);

                        returnVal = true;
                    }
                }
                else
                {
                    logger.WriteLog(EventLevel.Warning, "Unable to send the Feature values, Feature value collection is empty");
                    returnVal = false;
                }

                logger.WriteLog(EventLevel.Informational, "Leaving SendFetureAndSubFeature");
            }
            catch (Exception ex)
            {
                // Serialization or framing errors are logged and reported as false; nothing is
                // sent in that case.
                logger.LogException(ex);
                returnVal = false;
            }

            return returnVal;
        }

        /// <summary>
        /// Process Schedule Create Update
        /// </summary>
        /// <param name="dataResult">Data Result Packet</param>
        /// <returns>true if success else false</returns>
        internal bool ProcessScheduleCreateUpdate(DataResult dataResult)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessScheduleCreateUpdate");
            var returnVal = true;
            // An empty SchedulerDtOs list returns true without doing anything. A null list throws
            // here, because this method has no catch.
            foreach (var item in dataResult.SchedulerDtOs)
            {
                // osdDisable defaults to true. The host scheduler receives false only for items
                // that were also programmed directly into the monitor below.
                var osdDisable = true;
                MonitorDto monitorDto = GetMonitorBySerialnumber(item.Monitor.SerialNumber);
                if (monitorDto != null)
                {
                    // Support for either power-hour feature is enough for the schedule to be
                    // written into the monitor through SetSchedulerInMonitor.
                    if (CheckFeatureExists(item.Monitor.SerialNumber, VcpFunction.POWER_ON_HOUR) || CheckFeatureExists(item.Monitor.SerialNumber, VcpFunction.POWER_OFF_HOUR))
                    {
                        osdDisable = false;
                        SetSchedulerInMonitor(item, monitorDto);
                    }
                }

                // A host scheduler is created for every item, including those already written to a
                // monitor, with an empty final argument. PowerOption is passed as its integer
                // value. A failed creation makes the result false, but the remaining items are
                // still processed.
                if (!schedulerHandler.CreateScheduler(item, Convert.ToInt32(item.PowerOption), osdDisable, ""))
                {
                    returnVal = false;
                }
            }

            logger.WriteLog(EventLevel.Informational, "Leaving ProcessScheduleCreateUpdate");
            return returnVal;
        }

        /// <summary>
        /// Process Delete Schedule
        /// </summary>
        /// <param name="dataResult">Data Result packet</param>
        /// <returns>true if success else false</returns>
        internal bool ProcessDeleteScheduler(DataResult dataResult)
        {
            bool returnVal = true;
            logger.WriteLog(EventLevel.Informational, "Inside ProcessDeleteScheduler");
            // Each scheduler is deleted by its unique name. Any failed delete makes the result
            // false, and the loop continues with the rest.
            foreach (var item in dataResult.SchedulerDtOs)
            {
                if (!schedulerHandler.DeleteScheduler(item.SchedulerUniqueName))
                {
                    returnVal = false;
                }
            }

            logger.WriteLog(EventLevel.Informational, "Leaving ProcessDeleteScheduler");
            return returnVal;
        }

        /// <summary>
        /// Process File Transfer
        /// </summary>
        /// <param name="bytes">serialized packet</param>
        /// <param name="returnHeader">Return Header Packet</param>
        internal bool ProcessFileTransfer(byte[] bytes, HeaderPacket returnHeader)
        {
            bool retVal = false;
            try
            {
                logger.WriteLog(EventLevel.Informational, "Inside ProcessFileTransfer");
                // The bytes are deserialized as a FileParser, not as a PacketParserEngine as the
                // other handlers do.
                var fileParser = (FileParser)bytes.DeserializeFromStream();
                // The caller's header object is changed in place to a Response, and its DataLength
                // is set below.
                returnHeader.CommandType = CommandType.Response;
                var packetParserEngine = new PacketParserEngine { AckResponse = new AckResponse() };
                packetParserEngine.AckResponse.AckType = AckType.FileTransferResponse;
                packetParserEngine.AckResponse.TransferStatusDtOs = new List<TransferStatusDto>();
                // Only firmware content is handled. Any other content returns true with no ack.
                if (fileParser.FileContent == FileContent.Firmware)
                {
                    // Only the first host entry is used. An empty Hosts list makes First throw,
                    // which is caught and returns false; a null Hosts list gives a null host and
                    // returns true with no ack.
                    var host = fileParser.Hosts?.First();
                    if (host != null)
                    {
                        foreach (var monitorSerialNumber in host.MonitorSerialNumbers)
                        {
                            // For each serial, the monitor's package version is read (empty when
                            // no monitor matches) and passed with the URL to FwUpdateUtil. Updates
                            // run one after another on this thread. Item1 is the success flag and
                            // Item2 a status value turned into its description text.
                            var firmwareResponse = new FwUpdateUtil(logger, GetPackageVersion(monitorSerialNumber), fileParser.Url).DoFirmwareUpdate();
                            var transferStatusDto = new TransferStatusDto
                            {
                                AckStatus = firmwareResponse.Item1 ? AckStatus.Success : AckStatus.Failed,
                                StatusMessage = GetDescriptor.GetDescription(firmwareResponse.Item2),
                                HostName = host.HostName,
                                MonitorSerialNumber = monitorSerialNumber,
                                TransferType = TransferType.Bulk
                            };

                            packetParserEngine.AckResponse.TransferStatusDtOs.Add(transferStatusDto);

                        }

                        // One ack with TransferType Bulk carries the results for all of the host's
                        // monitors.
                        var payload = new List<byte>();
                        var serializedPacket = packetParserEngine.SerializeToStream()?.ToArray();
                        // If serialization returns null, the header is not written and an empty
                        // frame is still raised through AckSendEvent.
                        if (serializedPacket != null)
                        {
                            returnHeader.DataLength = (uint)serializedPacket.Length;
                            payload.AddRange(returnHeader.GetBytes());
                            payload.AddRange(serializedPacket);
                        }
                        AckSendEvent?.BeginInvoke(payload.ToArray(), x =>
                        {
                            AckSendEvent?.EndInvoke(x);
                        }, null);
                    }
                }

                // true means the request was processed without an exception, not that the firmware
                // updates succeeded; the per-monitor outcome is only in the ack.
                retVal = true;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Process Toast Message
        /// </summary>
        /// <param name="bytes">Message String</param>
        /// <param name="header">Header Packet</param>
        internal bool ProcessToastMessage(byte[] bytes, HeaderPacket header)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessToastMessage");
            var retVal = false;
            // There is no try/catch here, so a deserialization or cast failure propagates to the
            // caller and no ack is sent.
            var packetParserEngine = (PacketParserEngine)bytes.DeserializeFromStream();
            if (packetParserEngine.MessagePacket != null)
            {
                // Without a MessagePacket no toast is shown, retVal stays false, and the ack below
                // reports Failed.
                retVal = toastHandler.PopupToast(packetParserEngine.MessagePacket.Message, Helpers.Constants.ApplicationName);
            }

            var returnHeader = new HeaderPacket
            {
                PacketId = header.PacketId,
                CommandType = CommandType.Response,
                Version = header.Version
            };

            var returnPacketParserEngine = new PacketParserEngine { AckResponse = new AckResponse() };
            returnPacketParserEngine.AckResponse.AckType = AckType.ClientMessage;
            // The status starts as Failed and is switched to Success only when PopupToast returned
            // true.
            returnPacketParserEngine.AckResponse.AckStatus = AckStatus.Failed;
            if (retVal)
            {
                returnPacketParserEngine.AckResponse.AckStatus = AckStatus.Success;
            }

            var returnPacket = new List<byte>();
            var serializedPacket = returnPacketParserEngine.SerializeToStream()?.ToArray();

            if (serializedPacket != null)
            {
                returnHeader.DataLength = (uint)serializedPacket.Length;
                returnPacket.AddRange(returnHeader.GetBytes());
                returnPacket.AddRange(serializedPacket);
            }

            // Acknowledgment sent
            AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
            {
                AckSendEvent?.EndInvoke(x);
            }, null);
            logger.WriteLog(EventLevel.Informational, "leaving ProcessToastMessage");
            retVal = true; //Always returning true.
            return retVal;
        }

        /// <summary>
        /// Process VCP Command
        /// </summary>
        /// <param name="bytes">Binary stream</param>
        /// <param name="header">Header Packet</param>
        internal bool ProcessVcpCommand(byte[] bytes, HeaderPacket header)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessVCPCommand");
            // Unlike ProcessServerMessage, this path neither pauses OSD polling nor catches
            // exceptions; a bad packet propagates to the caller.
            PacketParserEngine requestPacket = (PacketParserEngine)bytes.DeserializeFromStream();
            HeaderPacket returnHeader = new HeaderPacket
            {
                PacketId = header.PacketId,
                CommandType = CommandType.Response,
                Version = header.Version,
            };

            // Per-monitor acks are sent by ParseVcpCommand using the response header built here.
            bool retVal = ParseVcpCommand(requestPacket.VcpCommandPacket, returnHeader);
            logger.WriteLog(EventLevel.Informational, "Leaving ProcessVCPCommand");
            return retVal;
        }

        /// <summary>
        /// To check whether the monitor support the feature
        /// </summary>
        /// <param name="serialNumeber">monitor serial number</param>
        /// <param name="vcpFunction">vcp function</param>
        /// <returns>true if support else false</returns>
        internal bool CheckFeatureExists(string serialNumeber, VcpFunction vcpFunction)
        {
            try
            {
                // A monitor matches when the given serial equals its SerialNumber. Monitors with a
                // null MonitorFeatures list are ignored. The feature must have FeatureEnum equal
                // to the integer value of vcpFunction on at least one matching monitor. A null
                // serial throws inside the try, and the result is false.
                if (displayModel.MonitorDtoList.Where(dto => serialNumeber.Equals(dto.SerialNumber))
                .Select(dto => dto.MonitorFeatures).Where(dtoFeatureList => dtoFeatureList != null)
                .Any(dtoFeatureList => dtoFeatureList.Any(monitorFeatureDto => monitorFeatureDto.Feature.FeatureEnum == (int)vcpFunction)))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Get Package Based On Serial Number
        /// </summary>
        /// <returns>Package string</returns>
        internal string GetPackageVersion(string serialNumeber)
        {
            try
            {
                // The first monitor with the serial is used. If none matches, or the read throws,
                // an empty string is returned.
                var monitorDto = displayModel.MonitorDtoList.FirstOrDefault(dto => serialNumeber.Equals(dto.SerialNumber));
                if (monitorDto != null)
                {
                    // .Result blocks the calling thread until the string read finishes. A failure
                    // arrives as an exception that the catch below logs.
                    return vcpHandler.ReadStringValueOfVcp(VcpFunction.PACKAGE_VERSION,
                        monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle).Result;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Get Monitor BY Serialnumber
        /// </summary>
        /// <param name="serialNumber">the serial number</param>
        /// <returns>Monitor DTO</returns>
        internal MonitorDto GetMonitorBySerialnumber(string serialNumber)
        {
            MonitorDto monitorDto = null;
            try
            {
                logger.WriteLog(EventLevel.Verbose, "CommandHandler::GetMonitorBySerialnumber -Start");
                // The first monitor whose SerialNumber equals the argument is returned, or null. A
                // null argument throws inside the try and also yields null.
                var dtos = displayModel.MonitorDtoList.Where(monitor => serialNumber.Equals(monitor.SerialNumber))?.ToList();
                if (dtos.Any())
                {
                    monitorDto = dtos.First();
                }

                logger.WriteLog(EventLevel.Verbose, "CommandHandler::GetMonitorBySerialnumber -End");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return monitorDto;
        }

        /// <summary>
        /// Gets the host machine name
        /// </summary>
        /// <returns>Host name</returns>
        private string GetHostMachineName()
        {
            logger.WriteLog(EventLevel.Informational, "Inside GetHostMachineName");
            // The name is read from the first MonitorModelSet entry only. An empty or null set
            // gives an empty string, and a null first entry gives null.
            if (displayModel.MonitorModelSet != null && displayModel.MonitorModelSet.Count > 0)
            {
                return displayModel.MonitorModelSet[0]?.MachineName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the host IP address
        /// </summary>
        /// <returns>Host IP</returns>
        private string GetHostIp()
        {
            logger.WriteLog(EventLevel.Informational, "Inside GetHostIP");
            // The IP address is read from the first MonitorModelSet entry; a null set gives an
            // empty string.
            if (displayModel.MonitorModelSet != null)
            {
                return displayModel.MonitorModelSet[0]?.HostIpAddress;
            }

            return string.Empty;
        }

        /// <summary>
		/// Parse the command.
		/// </summary>
		/// <param name="commandPacket">Command packet </param>
		/// <param name="returnHeader">Header packet response</param>
		/// <returns>true or false based on command status</returns>
		private bool ParseCommand(CommandPacket commandPacket, HeaderPacket returnHeader)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ParseCommand");
            var returnVal = false;
            // These are references to the model's own objects, not copies, so commands are
            // executed against the live monitor list.
            List<MonitorDto> monitorDtoList = displayModel.MonitorDtoList;
            List<string> monitorSerialNumbers = commandPacket.MonitorSerialNumbers;
            List<Command> commandList = commandPacket.Commands;
            GetSet getset = commandPacket.GetSet;
            var packetParserEngine = new PacketParserEngine { AckResponse = new AckResponse() };
            packetParserEngine.AckResponse.AckType = AckType.FeatureSet;
            packetParserEngine.AckResponse.CommandStatusPacket = new CommandStatusPacket();
            // If any of the three lists is null, nothing runs, no ack is sent, the logo follow-up
            // thread is not started, and the result is false.
            if (monitorSerialNumbers != null && commandList != null && monitorDtoList != null)
            {
                // Each requested serial is matched against every monitor. A serial with no monitor
                // gets no ack, and if two monitors share a serial, both are processed and acked.
                foreach (var serialNumber in monitorSerialNumbers)
                {
                    foreach (MonitorDto monitorDto in monitorDtoList)
                    {
                        // The host name is looked up again on every inner iteration, matched or
                        // not; the value is the same each time.
                        packetParserEngine.AckResponse.CommandStatusPacket.HostName = GetHostMachineName();
                        if (serialNumber.Equals(monitorDto.SerialNumber))
                        {
                            packetParserEngine.AckResponse.CommandStatusPacket.MonitorSerialNumber = monitorDto.SerialNumber;
                            packetParserEngine.AckResponse.CommandStatusPacket.MonitorId = monitorDto.MonitorId;
                            // The same Command objects are passed for every matching monitor, so
                            // their status and values are overwritten each time. Each ack is
                            // serialized immediately after, so it carries that monitor's results.
                            // retVal ends up holding the result of the last matching monitor.
                            returnVal = ExecuteCommand(getset, commandList, monitorDto, ref packetParserEngine);
                            var returnPacket = new List<byte>();
                            var serializedData = packetParserEngine.SerializeToStream().ToArray();
                            if (serializedData.Length != 0)
                            {
                                returnHeader.DataLength = (uint)serializedData.Length;
                                returnHeader.CommandType = CommandType.Response;
                                returnPacket.AddRange(returnHeader.GetBytes());
                                returnPacket.AddRange(serializedData);
                                AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                                {
                                    AckSendEvent.EndInvoke(x);
                                }, null);
                                // The Commands list is emptied after each ack so the next
                                // monitor's ack does not repeat earlier entries. This only happens
                                // when serialization produced bytes.
                                packetParserEngine.AckResponse.CommandStatusPacket.Commands.Clear();
                            }
                        }
                    }
                }

                // The follow-up runs on its own thread, so a possible five-second wait does not
                // delay this method. It starts once per call, after all acks have been queued.
                new Thread(() => CheckAndSendMonitorUpdate(commandList)).Start();
            }

            logger.WriteLog(EventLevel.Informational, "leaving ParseCommand");
            return returnVal;
        }

        /// <summary>
        /// Process Theft Deterrent Command
        /// </summary>
        /// <param name="theftDeterrent">Theft Deterrent object</param>
        /// <param name="returnHeader">return header packet</param>
        private bool ApplyTheftDeterrent(TheftDeterrent theftDeterrent, HeaderPacket returnHeader)
        {
            bool retVal = false;
            try
            {
                logger.WriteLog(EventLevel.Informational, "Inside ApplyTheftDeterrent");
                // These are live references to the model's monitor list and the request's serial
                // list. If either is null, nothing runs and the result is false.
                List<MonitorDto> monitorDtos = displayModel.MonitorDtoList;
                List<string> monitorSerialNumbers = theftDeterrent.MonitorSerialNumbers;
                PacketParserEngine packetParserEngine = new PacketParserEngine { AckResponse = new AckResponse() };
                packetParserEngine.AckResponse.AckType = AckType.TheftDeterrent;
                // The handler encrypts the PIN before it is stored in the registry on a successful
                // enable or PIN change.
                CipherHandler cipherHandler = new CipherHandler();
                packetParserEngine.AckResponse.TheftDeterrentStatusPacket = new TheftDeterrentStatusPacket();
                if (monitorSerialNumbers != null && monitorDtos != null)
                {
                    foreach (var serialNumber in monitorSerialNumbers)
                    {
                        // The matching works as in ParseCommand: every requested serial against
                        // every monitor, with one ack per matching monitor and none for unknown
                        // serials.
                        foreach (MonitorDto monitorDto in monitorDtos)
                        {
                            packetParserEngine.AckResponse.TheftDeterrentStatusPacket.HostName = GetHostMachineName();
                            if (serialNumber.Equals(monitorDto.SerialNumber))
                            {
                                packetParserEngine.AckResponse.TheftDeterrentStatusPacket.MonitorSerialNumber = monitorDto.SerialNumber;
                                packetParserEngine.AckResponse.TheftDeterrentStatusPacket.MonitorId = monitorDto.MonitorId;
                                // Enable sequence: guard timer, lower PIN, upper PIN, then
                                // THEFT_SELECT on, with a Twohundread sleep between writes and a
                                // THEFTSLEEP pause before reading back. The write results are
                                // ignored; success is judged only by reading THEFT_SELECT back.
                                if (theftDeterrent.TheftDeterrentAction == TheftDeterrentAction.Enable)
                                {
                                    logger.WriteLog(EventLevel.Informational, "Theft enable action");
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_GUARD_TIMER, theftDeterrent.TheftActiveTime, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_LOWER_PIN, (int)theftDeterrent.LowPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_UPPER_PIN, (int)theftDeterrent.HighPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.THEFT_SELECT, (int)SubVcpFunction.THEFT_ON_852, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.THEFTSLEEP);
                                    if (vcpHandler.ExecuteGetVcp(VcpFunction.THEFT_SELECT, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle, out int _, out bool _) == (int)SubVcpFunction.THEFT_ON_852)
                                    {
                                        logger.WriteLog(EventLevel.Informational, "Theft enabled...");
                                        packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Enable;
                                        // The PIN is stored as the two values joined with no
                                        // separator, for example LowPin 12 and HighPin 34 give
                                        // "1234", encrypted under "TheftPin" for the serial. It is
                                        // written only after the enable has been verified.
                                        RegistryHandler.Write(monitorDto.SerialNumber, "TheftPin", cipherHandler?.encryptData(string.Format("{0}{1}", theftDeterrent.LowPin, theftDeterrent.HighPin)));
                                        retVal = true;
                                    }
                                    else
                                    {
                                        logger.WriteLog(EventLevel.Warning, "Theft enable Failed!!!");
                                        packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Disable;
                                        retVal = false;
                                    }
                                    // TheftStatus is written whether or not the enable was
                                    // verified. A failed enable records Disable.
                                    RegistryHandler.Write(monitorDto.SerialNumber, "TheftStatus", packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction);
                                }
                                else if (theftDeterrent.TheftDeterrentAction == TheftDeterrentAction.Disable)
                                {
                                    // Disable writes the current PINs and then THEFT_SELECT off,
                                    // with no guard timer. The stored PIN is left unchanged.
                                    logger.WriteLog(EventLevel.Informational, "Theft disable action");
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_LOWER_PIN, (int)theftDeterrent.LowPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_UPPER_PIN, (int)theftDeterrent.HighPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.THEFT_SELECT, (int)SubVcpFunction.THEFT_OFF_851, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.THEFTSLEEP);
                                    if (vcpHandler.ExecuteGetVcp(VcpFunction.THEFT_SELECT, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle, out int _, out bool _) == (int)SubVcpFunction.THEFT_OFF_851)
                                    {
                                        logger.WriteLog(EventLevel.Informational, "Theft disabled...");
                                        packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Disable;
                                        retVal = true;
                                    }
                                    else
                                    {
                                        logger.WriteLog(EventLevel.Warning, "Theft disable Failed!!!");
                                        // A failed disable records Enable, the state the monitor
                                        // is still assumed to be in.
                                        packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Enable;
                                        retVal = false;
                                    }
                                    RegistryHandler.Write(monitorDto.SerialNumber, "TheftStatus", packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction);
                                }
                                else if (theftDeterrent.TheftDeterrentAction == TheftDeterrentAction.ChangePin)
                                {
                                    logger.WriteLog(EventLevel.Informational, "Theft Pin change");
                                    // No need to set Request Timer, while setting old pin for disable,Setting with empty timer value
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_LOWER_PIN, (int)theftDeterrent.OldLowPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_UPPER_PIN, (int)theftDeterrent.OldHighPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.Twohundread);
                                    vcpHandler.ExecuteSetVcp(VcpFunction.THEFT_SELECT, (int)SubVcpFunction.THEFT_OFF_851, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                    Thread.Sleep(Helpers.Constants.THEFTSLEEP);
                                    // Only a verified off state lets the new PINs be sent.
                                    // Otherwise the new values never reach the monitor.
                                    if (vcpHandler.ExecuteGetVcp(VcpFunction.THEFT_SELECT, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle, out int _, out bool _) == (int)SubVcpFunction.THEFT_OFF_851)
                                    {
                                        logger.WriteLog(EventLevel.Informational, "Theft Pin Disabled with old pin...");
                                        // Setting new Theft pin and timer to moniter
                                        vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_GUARD_TIMER, theftDeterrent.TheftActiveTime, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                        Thread.Sleep(Helpers.Constants.Twohundread);
                                        vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_LOWER_PIN, (int)theftDeterrent.LowPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                        Thread.Sleep(Helpers.Constants.Twohundread);
                                        vcpHandler.ExecuteSetVcp(VcpFunction.SET_THEFT_UPPER_PIN, (int)theftDeterrent.HighPin, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                        Thread.Sleep(Helpers.Constants.Twohundread);
                                        vcpHandler.ExecuteSetVcp(VcpFunction.THEFT_SELECT, (int)SubVcpFunction.THEFT_ON_852, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                                        Thread.Sleep(Helpers.Constants.THEFTSLEEP);
                                        if (vcpHandler.ExecuteGetVcp(VcpFunction.THEFT_SELECT, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle, out int _, out bool _) == (int)SubVcpFunction.THEFT_ON_852)
                                        {
                                            logger.WriteLog(EventLevel.Informational, " Theft Enabled with New pin, Pin change Success...");
                                            packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Enable;
                                            // The new PIN replaces the stored one only after the
                                            // monitor reads back on with the new values.
                                            RegistryHandler.Write(monitorDto.SerialNumber, "TheftPin", cipherHandler?.encryptData(string.Format("{0}{1}", theftDeterrent.LowPin, theftDeterrent.HighPin)));
                                            retVal = true;
                                        }
                                        else
                                        {
                                            logger.WriteLog(EventLevel.Warning, " Theft Enable with New pin Failed!!!");
                                            packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Disable;
                                            retVal = false;
                                        }
                                    }
                                    else
                                    {
                                        // If the old PINs fail to turn protection off, Enable is
                                        // recorded and the change is abandoned for this monitor.
                                        logger.WriteLog(EventLevel.Warning, "Theft Disable with old pin Failed!!!");
                                        packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction = TheftDeterrentAction.Enable;
                                        retVal = false;
                                    }
                                    RegistryHandler.Write(monitorDto.SerialNumber, "TheftStatus", packetParserEngine.AckResponse.TheftDeterrentStatusPacket.TheftDeterrentAction);
                                }

                                // An ack is built for each matching monitor whatever the action.
                                // An unrecognized action still acks with the serial, the monitor
                                // id and the default action value.
                                var returnPacket = new List<byte>();
                                var serializedData = packetParserEngine.SerializeToStream().ToArray();
                                if (serializedData.Length != 0)
                                {
                                    returnHeader.DataLength = (uint)serializedData.Length;
                                    returnPacket.AddRange(returnHeader.GetBytes());
                                    returnPacket.AddRange(serializedData);
                                    AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                                    {
                                        AckSendEvent.EndInvoke(x);
                                    }, null);
                                    packetParserEngine.AckResponse.CommandStatusPacket?.Commands.Clear();
                                }
                            }
                        }
                    }
                }

                logger.WriteLog(EventLevel.Informational, "leaving ApplyTheftDeterrent");
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            // retVal reflects the last matching monitor. It is false when no monitor matched or an
            // exception was caught.
            return retVal;
        }
        /// <summary>
		/// Parse the VCP command.
		/// </summary>
		/// <param name="vcpCommandPacket">VCP Command packet </param>
		/// <param name="returnHeader">Header packet response</param>
		/// <returns>true or false based on command status</returns>
		private bool ParseVcpCommand(VcpCommandPacket vcpCommandPacket, HeaderPacket returnHeader)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ParseVcpCommand");
            var retVal = false;
            List<MonitorDto> monitorDtoList = displayModel.MonitorDtoList;
            List<string> monitorSerialNumbers = vcpCommandPacket.MonitorSerialNumbers;
            List<VcpCommand> commandList = vcpCommandPacket.VcpCommands;
            GetSet getset = vcpCommandPacket.GetSet;
            var packetParserEngine = new PacketParserEngine { AckResponse = new AckResponse() };
            // Same structure as ParseCommand, but with raw VcpCommands, AckType VcpRequest, and no
            // logo follow-up thread.
            packetParserEngine.AckResponse.AckType = AckType.VcpRequest;
            packetParserEngine.AckResponse.CommandStatusPacket = new CommandStatusPacket();
            if (monitorSerialNumbers != null && commandList != null && monitorDtoList != null)
            {
                foreach (var serialNumber in monitorSerialNumbers)
                {
                    foreach (MonitorDto monitorDto in monitorDtoList)
                    {
                        packetParserEngine.AckResponse.CommandStatusPacket.HostName = GetHostMachineName();
                        if (serialNumber.Equals(monitorDto.SerialNumber))
                        {
                            packetParserEngine.AckResponse.CommandStatusPacket.MonitorSerialNumber = monitorDto.SerialNumber;
                            packetParserEngine.AckResponse.CommandStatusPacket.MonitorId = monitorDto.MonitorId;
                            // The same VcpCommand objects are reused for each matching monitor,
                            // and retVal keeps the last monitor's result.
                            retVal = ExecuteVcpCommand(getset, commandList, monitorDto, ref packetParserEngine);
                            var returnPacket = new List<byte>();
                            var serializedData = packetParserEngine.SerializeToStream().ToArray();
                            if (serializedData.Length != 0)
                            {
                                returnHeader.DataLength = (uint)serializedData.Length;
                                returnHeader.CommandType = CommandType.Response;
                                returnPacket.AddRange(returnHeader.GetBytes());
                                returnPacket.AddRange(serializedData);
                                AckSendEvent?.BeginInvoke(returnPacket.ToArray(), x =>
                                {
                                    AckSendEvent.EndInvoke(x);
                                }, null);
                                packetParserEngine.AckResponse.CommandStatusPacket.Commands.Clear();
                            }
                        }
                    }
                }
            }

            logger.WriteLog(EventLevel.Informational, "leaving ParseVcpCommand");
            return retVal;
        }

        private void CheckAndSendMonitorUpdate(List<Command> commandList)
        {
            // This runs on its own thread. If any command id equals LOGO_SELECTION, it waits
            // Fivesec and then asks the server connection handler to resend the monitor data;
            // otherwise it returns at once.
            if (commandList.Where(x => x.CommandId == (ushort)VcpFunction.LOGO_SELECTION).Any())
            {
                Thread.Sleep(Helpers.Constants.Fivesec);
                UnityManager.ServerConnectionHandlerInstance.SendMonitorDto(true);
            }
        }

        /// <summary>
        /// Execute the command from Server
        /// </summary>
        /// <param name="getset">Get or Set flag</param>
        /// <param name="commandList">Command list</param>
        /// <param name="monitorDto">monitor DTO</param>
        /// <param name="returnPacket">Packetparser engine - to add return command status</param>
        private bool ExecuteCommand(GetSet getset, List<Command> commandList, MonitorDto monitorDto, ref PacketParserEngine returnPacket)
        {
            logger.WriteLog(EventLevel.Informational, "Executing command from server");
            var returnVal = true;
            foreach (Command command in commandList)
            {
                // Every command starts as Failed, so any path that does not explicitly mark
                // Success reports Failed in the ack.
                command.CommandStatus = CommandStatus.Failed;
                // A GetSet value that is neither Get nor Set leaves every command Failed, yet the
                // method still returns true.
                if (getset == GetSet.Get)
                {
                    // CommandId is cast to VcpFunction without a range check; the VCP handler
                    // receives whatever number the server sent.
                    VcpFunction vcpFunction = (VcpFunction)command.CommandId;
                    logger.WriteLog(EventLevel.Informational, $"GetFeature  Display: {monitorDto.ProductNameDescription} Command: {vcpFunction.GetDescription()} value: {command.Value}");
                    if (command.FeatureType == FeatureType.StringType)
                    {
                        // A string read blocks on .Result and marks Success without inspecting the
                        // returned text.
                        Task<string> readString = vcpHandler.ReadStringValueOfVcp(vcpFunction, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
                        command.StringValue = readString.Result;
                        command.CommandStatus = CommandStatus.Success;
                    }
                    else
                    {
                        // isRead reports whether the numeric read succeeded. Only then is the
                        // value stored, cast to uint; otherwise the command stays Failed and the
                        // overall result becomes false.
                        var returnValue = vcpHandler.ExecuteGetVcp(vcpFunction, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle, out int _, out bool isRead);
                        if (isRead)
                        {
                            command.Value = ((uint)returnValue);
                            command.CommandStatus = CommandStatus.Success;
                        }
                        else
                        {
                            logger.WriteLog(EventLevel.Error, $"Get VCP value failed -  Display: {monitorDto.ProductNameDescription} Command: {vcpFunction.GetDescription()} value: {command.Value}");
                            returnVal = false;
                        }
                    }
                }
                else if (getset == GetSet.Set)
                {
                    VcpFunction vcpFunction = (VcpFunction)command.CommandId;
                    logger.WriteLog(EventLevel.Informational, $"SetFeature  Display: {monitorDto.ProductNameDescription} Command: {vcpFunction.GetDescription()} value: {command.Value}");
                    if (command.FeatureType == FeatureType.StringType)
                    {
                        // A string-typed set is not performed. The command stays Failed, but
                        // returnVal is not changed.
                        logger.WriteLog(EventLevel.Error, $"SetFeature String write not implemented - Command: {vcpFunction.GetDescription()} value: {command.Value}");
                    }
                    else
                    {
                        // The three color functions go through ProcessColorCommand, which may
                        // substitute another function and value. The call comes before &&
                        // returnVal, so it still runs after an earlier command has failed.
                        if (vcpFunction == VcpFunction.ALL_COLOR || vcpFunction == VcpFunction.COLOR_PRESET_SELECT || vcpFunction == VcpFunction.INPUT_COLOR_FORMAT)
                        {
                            returnVal = ProcessColorCommand(command, monitorDto) && returnVal;
                        }
                        else if (vcpHandler.ExecuteSetVcp(vcpFunction, (int)command.Value, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle))
                        {
                            command.CommandStatus = CommandStatus.Success;
                        }
                        else
                        {
                            logger.WriteLog(EventLevel.Error, $"SetFeature failed - Display: {monitorDto.ProductNameDescription} Command: {vcpFunction.GetDescription()} value: {command.Value}");
                            returnVal = false;
                        }
                    }
                }

                // Each command is added to the ack whether it succeeded or not, in the order
                // received.
                returnPacket.AckResponse.CommandStatusPacket.Commands.Add(command);
            }

            logger.WriteLog(EventLevel.Informational, "Executing command completed");
            return returnVal;
        }

        /// <summary>
        /// Execute the VCP command from Server
        /// </summary>
        /// <param name="getset">Get or Set flag</param>
        /// <param name="commandList">Vcp Command list</param>
        /// <param name="monitorDto">monitor DTO</param>
        /// <param name="returnPacket">Packetparser engine - to add return command status</param>
        private bool ExecuteVcpCommand(GetSet getset, List<VcpCommand> commandList, MonitorDto monitorDto, ref PacketParserEngine returnPacket)
        {
            // Raw VCP codes go straight to MonitorHandler and WinApi using the monitor handle,
            // without the vcpHandler path or its manufacturer and product arguments.
            logger.WriteLog(EventLevel.Informational, "Executing VCP command from server");
            var returnVal = true;
            foreach (VcpCommand command in commandList)
            {
                VcpFeatureModel vcpFeature = null;
                if (getset == GetSet.Get)
                {
                    logger.WriteLog(EventLevel.Informational, string.Format("GetFeature - DisplayHandle = {0} vcpHexValue ={1}", monitorDto.MonitorHandle, command.VcpCode));
                    // A null feature means the read failed; the command is marked Failed and the
                    // overall result becomes false.
                    vcpFeature = MonitorHandler.GetVcpFeature(monitorDto.MonitorHandle, command.VcpCode);
                    if (vcpFeature != null)
                    {
                        logger.WriteLog(EventLevel.Informational, "Get VCP done successfully!");
                        command.Value = vcpFeature.CurrentValue;
                        command.CommandStatus = CommandStatus.Success;
                    }
                    else
                    {
                        logger.WriteLog(EventLevel.Informational, "Set VCP failed!");
                        command.CommandStatus = CommandStatus.Failed;
                        returnVal = false;
                    }
                }
                else if (getset == GetSet.Set)
                {
                    logger.WriteLog(EventLevel.Informational, string.Format("SetFeature - DisplayHandle = {0} vcpHexValue ={1} value ={2}", monitorDto.MonitorHandle, command.VcpCode, command.Value));
                    // SetVCPFeature is the left operand, so it runs even after an earlier failure.
                    // returnVal tracks only the write calls; the command status below comes from
                    // the read-back.
                    returnVal = WinApi.SetVCPFeature(monitorDto.MonitorHandle, command.VcpCode, Convert.ToInt32(command.Value)) && returnVal;
                    // The monitor is given Twohundread before the value is read back.
                    Thread.Sleep(Helpers.Constants.Twohundread);
                    vcpFeature = MonitorHandler.GetVcpFeature(monitorDto.MonitorHandle, command.VcpCode);
                    // Success only when the read-back CurrentValue equals the requested Value; a
                    // null read-back compares as not equal. For example, requested 50 read back as
                    // 50 gives Success, while 48 gives Failed even if the write call returned
                    // true.
                    command.CommandStatus = ((long?)vcpFeature?.CurrentValue == command.Value) ? CommandStatus.Success : CommandStatus.Failed;
                }

                returnPacket.AckResponse.CommandStatusPacket.VcpCommands.Add(command);
            }

            logger.WriteLog(EventLevel.Informational, "Executing VCP command completed");
            return returnVal;
        }

        /// <summary>
        /// Method to create a scheduler in the monitor
        /// </summary>
        /// <param name="schedulerDto">SchedulerDto object</param>
        /// <param name="monitorDto">The Monitor DTO object</param>
        public void SetSchedulerInMonitor(SchedulerDto schedulerDto, MonitorDto monitorDto)
        {
            logger.WriteLog(EventLevel.Informational, "CommandHandler::SetSchedulerInMonitor - Start");
            try
            {
                // Polling is paused for the whole sequence of writes and resumed in the finally
                // block, including after an exception.
                UnityManager.ServerConnectionHandlerInstance.StopOsdPoll();
                // Hour and minute come from formatting with "HH" and "mm", so they are 24-hour
                // values; for example 21:05 gives 21 and 5. The current local time is taken the
                // same way for the other pair of time registers.
                int hour = Convert.ToInt32(schedulerDto.StartTime.ToString("HH"));
                int min = Convert.ToInt32(schedulerDto.StartTime.ToString("mm"));
                int vcpscheduleHour = Convert.ToInt32(DateTime.Now.ToString("HH"));
                int vcpscheduleMin = Convert.ToInt32(DateTime.Now.ToString("mm"));
                // PowerOff selects the power-on and power-off hour modes, writes the current time
                // into POWER_ON_*_SET_TIME and the scheduled start into POWER_OFF_*_SET_TIME. For
                // example, now 14:30 and start 21:05 give on 14/30 and off 21/5.
                if (schedulerDto.PowerOption == SchedulerAction.PowerOff)
                {
                    logger.WriteLog(EventLevel.Informational, "CommandHandler::SetSchedulerInMonitor - Setting power off scheduler");
                    ExecuteSetVcp(VcpFunction.POWER_ON_HOUR, (int)SubVcpFunction.POWER_ON_HOURS_963, monitorDto); // POWER_ON_HOURS_963,
                    ExecuteSetVcp(VcpFunction.POWER_OFF_HOUR, (int)SubVcpFunction.POWER_OFF_HOURS_970, monitorDto); // POWER_OFF_HOURS_970,
                    ExecuteSetVcp(VcpFunction.POWER_ON_HOUR_SET_TIME, vcpscheduleHour, monitorDto); // POWER_ON_HOUR_SET_TIME,
                    ExecuteSetVcp(VcpFunction.POWER_ON_MINUTE_SET_TIME, vcpscheduleMin, monitorDto); // POWER_ON_MINUTE_SET_TIME,
                    ExecuteSetVcp(VcpFunction.POWER_OFF_HOUR_SET_TIME, hour, monitorDto); // POWER_OFF_HOUR_SET_TIME,
                    ExecuteSetVcp(VcpFunction.POWER_OFF_MINUTE_SET_TIME, min, monitorDto); // POWER_OFF_MINUTE_SET_TIME,
                }
                else
                {
                    // Every other PowerOption takes this branch: different mode codes, written
                    // off-hour first, with the current time in POWER_OFF_*_SET_HOURS and the start
                    // time in POWER_ON_*_SET_TIME_HOURS.
                    logger.WriteLog(EventLevel.Informational, "CommandHandler::SetSchedulerInMonitor - Setting sleep scheduler");
                    ExecuteSetVcp(VcpFunction.POWER_OFF_HOUR, (int)SubVcpFunction.POWER_OFF_HOURS_969, monitorDto); // POWER_OFF_HOURS_969
                    ExecuteSetVcp(VcpFunction.POWER_ON_HOUR, (int)SubVcpFunction.POWER_ON_HOURS_964, monitorDto); // POWER_ON_HOUR - POWER_ON_HOURS_964
                    ExecuteSetVcp(VcpFunction.POWER_OFF_HOUR_SET_HOURS, vcpscheduleHour, monitorDto); // POWER_OFF_HOUR_SET_HOURS
                    ExecuteSetVcp(VcpFunction.POWER_OFF_MINUTE_SET_HOURS, vcpscheduleMin, monitorDto); // POWER_OFF_MINUTE_SET_HOURS
                    ExecuteSetVcp(VcpFunction.POWER_ON_HOUR_SET_TIME_HOURS, hour, monitorDto); // POWER_ON_HOUR_SET_TIME_HOURS
                    ExecuteSetVcp(VcpFunction.POWER_ON_MINUTE_SET_TIME_HOURS, min, monitorDto); // POWER_ON_MINUTE_SET_TIME_HOURS
                }

                logger.WriteLog(EventLevel.Informational, $"CommandHandler::SetSchedulerInMonitor - Occurs value - {schedulerDto.OccursType}");
                // Each write's result is only logged by ExecuteSetVcp. A failed write does not
                // stop the later ones, and the method returns no status. The day flags pair a
                // lower and a higher sub-code per day function, for example Day_On_660 and
                // Day_On_661 for DayOn.
                if (schedulerDto.OccursType == OccursType.Every_Day)
                {
                    ExecuteSetVcp(VcpFunction.DayOn, (int)SubVcpFunction.Day_On_660, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnT, (int)SubVcpFunction.Day_On_662, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnW, (int)SubVcpFunction.Day_On_664, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnTh, (int)SubVcpFunction.Day_On_666, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnF, (int)SubVcpFunction.Day_On_668, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnS, (int)SubVcpFunction.Day_On_670, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOfS, (int)SubVcpFunction.Day_On_672, monitorDto);

                    // Every_Day first writes the lower code for all seven days and then switches
                    // tomorrow's day to the higher code, so that day is written twice. For
                    // example, running on a Tuesday makes tomorrow Wednesday, and DayOnTh gets
                    // Day_On_667.
                    switch (DateTime.Now.AddDays(1).DayOfWeek)
                    {
                        case DayOfWeek.Sunday:
                            ExecuteSetVcp(VcpFunction.DayOn, (int)SubVcpFunction.Day_On_661, monitorDto);
                            break;
                        case DayOfWeek.Monday:
                            ExecuteSetVcp(VcpFunction.DayOnT, (int)SubVcpFunction.Day_On_663, monitorDto);
                            break;
                        case DayOfWeek.Tuesday:
                            ExecuteSetVcp(VcpFunction.DayOnW, (int)SubVcpFunction.Day_On_665, monitorDto);
                            break;
                        case DayOfWeek.Wednesday:
                            ExecuteSetVcp(VcpFunction.DayOnTh, (int)SubVcpFunction.Day_On_667, monitorDto);
                            break;
                        case DayOfWeek.Thursday:
                            ExecuteSetVcp(VcpFunction.DayOnF, (int)SubVcpFunction.Day_On_669, monitorDto);
                            break;
                        case DayOfWeek.Friday:
                            ExecuteSetVcp(VcpFunction.DayOnS, (int)SubVcpFunction.Day_On_671, monitorDto);
                            break;
                        case DayOfWeek.Saturday:
                            ExecuteSetVcp(VcpFunction.DayOfS, (int)SubVcpFunction.Day_On_673, monitorDto);
                            break;
                        default:
                            break;
                    }
                }
                else if (schedulerDto.OccursType == OccursType.Weekdays)
                {
                    // Weekdays writes the higher code of each pair for all seven day functions.
                    ExecuteSetVcp(VcpFunction.DayOn, (int)SubVcpFunction.Day_On_661, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnT, (int)SubVcpFunction.Day_On_663, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnW, (int)SubVcpFunction.Day_On_665, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnTh, (int)SubVcpFunction.Day_On_667, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnF, (int)SubVcpFunction.Day_On_669, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnS, (int)SubVcpFunction.Day_On_671, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOfS, (int)SubVcpFunction.Day_On_673, monitorDto);
                }
                else if (schedulerDto.OccursType == OccursType.Weekends)
                {
                    // Weekends writes the lower code for DayOn and DayOfS and the higher code for
                    // the other five.
                    ExecuteSetVcp(VcpFunction.DayOn, (int)SubVcpFunction.Day_On_660, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnT, (int)SubVcpFunction.Day_On_663, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnW, (int)SubVcpFunction.Day_On_665, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnTh, (int)SubVcpFunction.Day_On_667, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnF, (int)SubVcpFunction.Day_On_669, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnS, (int)SubVcpFunction.Day_On_671, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOfS, (int)SubVcpFunction.Day_On_672, monitorDto);
                } 
                else if (schedulerDto.OccursType == OccursType.Once_Off)
                {
                    // Once_Off writes the lower code for six functions and the higher code,
                    // Day_On_673, only for DayOfS.
                    ExecuteSetVcp(VcpFunction.DayOn, (int)SubVcpFunction.Day_On_661, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnT, (int)SubVcpFunction.Day_On_662, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnW, (int)SubVcpFunction.Day_On_664, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnTh, (int)SubVcpFunction.Day_On_666, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnF, (int)SubVcpFunction.Day_On_668, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOnS, (int)SubVcpFunction.Day_On_670, monitorDto);
                    ExecuteSetVcp(VcpFunction.DayOfS, (int)SubVcpFunction.Day_On_673, monitorDto);
                }
                else if (schedulerDto.OccursType == OccursType.Customize)
                {
                    // DaysOfWeek is read as a bit mask, bit 0 for Sunday up to bit 6 (64) for
                    // Saturday, and a set bit picks the higher code. For example, 42 = 2+8+32
                    // gives 663, 667 and 671 for Monday, Wednesday and Friday, and the lower code
                    // for the other four days.
                    var sun = ((int)schedulerDto.DaysOfWeek & 1) == 1 ? SubVcpFunction.Day_On_661 : SubVcpFunction.Day_On_660;
                    ExecuteSetVcp(VcpFunction.DayOn, (int)sun, monitorDto);

                    var mon = ((int)schedulerDto.DaysOfWeek & 2) == 2 ? SubVcpFunction.Day_On_663 : SubVcpFunction.Day_On_662;
                    ExecuteSetVcp(VcpFunction.DayOnT, (int)mon, monitorDto);

                    var tue = ((int)schedulerDto.DaysOfWeek & 4) == 4 ? SubVcpFunction.Day_On_665 : SubVcpFunction.Day_On_664;
                    ExecuteSetVcp(VcpFunction.DayOnW, (int)tue, monitorDto);

                    var wed = ((int)schedulerDto.DaysOfWeek & 8) == 8 ? SubVcpFunction.Day_On_667 : SubVcpFunction.Day_On_666;
                    ExecuteSetVcp(VcpFunction.DayOnTh, (int)wed, monitorDto);

                    var thu = ((int)schedulerDto.DaysOfWeek & 16) == 16 ? SubVcpFunction.Day_On_669 : SubVcpFunction.Day_On_668;
                    ExecuteSetVcp(VcpFunction.DayOnF, (int)thu, monitorDto);

                    var fri = ((int)schedulerDto.DaysOfWeek & 32) == 32 ? SubVcpFunction.Day_On_671 : SubVcpFunction.Day_On_670;
                    ExecuteSetVcp(VcpFunction.DayOnS, (int)fri, monitorDto);

                    var sat = ((int)schedulerDto.DaysOfWeek & 64) == 64 ? SubVcpFunction.Day_On_673 : SubVcpFunction.Day_On_672;
                    ExecuteSetVcp(VcpFunction.DayOfS, (int)sat, monitorDto);

                }

                // Any OccursType not listed above writes no day flags, but the time registers have
                // already been set.
                logger.WriteLog(EventLevel.Informational, "Scheduler saved in Monitor for the monitor S/N : " + monitorDto.SerialNumber);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
            finally
            {
                UnityManager.ServerConnectionHandlerInstance.StartOsdPoll();
            }
        }

        internal bool ExecuteSetVcp(VcpFunction vcpCode, int value, MonitorDto monitorDto)
        {
            // Thin wrapper that takes the manufacturer flag, product name and handle from the
            // monitor, logs success at Verbose and failure as a warning, and returns the handler's
            // result.
            bool retVal = vcpHandler.ExecuteSetVcp(vcpCode, value, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle);
            if (retVal)
            {
                logger.WriteLog(EventLevel.Verbose, $"CommandHandler::ExecuteSetVcp - Success, Set VCP:{vcpCode.ToString()} Value:{value}");
            }
            else
            {
                logger.WriteLog(EventLevel.Warning, $"CommandHandler::ExecuteSetVcp Failed for VCP - {vcpCode.ToString()}, Value - {value}");
            }

            return retVal;
        }

        internal bool ProcessColorCommand(Command command, MonitorDto monitorDto)
        {
            logger.WriteLog(EventLevel.Informational, "Inside ProcessColorCommand");
            // The requested value is cast to int and the command id to the VCP function used on a
            // direct match.
            int colorValue = (int)command.Value;
            VcpFunction mainVcp = (VcpFunction)command.CommandId;
            VcpFunction colorVcp;
            SubVcpFunction colorSubVcp;
            List<SubFeatureDto> subFeatureDtoList = new List<SubFeatureDto>();

            // Legacy monitors accept the sub-features of both ALL_COLOR and INPUT_COLOR_FORMAT,
            // merged into one list; other monitors accept only COLOR_PRESET_SELECT sub-features. A
            // null SubFeatures list throws here, and the exception reaches the caller.
            if (monitorDto.IsLegacy)
            {
                var allColorSubFeatureDtoList = monitorDto.SubFeatures.Where(p => p.MonitorFeature.Feature.FeatureEnum == (int)VcpFunction.ALL_COLOR);
                if (allColorSubFeatureDtoList != null && allColorSubFeatureDtoList.Count() > 0)
                {
                    subFeatureDtoList.AddRange(allColorSubFeatureDtoList);
                }

                var inputColorFormatSubfeatureDtoList = monitorDto.SubFeatures.Where(p => p.MonitorFeature.Feature.FeatureEnum == (int)VcpFunction.INPUT_COLOR_FORMAT);
                if (inputColorFormatSubfeatureDtoList != null && inputColorFormatSubfeatureDtoList.Count() > 0)
                {
                    subFeatureDtoList.AddRange(inputColorFormatSubfeatureDtoList);
                }
            }
            else
            {
                var colorPresetsSubfeatureDtoList = monitorDto.SubFeatures.Where(p => p.MonitorFeature.Feature.FeatureEnum == (int)VcpFunction.COLOR_PRESET_SELECT);
                if (colorPresetsSubfeatureDtoList != null && colorPresetsSubfeatureDtoList.Count() > 0)
                {
                    subFeatureDtoList.AddRange(colorPresetsSubfeatureDtoList);
                }
            }

            // Check Matching color Value is present in Subfeature List
            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == colorValue))
            {
                // Direct match: the value is written to the function the command named, and the
                // command's id and value stay as received.
                logger.WriteLog(EventLevel.Informational, $"color value found in monitor color support list{(SubVcpFunction)colorValue}");
                if (vcpHandler.ExecuteSetVcp(mainVcp, colorValue, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle))
                {
                    logger.WriteLog(EventLevel.Informational, $"Color SetFeature Success - Display: {monitorDto.ProductNameDescription} Command: {mainVcp.GetDescription()} value: {colorValue}");
                    command.CommandStatus = CommandStatus.Success;
                    return true;
                }
                else
                {
                    logger.WriteLog(EventLevel.Error, $"SetFeature failed - Display: {monitorDto.ProductNameDescription} Command: {mainVcp.GetDescription()} value: {colorValue}");
                    command.CommandStatus = CommandStatus.Failed;
                    return false;
                }
            }
            else
            {
                // Mismatch: Matching color with OSD and try to set 
                colorSubVcp = (SubVcpFunction)(-1);
                // A requested value that no case below covers keeps these values, so the final
                // membership check looks for sub-code -1.
                colorVcp = 0;

                logger.WriteLog(EventLevel.Warning, "Color value Not found in monitor color support list!!!");
                logger.WriteLog(EventLevel.Informational, $"Checking for matching color in OSD: {(SubVcpFunction)colorValue}");
                // The requested preset is mapped to the code the monitor's family uses. On
                // non-legacy monitors this is a COLOR_PRESET_SELECT code. On legacy monitors
                // several cases prefer an INPUT_COLOR_FORMAT code when the list holds it and
                // otherwise fall back to an ALL_COLOR code, with NTSC, PAL/SECAM and BT2020
                // checked the other way round. For example, a legacy monitor asked for
                // Color_6500K_3029 tries ALL_COLOR with Color_6500K_Legacy_3045.
                switch ((SubVcpFunction)colorValue)
                {
                    case SubVcpFunction.Color_6500K_3029:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.Color_6500K_Legacy_3045; //6500K - Legacy
                            colorVcp = VcpFunction.ALL_COLOR;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.Color_6500K_3029;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.Color_7500K_3032:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.Color_7500K_Legacy_3046; //7500K - Legacy
                            colorVcp = VcpFunction.ALL_COLOR;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.Color_7500K_3032;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.Color_SRGB_3027:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_SRGB_519))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_SRGB_519; //SRGB - Legacy
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.Color_SRGB_Legacy_3047;
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.Color_SRGB_3027;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.Color_DCI_P3_3033:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_DCI_P3_522))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_DCI_P3_522; //DCI_P3 - Legacy
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.Color_DCI_P3_Legacy_3048;
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.Color_DCI_P3_3033;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.Color_NATIVE_869:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.Color_NATIVE_Legacy_3204; //NATIVE - Legacy
                            colorVcp = VcpFunction.ALL_COLOR;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.Color_NATIVE_869;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_CUSTOM_3200:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_CUSTOM1_3021))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM1_3021; //CUSTOM - CUSTOM1 - Legacy
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM_3200;
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_CUSTOM_557;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_CUSTOM2_3201:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_CUSTOM2_873))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM2_873; //CUSTOM2 - Legacy
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM2_3201;
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_CUSTOM2_3022;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_CUSTOM3_3049:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_CUSTOM3_523))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM3_523; //CUSTOM3 - Legacy
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_CUSTOM3_Legacy_3049;
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_CUSTOM3_3020;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_NTSC_514:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_NTSC_Legacy_3205))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_NTSC_Legacy_3205; //NTSC - Legacy
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_NTSC_514;
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_NTSC_3023;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_PAL_SECAM_515:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_PAL_SECAM_Legacy_3206))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_PAL_SECAM_Legacy_3206; //PAL_SECAM - Legacy
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_PAL_SECAM_515;
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_PAL_SECAM_3026;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_ITUR_BT2020_518:
                        if (monitorDto.IsLegacy)
                        {
                            if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)SubVcpFunction.COLOR_ITUR_BT2020_Legacy_3207))
                            {
                                colorSubVcp = SubVcpFunction.COLOR_ITUR_BT2020_Legacy_3207; //ITUR_BT2020 - Legacy
                                colorVcp = VcpFunction.ALL_COLOR;
                            }
                            else
                            {
                                colorSubVcp = SubVcpFunction.COLOR_ITUR_BT2020_518;
                                colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                            }
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_ITUR_BT2020_3024;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_P3_521:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.COLOR_P3_521;
                            colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_P3_3034;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_ADOBE_3028:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.COLOR_PAL_SECAM_520;
                            colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_ADOBE_3028;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                    case SubVcpFunction.COLOR_USER_850:
                        if (monitorDto.IsLegacy)
                        {
                            colorSubVcp = SubVcpFunction.COLOR_NTSC_870;
                            colorVcp = VcpFunction.INPUT_COLOR_FORMAT;
                        }
                        else
                        {
                            colorSubVcp = SubVcpFunction.COLOR_USER_3014;
                            colorVcp = VcpFunction.COLOR_PRESET_SELECT;
                        }

                        break;
                }

                logger.WriteLog(EventLevel.Informational, $"OSD Matching color: {colorVcp.GetDescription()} Value:  {colorSubVcp.GetDescription()}");
                // The mapped code must also appear in the supported list; otherwise no write is
                // attempted and the command is reported as Failed below.
                if (subFeatureDtoList.Any(p => p.SubFeatureEnum == (int)colorSubVcp))
                {
                    if (vcpHandler.ExecuteSetVcp(colorVcp, (int)colorSubVcp, monitorDto.IsHpManufactured, monitorDto.ProductNameDescription, monitorDto.MonitorHandle))
                    {
                        logger.WriteLog(EventLevel.Informational, $"Color SetFeature Success - Display: {monitorDto.ProductNameDescription} Command: {colorVcp.GetDescription()} value: {colorSubVcp.GetDescription()}");
                        command.CommandStatus = CommandStatus.Success;
                        // The command is rewritten to the function and value actually written,
                        // cast to ushort, so the ack reports what the monitor received rather than
                        // what was requested.
                        command.CommandId = (ushort)colorVcp;
                        command.Value = (ushort)colorSubVcp;
                        return true;
                    }
                    else
                    {
                        command.CommandStatus = CommandStatus.Failed;
                        logger.WriteLog(EventLevel.Error, $"SetFeature failed - Display: {monitorDto.ProductNameDescription} Command: {colorVcp.GetDescription()} value: {colorSubVcp}");
                        return false;
                    }
                }
            }

            // This is reached when the requested value was not supported directly and its mapped
            // code is not in the list either.
            command.CommandStatus = CommandStatus.Failed;
            logger.WriteLog(EventLevel.Warning, $"No matching color available!!! ");
            return false;
        }
	}
}
