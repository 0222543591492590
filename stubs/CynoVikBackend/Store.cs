// A stand-in for the CynoVik backend (see README, stubs/): its state, held in memory and started
// from seed.json, and the views and lists it hands the clients.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CynoVikBackend;

sealed class User { public string Id { get; set; } = ""; public string Username { get; set; } = ""; public string GlobalName { get; set; } = ""; }
sealed class Net { public int Id { get; set; } public string Uid { get; set; } = ""; public string Name { get; set; } = ""; }
sealed class Role { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
sealed class PublicNet { public bool Enabled { get; set; } public string Name { get; set; } = "Public Net"; public List<string> RoleIds { get; set; } = []; }
sealed class OrgLinkFeature { public bool Enabled { get; set; } public string NetUid { get; set; } = ""; public List<string> RoleIds { get; set; } = []; }
sealed class Features
{
    public bool GlobalPttEnabled { get; set; }
    public bool AcarsEnabled { get; set; } = true;
    public int MaxNets { get; set; } = 10;
    public PublicNet PublicNet { get; set; } = new();
    public OrgLinkFeature OrgLink { get; set; } = new();
}
sealed class Shard
{
    public string Name { get; set; } = "";
    public string HostingMode { get; set; } = "central_hosted";
    // What the shard's plan includes, whatever the subscription.
    public Dictionary<string, bool> Capabilities { get; set; } = [];
    public Features Features { get; set; } = new();
    // The billing stand-in: the subscription is inactive, and the seed cannot set it.
    [JsonIgnore] public bool Entitled { get; }
}
// An owner API key, a listener service key or a URI launch link; only a hash of its secret is kept.
sealed class Key
{
    public string Id = "", Kind = "", Name = "", Action = "", SecretHash = "";
    public List<string> Scopes = [], IpAllow = [];
    public DateTime CreatedAt = DateTime.UtcNow;
    public DateTime? ExpiresAt, LastUsedAt;
    public int MaxUses, Uses;
    public bool Revoked;
    public bool Expired => ExpiresAt != null && ExpiresAt <= DateTime.UtcNow;
}
sealed class Guild
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = [];
    public List<string> Admins { get; set; } = [];
    public List<Net> Nets { get; set; } = [];
    public Dictionary<string, List<int>> Assignments { get; set; } = [];
    public List<Role> RoleOptions { get; set; } = [];
    public Shard? Shard { get; set; }
    // Members of these guilds may join this guild's Org Link net as guests.
    public List<string> OrgLinkGuestGuildIds { get; set; } = [];
    public List<Key> Keys = [];
}
sealed class UpdateEntry { public string Version { get; set; } = ""; public string File { get; set; } = ""; }

sealed class Store
{
    public string LinkedUserId { get; set; } = "";
    public string DemoUserId { get; set; } = "";
    public List<User> Users { get; set; } = [];
    public List<Guild> Guilds { get; set; } = [];
    public Dictionary<string, UpdateEntry> Updates { get; set; } = [];

