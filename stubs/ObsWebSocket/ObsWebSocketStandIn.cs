using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CynoVik.Client;

namespace CynoVik.Tests
{
    // Stand-in for OBS Studio's WebSocket server (obs-websocket 5, RPC version 1), compiled into
    // the tests, on a plain TCP socket (Mono's HttpListener has no server WebSockets). It answers what ObsWebSocketSetup sends: Hello / Identify / Identified, with the
    // password challenge when it is given one (a wrong answer closes with 4009 as OBS does), and
    // the requests GetSceneList, GetInputSettings, SetInputSettings and CreateInput against one
    // scene and the inputs it holds in memory.
    internal sealed class ObsWebSocketStandIn : IDisposable
    {
        public const string SceneName = "Scene";
        public readonly Dictionary<string, ObsInput> Inputs = new Dictionary<string, ObsInput>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string password;

        public ObsWebSocketStandIn(string password)
        {
            this.password = password;
            listener.Start();
            Url = "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => { using (client) try { Session(client.GetStream()); } catch (IOException) { } }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Session(NetworkStream stream)
        {
            stream.ReadTimeout = 10000;
            Handshake(stream);
            string salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            string challenge = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            var hello = new Dictionary<string, object> { { "obsWebSocketVersion", "5.5.0" }, { "rpcVersion", 1 } };
            if (password != null) hello["authentication"] = new Dictionary<string, object> { { "challenge", challenge }, { "salt", salt } };
            Send(stream, 0, hello);
            Dictionary<string, object> identify = JsonUtil.GetObject(Receive(stream), "d");
            if (password != null && JsonUtil.GetString(identify, "authentication") != Base64Sha256(Base64Sha256(password + salt) + challenge))
            {
                // Close code 4009 (0x0FA9), AuthenticationFailed.
                var close = new List<byte> { 0x0F, 0xA9 };
                close.AddRange(Encoding.ASCII.GetBytes("Authentication failed."));
                WriteFrame(stream, 0x88, close.ToArray());
                // The socket stays open until the client has read the close and hung up.
                Receive(stream);
                return;
            }
            Send(stream, 2, new Dictionary<string, object> { { "negotiatedRpcVersion", 1 } });
            while (true)
            {
                Dictionary<string, object> request = JsonUtil.GetObject(Receive(stream), "d");
                if (request == null) return;
                Dictionary<string, object> response = new Dictionary<string, object>
                {
                    { "requestType", JsonUtil.GetString(request, "requestType") },
                    { "requestId", JsonUtil.GetString(request, "requestId") }
                };
                lock (Inputs) Handle(JsonUtil.GetString(request, "requestType"), JsonUtil.GetObject(request, "requestData"), response);
                Send(stream, 7, response);
            }
        }

        /// <summary>
        /// The WebSocket opening handshake (RFC 6455): Sec-WebSocket-Accept is the base64 SHA-1 of
        /// the client's key and the protocol's GUID.
        /// </summary>
        private static void Handshake(NetworkStream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed during the handshake");
                head.Append((char)b);
            }
            string key = "";
            foreach (string line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            string accept;
            using (SHA1 sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
        }

        private void Handle(string type, Dictionary<string, object> data, Dictionary<string, object> response)
        {
            string name = JsonUtil.GetString(data, "inputName");
            ObsInput input;
            Inputs.TryGetValue(name, out input);
            Dictionary<string, object> result = null;
            int code = 100;
            if (type == "GetSceneList")
                result = new Dictionary<string, object> { { "currentProgramSceneName", SceneName }, { "scenes", new object[] { new Dictionary<string, object> { { "sceneName", SceneName }, { "sceneIndex", 0 } } } } };
            else if (type == "GetInputSettings" && input != null)
                result = new Dictionary<string, object> { { "inputKind", input.Kind }, { "inputSettings", input.Settings } };
            else if (type == "SetInputSettings" && input != null)
            {
                if (!JsonUtil.GetBool(data, "overlay")) input.Settings.Clear();
                foreach (KeyValuePair<string, object> pair in JsonUtil.GetObject(data, "inputSettings")) input.Settings[pair.Key] = pair.Value;
            }
            else if (type == "CreateInput" && input == null && JsonUtil.GetString(data, "sceneName") == SceneName)
            {
                Inputs[name] = new ObsInput { Kind = JsonUtil.GetString(data, "inputKind"), Scene = SceneName, Settings = JsonUtil.GetObject(data, "inputSettings") };
                result = new Dictionary<string, object> { { "inputUuid", Guid.NewGuid().ToString() }, { "sceneItemId", Inputs.Count } };
            }
            else code = type == "CreateInput" && input != null ? 601 : 600;
            response["requestStatus"] = code == 100
                ? new Dictionary<string, object> { { "result", true }, { "code", 100 } }
                : new Dictionary<string, object> { { "result", false }, { "code", code }, { "comment", code == 601 ? "A source already exists by that input name." : "No source was found by the name of `" + name + "`." } };
            if (result != null) response["responseData"] = result;
        }

        private static void Send(NetworkStream stream, int op, Dictionary<string, object> data)
        {
            WriteFrame(stream, 0x81, Encoding.UTF8.GetBytes(JsonUtil.Stringify(new Dictionary<string, object> { { "op", op }, { "d", data } })));
        }

        private static void WriteFrame(NetworkStream stream, byte first, byte[] payload)
        {
            var frame = new List<byte> { first };
            if (payload.Length < 126) frame.Add((byte)payload.Length);
            else { frame.Add(126); frame.Add((byte)(payload.Length >> 8)); frame.Add((byte)payload.Length); }
            frame.AddRange(payload);
            stream.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// One text message from the client (its frames are masked); null once it closes.
        /// </summary>
        private static Dictionary<string, object> Receive(NetworkStream stream)
        {
            var message = new List<byte>();
            while (true)
            {
                byte[] head = ReadExactly(stream, 2);
                long length = head[1] & 0x7F;
                if (length == 126) { byte[] ext = ReadExactly(stream, 2); length = (ext[0] << 8) | ext[1]; }
                else if (length == 127) { byte[] ext = ReadExactly(stream, 8); length = 0; foreach (byte b in ext) length = (length << 8) | b; }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : new byte[4];
                byte[] payload = ReadExactly(stream, (int)length);
                for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if ((head[0] & 0x0F) == 8) return null;
                message.AddRange(payload);
                if ((head[0] & 0x80) != 0) return JsonUtil.Object(Encoding.UTF8.GetString(message.ToArray()));
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0) throw new IOException("closed");
                read += n;
            }
            return data;
        }

        private static string Base64Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }

    internal sealed class ObsInput
    {
        public string Kind;
        public string Scene;
        public Dictionary<string, object> Settings;
    }
}
