using System.Collections.Generic;
using System.Linq;
using System.Net;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The Shard Controls tab's requests, as the WPF window sends them on its control socket,
    // against the backend stand-in: keys, launch links and the shard's settings.
    [Collection("backend")]
    public class ShardControlsTests
    {
        private readonly BackendHost host;

        public ShardControlsTests(BackendHost host)
        {
            this.host = host;
        }

        private void SetSubscription(bool entitled)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(host.Url + "/test/guilds/" + BackendTests.Northwind + "/subscription", "{\"entitled\":" + (entitled ? "true" : "false") + "}");
            }
        }

        private BackendTests.Peer Admin()
        {
            BackendTests.Peer falcon = new BackendTests.Peer(host.Url, BackendTests.SignInByLink(host.Url), "control", "Falcon");
            falcon.Next("joined");
            return falcon;
        }

        private static Dictionary<string, object> Ask(BackendTests.Peer peer, string answer, params object[] fields)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            for (int i = 0; i < fields.Length; i += 2) request[(string)fields[i]] = fields[i + 1];
            peer.Socket.SendText(JsonUtil.Stringify(request));
            return peer.Next(answer);
        }

        // What SaveShardFeatureSettings sends.
        private static Dictionary<string, object> SaveFeatures(BackendTests.Peer peer, string answer, bool globalPtt, bool acars, bool publicNet, string name, params string[] roleIds)
        {
            Dictionary<string, object> features = new Dictionary<string, object>
            {
                { "globalPttEnabled", globalPtt },
                { "acarsEnabled", acars },
                { "publicNet", new Dictionary<string, object> { { "enabled", publicNet }, { "name", name }, { "roleIds", roleIds } } }
            };
            return Ask(peer, answer, "type", "admin.shardConfig.save", "features", features);
        }

        private static Dictionary<string, object> Entry(Dictionary<string, object> list, string field, string id)
        {
            return JsonUtil.GetArray(list, field).Select(JsonUtil.AsObject).SingleOrDefault(k => JsonUtil.GetString(k, "id") == id);
        }

        [Fact]
        public void AnInactiveSubscriptionListsKeysAsNotEntitledAndRefusesChanges()
        {
            using (BackendTests.Peer falcon = Admin())
            {
                Assert.False(JsonUtil.GetBool(Ask(falcon, "admin.apiKeys", "type", "admin.apiKeys.list"), "entitled"));
                Assert.False(JsonUtil.GetBool(Ask(falcon, "admin.uriLinks", "type", "admin.uriLinks.list"), "entitled"));
                Dictionary<string, object> refused = Ask(falcon, "admin.error", "type", "admin.serviceKeys.create", "name", "Recorder", "scopes", new[] { "listen:voice" });
                Assert.Equal("This shard's subscription is inactive.", JsonUtil.GetString(refused, "message"));
                refused = SaveFeatures(falcon, "admin.error", true, true, false, "Public Net");
                Assert.Equal("This shard's subscription is inactive.", JsonUtil.GetString(refused, "message"));
            }
        }

        [Fact]
        public void KeysAndLaunchLinksAreCreatedWithTheirSecretOnceThenRevokedOrDeleted()
        {
            SetSubscription(true);
            try
            {
                using (BackendTests.Peer falcon = Admin())
                {
                    Dictionary<string, object> created = Ask(falcon, "admin.apiKeyCreated", "type", "admin.apiKeys.create", "name", "Tracker", "scopes", new[] { "read:network" }, "expiresDays", 30);
                    string secret = JsonUtil.GetString(created, "key"), id = JsonUtil.GetString(created, "id");
                    Assert.StartsWith("scak_", secret);
                    Assert.Equal(new object[] { "read:network" }, JsonUtil.GetArray(Entry(created, "keys", id), "scopes"));
                    Assert.NotEqual("", JsonUtil.GetString(Entry(created, "keys", id), "expiresAt"));
                    Dictionary<string, object> list = Ask(falcon, "admin.apiKeys", "type", "admin.apiKeys.list");
                    Assert.True(JsonUtil.GetBool(list, "entitled"));
                    Assert.DoesNotContain(secret, JsonUtil.Stringify(list));
                    list = Ask(falcon, "admin.apiKeys", "type", "admin.apiKeys.revoke", "keyId", id);
                    Assert.True(JsonUtil.GetBool(Entry(list, "keys", id), "revoked"));

                    created = Ask(falcon, "admin.serviceKeyCreated", "type", "admin.serviceKeys.create", "name", "Recorder", "scopes", new[] { "listen:voice" }, "expiresDays", 365, "ipAllow", new[] { "127.0.0.1" });
                    id = JsonUtil.GetString(created, "id");
                    Assert.StartsWith("scsk_", JsonUtil.GetString(created, "key"));
                    Assert.Equal(new object[] { "127.0.0.1" }, JsonUtil.GetArray(Entry(created, "keys", id), "ipAllow"));
                    list = Ask(falcon, "admin.serviceKeys", "type", "admin.serviceKeys.revoke", "keyId", id);
                    Assert.True(JsonUtil.GetBool(Entry(list, "keys", id), "revoked"));
                    list = Ask(falcon, "admin.serviceKeys", "type", "admin.serviceKeys.delete", "keyId", id);
                    Assert.Null(Entry(list, "keys", id));

                    created = Ask(falcon, "admin.uriLinkCreated", "type", "admin.uriLinks.create", "name", "Briefing", "action", "join:guild", "maxUses", 1);
                    id = JsonUtil.GetString(created, "id");
                    Assert.Equal("cynovik://launch?shard=" + System.Uri.EscapeDataString(host.Url) + "&id=" + id + "&token=" + JsonUtil.GetString(created, "token"), JsonUtil.GetString(created, "launchUrl"));
                    Assert.Equal(1, JsonUtil.GetInt(Entry(created, "links", id), "maxUses"));
                    list = Ask(falcon, "admin.uriLinks", "type", "admin.uriLinks.revoke", "keyId", id);
                    Assert.True(JsonUtil.GetBool(Entry(list, "links", id), "revoked"));
                }
            }
            finally
            {
                SetSubscription(false);
            }
        }

        [Fact]
        public void SavedShardSettingsReachTheViewAndTurnAcarsOff()
        {
            SetSubscription(true);
            try
            {
                using (BackendTests.Peer falcon = Admin())
                {
                    try
                    {
                        SaveFeatures(falcon, "config", true, false, true, "Open Guard", "710000000000000001");
                        Dictionary<string, object> state = JsonUtil.GetObject(falcon.Next("admin.state"), "state");
                        Assert.Equal("Open Guard", JsonUtil.GetString(JsonUtil.GetObject(JsonUtil.GetObject(state, "features"), "publicNet"), "name"));
                        ShardFeaturesInfo features = new CynoVikApi(host.Url, falcon.Token).GetGuildView(BackendTests.Northwind).ShardFeatures;
                        Assert.True(features.GlobalPttEnabled && features.PublicNetEnabled && !features.AcarsEnabled);
                        Assert.Equal(new[] { "710000000000000001" }, features.PublicNetRoleIds);

                        Dictionary<string, object> refused = Ask(falcon, "admin.error", "type", "admin.acars.send", "text", "Scramble");
                        Assert.Equal("ACARS broadcasts are turned off for this shard.", JsonUtil.GetString(refused, "message"));
                        Ask(falcon, "config", "type", "admin.shardConfig.refresh");
                        falcon.Next("admin.state");
                    }
                    finally
                    {
                        SaveFeatures(falcon, "config", false, true, false, "Public Net");
                    }
                }
            }
            finally
            {
                SetSubscription(false);
            }
        }
    }
}