    public readonly Dictionary<string, string> Sessions = [];   // token -> user id
    public readonly Dictionary<string, string?> Links = [];     // link id -> token once signed in
    public int UdpPort;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Store Load(string path) => JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Json)!;

    public static string NewSecret(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    public User? UserById(string id) => Users.FirstOrDefault(u => u.Id == id);
    public Guild? GuildById(string? id) => Guilds.FirstOrDefault(g => g.Id == id);
    public User? UserForToken(string? token) => token != null && Sessions.TryGetValue(token, out string? id) ? UserById(id) : null;

    public string NewSession(string userId)
    {
        string token = NewSecret();
        Sessions[token] = userId;
        return token;
    }

    public static bool IsAdmin(Guild g, string userId) => g.Admins.Contains(userId);
    public static bool Entitled(Guild g) => g.Shard is { Entitled: true };
    public static bool Capability(Guild g, string name) => Entitled(g) && g.Shard!.Capabilities.GetValueOrDefault(name);

    public static Net? OrgLinkNet(Guild g) =>
        g.Shard is { Features.OrgLink.Enabled: true } s ? g.Nets.FirstOrDefault(n => n.Uid == s.Features.OrgLink.NetUid) : null;

    // A guest reaches only the host's Org Link net, through a guild the host lets in.
    public bool IsGuest(Guild g, string userId) =>
        !g.Members.Contains(userId) && OrgLinkNet(g) != null
        && Guilds.Any(o => g.OrgLinkGuestGuildIds.Contains(o.Id) && o.Members.Contains(userId));

    // A guest comes in only through Org Link (a join marked orgLink).
    public bool CanJoin(Guild g, string userId, bool orgLink) => g.Members.Contains(userId) || orgLink && IsGuest(g, userId);

    public List<int> AssignedNets(Guild g, string userId) =>
        IsGuest(g, userId) ? [OrgLinkNet(g)!.Id] : g.Assignments.GetValueOrDefault(userId) ?? [];

    public bool Assigned(Guild g, string userId, int netId) => AssignedNets(g, userId).Contains(netId);

    public string Name(string userId) => UserById(userId)?.GlobalName ?? userId;

    public static object UserJson(User u) => new { id = u.Id, username = u.Username, globalName = u.GlobalName };

    public object? ShardJson(Guild g, string baseUrl) => g.Shard is not { } s ? null : new
    {
        active = true,
        name = s.Name,
        hostingMode = s.HostingMode,
        publicUrl = baseUrl,
        entitled = s.Entitled,
        capabilities = s.Capabilities,
        features = s.Features
    };

    public string UdpEndpoint => "udp://127.0.0.1:" + UdpPort;

    public object GuildJson(Guild g, string baseUrl) => new
    {
        id = g.Id, name = g.Name, voiceEndpoint = baseUrl, udpVoiceEndpoint = UdpEndpoint,
        shard = ShardJson(g, baseUrl), themes = Array.Empty<object>()
    };

    public object View(Guild g, string userId, string baseUrl)
    {
        bool admin = IsAdmin(g, userId), guest = IsGuest(g, userId);
        Net? orgNet = OrgLinkNet(g);
        return new
        {
            guildId = g.Id, guildName = g.Name, voiceEndpoint = baseUrl, udpVoiceEndpoint = UdpEndpoint,
            operationOpen = true, isAdmin = admin, isFullAdmin = admin, canCustomizeTheme = admin,
            shard = ShardJson(g, baseUrl),
            roleOptions = g.RoleOptions,
            nets = g.Nets.Where(n => !guest || n == orgNet).Select(n => new
            {
                id = n.Id, uid = n.Uid, name = n.Name,
                assigned = Assigned(g, userId, n.Id), canTransmit = Assigned(g, userId, n.Id), canReceive = Assigned(g, userId, n.Id),
                relayTargetNetIds = Array.Empty<int>(), isPublicNet = false, isGlobalAlert = n.Id == 255, shardOnly = false,
                orgLink = n == orgNet, readOnlyAssignment = guest,
                members = g.Members.Where(m => Assigned(g, m, n.Id)).Select(m => new { userId = m, name = Name(m), orgLink = false, readOnlyAssignment = false })
            }),
            orgLink = guest
                ? new { active = true, hostGuildId = g.Id, netId = orgNet!.Id, netUid = orgNet.Uid, netName = orgNet.Name, restricted = true }
                : (object)new { active = false }
        };
    }

    public IEnumerable<object> OrgLinks(string userId, string baseUrl) =>
        Guilds.Where(g => IsGuest(g, userId)).Select(g => new
        {
            guildId = g.Id, guildName = g.Name, voiceEndpoint = baseUrl, controlEndpoint = baseUrl, udpVoiceEndpoint = UdpEndpoint,
            netId = OrgLinkNet(g)!.Id, netUid = OrgLinkNet(g)!.Uid, netName = OrgLinkNet(g)!.Name, shard = ShardJson(g, baseUrl)
        });

    public static object KeyJson(Key k) => new
    {
        id = k.Id, name = k.Name, revoked = k.Revoked, expired = k.Expired, scopes = k.Scopes, ipAllow = k.IpAllow,
        action = k.Action, uses = k.Uses, maxUses = k.MaxUses,
        createdAt = k.CreatedAt.ToString("o"), expiresAt = k.ExpiresAt?.ToString("o") ?? "", lastUsedAt = k.LastUsedAt?.ToString("o") ?? ""
    };
}
