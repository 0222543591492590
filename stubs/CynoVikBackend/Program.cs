// A stand-in for the CynoVik backend (see README, stubs/): the HTTP API both clients call, the
// control and voice WebSocket (Hub.cs) and UDP voice (Udp.cs), with its state in memory.
// Start: dotnet CynoVikBackend.dll --urls http://127.0.0.1:5080 --udp-port 5081 [--seed seed.json]
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CynoVikBackend;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
string seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
string updatesDir = Path.Combine(AppContext.BaseDirectory, "updates");
Store store = Store.Load(seedPath);
Hub hub = new(store);
hub.StartUdp(int.TryParse(builder.Configuration["udp-port"], out int udpPort) ? udpPort : 0);

var app = builder.Build();
app.UseWebSockets();

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;
static async Task<JsonObject> Body(HttpContext ctx)
{
    try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? []; }
    catch (System.Text.Json.JsonException) { return []; }
}

// Each signed-in call runs under the state lock with the session's user, or answers 401.
IResult Authed(HttpContext ctx, Func<User, IResult> handler)
{
    string header = ctx.Request.Headers.Authorization.ToString();
    lock (store)
    {
        User? user = store.UserForToken(header.StartsWith("Bearer ") ? header[7..] : null);
        return user == null ? Error(401, "Your CynoVik session is missing or has expired. Sign in again.") : handler(user);
    }
}

// A guild call: 404 for an unknown guild, 403 when the user may not see it, or (adminOnly) edit it.
IResult InGuild(HttpContext ctx, string guildId, bool adminOnly, Func<User, Guild, IResult> handler) => Authed(ctx, user =>
{
    Guild? g = store.GuildById(guildId);
    if (g == null) return Error(404, "Unknown guild.");
    if (!store.CanJoin(g, user.Id, false)) return Error(403, "You are not a member of this guild.");
    if (adminOnly && !Store.IsAdmin(g, user.Id)) return Error(403, "Only guild admins can edit nets.");
    return handler(user, g);
});

app.MapGet("/health", () => Results.Json(new { status = "ok", app = "cynovik-backend-stand-in" }));

// Desktop sign-in: the link completes, as the seed's linked user, when its loginUrl is opened.
app.MapPost("/api/desktop/link", (HttpContext ctx) =>
{
    string id = Store.NewSecret(12);
    lock (store) store.Links[id] = null;
    return Results.Json(new { id, loginUrl = BaseUrl(ctx) + "/api/desktop/link/" + id + "/login" });
});
app.MapGet("/api/desktop/link/{id}/login", (string id) =>
{
    lock (store)
    {
        if (!store.Links.ContainsKey(id)) return Error(404, "Unknown or expired link.");
        store.Links[id] ??= store.NewSession(store.LinkedUserId);
        return Results.Content("<html><body>Signed in to CynoVik as " + store.Name(store.LinkedUserId) + ". You can return to the client.</body></html>", "text/html");
    }
});
app.MapGet("/api/desktop/link/{id}", (string id) =>
{
    lock (store)
    {
        if (!store.Links.TryGetValue(id, out string? token)) return Error(404, "Unknown or expired link.");
        return token == null ? Results.Json(new { status = "pending" }) : Results.Json(new { status = "complete", token });
    }
});
app.MapPost("/api/desktop/demo", () =>
{
    lock (store) return Results.Json(new { token = store.NewSession(store.DemoUserId), user = Store.UserJson(store.UserById(store.DemoUserId)!) });
});

app.MapGet("/api/me", (HttpContext ctx) => Authed(ctx, user => Results.Json(new { user = Store.UserJson(user) })));
app.MapGet("/api/guilds", (HttpContext ctx) => Authed(ctx, user => Results.Json(new
{
    guilds = store.Guilds.Where(g => g.Members.Contains(user.Id)).Select(g => store.GuildJson(g, BaseUrl(ctx))).ToList(),
    availableThemes = Array.Empty<object>()
})));
app.MapGet("/api/org-links", (HttpContext ctx) => Authed(ctx, user => Results.Json(new { orgLinks = store.OrgLinks(user.Id, BaseUrl(ctx)).ToList() })));
app.MapGet("/api/guilds/{guildId}", (HttpContext ctx, string guildId) =>
    InGuild(ctx, guildId, false, (user, g) => Results.Json(new { view = store.View(g, user.Id, BaseUrl(ctx)) })));

