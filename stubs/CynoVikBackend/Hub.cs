// A stand-in for the CynoVik backend (see README, stubs/): the control and voice WebSocket at
// /api/v1/network/events. The first `join` message's mode tells control from voice sockets.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace CynoVikBackend;

static class J
{
    public static string Str(JsonObject? m, string key) => m?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
    public static int Int(JsonObject? m, string key) => m?[key] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
    public static bool Bool(JsonObject? m, string key) => m?[key] is JsonValue v && v.TryGetValue(out bool b) && b;
    public static List<string> Strings(JsonObject? m, string key) =>
        (m?[key] as JsonArray ?? []).OfType<JsonValue>().Select(v => v.TryGetValue(out string? s) ? s : "").Where(s => s.Length > 0).ToList();
    public static List<int> Ints(JsonObject? m, string key) =>
        (m?[key] as JsonArray ?? []).OfType<JsonValue>().Select(v => v.TryGetValue(out int i) ? i : 0).Where(i => i is > 0 and <= 255).ToList();
    public static JsonObject? Parse(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
    }
}

// One WebSocket. Everything sent to it goes through its outbox, in order, one send at a time.
sealed class Conn(WebSocket ws, User user, string baseUrl)
{
    public readonly WebSocket Ws = ws;
    public readonly User User = user;
    public readonly string BaseUrl = baseUrl;
    public readonly DateTime ConnectedAt = DateTime.UtcNow;
    public Guild? Guild;
    public string Mode = "", DisplayName = "", Codec = "pcm";
    readonly Channel<(byte[]? Data, bool Binary, string? Close)> outbox = Channel.CreateUnbounded<(byte[]?, bool, string?)>();

    public void Post(object message) => outbox.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(message, Store.Json), false, null));
    public void PostBinary(byte[] data) => outbox.Writer.TryWrite((data, true, null));
    public void Close(string reason)
    {
        outbox.Writer.TryWrite((null, false, reason));
        outbox.Writer.TryComplete();
    }

    public async Task Pump()
    {
        await foreach (var (data, binary, close) in outbox.Reader.ReadAllAsync())
        {
            try
            {
                if (close != null) { await Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, close, default); return; }
                await Ws.SendAsync(new ArraySegment<byte>(data!), binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, default);
            }
            catch (Exception) { return; }
        }
    }
}

sealed partial class Hub(Store store)
{
    readonly List<Conn> conns = [];
    static readonly Dictionary<string, (string Capability, string Created, string Field, string Prefix)> KeyKinds = new()
    {
        ["apiKeys"] = ("ownerApiKeys", "admin.apiKeyCreated", "keys", "scak_"),
        ["serviceKeys"] = ("serviceListeners", "admin.serviceKeyCreated", "keys", "scsk_"),
        ["uriLinks"] = ("uriLinks", "admin.uriLinkCreated", "links", "")
    };
    static readonly string[] UriActions = ["select:guild", "join:guild", "join:org-link"];

