using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The WPF window's Org Link jobs on the backend stand-in: Falcon, of Northwind, finds Harbor's
    // Org Link (GetOrgLinks, as ConnectOrgLinks does), joins it on its control endpoint with
    // orgLink set, and talks with Harbor's members on that one net.
    [Collection("backend")]
    public class OrgLinkTests
    {
        private readonly BackendHost host;

        public OrgLinkTests(BackendHost host)
        {
            this.host = host;
        }

        [Fact]
        public void AGuestJoinsTheOrgLinkItFindsAndSeesOnlyTheLinkedNet()
        {
            string falcon = BackendTests.SignInByLink(host.Url);
            OrgLinkInfo link = new CynoVikApi(host.Url, falcon).GetOrgLinks().OrgLinks.Single();
            Assert.Equal("Harbor Control - Tower", link.ToString());
            Assert.Equal(host.Url, link.ControlEndpoint);
            // Harbor's own members have no link to offer them.
            Assert.Empty(new CynoVikApi(host.Url, BackendTests.DemoToken(host.Url)).GetOrgLinks().OrgLinks);

            // A guest comes in only through Org Link.
            using (BackendTests.Peer plain = new BackendTests.Peer(link.ControlEndpoint, falcon, "control", "Falcon", link.GuildId))
            {
                Assert.Equal("You are not a member of this guild.", JsonUtil.GetString(plain.Next("error"), "message"));
            }
            using (BackendTests.Peer guest = new BackendTests.Peer(link.ControlEndpoint, falcon, "control", "Falcon", link.GuildId, true))
            {
                Dictionary<string, object> view = JsonUtil.GetObject(guest.Next("joined"), "view");
                Dictionary<string, object> net = JsonUtil.AsObject(JsonUtil.GetArray(view, "nets").Single());
                Assert.Equal(link.NetUid, JsonUtil.GetString(net, "uid"));
                Assert.True(JsonUtil.GetBool(net, "orgLink") && JsonUtil.GetBool(net, "canTransmit") && JsonUtil.GetBool(net, "readOnlyAssignment"));
                Dictionary<string, object> session = JsonUtil.GetObject(view, "orgLink");
                Assert.True(JsonUtil.GetBool(session, "active"));
                Assert.Equal(link.NetId, JsonUtil.GetInt(session, "netId"));
                Assert.False(JsonUtil.GetBool(view, "isAdmin"));
            }
        }

        [Fact]
        public void PttAndVoiceCrossBetweenTheGuestAndTheHostsMembersOnTheLinkedNet()
        {
            string falcon = BackendTests.SignInByLink(host.Url);
            string demo = BackendTests.DemoToken(host.Url);
            OrgLinkInfo link = new CynoVikApi(host.Url, falcon).GetOrgLinks().OrgLinks.Single();
            using (BackendTests.Peer guest = new BackendTests.Peer(link.ControlEndpoint, falcon, "control", "Falcon", link.GuildId, true))
            using (BackendTests.Peer member = new BackendTests.Peer(host.Url, demo, "control", "Demo", link.GuildId))
            using (BackendTests.Peer guestVoice = new BackendTests.Peer(link.ControlEndpoint, falcon, "voice", "Falcon", link.GuildId, true))
            using (BackendTests.Peer memberVoice = new BackendTests.Peer(host.Url, demo, "voice", "Demo", link.GuildId))
            using (UdpVoiceTransport guestUdp = new UdpVoiceTransport())
            {
                guest.Next("joined");
                member.Next("joined");
                guestVoice.Next("voice.ready");
                memberVoice.Next("voice.ready");
                guest.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":" + link.NetId + ",\"active\":true}");
                Assert.Equal(BackendTests.LinkedUserId, JsonUtil.GetString(member.Next("ptt.state"), "senderId"));

                // Guest to member over WebSocket (PCM).
                byte[] pcm = Enumerable.Range(0, PcmAudioPacket.FrameBytes).Select(i => (byte)i).ToArray();
                Assert.True(guestVoice.Socket.SendBinary(PcmAudioPacket.BuildClientPacket(link.NetId, 3, pcm, pcm.Length)));
                byte[] envelope;
                Assert.True(memberVoice.Binaries.TryTake(out envelope, 5000));
                Assert.Equal("00" + BackendTests.LinkedUserId, Encoding.ASCII.GetString(envelope, 1, 20));
                Assert.Equal(pcm, PcmAudioPacket.ReadServerPcm(envelope));

                // Member to guest over UDP (Opus); Harbor's other net stays out of the link.
                BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
                guestUdp.BinaryReceived += received.Add;
                guestUdp.Connect(link.UdpVoiceEndpoint, falcon, link.GuildId, BackendTests.LinkedUserId, "Falcon", new List<int> { link.NetId }, true);
                byte[] opus = { 0xF8, 0xFF, 0xFE };
                Assert.True(memberVoice.Socket.SendBinary(OpusAudioPacket.BuildClientPacket(2, 4, opus, opus.Length)));
                Assert.True(memberVoice.Socket.SendBinary(OpusAudioPacket.BuildClientPacket(link.NetId, 5, opus, opus.Length)));
                Assert.True(received.TryTake(out envelope, 5000));
                Assert.True(OpusAudioPacket.IsServerEnvelope(envelope));
                Assert.Equal(link.NetId, envelope[0]);
                Assert.Equal("00" + BackendTests.DemoUserId, Encoding.ASCII.GetString(envelope, 1, 20));
                Assert.Equal(5, OpusAudioPacket.ServerSequence(envelope));
            }
        }
    }
}
