/*
 * Keeps one WebSocket link to the server, sending the host's Initialize packet and monitor list on
 * each connect and routing every incoming message to the CommandHandler by its command type. The
 * CommandHandler answers through AckSendEvent, which is wired to Send, so replies and unsolicited
 * reports share one send path. Three threads touch the link: the receive thread started by
 * Connect, the caller of ConnectionPoll, and the timer threads that report feature values. The
 * webSocket field is shared by all of them and replaced on every reconnect. ConnectionPoll does
 * nothing until Connect has stored an address.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.ParserModel;
using IXVEVO.Displays.CommandEngine.Util;
using IXVEVO.Displays.Common;
using IXVEVO.Displays.Log;
using IXVEVO.Landarex.Host.Agent.Helpers;
using IXVEVO.Landarex.Host.Agent.Properties;
using IXVEVO.Landarex.Host.Agent.Unity;

namespace IXVEVO.Landarex.Host.Agent.Communication
{
    /// <summary>
    /// The WebSocket link to the Landarex server: introduces the host and its monitors, hands each
    /// server packet to the CommandHandler and sends back what the CommandHandler answers.
    /// </summary>
    internal class ServerConnectionHandler
    {
        private readonly ILogger logger;
        private readonly CommandHandler commandHandler;
        /// <summary>
        /// Only one SendAsync may be outstanding on a ClientWebSocket, so Send takes this before
        /// each send, whichever thread calls it.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The interval is read from settings once, here; changing the setting later has no effect
        /// on a running handler.
        /// </summary>
        private readonly System.Timers.Timer osdPollTimer;
        private ClientWebSocket webSocket;
        private string serverAddress;

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerConnectionHandler(ILogger loggerInstance, CommandHandler commandHandler)
        {
            logger = loggerInstance;
            this.commandHandler = commandHandler;
            // Every buffer the CommandHandler raises goes out through Send, including replies
            // produced on the receive thread while a message is handled.
            this.commandHandler.AckSendEvent += Send;
            osdPollTimer = new System.Timers.Timer(Settings.Default.OsdPollInterval);
            osdPollTimer.Elapsed += (sender, e) => OsdPoll();
        }

        /// <summary>
        /// False while no socket exists yet, so callers need no null check.
        /// </summary>
        private bool IsConnected => webSocket?.State == WebSocketState.Open;

        /// <summary>
        /// Opens the link, starts receiving, then sends the Initialize packet and the monitor list.
        /// A failed connect is logged; ConnectionPoll tries again.
        /// </summary>
        /// <param name="serverAddress">ws:// or wss:// address of the server</param>
        public async Task Connect(string serverAddress)
        {
            logger.WriteLog(EventLevel.Informational, "ServerConnectionHandler::Connect - Start " + serverAddress);
            this.serverAddress = serverAddress;
            try
            {
                // Drops the previous socket before making a new one; a receive thread still
                // blocked on the old socket ends through its exception handler.
                webSocket?.Dispose();
                webSocket = new ClientWebSocket();
                // ConfigureAwait(false) keeps the continuation off any captured context, which
                // matters because ConnectionPoll blocks on this task with Wait.
                await webSocket.ConnectAsync(new Uri(serverAddress), CancellationToken.None).ConfigureAwait(false);
                // Receiving starts before the Initialize packet is sent, so anything the server
                // answers to it is read.
                var receiver = new Thread(() => Receive(webSocket)) { IsBackground = true };
                receiver.Start();
                Send(commandHandler.ConstructInitPackage());
                commandHandler.SendMonitorDto();
                logger.WriteLog(EventLevel.Informational, "ServerConnectionHandler::Connect - Connected");
            }
            catch (Exception ex)
            {
                logger.LogException("ServerConnectionHandler::Connect - Failed ", ex);
            }
        }

        /// <summary>
        /// Runs for the life of the process: every ConnectionPollInterval, connects again to the
        /// last address when the link is not open.
        /// </summary>
        public void ConnectionPoll()
        {
            // Never returns; call it on a thread of its own.
            while (true)
            {
                Thread.Sleep(Settings.Default.ConnectionPollInterval);
                if (!IsConnected && serverAddress != null)
                {
                    logger.WriteLog(EventLevel.Warning, "ServerConnectionHandler::ConnectionPoll - Link is down, reconnecting");
                    // Blocking here means one reconnect attempt at a time. Connect catches its own
                    // failures, so Wait does not throw for a refused connect, and the loop simply
                    // tries again next interval.
                    Connect(serverAddress).Wait();
                }
            }
        }

        /// <summary>
        /// Starts (or resumes) reporting the feature values every OsdPollInterval.
        /// </summary>
        public void StartOsdPoll()
        {
            osdPollTimer.Start();
        }

        /// <summary>
        /// Pauses the feature value reports while a command talks to the monitors.
        /// </summary>
        public void StopOsdPoll()
        {
            osdPollTimer.Stop();
        }

        /// <summary>
        /// Sends the monitor list: as a status update when statusUpdate is true.
        /// </summary>
        public void SendMonitorDto(bool statusUpdate)
        {
            if (!IsConnected)
            {
                logger.WriteLog(EventLevel.Warning, "ServerConnectionHandler::SendMonitorDto - Not connected");
                return;
            }

            if (statusUpdate)
            {
                commandHandler.SendMonitorDtoUpdate();
            }
            else
            {
                commandHandler.SendMonitorDto();
            }
        }

        /// <summary>
        /// Runs on a timer thread. Ticks while the link is down are skipped, not queued.
        /// </summary>
        private void OsdPoll()
        {
            if (IsConnected)
            {
                commandHandler.ProcessFeatureAndSubFeatureValue(UnityManager.DisplayModelMakerInstance.MonitorDtoList);
            }
        }

        /// <summary>
        /// Sends one buffer as one binary message; one send at a time.
        /// </summary>
        private void Send(byte[] buffer)
        {
            // Works on a snapshot so that a reconnect replacing the field cannot change which
            // socket the state check and the send use.
            var socket = webSocket;
            if (buffer == null || buffer.Length == 0 || socket?.State != WebSocketState.Open)
            {
                logger.WriteLog(EventLevel.Warning, "ServerConnectionHandler::Send - Not connected or nothing to send");
                // An empty or null buffer, or a closed link, drops the message; nothing is queued
                // for the next connection.
                return;
            }

            sendLock.Wait();
            try
            {
                socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
            }
            catch (Exception ex)
            {
                // A failed send is logged and the message lost; the lock is still released in
                // finally, so later sends are not blocked.
                logger.LogException(ex);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Reads whole messages until the link closes and processes each in turn.
        /// </summary>
        private void Receive(ClientWebSocket socket)
        {
            // One reused buffer; a message larger than it arrives as several frames that the inner
            // loop joins.
            var buffer = new byte[Constants.BufferSize];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            logger.WriteLog(EventLevel.Warning, "ServerConnectionHandler::Receive - Server closed the link");
                            // Answers the server's close so the handshake completes; the state
                            // then leaves Open and ConnectionPoll reconnects.
                            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                            break;
                        }

                        // Messages are handled one at a time on this thread, so a slow handler
                        // delays reading the next message.
                        ProcessMessage(message.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any receive failure ends this thread; a new one is started only by the next
                // Connect.
                logger.LogException("ServerConnectionHandler::Receive - Link lost ", ex);
            }
        }

        /// <summary>
        /// Routes a server message (header, then payload) to its handler by CommandType. A message
        /// that cannot be read is logged.
        /// </summary>
        internal void ProcessMessage(byte[] message)
        {
            try
            {
                var header = HeaderPacket.FromBytes(message);
                // The payload is exactly DataLength bytes after the header: bytes beyond it are
                // ignored, and a DataLength larger than what arrived makes Array.Copy throw, which
                // is logged below as unreadable.
                var payload = new byte[header.DataLength];
                Array.Copy(message, HeaderPacket.Size, payload, 0, payload.Length);
                logger.WriteLog(EventLevel.Informational, $"ServerConnectionHandler::ProcessMessage - {header.CommandType}, {payload.Length} bytes");
                switch (header.CommandType)
                {
                    case CommandType.Command:
                        commandHandler.ProcessServerMessage(payload, header);
                        break;
                    case CommandType.TheftDeterrent:
                        commandHandler.ProcessTheftDeterrent(payload, header);
                        break;
                    case CommandType.VcpCommand:
                        commandHandler.ProcessVcpCommand(payload, header);
                        break;
                    case CommandType.Message:
                        commandHandler.ProcessToastMessage(payload, header);
                        break;
                    case CommandType.FileTransfer:
                        // The reply header keeps the request's PacketId and Version but is marked
                        // Response, so the answer is tied to this request; other header fields are
                        // not carried over.
                        commandHandler.ProcessFileTransfer(payload, new HeaderPacket { PacketId = header.PacketId, Version = header.Version, CommandType = CommandType.Response });
                        break;
                    case CommandType.DataRequest:
                        // A payload that does not deserialize to a PacketParserEngine throws here
                        // and is logged as unreadable.
                        ProcessDataRequest(((PacketParserEngine)payload.DeserializeFromStream()).DataResult);
                        break;
                    default:
                        logger.WriteLog(EventLevel.Warning, "ServerConnectionHandler::ProcessMessage - Unknown command type " + header.CommandType);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogException("ServerConnectionHandler::ProcessMessage - Unreadable packet ", ex);
            }
        }

        private void ProcessDataRequest(DataResult dataResult)
        {
            // Request types not listed are ignored without a log entry.
            switch (dataResult.RequestType)
            {
                case DataRequestType.RequestMonitorStatusUpdate:
                    commandHandler.SendMonitorDtoUpdate();
                    break;
                case DataRequestType.RequestFeatureAndSubFeatureData:
                    commandHandler.ProcessFeatureAndSubFeatureValue(UnityManager.DisplayModelMakerInstance.MonitorDtoList);
                    break;
                case DataRequestType.RequestSchedulerCreateUpdate:
                    commandHandler.ProcessScheduleCreateUpdate(dataResult);
                    break;
                case DataRequestType.RequestSchedulerDelete:
                    commandHandler.ProcessDeleteScheduler(dataResult);
                    break;
            }
        }
    }
}
