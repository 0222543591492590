/*
 * Wraps the CynoVik server's JSON HTTP API for the desktop client, turning each reply into raw
 * dictionaries or typed results such as guild directories, org links and a single guild view.
 * Every public call builds a path and sends it through Get or Post. Both go through CreateRequest,
 * which checks the base URL, sets JSON headers, a 10-second timeout and a bearer token.
 * ReadResponse then returns the body or converts any WebException into a CynoVikApiException
 * carrying the server's "error" text or a readable network message. BackendUrl and SessionToken
 * are public fields read afresh on every request, so reassigning them changes only later calls.
 * The shard block that appears in guilds, links and views is decoded by shared helpers so all
 * three read it the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoVik.Client
{
    /// <summary>Error from the CynoVik server, with the HTTP status code when one was returned.</summary>
    internal sealed class CynoVikApiException : InvalidOperationException
    {
        /// <summary>
        /// Null when the failure happened before any HTTP response existed, such as a connect
        /// failure or an error while writing the request body.
        /// </summary>
        public readonly HttpStatusCode? StatusCode;

        public CynoVikApiException(string message, HttpStatusCode? statusCode, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }

    internal sealed class CynoVikApi
    {
        /// <summary>
        /// The constructor stores this without a trailing slash, but because the field is public
        /// and can be reassigned, CreateRequest trims it again before joining paths.
        /// </summary>
        public string BackendUrl;
        /// <summary>
        /// When null or empty, requests are sent with no Authorization header at all.
        /// </summary>
        public string SessionToken;

        public CynoVikApi(string backendUrl, string sessionToken)
        {
            BackendUrl = backendUrl.TrimEnd('/');
            SessionToken = sessionToken;
            // .NET 4.x defaults to TLS 1.0 in the classic build path; enable TLS 1.2 for modern HTTPS servers.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The empty JSON object is sent as the POST body, and the parsed reply is handed back
        /// untouched, so the caller reads its keys.
        /// </summary>
        public Dictionary<string, object> CreateDesktopLink()
        {
            return JsonUtil.Object(Post("/api/desktop/link", "{}"));
        }

        public Dictionary<string, object> CreateDemoSession()
        {
            return JsonUtil.Object(Post("/api/desktop/demo", "{}"));
        }

        public Dictionary<string, object> Health()
        {
            return JsonUtil.Object(Get("/health"));
        }

        public Dictionary<string, object> GetUpdateManifest()
        {
            // The tick count makes every manifest URL unique, so an HTTP cache along the way
            // cannot answer with an older copy.
            return JsonUtil.Object(Get(ClientFlavor.UpdateManifestPath + "?cacheBust=" + DateTime.UtcNow.Ticks));
        }

        public Dictionary<string, object> PollDesktopLink(string id)
        {
            // Escaping keeps the id a single path segment; for example "a/b" becomes "a%2Fb".
            return JsonUtil.Object(Get("/api/desktop/link/" + Uri.EscapeDataString(id)));
        }

        public Dictionary<string, object> GetMe()
        {
            return JsonUtil.Object(Get("/api/me"));
        }

        public List<GuildInfo> GetGuilds()
        {
            // Only the guild list is returned; the directory's theme list is dropped.
            return GetGuildDirectory().Guilds;
        }

        public GuildListResult GetGuildDirectory()
        {
            Dictionary<string, object> data = JsonUtil.Object(Get("/api/guilds"));
            GuildListResult directory = new GuildListResult();
            // Top-level themes are kept apart from per-guild themes; entries that ParseOrgTheme
            // rejects are skipped rather than failing the whole call.
            object[] availableThemes = JsonUtil.GetArray(data, "availableThemes");
            foreach (object themeValue in availableThemes)
            {
                OrgThemeInfo theme = ParseOrgTheme(JsonUtil.AsObject(themeValue));
                if (theme != null) directory.AvailableThemes.Add(theme);
            }
            object[] items = JsonUtil.GetArray(data, "guilds");
            foreach (object item in items)
            {
                Dictionary<string, object> guildObj = JsonUtil.AsObject(item);
                // Array entries that are not JSON objects are ignored.
                if (guildObj == null)
                {
                    continue;
                }
                GuildInfo guild = new GuildInfo
                {
                    Id = JsonUtil.GetString(guildObj, "id"),
                    Name = JsonUtil.GetString(guildObj, "name"),
                    VoiceEndpoint = JsonUtil.GetString(guildObj, "voiceEndpoint"),
                    UdpVoiceEndpoint = JsonUtil.GetString(guildObj, "udpVoiceEndpoint")
                };
                // The shard object is optional; without it the guild keeps GuildInfo's default
                // shard values.
                Dictionary<string, object> shard = JsonUtil.AsObject(JsonUtil.GetValue(guildObj, "shard"));
                if (shard != null)
                {
                    guild.ShardActive = JsonUtil.GetBool(shard, "active");
                    guild.ShardName = JsonUtil.GetString(shard, "name");
                    guild.ShardHostingMode = NormalizeShardHostingMode(JsonUtil.GetString(shard, "hostingMode"));
                    guild.ShardCapabilities = ParseShardCapabilities(JsonUtil.AsObject(JsonUtil.GetValue(shard, "capabilities")));
                    // Here ShardActive comes only from the "active" key. The shard's publicUrl
                    // fills in the voice endpoint only when the guild gave none and the shard is
                    // active.
                    if (guild.VoiceEndpoint.Length == 0 && guild.ShardActive)
                    {
                        guild.VoiceEndpoint = JsonUtil.GetString(shard, "publicUrl");
                    }
                }
                object[] guildThemes = JsonUtil.GetArray(guildObj, "themes");
                foreach (object themeValue in guildThemes)
                {
                    OrgThemeInfo theme = ParseOrgTheme(JsonUtil.AsObject(themeValue));
                    if (theme != null) guild.Themes.Add(theme);
                }
                directory.Guilds.Add(guild);
            }
            return directory;
        }

        public OrgLinkListResult GetOrgLinks()
        {
            Dictionary<string, object> response = JsonUtil.Object(Get("/api/org-links"));
            OrgLinkListResult result = new OrgLinkListResult();
            object[] links = JsonUtil.GetArray(response, "orgLinks");
            foreach (object linkValue in links)
            {
                Dictionary<string, object> linkObj = JsonUtil.AsObject(linkValue);
                if (linkObj == null) continue;
                OrgLinkInfo link = new OrgLinkInfo
                {
                    GuildId = JsonUtil.GetString(linkObj, "guildId"),
                    GuildName = JsonUtil.GetString(linkObj, "guildName"),
                    ControlEndpoint = JsonUtil.GetString(linkObj, "controlEndpoint"),
                    VoiceEndpoint = JsonUtil.GetString(linkObj, "voiceEndpoint"),
                    UdpVoiceEndpoint = JsonUtil.GetString(linkObj, "udpVoiceEndpoint"),
                    NetId = JsonUtil.GetInt(linkObj, "netId"),
                    NetUid = JsonUtil.GetString(linkObj, "netUid"),
                    NetName = JsonUtil.GetString(linkObj, "netName")
                };
                Dictionary<string, object> shard = JsonUtil.AsObject(JsonUtil.GetValue(linkObj, "shard"));
                if (shard != null)
                {
                    // When "active" is absent, a non-empty publicUrl is taken to mean the shard is
                    // active.
                    link.ShardActive = shard.ContainsKey("active") ? JsonUtil.GetBool(shard, "active") : JsonUtil.GetString(shard, "publicUrl").Length > 0;
                    link.ShardName = JsonUtil.GetString(shard, "name");
                    link.ShardHostingMode = NormalizeShardHostingMode(JsonUtil.GetString(shard, "hostingMode"));
                    link.ShardCapabilities = ParseShardCapabilities(JsonUtil.AsObject(JsonUtil.GetValue(shard, "capabilities")));
                    if (link.VoiceEndpoint.Length == 0 && link.ShardActive)
                    {
                        link.VoiceEndpoint = JsonUtil.GetString(shard, "publicUrl");
                    }
                }
                // Links with an empty guild id or a net id of zero or below are dropped; for
                // example netId 0 is never listed.
                if (link.GuildId.Length > 0 && link.NetId > 0)
                {
                    result.OrgLinks.Add(link);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null unless id (after CleanThemeId), name and manifestUrl are non-empty and
        /// sha256 is exactly 64 characters after trimming and lowercasing, the hex length of a
        /// SHA-256 digest.
        /// </summary>
        private static OrgThemeInfo ParseOrgTheme(Dictionary<string, object> themeObj)
        {
            if (themeObj == null) return null;
            OrgThemeInfo theme = new OrgThemeInfo
            {
                Id = ClientConfig.CleanThemeId(JsonUtil.GetString(themeObj, "id")),
                Name = JsonUtil.GetString(themeObj, "name"),
                GuildId = JsonUtil.GetString(themeObj, "guildId"),
                GuildName = JsonUtil.GetString(themeObj, "guildName"),
                Version = JsonUtil.GetInt(themeObj, "version"),
                ManifestUrl = JsonUtil.GetString(themeObj, "manifestUrl"),
                Sha256 = JsonUtil.GetString(themeObj, "sha256").Trim().ToLowerInvariant()
            };
            if (theme.Id.Length == 0 || theme.Name.Length == 0 || theme.ManifestUrl.Length == 0 || theme.Sha256.Length != 64) return null;
            return theme;
        }

        public GuildView GetGuildView(string guildId)
        {
            Dictionary<string, object> response = JsonUtil.Object(Get("/api/guilds/" + Uri.EscapeDataString(guildId)));
            // Unlike the other lookups, this indexes the response directly, so a reply without a
            // "view" key throws KeyNotFoundException rather than a CynoVikApiException.
            Dictionary<string, object> view = JsonUtil.AsObject(response["view"]);
            GuildView result = new GuildView
            {
                GuildId = JsonUtil.GetString(view, "guildId"),
                GuildName = JsonUtil.GetString(view, "guildName"),
                VoiceEndpoint = JsonUtil.GetString(view, "voiceEndpoint"),
                UdpVoiceEndpoint = JsonUtil.GetString(view, "udpVoiceEndpoint"),
                OperationOpen = JsonUtil.GetBool(view, "operationOpen"),
                IsAdmin = JsonUtil.GetBool(view, "isAdmin"),
                IsFullAdmin = JsonUtil.GetBool(view, "isFullAdmin"),
                CanCustomizeTheme = JsonUtil.GetBool(view, "canCustomizeTheme")
            };
            Dictionary<string, object> shard = JsonUtil.AsObject(JsonUtil.GetValue(view, "shard"));
            if (shard != null)
            {
                // ShardPresent is set only on this path, which separates "no shard block" from
                // "shard present but inactive".
                result.ShardPresent = true;
                result.ShardActive = shard.ContainsKey("active") ? JsonUtil.GetBool(shard, "active") : JsonUtil.GetString(shard, "publicUrl").Length > 0;
                result.ShardName = JsonUtil.GetString(shard, "name");
                result.ShardHostingMode = NormalizeShardHostingMode(JsonUtil.GetString(shard, "hostingMode"));
                result.ShardCapabilities = ParseShardCapabilities(JsonUtil.AsObject(JsonUtil.GetValue(shard, "capabilities")));
                if (result.VoiceEndpoint.Length == 0 && result.ShardActive)
                {
                    result.VoiceEndpoint = JsonUtil.GetString(shard, "publicUrl");
                }
                // Shard features are read only when a shard block exists; otherwise ShardFeatures
                // keeps its defaults.
                ParseShardFeatures(result, JsonUtil.AsObject(JsonUtil.GetValue(shard, "features")));
            }
            ParseRoleOptions(result, JsonUtil.GetArray(view, "roleOptions"));
            // Nets with an id of zero or below are skipped, and repeats keep the first occurrence;
            // ids [3, 3, 0, 5] yield nets 3 and 5.
            HashSet<int> seenNetIds = new HashSet<int>();
            object[] nets = JsonUtil.GetArray(view, "nets");
            foreach (object item in nets)
            {
                Dictionary<string, object> netObj = JsonUtil.AsObject(item);
                if (netObj == null)
                {
                    continue;
                }
                int id = JsonUtil.GetInt(netObj, "id");
                if (id <= 0 || !seenNetIds.Add(id))
                {
                    continue;
                }
                result.Nets.Add(new NetInfo
                {
                    Id = id,
                    Uid = JsonUtil.GetString(netObj, "uid"),
                    Name = JsonUtil.GetString(netObj, "name"),
                    Assigned = JsonUtil.GetBool(netObj, "assigned"),
                    CanTransmit = JsonUtil.GetBool(netObj, "canTransmit"),
                    CanReceive = JsonUtil.GetBool(netObj, "canReceive"),
                    RelayTargetNetIds = JsonUtil.IntList(JsonUtil.GetArray(netObj, "relayTargetNetIds")),
                    IsPublicNet = JsonUtil.GetBool(netObj, "isPublicNet"),
                    IsGlobalAlert = JsonUtil.GetBool(netObj, "isGlobalAlert"),
                    ShardOnly = JsonUtil.GetBool(netObj, "shardOnly"),
                    OrgLink = JsonUtil.GetBool(netObj, "orgLink"),
                    ReadOnlyAssignment = JsonUtil.GetBool(netObj, "readOnlyAssignment")
                });
            }
            // Without an "orgLink" object, the view's OrgLink keeps its default values.
            Dictionary<string, object> linkObj = JsonUtil.AsObject(JsonUtil.GetValue(view, "orgLink"));
            if (linkObj != null)
            {
                result.OrgLink.Active = JsonUtil.GetBool(linkObj, "active");
                result.OrgLink.HostGuildId = JsonUtil.GetString(linkObj, "hostGuildId");
                result.OrgLink.NetId = JsonUtil.GetInt(linkObj, "netId");
                result.OrgLink.NetUid = JsonUtil.GetString(linkObj, "netUid");
                result.OrgLink.NetName = JsonUtil.GetString(linkObj, "netName");
                result.OrgLink.Restricted = JsonUtil.GetBool(linkObj, "restricted");
            }
            return result;
        }

        /// <summary>
        /// Role ids are deduplicated, and the first entry wins. An empty name falls back to the id,
        /// so {id:"42", name:""} becomes a role named "42". Entries with an empty id are dropped.
        /// </summary>
        private static void ParseRoleOptions(GuildView view, object[] roleItems)
        {
            if (view == null) return;
            HashSet<string> seen = new HashSet<string>();
            foreach (object item in roleItems)
            {
                Dictionary<string, object> roleObj = JsonUtil.AsObject(item);
                if (roleObj == null) continue;
                string id = JsonUtil.GetString(roleObj, "id");
                string name = JsonUtil.GetString(roleObj, "name");
                if (id.Length == 0 || !seen.Add(id)) continue;
                view.RoleOptions.Add(new GuildRoleInfo { Id = id, Name = name.Length == 0 ? id : name });
            }
        }

        private static void ParseShardFeatures(GuildView view, Dictionary<string, object> featuresObj)
        {
            if (view == null || featuresObj == null) return;
            view.ShardFeatures.GlobalPttEnabled = JsonUtil.GetBool(featuresObj, "globalPttEnabled");
            // ACARS counts as enabled when the key is missing; only an explicit false turns it
            // off.
            view.ShardFeatures.AcarsEnabled = !featuresObj.ContainsKey("acarsEnabled") || JsonUtil.GetBool(featuresObj, "acarsEnabled");
            // The net limit never drops below 10: a missing key or 0 gives 10, while 25 stays 25.
            view.ShardFeatures.MaxNets = Math.Max(10, JsonUtil.GetInt(featuresObj, "maxNets"));
            Dictionary<string, object> publicNetObj = JsonUtil.AsObject(JsonUtil.GetValue(featuresObj, "publicNet"));
            view.ShardFeatures.PublicNetEnabled = publicNetObj != null && JsonUtil.GetBool(publicNetObj, "enabled");
            // The name falls back to "Public Net" both when the publicNet object is missing and
            // when its name is empty.
            view.ShardFeatures.PublicNetName = publicNetObj == null ? "Public Net" : (JsonUtil.GetString(publicNetObj, "name").Length == 0 ? "Public Net" : JsonUtil.GetString(publicNetObj, "name"));
            // The list is cleared before it is filled, so a second call on the same view replaces
            // the role ids instead of appending to them.
            view.ShardFeatures.PublicNetRoleIds.Clear();
            if (publicNetObj != null)
            {
                object[] roleValues = JsonUtil.GetArray(publicNetObj, "roleIds");
                foreach (object roleValue in roleValues)
                {
                    // Convert.ToString turns numeric and string ids alike into strings; a null
                    // entry becomes an empty string and is skipped.
                    string roleId = Convert.ToString(roleValue);
                    if (!string.IsNullOrEmpty(roleId)) view.ShardFeatures.PublicNetRoleIds.Add(roleId);
                }
            }
            Dictionary<string, object> orgLinkObj = JsonUtil.AsObject(JsonUtil.GetValue(featuresObj, "orgLink"));
            view.ShardFeatures.OrgLinkEnabled = orgLinkObj != null && JsonUtil.GetBool(orgLinkObj, "enabled");
            view.ShardFeatures.OrgLinkNetUid = orgLinkObj == null ? "" : JsonUtil.GetString(orgLinkObj, "netUid");
            view.ShardFeatures.OrgLinkRoleIds.Clear();
            if (orgLinkObj != null)
            {
                object[] roleValues = JsonUtil.GetArray(orgLinkObj, "roleIds");
                foreach (object roleValue in roleValues)
                {
                    string roleId = Convert.ToString(roleValue);
                    if (!string.IsNullOrEmpty(roleId)) view.ShardFeatures.OrgLinkRoleIds.Add(roleId);
                }
            }
        }

        /// <summary>
        /// A missing capabilities object returns ShardCapabilitiesInfo's own defaults, while a
        /// present object treats each absent key as true and honours only explicit values.
        /// </summary>
        private static ShardCapabilitiesInfo ParseShardCapabilities(Dictionary<string, object> capabilitiesObj)
        {
            ShardCapabilitiesInfo capabilities = new ShardCapabilitiesInfo();
            if (capabilitiesObj == null) return capabilities;
            capabilities.OwnerApiKeys = !capabilitiesObj.ContainsKey("ownerApiKeys") || JsonUtil.GetBool(capabilitiesObj, "ownerApiKeys");
            capabilities.ServiceListeners = !capabilitiesObj.ContainsKey("serviceListeners") || JsonUtil.GetBool(capabilitiesObj, "serviceListeners");
            capabilities.UriLinks = !capabilitiesObj.ContainsKey("uriLinks") || JsonUtil.GetBool(capabilitiesObj, "uriLinks");
            capabilities.Webhooks = !capabilitiesObj.ContainsKey("webhooks") || JsonUtil.GetBool(capabilitiesObj, "webhooks");
            capabilities.AdminControls = !capabilitiesObj.ContainsKey("adminControls") || JsonUtil.GetBool(capabilitiesObj, "adminControls");
            capabilities.FeatureControls = !capabilitiesObj.ContainsKey("featureControls") || JsonUtil.GetBool(capabilitiesObj, "featureControls");
            return capabilities;
        }

        private static string NormalizeShardHostingMode(string value)
        {
            // Only "central_hosted", in any letter case, is kept; every other value, including
            // null or empty, becomes "self_hosted".
            return string.Equals(value, "central_hosted", StringComparison.OrdinalIgnoreCase) ? "central_hosted" : "self_hosted";
        }

        public void AddNet(string guildId, string name)
        {
            // The server's reply is discarded; a failure shows up only as an exception thrown from
            // Post.
            Post("/api/guilds/" + Uri.EscapeDataString(guildId) + "/nets", JsonUtil.Stringify(new Dictionary<string, object> { { "name", name } }));
        }

        public void RenameNet(string guildId, int netId, string name)
        {
            // The net id is an int, so it is put into the path as digits with no escaping.
            string path = "/api/guilds/" + Uri.EscapeDataString(guildId) + "/nets/" + netId + "/rename";
            Post(path, JsonUtil.Stringify(new Dictionary<string, object> { { "name", name } }));
        }

        public void RemoveNet(string guildId, int netId)
        {
            Post("/api/guilds/" + Uri.EscapeDataString(guildId) + "/nets/" + netId + "/remove", "{}");
        }

        private string Get(string path)
        {
            HttpWebRequest request = CreateRequest(path, "GET");
            return ReadResponse(request);
        }

        private string Post(string path, string body)
        {
            HttpWebRequest request = CreateRequest(path, "POST");
            // ContentLength must be the UTF-8 byte count, not the character count; "é" counts as
            // two bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;
            try
            {
                // The request stream must be written and closed before ReadResponse calls
                // GetResponse.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (WebException ex)
            {
                // No response exists yet, so the failure reads as the network message alone.
                throw new CynoVikApiException(FriendlyNetworkMessage(ex), null, ex);
            }
            return ReadResponse(request);
        }

        private HttpWebRequest CreateRequest(string path, string method)
        {
            if (string.IsNullOrEmpty(BackendUrl) || (!BackendUrl.StartsWith("http://") && !BackendUrl.StartsWith("https://")))
            {
                throw new InvalidOperationException("Enter the CynoVik server URL first. It should look like https://comms.your-unit.com.");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BackendUrl.TrimEnd('/') + path);
            request.Method = method;
            request.Accept = "application/json";
            request.UserAgent = "CynoVikClient/1.1.13";
            // 10000 ms is 10 seconds; HttpWebRequest applies this limit to both GetRequestStream
            // and GetResponse.
            request.Timeout = 10000;
            if (!string.IsNullOrEmpty(SessionToken))
            {
                request.Headers["Authorization"] = "Bearer " + SessionToken;
            }
            return request;
        }

        /// <summary>
        /// HttpWebRequest throws a WebException for non-success statuses, so error bodies are read
        /// only inside the catch block.
        /// </summary>
        private static string ReadResponse(HttpWebRequest request)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // The network message is the fallback text; a server "error" field or an HTTP
                // status line can replace it below.
                string message = FriendlyNetworkMessage(ex);
                HttpStatusCode? statusCode = null;
                if (ex.Response != null)
                {
                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        statusCode = httpResponse.StatusCode;
                    }
                    // When the server did respond, its body is read for a JSON error message, for
                    // example {"error":"Not a member"} becomes the exception text.
                    using (Stream stream = ex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string body = reader.ReadToEnd();
                        try
                        {
                            Dictionary<string, object> responseObj = JsonUtil.Object(body);
                            if (responseObj != null && JsonUtil.GetString(responseObj, "error").Length > 0)
                            {
                                message = JsonUtil.GetString(responseObj, "error");
                            }
                        }
                        catch
                        {
                            // If the body cannot be parsed, the message becomes the HTTP status
                            // line, for example "CynoVik server returned HTTP 502 Bad Gateway."
                            HttpWebResponse response = ex.Response as HttpWebResponse;
                            if (response != null)
                            {
                                message = "CynoVik server returned HTTP " + (int)response.StatusCode + " " + response.StatusDescription + ".";
                            }
                        }
                    }
                }
                // Every WebException is rethrown as CynoVikApiException with the original kept as
                // the inner exception.
                throw new CynoVikApiException(message, statusCode, ex);
            }
        }

        /// <summary>
        /// Only connection or DNS failures, certificate trust failures and timeouts get custom
        /// text. Any other status, such as a protocol error from an HTTP error code, falls back to
        /// the exception's own message.
        /// </summary>
        private static string FriendlyNetworkMessage(WebException ex)
        {
            if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.NameResolutionFailure)
            {
                return "Could not reach the CynoVik server. Confirm the server URL is correct, the backend is running, and this PC can reach that address. If the backend is on another computer, localhost will not work here.";
            }
            if (ex.Status == WebExceptionStatus.TrustFailure)
            {
                return "The CynoVik server TLS certificate was not trusted. Use a valid HTTPS certificate for public/remote hosting.";
            }
            if (ex.Status == WebExceptionStatus.Timeout)
            {
                return "The CynoVik server did not respond in time. Confirm the backend is online and reachable from this PC.";
            }
            return ex.Message;
        }
    }
}
