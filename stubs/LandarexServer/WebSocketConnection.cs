// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// The server side of one RFC 6455 WebSocket link, spoken over a plain TCP stream (Mono's
// HttpListener has no WebSocket support).
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IXVEVO.Landarex.ServerStandIn
{
    /// <summary>One agent's link: the upgrade handshake, then whole messages in and binary frames out.</summary>
    internal sealed class WebSocketConnection
    {
        private const int OpClose = 0x8;
        private const int OpPing = 0x9;
        private const int OpPong = 0xA;
        private const int OpBinary = 0x2;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sendLock = new object();

        public WebSocketConnection(int id, TcpClient client)
        {
            Id = id;
            this.client = client;
            stream = client.GetStream();
            Remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        }

        public int Id { get; }

        public string Remote { get; }

        /// <summary>Answers the HTTP upgrade request for the path; false (with 404 or 400) otherwise.</summary>
        public bool Handshake(string path, out string error)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    error = "link closed during the upgrade request";
                    return false;
                }

                request.Append((char)b);
            }

            var text = request.ToString();
            var target = Regex.Match(text, @"^GET (\S+)").Groups[1].Value;
            var key = Regex.Match(text, @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            error = !target.TrimEnd('/').Equals(path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ? "unknown path " + target : key.Length == 0 ? "not a WebSocket upgrade request" : null;
            if (error != null)
            {
                Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {(key.Length == 0 ? "400 Bad Request" : "404 Not Found")}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                client.Close();
                return false;
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }

            Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return true;
        }

        /// <summary>
        /// Reads frames until the link ends, handing each whole message (fragments joined) to
        /// onMessage; answers pings and closes. Returns why the link ended.
        /// </summary>
        public string Run(Action<byte[]> onMessage)
        {
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var head = ReadExactly(2);
                    var opcode = head[0] & 0x0F;
                    long length = head[1] & 0x7F;
                    if (length >= 126)
                    {
                        var extended = ReadExactly(length == 126 ? 2 : 8);
                        length = 0;
                        foreach (var b in extended)
                        {
                            length = length << 8 | b;
                        }
                    }

                    var mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : new byte[4];
                    var payload = ReadExactly((int)length);
                    for (var i = 0; i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i & 3];
                    }

                    if (opcode == OpClose)
                    {
                        Send(OpClose, payload.Length >= 2 ? new[] { payload[0], payload[1] } : new byte[0]);
                        return "agent closed";
                    }

                    if (opcode == OpPing)
                    {
                        Send(OpPong, payload);
                    }
                    else if (opcode != OpPong)
                    {
                        message.Write(payload, 0, payload.Length);
                        if ((head[0] & 0x80) != 0)
                        {
                            onMessage(message.ToArray());
                            message = new MemoryStream();
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                return "link lost: " + ex.Message;
            }
        }

        public void SendBinary(byte[] data)
        {
            Send(OpBinary, data);
        }

        /// <summary>Sends a close frame with the code and ends the link.</summary>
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

        /// <summary>One unmasked frame, as a server sends.</summary>
        private void Send(int opcode, byte[] payload)
        {
            var head = new MemoryStream();
            head.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                head.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                head.WriteByte(126);
                head.Write(new[] { (byte)(payload.Length >> 8), (byte)payload.Length }, 0, 2);
            }
            else
            {
                head.WriteByte(127);
                for (var shift = 56; shift >= 0; shift -= 8)
                {
                    head.WriteByte((byte)((long)payload.Length >> shift));
                }
            }

            head.Write(payload, 0, payload.Length);
            Write(head.ToArray());
        }

        private void Write(byte[] bytes)
        {
            lock (sendLock)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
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