app.MapPost("/api/guilds/{guildId}/nets", async (HttpContext ctx, string guildId) =>
{
    string name = ((string?)(await Body(ctx))["name"] ?? "").Trim();
    return InGuild(ctx, guildId, true, (user, g) =>
    {
        if (name.Length == 0) return Error(400, "Enter a net name.");
        int max = Math.Max(10, g.Shard?.Features.MaxNets ?? 10);
        int id = Enumerable.Range(1, 254).FirstOrDefault(i => g.Nets.All(n => n.Id != i));
        if (g.Nets.Count(n => n.Id != 255) >= max || id == 0) return Error(409, "This guild already has the most nets it may have (" + max + ").");
        g.Nets.Add(new Net { Id = id, Uid = Store.NewSecret(8), Name = name });
        hub.GuildChanged(g);
        return Results.Json(new { net = new { id, name } });
    });
});
app.MapPost("/api/guilds/{guildId}/nets/{netId:int}/{action}", async (HttpContext ctx, string guildId, int netId, string action) =>
{
    string name = ((string?)(await Body(ctx))["name"] ?? "").Trim();
    return InGuild(ctx, guildId, true, (user, g) =>
    {
        Net? net = g.Nets.FirstOrDefault(n => n.Id == netId);
        if (net == null) return Error(404, "Unknown net.");
        if (action == "rename")
        {
            if (name.Length == 0) return Error(400, "Enter a net name.");
            net.Name = name;
        }
        else if (action == "remove")
        {
            g.Nets.Remove(net);
            foreach (List<int> nets in g.Assignments.Values) nets.Remove(netId);
        }
        else return Error(404, "Unknown net action.");
        hub.GuildChanged(g);
        return Results.Json(new { ok = true });
    });
});

// The update manifest for a channel (windows = stable, windows-<channel>), with the hash of the
// package file it points at.
app.MapGet("/updates/client/{platform}/manifest.json", (HttpContext ctx, string platform) =>
{
    string channel = platform == "windows" ? "stable" : platform.StartsWith("windows-") ? platform[8..] : "";
    if (!store.Updates.TryGetValue(channel, out UpdateEntry? entry)) return Error(404, "No update channel " + platform + ".");
    byte[] package = File.ReadAllBytes(Path.Combine(updatesDir, entry.File));
    return Results.Json(new
    {
        version = entry.Version,
        downloadUrl = BaseUrl(ctx) + "/updates/files/" + Uri.EscapeDataString(entry.File),
        sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant()
    });
});
app.MapGet("/updates/files/{file}", (string file) =>
    store.Updates.Values.Any(u => u.File == file)
        ? Results.File(Path.Combine(updatesDir, file), "application/octet-stream")
        : Error(404, "Unknown update file."));

// A cynovik:// launch link: {id, token} -> where it points (no session needed).
app.MapPost("/api/v1/uri-links/resolve", async (HttpContext ctx) =>
{
    JsonObject body = await Body(ctx);
    string id = (string?)body["id"] ?? "", hash = Store.Hash((string?)body["token"] ?? "");
    lock (store)
    {
        foreach (Guild g in store.Guilds)
        {
            Key? link = g.Keys.FirstOrDefault(k => k.Kind == "uriLinks" && k.Id == id && k.SecretHash == hash);
            if (link == null) continue;
            if (link.Revoked || link.Expired || (link.MaxUses > 0 && link.Uses >= link.MaxUses)) return Error(410, "This launch link is no longer valid.");
            link.Uses++;
            link.LastUsedAt = DateTime.UtcNow;
            Net? orgNet = Store.OrgLinkNet(g);
            return Results.Json(new
            {
                target = new
                {
                    action = link.Action, guildId = g.Id, guildName = g.Name, shardUrl = BaseUrl(ctx),
                    orgLink = link.Action == "join:org-link", orgLinkNetUid = orgNet?.Uid ?? "", orgLinkNetName = orgNet?.Name ?? ""
                }
            });
        }
        return Error(404, "Unknown launch link.");
    }
});

app.Map("/api/v1/network/events", hub.Accept);

app.Run();
