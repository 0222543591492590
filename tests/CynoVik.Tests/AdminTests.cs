using System;
using System.Collections.Generic;
using System.Linq;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The admin tab's messages (as the WPF window sends them) from an admin's control socket,
    // as the stand-in answers the admin and a second operator sees them.
    [Collection("backend")]
    public class AdminTests
    {
        private readonly BackendHost host;

        public AdminTests(BackendHost host)
        {
            this.host = host;
        }

        [Fact]
        public void AssignAndUnassignShowInTheAdminStateAndTheOperatorsView()
        {
            AdminAndOperator((falcon, demo) =>
            {
                // Net 3 is Logistics, which Demo is not on.
                foreach (bool assign in new[] { true, false })
                {
                    falcon.Socket.SendText("{\"type\":\"admin." + (assign ? "assign" : "unassign") + "\",\"userId\":\"" + BackendTests.DemoUserId + "\",\"netId\":3}");
                    Until(falcon, "admin.state", m =>
                    {
                        Dictionary<string, object> state = JsonUtil.GetObject(m, "state");
                        // States sent before Demo joined do not list Demo yet.
                        Dictionary<string, object> user = Items(state, "users").FirstOrDefault(u => JsonUtil.GetString(u, "userId") == BackendTests.DemoUserId);
                        if (user == null) return false;
                        Dictionary<string, object> logistics = Items(state, "channels").Single(c => JsonUtil.GetInt(c, "id") == 3);
                        bool listed = JsonUtil.GetArray(logistics, "userIds").Contains(BackendTests.DemoUserId);
                        Assert.Equal(listed, JsonUtil.IntList(JsonUtil.GetArray(user, "assignedNetIds")).Contains(3));
                        return listed == assign;
                    });
                    Until(demo, "config", m => JsonUtil.GetBool(Items(JsonUtil.GetObject(m, "view"), "nets").Single(n => JsonUtil.GetInt(n, "id") == 3), "assigned") == assign);
                }
            });
        }

        [Fact]
        public void AcarsReachesTheOperatorsAndTellsTheSenderHowMany()
        {
            AdminAndOperator((falcon, demo) =>
            {
                falcon.Socket.SendText(JsonUtil.Stringify(new Dictionary<string, object> { { "type", "admin.acars.send" }, { "text", "Tanker on station" }, { "durationMs", 9000 } }));
                Dictionary<string, object> alert = demo.Next("acars.alert");
                Assert.Equal("Tanker on station", JsonUtil.GetString(alert, "text"));
                Assert.Equal("Falcon", JsonUtil.GetString(alert, "senderName"));
                Assert.Equal(9000, JsonUtil.GetInt(alert, "durationMs"));
                Assert.Equal(1, JsonUtil.GetInt(falcon.Next("admin.acars.sent"), "routed"));

                // Sent to a net, it reaches only that net's operators: nobody else is on Logistics.
                falcon.Socket.SendText("{\"type\":\"admin.acars.send\",\"text\":\"Logistics only\",\"netId\":3}");
                Assert.Equal(0, JsonUtil.GetInt(falcon.Next("admin.acars.sent"), "routed"));
                // An operator who is not an admin cannot send one.
                demo.Socket.SendText("{\"type\":\"admin.acars.send\",\"text\":\"Hello\"}");
                Assert.Equal("Only guild admins can do that.", JsonUtil.GetString(demo.Next("admin.error"), "message"));
            });
        }

        // Falcon (a Northwind admin) and Demo (an operator on its net 1), both joined.
        private void AdminAndOperator(Action<BackendTests.Peer, BackendTests.Peer> test)
        {
            using (BackendTests.Peer falcon = new BackendTests.Peer(host.Url, BackendTests.SignInByLink(host.Url), "control", "Falcon"))
            using (BackendTests.Peer demo = new BackendTests.Peer(host.Url, BackendTests.DemoToken(host.Url), "control", "Demo"))
            {
                falcon.Next("joined");
                demo.Next("joined");
                test(falcon, demo);
            }
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> parent, string key)
        {
            return JsonUtil.GetArray(parent, key).Select(JsonUtil.AsObject);
        }

        // The first message of the type that matches; earlier ones (sent before the change) are
        // skipped, and Next gives up after 5 s without one.
        private static void Until(BackendTests.Peer peer, string type, Func<Dictionary<string, object>, bool> match)
        {
            while (!match(peer.Next(type))) { }
        }
    }
}