    public async Task Accept(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        string header = ctx.Request.Headers.Authorization.ToString();
        User? user;
        lock (store) user = store.UserForToken(header.StartsWith("Bearer ") ? header[7..] : null);
        if (user == null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "Your CynoVik session is missing or has expired. Sign in again." });
            return;
        }
        using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        Conn c = new(ws, user, ctx.Request.Scheme + "://" + ctx.Request.Host);
        Task pump = c.Pump();
        try
        {
            byte[] buffer = new byte[16384];
            using MemoryStream message = new();
            while (true)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                lock (store)
                {
                    if (result.MessageType == WebSocketMessageType.Text) OnText(c, J.Parse(Encoding.UTF8.GetString(data)));
                    else if (c.Guild != null && c.Mode == "voice") RelayVoice(c.Guild, c.User.Id, data);
                }
            }
            c.Close("");
        }
        catch (Exception) { }
        finally
        {
            lock (store)
            {
                if (conns.Remove(c) && c.Mode == "control") AdminStateChanged(c.Guild!);
            }
            c.Close("");
            await pump;
        }
    }

    void OnText(Conn c, JsonObject? m)
    {
        string type = J.Str(m, "type");
        if (type == "audio.codec")
        {
            string codec = J.Str(m, "codec");
            if (codec is "pcm" or "opus") c.Codec = codec;
            else c.Post(new { type = "error", message = "Unsupported codec " + codec + "." });
        }
        else if (type == "join") Join(c, m);
        else if (type == "ptt.state") Ptt(c, m);
        else if (type.StartsWith("admin.")) Admin(c, type, m);
    }

    void Join(Conn c, JsonObject? m)
    {
        Guild? g = store.GuildById(J.Str(m, "guildId"));
        if (g == null || !store.CanJoin(g, c.User.Id, J.Bool(m, "orgLink")))
        {
            string problem = g == null ? "Unknown guild." : "You are not a member of this guild.";
            c.Post(new { type = "error", message = problem });
            c.Close(problem);
            return;
        }
        Guild? previous = c.Guild;
        c.Guild = g;
        c.Mode = J.Str(m, "mode") == "voice" ? "voice" : "control";
        c.DisplayName = J.Str(m, "displayName") is { Length: > 0 } name ? name : store.Name(c.User.Id);
        if (!conns.Contains(c)) conns.Add(c);
        if (previous != null && previous != g) AdminStateChanged(previous);
        if (c.Mode == "voice")
        {
            c.Post(new { type = "voice.ready", guildId = g.Id, netIds = store.AssignedNets(g, c.User.Id) });
            return;
        }
        c.Post(new { type = "joined", view = store.View(g, c.User.Id, c.BaseUrl), user = Store.UserJson(c.User) });
        AdminStateChanged(g);
    }

    IEnumerable<Conn> Controls(Guild g) => conns.Where(o => o.Guild == g && o.Mode == "control").ToList();

    // After a net or assignment change: a fresh view to every operator, the admin state to admins.
    public void GuildChanged(Guild g)
    {
        foreach (Conn o in Controls(g)) o.Post(new { type = "config", view = store.View(g, o.User.Id, o.BaseUrl) });
        AdminStateChanged(g);
    }

    void AdminStateChanged(Guild g)
    {
        List<Conn> connected = Controls(g).ToList();
        object state = new
        {
            users = connected.DistinctBy(o => o.User.Id).Select(o => new
            {
                userId = o.User.Id, name = o.DisplayName, connectedAt = o.ConnectedAt.ToString("o"),
                assignedNetIds = store.AssignedNets(g, o.User.Id), orgLink = store.IsGuest(g, o.User.Id), readOnlyAssignment = store.IsGuest(g, o.User.Id)
            }),
            channels = g.Nets.Select(n => new { id = n.Id, name = n.Name, userIds = g.Members.Where(u => store.Assigned(g, u, n.Id)) }),
            features = g.Shard?.Features ?? new Features(),
            roleOptions = g.RoleOptions
        };
        foreach (Conn o in connected.Where(o => Store.IsAdmin(g, o.User.Id))) o.Post(new { type = "admin.state", state });
    }

    void Ptt(Conn c, JsonObject? m)
    {
        int net = J.Int(m, "netId");
        if (c.Guild is not { } g || c.Mode != "control" || !store.Assigned(g, c.User.Id, net)) return;
        var message = new { type = "ptt.state", netId = net, senderId = c.User.Id, name = c.DisplayName, active = J.Bool(m, "active") };
        foreach (Conn o in Controls(g).Where(o => o.User.Id != c.User.Id && store.Assigned(g, o.User.Id, net))) o.Post(message);
    }

    static object AdminError(string message) => new { type = "admin.error", message };
    static object PlanError(Guild g) => AdminError(Store.Entitled(g) ? "This shard's plan does not include that." : "This shard's subscription is inactive.");

    void Admin(Conn c, string type, JsonObject? m)
    {
        if (c.Guild is not { } g || c.Mode != "control" || !Store.IsAdmin(g, c.User.Id))
        {
            c.Post(AdminError("Only guild admins can do that."));
            return;
        }
        string userId = J.Str(m, "userId");
        if (type is "admin.assign" or "admin.unassign")
        {
            int net = J.Int(m, "netId");
            if (!g.Members.Contains(userId) || g.Nets.All(n => n.Id != net)) { c.Post(AdminError("Unknown operator or net.")); return; }
            List<int> nets = g.Assignments.TryGetValue(userId, out List<int>? list) ? list : g.Assignments[userId] = [];
            if (type == "admin.unassign") nets.Remove(net);
            else if (!nets.Contains(net)) nets.Add(net);
            GuildChanged(g);
        }
        else if (type == "admin.disconnect")
        {
            const string reason = "Disconnected by a guild admin.";
            foreach (Conn o in conns.Where(o => o.Guild == g && o.User.Id == userId).ToList())
            {
                o.Post(new { type = "disconnect", reason });
                o.Close(reason);
                conns.Remove(o);
            }
            foreach (var member in udpMembers.Where(p => p.Value.Guild == g && p.Value.UserId == userId).ToList()) udpMembers.Remove(member.Key);
            AdminStateChanged(g);
        }
        else if (type == "admin.acars.send") Acars(c, g, m);
        else if (type == "admin.shardConfig.refresh")
        {
            c.Post(new { type = "config", view = store.View(g, c.User.Id, c.BaseUrl) });
            AdminStateChanged(g);
        }
        else if (type == "admin.shardConfig.save") SaveShardConfig(c, g, m);
        else Keys(c, g, type, m);
    }

    // ACARS: to the operators on netId, or to userIds, or else to every operator connected.
    void Acars(Conn c, Guild g, JsonObject? m)
    {
        string text = J.Str(m, "text").Trim();
        if (g.Shard is { Features.AcarsEnabled: false }) { c.Post(AdminError("ACARS broadcasts are turned off for this shard.")); return; }
        if (text.Length == 0) { c.Post(AdminError("Enter an ACARS message.")); return; }
        int net = J.Int(m, "netId");
        List<string> userIds = J.Strings(m, "userIds");
        int duration = J.Int(m, "durationMs") is > 0 and int d ? d : 8500;
        List<Conn> targets = Controls(g).Where(o => o.User.Id != c.User.Id
            && (userIds.Count > 0 ? userIds.Contains(o.User.Id) : net <= 0 || store.Assigned(g, o.User.Id, net))).ToList();
        foreach (Conn o in targets) o.Post(new { type = "acars.alert", text, senderName = c.DisplayName, durationMs = duration, netId = net });
        c.Post(new { type = "admin.acars.sent", routed = targets.DistinctBy(o => o.User.Id).Count() });
    }

    // The shard's public net, global PTT and ACARS settings from `features`; everyone gets the new view.
    void SaveShardConfig(Conn c, Guild g, JsonObject? m)
    {
        if (!Store.Capability(g, "adminControls") || !Store.Capability(g, "featureControls")) { c.Post(PlanError(g)); return; }
        JsonObject? features = m?["features"] as JsonObject, publicNet = features?["publicNet"] as JsonObject;
        Features f = g.Shard!.Features;
        f.GlobalPttEnabled = J.Bool(features, "globalPttEnabled");
        f.AcarsEnabled = J.Bool(features, "acarsEnabled");
        string name = J.Str(publicNet, "name").Trim();
        f.PublicNet = new PublicNet { Enabled = J.Bool(publicNet, "enabled"), Name = name.Length > 0 ? name : "Public Net", RoleIds = J.Strings(publicNet, "roleIds") };
        GuildChanged(g);
    }

    // admin.{apiKeys|serviceKeys|uriLinks}.{list|create|revoke|delete}
    void Keys(Conn c, Guild g, string type, JsonObject? m)
    {
        string[] parts = type.Split('.');
        if (parts.Length != 3 || !KeyKinds.TryGetValue(parts[1], out var kind)) { c.Post(AdminError("Unknown admin request " + type + ".")); return; }
        Dictionary<string, object> List() => new()
        {
            ["type"] = "admin." + parts[1],
            [kind.Field] = g.Keys.Where(k => k.Kind == parts[1]).Select(Store.KeyJson).ToList(),
            ["entitled"] = Store.Entitled(g)
        };
        if (parts[2] == "list") { c.Post(List()); return; }
        if (!Store.Capability(g, kind.Capability)) { c.Post(PlanError(g)); return; }
        if (parts[2] == "create")
        {
            string name = J.Str(m, "name").Trim(), action = J.Str(m, "action");
            if (name.Length == 0) { c.Post(AdminError("Enter a name.")); return; }
            if (parts[1] == "uriLinks" && !UriActions.Contains(action)) { c.Post(AdminError("Unknown launch action " + action + ".")); return; }
            string secret = kind.Prefix + Store.NewSecret();
            Key key = new()
            {
                Id = Store.NewSecret(6), Kind = parts[1], Name = name, Action = action, SecretHash = Store.Hash(secret),
                Scopes = J.Strings(m, "scopes"), IpAllow = J.Strings(m, "ipAllow"), MaxUses = J.Int(m, "maxUses")
            };
            if (J.Int(m, "expiresDays") is > 0 and int days) key.ExpiresAt = key.CreatedAt.AddDays(days);
            g.Keys.Add(key);
            Dictionary<string, object> created = List();
            created["type"] = kind.Created;
            created["id"] = key.Id;
            if (parts[1] != "uriLinks") created["key"] = secret;
            else
            {
                created["token"] = secret;
                created["launchUrl"] = "cynovik://launch?shard=" + Uri.EscapeDataString(c.BaseUrl) + "&id=" + key.Id + "&token=" + secret;
            }
            c.Post(created);
            return;
        }
        Key? target = g.Keys.FirstOrDefault(k => k.Kind == parts[1] && k.Id == J.Str(m, "keyId"));
        if (target == null || parts[2] is not ("revoke" or "delete")) { c.Post(AdminError("Unknown key or request.")); return; }
        if (parts[2] == "delete") g.Keys.Remove(target);
        else target.Revoked = true;
        c.Post(List());
    }

    // One voice packet (netId, magic, sequence, payload) from a member assigned to that net goes to
    // the net's other members on voice sockets and UDP, with the 20-digit sender id after the net byte.
    public void RelayVoice(Guild g, string senderId, byte[] packet)
    {
        int net = packet.Length > 1 ? packet[0] : 0;
        if (net == 0 || senderId.Length > 20 || !store.Assigned(g, senderId, net)) return;
        byte[] envelope = new byte[packet.Length + 20];
        envelope[0] = packet[0];
        Encoding.ASCII.GetBytes(senderId.PadLeft(20, '0'), 0, 20, envelope, 1);
        Buffer.BlockCopy(packet, 1, envelope, 21, packet.Length - 1);
        foreach (Conn o in conns.Where(o => o.Guild == g && o.Mode == "voice" && o.User.Id != senderId && store.Assigned(g, o.User.Id, net))) o.PostBinary(envelope);
        ForgetIdleUdp();
        foreach (UdpMember u in udpMembers.Values.Where(u => u.Guild == g && u.UserId != senderId && u.Nets.Contains(net) && store.Assigned(g, u.UserId, net))) Send(u.EndPoint, envelope);
    }
}
