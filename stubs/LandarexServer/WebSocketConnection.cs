// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// The server side of one RFC 6455 WebSocket link, spoken over a plain TCP stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Landarex.ServerStandIn
{
    /// <summary>
    /// One agent link: the HTTP upgrade, then frames. Reads on the caller's thread (see
    /// <see cref="Run"/>); sends are serialized by a lock so frames never interleave.
    /// </summary>
    internal sealed class WebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int MaxHandshakeBytes = 16 * 1024;
        private const long MaxMessageBytes = 64L * 1024 * 1024;

        private const int OpContinuation = 0x0;
        private const int OpText = 0x1;
        private const int OpBinary = 0x2;
        private const int OpClose = 0x8;
        private const int OpPing = 0x9;
        private const int OpPong = 0xA;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sendLock = new object();
        private bool closeSent;

        /// <summary>Wraps an accepted TCP client.</summary>
        public WebSocketConnection(int id, TcpClient client)
        {
            Id = id;
            this.client = client;
            stream = client.GetStream();
            Remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        }

        /// <summary>Number given by the server, for log lines.</summary>
        public int Id { get; }

        /// <summary>The agent's address and port.</summary>
        public string Remote { get; }

        /// <summary>
        /// Reads the HTTP upgrade request and answers it. Returns false, after answering with an
        /// HTTP error, when the request is not a WebSocket upgrade for <paramref name="path"/>.
        /// </summary>
        public bool Handshake(string path, out string error)
        {
            error = null;
            stream.ReadTimeout = 10000;
            string request;
            try
            {
                request = ReadHttpHead();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                error = "no upgrade request: " + ex.Message;
                return false;
            }

            var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            if (requestLine.Length < 3 || requestLine[0] != "GET")
            {
                error = "not a GET request: " + lines[0];
                return Reject("405 Method Not Allowed", null);
            }

            var target = requestLine[1];
            int query = target.IndexOf('?');
            if (query >= 0)
            {
                target = target.Substring(0, query);
            }

            if (!string.Equals(target.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                error = "unknown path " + requestLine[1];
                return Reject("404 Not Found", null);
            }

            headers.TryGetValue("Upgrade", out var upgrade);
            headers.TryGetValue("Connection", out var connection);
            headers.TryGetValue("Sec-WebSocket-Key", out var key);
            headers.TryGetValue("Sec-WebSocket-Version", out var version);
            if (upgrade == null || upgrade.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) < 0
                || connection == null || connection.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) < 0
                || string.IsNullOrEmpty(key))
            {
                error = "not a WebSocket upgrade request";
                return Reject("400 Bad Request", null);
            }

            if (version != "13")
            {
                error = "unsupported WebSocket version " + version;
                return Reject("426 Upgrade Required", "Sec-WebSocket-Version: 13\r\n");
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }

            WriteRaw(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
            return true;
        }

        /// <summary>
        /// Reads frames until the link ends, handing each whole data message to
        /// <paramref name="onMessage"/> (true for binary). Answers close and ping. Returns a
        /// short reason why the link ended.
        /// </summary>
        public string Run(Action<byte[], bool> onMessage)
        {
            var message = new MemoryStream();
            int messageOpcode = -1;
            try
            {
                while (true)
                {
                    var head = ReadExactly(2);
                    bool fin = (head[0] & 0x80) != 0;
                    int opcode = head[0] & 0x0F;
                    bool masked = (head[1] & 0x80) != 0;
                    long length = head[1] & 0x7F;
                    if ((head[0] & 0x70) != 0)
                    {
                        return Fail(1002, "reserved bits set");
                    }

                    if (length == 126)
                    {
                        var ext = ReadExactly(2);
                        length = (ext[0] << 8) | ext[1];
                    }
                    else if (length == 127)
                    {
                        var ext = ReadExactly(8);
                        length = 0;
                        for (int i = 0; i < 8; i++)
                        {
                            length = (length << 8) | ext[i];
                        }

                        if (length < 0)
                        {
                            return Fail(1002, "negative frame length");
                        }
                    }

                    if (!masked)
                    {
                        return Fail(1002, "unmasked client frame");
                    }

                    bool control = opcode >= 0x8;
                    if (control && (!fin || length > 125))
                    {
                        return Fail(1002, "fragmented or long control frame");
                    }

                    if (!control && message.Length + length > MaxMessageBytes)
                    {
                        return Fail(1009, "message over " + MaxMessageBytes + " bytes");
                    }

                    var mask = ReadExactly(4);
                    var payload = ReadExactly((int)length);
                    for (int i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i & 3];
                    }

                    switch (opcode)
                    {
                        case OpClose:
                            // Echo the status code, as RFC 6455 asks; then the link is done.
                            Send(OpClose, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                            return payload.Length >= 2 ? "agent closed (" + ((payload[0] << 8) | payload[1]) + ")" : "agent closed";
                        case OpPing:
                            Send(OpPong, payload);
                            break;
                        case OpPong:
                            break;
                        case OpText:
                        case OpBinary:
                            if (messageOpcode != -1)
                            {
                                return Fail(1002, "new message inside a fragmented one");
                            }

                            messageOpcode = opcode;
                            message.Write(payload, 0, payload.Length);
                            break;
                        case OpContinuation:
                            if (messageOpcode == -1)
                            {
                                return Fail(1002, "continuation without a message");
                            }

                            message.Write(payload, 0, payload.Length);
                            break;
                        default:
                            return Fail(1002, "unknown opcode " + opcode);
                    }

                    if (fin && !control)
                    {
                        var whole = message.ToArray();
                        bool binary = messageOpcode == OpBinary;
                        message = new MemoryStream();
                        messageOpcode = -1;
                        onMessage(whole, binary);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                return "link lost: " + ex.Message;
            }
        }

        /// <summary>Sends one whole binary message in one unmasked frame.</summary>
        public void SendBinary(byte[] data)
        {
            Send(OpBinary, data);
        }

        /// <summary>Sends a close frame (once) and closes the TCP link.</summary>
        public void Close(ushort code)
        {
            try
            {
                Send(OpClose, new[] { (byte)(code >> 8), (byte)code });
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }

            client.Close();
        }

        private string Fail(ushort code, string reason)
        {
            Close(code);
            return "protocol error: " + reason;
        }

        private void Send(int opcode, byte[] payload)
        {
            int headerLength = payload.Length < 126 ? 2 : payload.Length <= ushort.MaxValue ? 4 : 10;
            var frame = new byte[headerLength + payload.Length];
            frame[0] = (byte)(0x80 | opcode);
            if (headerLength == 2)
            {
                frame[1] = (byte)payload.Length;
            }
            else if (headerLength == 4)
            {
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)payload.Length;
            }
            else
            {
                frame[1] = 127;
                long length = payload.Length;
                for (int i = 0; i < 8; i++)
                {
                    frame[9 - i] = (byte)(length >> (8 * i));
                }
            }

            Buffer.BlockCopy(payload, 0, frame, headerLength, payload.Length);
            lock (sendLock)
            {
                if (closeSent)
                {
                    throw new IOException("the link is closing");
                }

                closeSent = opcode == OpClose;
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        private void WriteRaw(byte[] bytes)
        {
            lock (sendLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private bool Reject(string status, string extraHeaders)
        {
            try
            {
                WriteRaw(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + extraHeaders + "Content-Length: 0\r\nConnection: close\r\n\r\n"));
            }
            catch (IOException)
            {
            }

            client.Close();
            return false;
        }

        /// <summary>Reads byte by byte up to the blank line, so no frame byte is taken.</summary>
        private string ReadHttpHead()
        {
            var head = new MemoryStream();
            int matched = 0;
            while (matched < 4)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("link closed during the upgrade request");
                }

                head.WriteByte((byte)b);
                if (head.Length > MaxHandshakeBytes)
                {
                    throw new InvalidDataException("upgrade request over " + MaxHandshakeBytes + " bytes");
                }

                matched = (b == '\r' && (matched == 0 || matched == 2)) || (b == '\n' && (matched == 1 || matched == 3)) ? matched + 1 : (b == '\r' ? 1 : 0);
            }

            return Encoding.ASCII.GetString(head.ToArray(), 0, (int)head.Length - 4);
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("link closed by the agent");
                }

                read += n;
            }

            return buffer;
        }
    }
}
