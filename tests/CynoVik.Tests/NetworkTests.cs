using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // What the WPF window's network jobs rely on from a control socket on the backend stand-in.
    [Collection("backend")]
    public class NetworkTests
    {
        private const string DemoSquadron = "900000000000000003";
        private readonly BackendHost host;

        public NetworkTests(BackendHost host)
        {
            this.host = host;
        }

        private static Dictionary<string, object> Net(Dictionary<string, object> message, int netId)
        {
            return JsonUtil.GetArray(JsonUtil.GetObject(message, "view"), "nets").Select(JsonUtil.AsObject).Single(n => JsonUtil.GetInt(n, "id") == netId);
        }

        [Fact]
        public void AnAssignmentReachesTheOperatorAsAFreshViewAndItsPttFollows()
        {
            using (BackendTests.Peer admin = new BackendTests.Peer(host.Url, BackendTests.SignInByLink(host.Url), "control", "Falcon"))
            using (BackendTests.Peer demo = new BackendTests.Peer(host.Url, BackendTests.DemoToken(host.Url), "control", "Demo"))
            {
                admin.Next("joined");
                Assert.False(JsonUtil.GetBool(Net(demo.Next("joined"), 2), "assigned"));
                admin.Socket.SendText("{\"type\":\"admin.assign\",\"userId\":\"" + BackendTests.DemoUserId + "\",\"netId\":2}");
                try
                {
                    Dictionary<string, object> flight = Net(demo.Next("config"), 2);
                    Assert.True(JsonUtil.GetBool(flight, "assigned") && JsonUtil.GetBool(flight, "canTransmit"));
                    Assert.Contains(BackendTests.DemoUserId, JsonUtil.GetArray(flight, "members").Select(m => JsonUtil.GetString(JsonUtil.AsObject(m), "userId")));
                    admin.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":2,\"active\":true}");
                    Assert.Equal(2, JsonUtil.GetInt(demo.Next("ptt.state"), "netId"));
                }
                finally
                {
                    admin.Socket.SendText("{\"type\":\"admin.unassign\",\"userId\":\"" + BackendTests.DemoUserId + "\",\"netId\":2}");
                }
                Assert.False(JsonUtil.GetBool(Net(demo.Next("config"), 2), "assigned"));
            }
        }

        [Fact]
        public void AFailedJoinSaysWhyBeforeTheSocketClosesWithTheSameReason()
        {
            BlockingCollection<string> events = new BlockingCollection<string>();
            using (StarWebSocket socket = new StarWebSocket())
            {
                socket.TextReceived += text => events.Add(JsonUtil.GetString(JsonUtil.Object(text), "type") + ": " + JsonUtil.GetString(JsonUtil.Object(text), "message"));
                socket.Closed += reason => events.Add("closed: " + reason);
                socket.Connect(host.Url, BackendTests.SignInByLink(host.Url));
                socket.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + DemoSquadron + "\",\"displayName\":\"Falcon\",\"mode\":\"control\"}");
                string first, second;
                Assert.True(events.TryTake(out first, 5000));
                Assert.Equal("error: You are not a member of this guild.", first);
                Assert.True(events.TryTake(out second, 5000));
                Assert.Equal("closed: You are not a member of this guild.", second);
            }
        }
    }
}
