using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CynoVik.Client
{
    /// <summary>
    /// What the small local servers share (the mobile remote, the streamer overlay page, the
    /// tests' OBS stand-in): a plain TCP listener serving each connection on its own thread,
    /// the request head, and the WebSocket upgrade (RFC 6455).
    /// </summary>
    internal static class LocalHttpServer
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Accepts until the listener stops; each connection is served on a background thread.
        /// </summary>
        public static void StartAcceptLoop(TcpListener listener, string name, Action<TcpClient> serve)
        {
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch { return; }
                    new Thread(() => serve(client)) { IsBackground = true, Name = name + " Connection" }.Start();
                }
            }) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>
        /// Reads byte by byte up to the blank line, so no WebSocket frame after it is consumed.
        /// </summary>
        public static string ReadRequestHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            while (head.Length < 8192)
            {
                int next = stream.ReadByte();
                if (next < 0) break;
                head.Append((char)next);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            return head.ToString();
        }

        public static string HeaderValue(string head, string name)
        {
            foreach (string line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase)) return line.Substring(colon + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Answers the upgrade request whose head was read (Sec-WebSocket-Accept is the base64
        /// SHA-1 of the client's key and the protocol's GUID) and opens the server's end.
        /// </summary>
        public static WebSocket AcceptWebSocket(Stream stream, string head)
        {
            string accept;
            using (SHA1 sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(HeaderValue(head, "Sec-WebSocket-Key") + AcceptGuid)));
            WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            return WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// The next text message (binary ones are skipped); null once the peer closes.
        /// </summary>
        public static string ReceiveText(WebSocket ws, CancellationToken cancel)
        {
            byte[] buffer = new byte[8192];
            using (MemoryStream message = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                }
            }
        }

        public static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
