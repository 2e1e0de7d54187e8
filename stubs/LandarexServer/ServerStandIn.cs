// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// Accepts agents over WebSocket, sends them the packets of typed command lines and queues
// what they send back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IXVEVO.Displays.CommandEngine.PacketParser;
using IXVEVO.Displays.CommandEngine.Util;
using IXVEVO.Displays.Common;

namespace IXVEVO.Landarex.ServerStandIn
{
    /// <summary>
    /// A loopback-only stand-in for the Landarex server. Each message, both ways, is one binary
    /// WebSocket message: a 16-byte <see cref="HeaderPacket"/> then DataLength bytes of
    /// BinaryFormatter payload. Payloads are deserialized with BinaryFormatter, which is only
    /// safe because the peers are local test agents.
    /// </summary>
    public partial class ServerStandIn
    {
        /// <summary>The path agents connect to.</summary>
        internal const string ListenerPath = "/HPLandarexHostListener/";

        private readonly int port;
        private readonly List<WebSocketConnection> connections = new List<WebSocketConnection>();
        private readonly BlockingCollection<Tuple<HeaderPacket, object>> received = new BlockingCollection<Tuple<HeaderPacket, object>>();
        private volatile TcpListener listener;
        private Thread acceptThread;
        private int nextConnectionId;
        private int nextPacketId;

        /// <summary>Makes a server for 127.0.0.1:<paramref name="port"/>; call Start to listen.</summary>
        public ServerStandIn(int port)
        {
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            this.port = port;
        }

        /// <summary>Log lines: connections, sent packets, errors and help text.</summary>
        public event Action<string> Output;

        /// <summary>Listens on IPAddress.Loopback only. Throws SocketException when the port is taken.</summary>
        public void Start()
        {
            if (listener != null)
            {
                throw new InvalidOperationException("Already started.");
            }

            // No ReuseAddress: under mono it also sets SO_REUSEPORT, which would let a second
            // server share the port. Mono already sets SO_REUSEADDR itself, so a new server can
            // bind while links of the last one linger in TIME_WAIT.
            var newListener = new TcpListener(IPAddress.Loopback, port);
            newListener.Start();
            listener = newListener;
            acceptThread = new Thread(() => AcceptLoop(newListener)) { IsBackground = true, Name = "LandarexServer accept" };
            acceptThread.Start();
        }

        /// <summary>Closes the listener and every link; the port is free again when it returns.</summary>
        public void Stop()
        {
            var oldListener = listener;
            listener = null;
            if (oldListener == null)
            {
                return;
            }

            oldListener.Stop();
            acceptThread?.Join(2000);
            WebSocketConnection[] open;
            lock (connections)
            {
                open = connections.ToArray();
                connections.Clear();
            }

            foreach (var connection in open)
            {
                connection.Close(1001);
            }
        }

        /// <summary>
        /// Takes the oldest message an agent sent, with its payload deserialized (the raw bytes
        /// when they could not be). False when none came within the timeout.
        /// </summary>
        public bool TryTake(TimeSpan timeout, out HeaderPacket header, out object payload)
        {
            if (received.TryTake(out var item, timeout))
            {
                header = item.Item1;
                payload = item.Item2;
                return true;
            }

            header = null;
            payload = null;
            return false;
        }

        private void AcceptLoop(TcpListener current)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                var connection = new WebSocketConnection(Interlocked.Increment(ref nextConnectionId), client);
                new Thread(() => Serve(connection, current)) { IsBackground = true, Name = "LandarexServer agent " + connection.Id }.Start();
            }
        }

        private void Serve(WebSocketConnection connection, TcpListener owner)
        {
            if (!connection.Handshake(ListenerPath, out var error))
            {
                Write($"Refused {connection.Remote}: {error}");
                return;
            }

            lock (connections)
            {
                if (listener != owner)
                {
                    connection.Close(1001);
                    return;
                }

                connections.Add(connection);
            }

            Write($"Agent {connection.Id} connected from {connection.Remote}");
            var reason = connection.Run(message => OnMessage(connection, message));
            lock (connections)
            {
                connections.Remove(connection);
            }

            if (listener != owner)
            {
                reason = "server stopped";
            }

            connection.Close(1000);
            Write($"Agent {connection.Id} gone: {reason}");
        }

        private void OnMessage(WebSocketConnection connection, byte[] message)
        {
            if (message.Length < HeaderPacket.Size || HeaderPacket.FromBytes(message).DataLength > message.Length - HeaderPacket.Size)
            {
                Write($"Agent {connection.Id} sent {message.Length} bytes that are not a whole packet; ignored");
                return;
            }

            var header = HeaderPacket.FromBytes(message);
            var bytes = new byte[header.DataLength];
            Array.Copy(message, HeaderPacket.Size, bytes, 0, bytes.Length);
            object payload = bytes;
            if (bytes.Length > 0)
            {
                try
                {
                    payload = bytes.DeserializeFromStream();
                }
                catch (Exception ex)
                {
                    Write($"Agent {connection.Id}: payload of {header.CommandType} packet {header.PacketId} could not be deserialized: {ex.Message}");
                }
            }

            received.Add(Tuple.Create(header, payload));
        }

        /// <summary>Sends header and payload to every agent; returns how many got it.</summary>
        private int Broadcast(CommandType commandType, object payload, out HeaderPacket header)
        {
            var body = payload.SerializeToStream().ToArray();
            header = new HeaderPacket
            {
                PacketId = Interlocked.Increment(ref nextPacketId),
                CommandType = commandType,
                Version = 1,
                DataLength = (uint)body.Length
            };
            var message = header.GetBytes().Concat(body).ToArray();

            WebSocketConnection[] targets;
            lock (connections)
            {
                targets = connections.ToArray();
            }

            int sent = 0;
            foreach (var connection in targets)
            {
                try
                {
                    connection.SendBinary(message);
                    sent++;
                }
                catch (Exception ex)
                {
                    Write($"Agent {connection.Id}: send failed, closing: {ex.Message}");
                    connection.Close(1011);
                }
            }

            return sent;
        }

        private void Write(string line)
        {
            var output = Output;
            if (output == null)
            {
                return;
            }

            try
            {
                output(line);
            }
            catch (Exception)
            {
                // A failing log handler must not end a link.
            }
        }
    }
}
