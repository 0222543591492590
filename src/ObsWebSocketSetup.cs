/*
 * Connects to an OBS WebSocket server, completes the hello/identify handshake (answering the
 * password challenge when the server asks for one), picks a scene, and then creates or updates a
 * browser source that shows the overlay URL. The whole exchange uses one ClientWebSocket and one
 * 10-second cancellation token. Each request carries a fresh id, and the reader skips any message
 * that is not the matching response. A failed request throws InvalidOperationException with OBS's
 * status code in Data["code"], and InputExistsAsync reads that code to tell a missing source from
 * a real error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CynoVik.Client
{
    internal static class ObsWebSocketSetup
    {
        public static string Setup(ObsWebSocketSetupOptions options)
        {
            // GetAwaiter().GetResult() blocks the caller and rethrows the original exception
            // rather than wrapping it in AggregateException.
            return SetupAsync(options).GetAwaiter().GetResult();
        }

        private static async Task<string> SetupAsync(ObsWebSocketSetupOptions options)
        {
            if (options == null) throw new InvalidOperationException("OBS setup options are missing.");
            string webSocketUrl = ClientConfig.CleanObsWebSocketUrl(options.WebSocketUrl);
            Uri uri;
            if (!Uri.TryCreate(webSocketUrl, UriKind.Absolute, out uri)) throw new InvalidOperationException("OBS WebSocket URL is invalid.");
            if (String.IsNullOrWhiteSpace(options.BrowserUrl)) throw new InvalidOperationException("Streamer overlay URL is missing.");

            // The 10-second budget covers the connect, the handshake and every request together,
            // so a slow server can be cancelled partway through the sequence.
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (var ws = new System.Net.WebSockets.ClientWebSocket())
            {
                await ws.ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                // OBS sends op 0 (Hello) first. It carries the server's rpcVersion and, only when
                // a password is set, an authentication object with a salt and a challenge.
                Dictionary<string, object> hello = await ReceiveJsonAsync(ws, cts.Token).ConfigureAwait(false);
                if (JsonUtil.GetInt(hello, "op") != 0) throw new InvalidOperationException("OBS did not send the expected hello packet.");
                Dictionary<string, object> helloData = JsonUtil.AsObject(JsonUtil.GetValue(hello, "d"));
                Dictionary<string, object> authInfo = JsonUtil.AsObject(JsonUtil.GetValue(helloData, "authentication"));
                // Math.Max keeps the identify rpcVersion at 1 or higher when the hello reports 0
                // or less.
                var identifyData = new Dictionary<string, object> { { "rpcVersion", Math.Max(1, JsonUtil.GetInt(helloData, "rpcVersion")) } };
                if (authInfo != null)
                {
                    string password = options.Password ?? "";
                    // The dedicated exception type lets a caller ask the user for a password
                    // instead of treating this as a general failure.
                    if (password.Length == 0) throw new ObsWebSocketPasswordRequiredException();
                    identifyData["authentication"] = BuildObsAuthentication(password, JsonUtil.GetString(authInfo, "salt"), JsonUtil.GetString(authInfo, "challenge"));
                }
                await SendJsonAsync(ws, new Dictionary<string, object> { { "op", 1 }, { "d", identifyData } }, cts.Token).ConfigureAwait(false);
                // Waits for op 2 (Identified) and drops anything else. If the server closes the
                // socket instead, ReceiveJsonAsync throws the "closed" error.
                Dictionary<string, object> identified = await ReceiveUntilOpAsync(ws, 2, cts.Token).ConfigureAwait(false);
                if (JsonUtil.GetInt(identified, "op") != 2) throw new InvalidOperationException("OBS did not accept the WebSocket session.");

                Dictionary<string, object> sceneList = await SendRequestAsync(ws, "GetSceneList", null, cts.Token).ConfigureAwait(false);
                Dictionary<string, object> sceneData = JsonUtil.AsObject(JsonUtil.GetValue(sceneList, "responseData"));
                string sceneName = JsonUtil.GetString(sceneData, "currentProgramSceneName");
                // Falls back to the first listed scene that has a non-empty name when there is no
                // current program scene.
                if (sceneName.Length == 0) sceneName = FirstSceneName(sceneData);
                if (sceneName.Length == 0) throw new InvalidOperationException("OBS has no scene to attach the overlay to.");

                // Dimensions are clamped before they are sent. For example, a width of 100 becomes
                // 320, a width of 10000 becomes 7680, and an unset height of 0 becomes 180.
                var settings = new Dictionary<string, object>
                {
                    { "url", options.BrowserUrl },
                    { "width", Clamp(options.Width, 320, 7680) },
                    { "height", Clamp(options.Height, 180, 4320) },
                    { "shutdown", false },
                    { "restart_when_active", true },
                    { "reroute_audio", false }
                };
                bool exists = await InputExistsAsync(ws, options.SourceName, cts.Token).ConfigureAwait(false);
                if (exists)
                {
                    // With overlay set to true, OBS merges these settings into the source's
                    // existing ones. The existing source stays where it is, and sceneName only
                    // appears in the returned message.
                    await SendRequestAsync(ws, "SetInputSettings", new Dictionary<string, object> { { "inputName", options.SourceName }, { "inputSettings", settings }, { "overlay", true } }, cts.Token).ConfigureAwait(false);
                    return "Updated OBS browser source '" + options.SourceName + "' in scene '" + sceneName + "'.";
                }
                // A new source is added to the chosen scene and enabled straight away.
                await SendRequestAsync(ws, "CreateInput", new Dictionary<string, object>
                {
                    { "sceneName", sceneName },
                    { "inputName", options.SourceName },
                    { "inputKind", "browser_source" },
                    { "inputSettings", settings },
                    { "sceneItemEnabled", true }
                }, cts.Token).ConfigureAwait(false);
                return "Created OBS browser source '" + options.SourceName + "' in scene '" + sceneName + "'.";
            }
        }

        /// <summary>
        /// Probes for the source by asking for its settings. A successful reply means the source
        /// exists.
        /// </summary>
        private static async Task<bool> InputExistsAsync(System.Net.WebSockets.ClientWebSocket ws, string sourceName, System.Threading.CancellationToken token)
        {
            try
            {
                await SendRequestAsync(ws, "GetInputSettings", new Dictionary<string, object> { { "inputName", sourceName } }, token).ConfigureAwait(false);
                return true;
            }
            // Only OBS's "no such input" answer (code 600) means absent; any other failure stands.
            catch (InvalidOperationException ex) when (ex.Data["code"] as int? == 600) { return false; }
        }

        /// <summary>
        /// Sends an op 6 request tagged with a unique id, then reads messages until an op 7
        /// response with the same id arrives. Events and other responses in between are discarded.
        /// </summary>
        private static async Task<Dictionary<string, object>> SendRequestAsync(System.Net.WebSockets.ClientWebSocket ws, string requestType, Dictionary<string, object> requestData, System.Threading.CancellationToken token)
        {
            // The "N" format gives 32 hex digits without hyphens.
            string id = "cynovik-" + Guid.NewGuid().ToString("N");
            var payload = new Dictionary<string, object>
            {
                { "requestType", requestType },
                { "requestId", id }
            };
            if (requestData != null) payload["requestData"] = requestData;
            var message = new Dictionary<string, object> { { "op", 6 }, { "d", payload } };
            await SendJsonAsync(ws, message, token).ConfigureAwait(false);
            while (true)
            {
                Dictionary<string, object> incoming = await ReceiveJsonAsync(ws, token).ConfigureAwait(false);
                if (JsonUtil.GetInt(incoming, "op") != 7) continue;
                Dictionary<string, object> data = JsonUtil.AsObject(JsonUtil.GetValue(incoming, "d"));
                if (!String.Equals(JsonUtil.GetString(data, "requestId"), id, StringComparison.Ordinal)) continue;
                Dictionary<string, object> status = JsonUtil.AsObject(JsonUtil.GetValue(data, "requestStatus"));
                // A response without a requestStatus object counts as success and is returned
                // as-is.
                if (status != null && !JsonUtil.GetBool(status, "result"))
                {
                    string comment = JsonUtil.GetString(status, "comment");
                    // Falls back to naming the request type when OBS gives no comment.
                    if (comment.Length == 0) comment = "OBS request failed: " + requestType;
                    InvalidOperationException failed = new InvalidOperationException(comment);
                    // InputExistsAsync catches the exception only when this stored code is 600.
                    failed.Data["code"] = JsonUtil.GetInt(status, "code");
                    throw failed;
                }
                return data;
            }
        }

        /// <summary>
        /// Blocks until a message with the given op arrives, dropping every other message. Only the
        /// shared token can end the wait early.
        /// </summary>
        private static async Task<Dictionary<string, object>> ReceiveUntilOpAsync(System.Net.WebSockets.ClientWebSocket ws, int op, System.Threading.CancellationToken token)
        {
            while (true)
            {
                Dictionary<string, object> message = await ReceiveJsonAsync(ws, token).ConfigureAwait(false);
                if (JsonUtil.GetInt(message, "op") == op) return message;
            }
        }

        private static async Task SendJsonAsync(System.Net.WebSockets.ClientWebSocket ws, Dictionary<string, object> message, System.Threading.CancellationToken token)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtil.Stringify(message));
            // The whole JSON text goes out as one text frame, with endOfMessage set to true.
            await ws.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        }

        private static async Task<Dictionary<string, object>> ReceiveJsonAsync(System.Net.WebSockets.ClientWebSocket ws, System.Threading.CancellationToken token)
        {
            // Fragments build up here until EndOfMessage, so a reply larger than the 8192-byte
            // buffer is still read whole.
            var bytes = new List<byte>();
            byte[] buffer = new byte[8192];
            while (true)
            {
                System.Net.WebSockets.WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                // A close frame at any point turns into an exception, so the callers' loops never
                // spin on a dead socket.
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) throw new InvalidOperationException("OBS WebSocket closed.");
                for (int i = 0; i < result.Count; i++) bytes.Add(buffer[i]);
                if (result.EndOfMessage) break;
                // The size check runs after each non-final fragment, so a message is rejected once
                // more than 1,048,576 bytes arrive without its end.
                if (bytes.Count > 1048576) throw new InvalidOperationException("OBS WebSocket message was too large.");
            }
            // Decoding the full byte array at once keeps multi-byte UTF-8 characters intact when
            // they are split across fragments.
            Dictionary<string, object> parsed = JsonUtil.Object(Encoding.UTF8.GetString(bytes.ToArray()));
            if (parsed == null) throw new InvalidOperationException("OBS returned invalid JSON.");
            return parsed;
        }

        /// <summary>
        /// Two rounds of SHA-256 and Base64: first the password plus salt, then that result plus
        /// the challenge. The password itself is never sent.
        /// </summary>
        private static string BuildObsAuthentication(string password, string salt, string challenge)
        {
            string secret = Base64Sha256(password + salt);
            return Base64Sha256(secret + challenge);
        }

        private static string Base64Sha256(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            { return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))); }
        }

        /// <summary>
        /// Returns "" when no scene has a non-empty name, which the caller treats as having no
        /// scene to use.
        /// </summary>
        private static string FirstSceneName(Dictionary<string, object> sceneData)
        {
            foreach (object item in JsonUtil.GetArray(sceneData, "scenes"))
            {
                Dictionary<string, object> scene = JsonUtil.AsObject(item);
                string name = JsonUtil.GetString(scene, "sceneName");
                if (name.Length > 0) return name;
            }
            return "";
        }

        /// <summary>
        /// Values below min return min, values above max return max, and everything else passes
        /// through. For example, Clamp(5000, 180, 4320) returns 4320.
        /// </summary>
        private static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
    }

    /// <summary>
    /// Width and Height default to 0, which the clamp turns into 320 by 180. An empty Password only
    /// causes an error when the server asks for authentication.
    /// </summary>
    internal sealed class ObsWebSocketSetupOptions
    {
        public string WebSocketUrl = "";
        public string Password = "";
        public string BrowserUrl = "";
        public string SourceName = "";
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Deriving from InvalidOperationException lets general handlers still catch it, while callers
    /// can single out the missing-password case.
    /// </summary>
    internal sealed class ObsWebSocketPasswordRequiredException : InvalidOperationException
    {
        public ObsWebSocketPasswordRequiredException()
            : base("OBS WebSocket requires a password.")
        {
        }
    }
}
