using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The client's CynoVikApi against the backend stand-in and its seed, and the sign-in and
    // control-socket helpers the other tests use.
    [Collection("backend")]
    public class BackendTests
    {
        internal const string LinkedUserId = "301234567890123456";
        internal const string DemoUserId = "309876543210987654";
        internal const string Northwind = "900000000000000001";
        private readonly BackendHost host;

        public BackendTests(BackendHost host)
        {
            this.host = host;
        }

        internal static string SignInByLink(string url)
        {
            CynoVikApi api = new CynoVikApi(url, null);
            Dictionary<string, object> link = api.CreateDesktopLink();
            string id = JsonUtil.GetString(link, "id");
            Assert.Equal("pending", JsonUtil.GetString(api.PollDesktopLink(id), "status"));
            // What the browser does with the loginUrl the client opens.
            using (WebClient browser = new WebClient()) browser.DownloadString(JsonUtil.GetString(link, "loginUrl"));
            Dictionary<string, object> done = api.PollDesktopLink(id);
            Assert.Equal("complete", JsonUtil.GetString(done, "status"));
            return JsonUtil.GetString(done, "token");
        }

        private string DemoToken()
        {
            return DemoToken(host.Url);
        }

        internal static string DemoToken(string url)
        {
            return JsonUtil.GetString(new CynoVikApi(url, null).CreateDemoSession(), "token");
        }

        [Fact]
        public void RefusedAndUnauthenticatedCallsReadAsTheClientShowsThem()
        {
            CynoVikApiException denied = Assert.Throws<CynoVikApiException>(() => new CynoVikApi(host.Url, DemoToken()).AddNet(Northwind, "Mine"));
            Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
            Assert.Equal("Only guild admins can edit nets.", denied.Message);
            CynoVikApiException expired = Assert.Throws<CynoVikApiException>(() => new CynoVikApi(host.Url, "not-a-session").GetGuilds());
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            Assert.Equal("Your CynoVik session is missing or has expired. Sign in again.", expired.Message);
            // A POST that cannot reach the server fails the same way, with the network message.
            CynoVikApiException down = Assert.Throws<CynoVikApiException>(() => new CynoVikApi("http://127.0.0.1:" + TestHome.FreePort(), null).CreateDemoSession());
            Assert.Null(down.StatusCode);
            Assert.StartsWith("Could not reach the CynoVik server.", down.Message);
        }

        internal sealed class Peer : IDisposable
        {
            public readonly StarWebSocket Socket = new StarWebSocket();
            public readonly string Token;
            public readonly BlockingCollection<byte[]> Binaries = new BlockingCollection<byte[]>();
            private readonly BlockingCollection<Dictionary<string, object>> texts = new BlockingCollection<Dictionary<string, object>>();

            public Peer(string url, string token, string mode, string name)
            {
                Token = token;
                Socket.TextReceived += text => texts.Add(JsonUtil.Object(text));
                Socket.BinaryReceived += Binaries.Add;
                Socket.Connect(url, token);
                Socket.SendTextBlocking(PcmAudioPacket.HandshakeJson());
                Socket.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + Northwind + "\",\"displayName\":\"" + name + "\",\"mode\":\"" + mode + "\"}");
            }

            public Dictionary<string, object> Next(string type)
            {
                Dictionary<string, object> message;
                while (texts.TryTake(out message, 5000))
                {
                    if (JsonUtil.GetString(message, "type") == type) return message;
                }
                throw new TimeoutException("No " + type + " message arrived.");
            }

            public void Dispose()
            {
                Socket.Dispose();
            }
        }
    }
}
