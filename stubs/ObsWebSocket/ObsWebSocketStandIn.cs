// Stand-in for OBS Studio's WebSocket server (obs-websocket 5, RPC version 1), compiled into
// the tests, on a plain TCP socket (Mono's HttpListener has no server WebSockets). It answers
// what ObsWebSocketSetup sends: Hello / Identify / Identified, with the password challenge when
// it is given one (a wrong answer closes with 4009 as OBS does), and the requests GetSceneList,
// GetInputSettings, SetInputSettings and CreateInput against one scene and the inputs it holds
// in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CynoVik.Client;

namespace CynoVik.Tests
{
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
            LocalHttpServer.StartAcceptLoop(listener, "OBS stand-in", client =>
            {
                // A failed session ends that session only, never the test host.
                using (client) try { Session(client.GetStream()); } catch (Exception) { }
            });
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            listener.Stop();
        }

        private void Session(NetworkStream stream)
        {
            stream.ReadTimeout = 10000;
            WebSocket ws = LocalHttpServer.AcceptWebSocket(stream, LocalHttpServer.ReadRequestHead(stream));
            string salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            string challenge = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            var hello = new Dictionary<string, object> { { "obsWebSocketVersion", "5.5.0" }, { "rpcVersion", 1 } };
            if (password != null) hello["authentication"] = new Dictionary<string, object> { { "challenge", challenge }, { "salt", salt } };
            Send(ws, 0, hello);
            Dictionary<string, object> identify = JsonUtil.GetObject(Receive(ws), "d");
            if (password != null && JsonUtil.GetString(identify, "authentication") != Base64Sha256(Base64Sha256(password + salt) + challenge))
            {
                // Close code 4009, AuthenticationFailed.
                ws.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None).Wait();
                // The socket stays open until the client has read the close and hung up.
                Receive(ws);
                return;
            }
            Send(ws, 2, new Dictionary<string, object> { { "negotiatedRpcVersion", 1 } });
            while (true)
            {
                Dictionary<string, object> request = JsonUtil.GetObject(Receive(ws), "d");
                if (request == null) return;
                Dictionary<string, object> response = new Dictionary<string, object>
                {
                    { "requestType", JsonUtil.GetString(request, "requestType") },
                    { "requestId", JsonUtil.GetString(request, "requestId") }
                };
                lock (Inputs) Handle(JsonUtil.GetString(request, "requestType"), JsonUtil.GetObject(request, "requestData"), response);
                Send(ws, 7, response);
            }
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
                // OBS overlays the settings unless overlay is false.
                if (JsonUtil.GetValue(data, "overlay") as bool? == false) input.Settings.Clear();
                foreach (KeyValuePair<string, object> pair in JsonUtil.GetObject(data, "inputSettings")) input.Settings[pair.Key] = pair.Value;
            }
            else if (type == "CreateInput" && input == null && JsonUtil.GetString(data, "sceneName") == SceneName)
            {
                Inputs[name] = new ObsInput { Kind = JsonUtil.GetString(data, "inputKind"), Settings = JsonUtil.GetObject(data, "inputSettings") };
                result = new Dictionary<string, object> { { "inputUuid", Guid.NewGuid().ToString() }, { "sceneItemId", Inputs.Count } };
            }
            else code = type == "CreateInput" && input != null ? 601 : 600;
            response["requestStatus"] = code == 100
                ? new Dictionary<string, object> { { "result", true }, { "code", 100 } }
                : new Dictionary<string, object> { { "result", false }, { "code", code }, { "comment", code == 601 ? "A source already exists by that input name." : "No source was found by the name of `" + name + "`." } };
            if (result != null) response["responseData"] = result;
        }

        private static void Send(WebSocket ws, int op, Dictionary<string, object> data)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonUtil.Stringify(new Dictionary<string, object> { { "op", op }, { "d", data } }));
            ws.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// One message from the client, waiting at most 10 s; null once it closes.
        /// </summary>
        private static Dictionary<string, object> Receive(WebSocket ws)
        {
            string text = LocalHttpServer.ReceiveText(ws, new CancellationTokenSource(10000).Token);
            return text == null ? null : JsonUtil.Object(text);
        }

        private static string Base64Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }

    internal sealed class ObsInput
    {
        public string Kind;
        public Dictionary<string, object> Settings;
    }
}
