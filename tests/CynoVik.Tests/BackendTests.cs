using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The client's CynoVikApi and StarWebSocket against the backend stand-in and its seed.
    [Collection("backend")]
    public class BackendTests
    {
        internal const string LinkedUserId = "301234567890123456";
        internal const string DemoUserId = "309876543210987654";
        internal const string Northwind = "900000000000000001";
        internal const string Harbor = "900000000000000002";
        private readonly BackendHost host;

        public BackendTests(BackendHost host)
        {
            this.host = host;
        }

        private string SignInByLink()
        {
            return SignInByLink(host.Url);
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
        public void DesktopLinkCompletesOnceItsLoginUrlIsOpened()
        {
            Dictionary<string, object> me = new CynoVikApi(host.Url, SignInByLink()).GetMe();
            Assert.Equal(LinkedUserId, JsonUtil.GetString(JsonUtil.GetObject(me, "user"), "id"));
        }

        [Fact]
        public void DemoSessionSeesItsGuildsAndAView()
        {
            Dictionary<string, object> demo = new CynoVikApi(host.Url, null).CreateDemoSession();
            Assert.Equal("Demo Operator", JsonUtil.GetString(JsonUtil.GetObject(demo, "user"), "globalName"));
            CynoVikApi api = new CynoVikApi(host.Url, JsonUtil.GetString(demo, "token"));
            Assert.Equal("demo-operator", JsonUtil.GetString(JsonUtil.GetObject(api.GetMe(), "user"), "username"));

            List<GuildInfo> guilds = api.GetGuilds();
            Assert.Equal(new[] { "Northwind Wing", "Harbor Control", "Demo Squadron" }, guilds.Select(g => g.Name));
            // The shard subscription stand-in answers inactive: premium capabilities are off.
            Assert.False(guilds[1].ShardActive);
            Assert.False(guilds[1].ShardCapabilities.OwnerApiKeys);

            GuildView view = api.GetGuildView(Harbor);
            Assert.Equal("Harbor Control", view.GuildName);
            Assert.False(view.IsAdmin);
            Assert.StartsWith("udp://127.0.0.1:", view.UdpVoiceEndpoint);
            Assert.Equal(new[] { "Tower", "Ground" }, view.Nets.Select(n => n.Name));
            Assert.True(view.Nets.All(n => n.Assigned && n.CanTransmit));
            Assert.True(view.ShardFeatures.OrgLinkEnabled);
        }

        [Fact]
        public void AdminsAddRenameAndRemoveNetsAndErrorsReadAsTheClientShowsThem()
        {
            CynoVikApi admin = new CynoVikApi(host.Url, SignInByLink());
            admin.AddNet(Northwind, "Tanker");
            NetInfo added = admin.GetGuildView(Northwind).Nets.Single(n => n.Name == "Tanker");
            admin.RenameNet(Northwind, added.Id, "Refuel");
            Assert.Equal("Refuel", admin.GetGuildView(Northwind).Nets.Single(n => n.Id == added.Id).Name);
            admin.RemoveNet(Northwind, added.Id);
            Assert.DoesNotContain(admin.GetGuildView(Northwind).Nets, n => n.Id == added.Id);

            CynoVikApiException denied = Assert.Throws<CynoVikApiException>(() => new CynoVikApi(host.Url, DemoToken()).AddNet(Northwind, "Mine"));
            Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
            Assert.Equal("Only guild admins can edit nets.", denied.Message);
            CynoVikApiException expired = Assert.Throws<CynoVikApiException>(() => new CynoVikApi(host.Url, "not-a-session").GetGuilds());
            Assert.Equal(HttpStatusCode.Unauthorized, expired.StatusCode);
            Assert.Equal("Your CynoVik session is missing or has expired. Sign in again.", expired.Message);
        }

        [Fact]
        public void ControlJoinPttAndVoiceReachTheOtherMemberOfTheNet()
        {
            Assert.ThrowsAny<Exception>(() => new StarWebSocket().Connect(host.Url, "not-a-session"));
            using (Peer falcon = new Peer(host.Url, SignInByLink(), "control", "Falcon"))
            using (Peer demo = new Peer(host.Url, DemoToken(), "control", "Demo"))
            using (Peer falconVoice = new Peer(host.Url + "/", falcon.Token, "voice", "Falcon"))
            using (Peer demoVoice = new Peer(host.Url + "/api/v1/network/events", demo.Token, "voice", "Demo"))
            {
                Dictionary<string, object> joined = falcon.Next("joined");
                Assert.Equal(LinkedUserId, JsonUtil.GetString(JsonUtil.GetObject(joined, "user"), "id"));
                Dictionary<string, object> view = JsonUtil.GetObject(joined, "view");
                Assert.Equal("Northwind Wing", JsonUtil.GetString(view, "guildName"));
                Assert.Equal(new[] { "Command", "Flight", "Logistics" }, JsonUtil.GetArray(view, "nets").Select(n => JsonUtil.GetString(JsonUtil.AsObject(n), "name")));
                demo.Next("joined");
                falconVoice.Next("voice.ready");
                demoVoice.Next("voice.ready");

                // Demo is on net 1 only: what Falcon does on net 2 does not reach it.
                falcon.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":2,\"active\":true}");
                falcon.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":1,\"active\":true}");
                Dictionary<string, object> ptt = demo.Next("ptt.state");
                Assert.Equal(1, JsonUtil.GetInt(ptt, "netId"));
                Assert.Equal(LinkedUserId, JsonUtil.GetString(ptt, "senderId"));
                Assert.Equal("Falcon", JsonUtil.GetString(ptt, "name"));
                Assert.True(JsonUtil.GetBool(ptt, "active"));

                byte[] pcm = Enumerable.Range(0, PcmAudioPacket.FrameBytes).Select(i => (byte)i).ToArray();
                Assert.True(falconVoice.Socket.SendBinary(PcmAudioPacket.BuildClientPacket(2, 6, pcm, pcm.Length)));
                Assert.True(falconVoice.Socket.SendBinary(PcmAudioPacket.BuildClientPacket(1, 7, pcm, pcm.Length)));
                Assert.True(falconVoice.Socket.SentBinaryFrame);
                byte[] envelope;
                Assert.True(demoVoice.Binaries.TryTake(out envelope, 5000));
                Assert.True(PcmAudioPacket.IsServerEnvelope(envelope));
                Assert.Equal(1, envelope[0]);
                Assert.Equal("00" + LinkedUserId, System.Text.Encoding.ASCII.GetString(envelope, 1, 20));
                Assert.Equal(7, PcmAudioPacket.ServerSequence(envelope));
                Assert.Equal(pcm, PcmAudioPacket.ReadServerPcm(envelope));
                Assert.True(demoVoice.Socket.HasConfirmedActivity);

                // An admin's disconnect closes the operator's sockets with the reason.
                falcon.Socket.SendText("{\"type\":\"admin.disconnect\",\"userId\":\"" + DemoUserId + "\"}");
                Assert.Equal("Disconnected by a guild admin.", JsonUtil.GetString(demo.Next("disconnect"), "reason"));
                string reason;
                Assert.True(demoVoice.Closes.TryTake(out reason, 5000));
                Assert.Equal("Disconnected by a guild admin.", reason);
                Assert.False(demoVoice.Socket.IsOpen);
            }
        }

        internal sealed class Peer : IDisposable
        {
            public readonly StarWebSocket Socket = new StarWebSocket();
            public readonly string Token;
            public readonly BlockingCollection<byte[]> Binaries = new BlockingCollection<byte[]>();
            public readonly BlockingCollection<string> Closes = new BlockingCollection<string>();
            private readonly BlockingCollection<Dictionary<string, object>> texts = new BlockingCollection<Dictionary<string, object>>();

            public Peer(string url, string token, string mode, string name, string guildId = Northwind, bool orgLink = false)
            {
                Token = token;
                Socket.TextReceived += text => texts.Add(JsonUtil.Object(text));
                Socket.BinaryReceived += Binaries.Add;
                Socket.Closed += Closes.Add;
                Socket.Connect(url, token);
                Socket.SendTextBlocking(PcmAudioPacket.HandshakeJson());
                Socket.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + guildId + "\",\"displayName\":\"" + name + "\",\"mode\":\"" + mode + "\"" + (orgLink ? ",\"orgLink\":true" : "") + "}");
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
