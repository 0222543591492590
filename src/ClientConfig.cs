/*
 * Holds the client's settings in memory and stores them as a key=value text file in the user's
 * application-data folder, with a .bak copy beside it. Load reads the main file, or the backup
 * when the main file has no key=value line, and clamps or cleans each value as it parses it. Save
 * cleans the same values again under a lock and writes them through a temp file. Per-channel
 * settings sit in string-keyed dictionaries whose keys come from KeyForNet, which maps a guild and
 * net slot to the user id that RegisterNetUid recorded for it. When a slot gets a new owner,
 * RegisterNetUid moves entries stored under the slot key to the id key. The accessor methods, Save
 * and RegisterNetUid all share one lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CynoVik.Client
{
    /// <summary>
    /// Out-of-range numbers are pulled back into range by the Clamp helpers both on load and on
    /// save, so a hand-edited value outside a range never reaches the rest of the client as
    /// written.
    /// </summary>
    internal sealed class ClientConfig
    {
        // Default microphone/radio cue multiplier.
        public const int DefaultMicGainPercent = 100;
        // User-controlled microphone multiplier limits.
        public const int MinMicGainPercent = 50;
        /// <summary>
        /// Mic gain percent range; for example, a saved 20 loads as 50 and a saved 350 loads as
        /// 200.
        /// </summary>
        public const int MaxMicGainPercent = 200;
        // Per-pilot volume range in player settings.
        public const int MaxUserVolumePercent = 200;
        /// <summary>
        /// Overlay scale percent range that ClampOverlayScale applies on load and on save.
        /// </summary>
        public const int MinOverlayScalePercent = 50;
        public const int MaxOverlayScalePercent = 400;
        // PTT release tail allowance in milliseconds.
        public const int MaxPttReleaseDelayMs = 1000;
        /// <summary>
        /// ACARS duration window in milliseconds; ClampAcarsDuration turns zero or a negative value
        /// into the 8500 default before clamping into 7000..10000.
        /// </summary>
        public const int MinAcarsDurationMs = 7000;
        public const int MaxAcarsDurationMs = 10000;
        public const int DefaultAcarsDurationMs = 8500;
        // Backend address from the environment or a server.url file next to the executable,
        // with a built-in fallback.
        public static readonly string BuiltInBackendUrl = ResolveBuiltInBackendUrl();
        /// <summary>
        /// Runs once, during type initialization, because BuiltInBackendUrl is a static readonly
        /// field.
        /// </summary>
        private static string ResolveBuiltInBackendUrl()
        {
            // The environment variable takes precedence; the file is read only when the variable
            // is unset or blank.
            string envFallback = Environment.GetEnvironmentVariable("CYNOVIK_CLIENT_BACKEND_URL");
            if (string.IsNullOrWhiteSpace(envFallback))
            {
                envFallback = ReadAdjacentText("server.url");
            }

            // A value that has no http or https scheme after cleaning becomes empty here and falls
            // through to the fixed fallback; for example, 'radio.host' yields the fallback.
            envFallback = NormalizeUrl(envFallback);
            return envFallback.Length == 0 ? "https://radio-backend.example" : envFallback;
        }

        /// <summary>
        /// Reads a file from the executable's base directory and trims it; a missing file or any
        /// I/O exception yields an empty string, so type initialization does not throw here.
        /// </summary>
        private static string ReadAdjacentText(string fileName)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        private static string NormalizeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            value = value.Trim().TrimEnd('/');
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? value : "";
        }

        /// <summary>
        /// Creates the settings folder on every access, so both reads and writes can rely on it
        /// existing; the file is client.ini inside the application-data subfolder given by
        /// ClientFlavor.ConfigRootFolder.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ClientFlavor.ConfigRootFolder);
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "client.ini");
            }
        }

        /// <summary>
        /// Backup copy next to client.ini; WriteConfigFile refreshes it and ReadSavedConfigLines
        /// falls back to it.
        /// </summary>
        private static string ConfigBackupPath
        {
            get { return ConfigPath + ".bak"; }
        }

        /// <summary>
        /// Starts as the built-in URL, and Load applies the built-in URL again after reading the
        /// file, so a saved BackendUrl line is replaced whenever the built-in URL is non-empty.
        /// </summary>
        public string BackendUrl = BuiltInBackendUrl;
        public bool BackendUrlLocked = true;
        public string SessionToken = "";
        public string LanguageCode = "en";
        public string DisplayName = "";
        /// <summary>
        /// Device ids are stored as plain integers; 0 is both the default and the value a
        /// non-numeric saved entry falls back to.
        /// </summary>
        public int InputDeviceId = 0;
        public int OutputDeviceId = 0;
        public int MicGainPercent = DefaultMicGainPercent;
        public bool OverlayEnabled = true;
        public string OverlayScreenDeviceName = "";
        public string OverlayPosition = "TopRight";
        /// <summary>
        /// The overlay scale defaults to 100 percent.
        /// </summary>
        public int OverlayScalePercent = 100;
        /// <summary>
        /// int.MinValue is both the default and the fallback for a malformed saved value; these
        /// coordinates are saved without clamping.
        /// </summary>
        public int OverlayCustomLeft = int.MinValue;
        public int OverlayCustomTop = int.MinValue;
        /// <summary>
        /// Cue and static volumes are percentages, clamped to 0..100 on load and on save.
        /// </summary>
        public int RadioCueVolume = 70;
        /// <summary>
        /// Loaded sound ids go through ChirpSoundLibrary.NormalizeSoundId before they are stored
        /// here.
        /// </summary>
        public string InboundRadioCueSound = "__default";
        public int OutboundRadioCueVolume = 70;
        public string OutboundRadioCueSound = "__default";
        public bool RadioStaticEnabled = false;
        public int RadioStaticVolume = 35;
        public string RadioStaticSound = "UHF_NOISE.wav";
        public bool UseUdpVoiceTransport = true;
        public bool GenerateRuntimeLogs = true;
        public bool PttReleaseDelayEnabled = false;
        /// <summary>
        /// The delay is clamped to 0..MaxPttReleaseDelayMs and saved whether or not
        /// PttReleaseDelayEnabled is set.
        /// </summary>
        public int PttReleaseDelayMs = 250;
        public int AcarsDurationMs = DefaultAcarsDurationMs;
        public bool MobileRemoteControlEnabled = false;
        /// <summary>
        /// The port is clamped to 1024..65535 on load and on save, so a saved 80 loads as 1024.
        /// </summary>
        public int MobileRemoteControlPort = 8798;
        /// <summary>
        /// The pairing token keeps only letters, digits, '-' and '_', up to 96 characters.
        /// </summary>
        public string MobileRemoteControlToken = "";
        public bool StreamerModeEnabled = false;
        public bool StreamerOverlayEnabled = false;
        /// <summary>
        /// Load and Save replace the stored value with this default when it is not an absolute ws
        /// or wss URL.
        /// </summary>
        public string StreamerOverlayObsUrl = "ws://127.0.0.1:4455";
        public int StreamerOverlayWidth = 1920;
        public int StreamerOverlayHeight = 1080;
        public bool DiscordAttenuationEnabled = false;
        public int DiscordAttenuationPercent = 35;
        public int PriorityAttenuationPercent = 35;
        public int WindowLeft = int.MinValue;
        public int WindowTop = int.MinValue;
        /// <summary>
        /// Window size is clamped to at least 860x620 and at most 7680x4320 on load and on save.
        /// </summary>
        public int WindowWidth = 1200;
        public int WindowHeight = 780;
        /// <summary>
        /// Keybinds holds single-key bindings stored as Keys names, and KeyCombos holds text combos
        /// for the same keys. A non-blank combo takes precedence, and Save leaves out any Keybind
        /// entry whose key also has a combo.
        /// </summary>
        public Dictionary<string, Keys> Keybinds = new Dictionary<string, Keys>();
        public Dictionary<string, string> KeyCombos = new Dictionary<string, string>();
        /// <summary>
        /// The per-channel maps are keyed by KeyForNet or KeyForNetSlot strings: 'guild.uid' or
        /// 'guild.netId', with a '.slot' suffix for key slots above 1.
        /// </summary>
        public Dictionary<string, int> ChannelVolumes = new Dictionary<string, int>();
        public Dictionary<string, ChannelOutputMode> ChannelOutputModes = new Dictionary<string, ChannelOutputMode>();
        public Dictionary<string, string> ChannelInboundCueSounds = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by KeyForUser strings ('guild.user'); a volume of 100 is not stored, and
        /// MutedUsers holds only the muted keys.
        /// </summary>
        public Dictionary<string, int> UserVolumes = new Dictionary<string, int>();
        public HashSet<string> MutedUsers = new HashSet<string>();
        /// <summary>
        /// Colours are ARGB integers; 0 means no override, so lookups never return it and Save
        /// never writes it.
        /// </summary>
        public Dictionary<string, int> ChannelReceiveOverlayColors = new Dictionary<string, int>();
        public Dictionary<string, int> ChannelTransmitOverlayColors = new Dictionary<string, int>();
        /// <summary>
        /// Maps a guild key to a positive net id; zero or negative ids are not kept.
        /// </summary>
        public Dictionary<string, int> PriorityNetIds = new Dictionary<string, int>();
        public Dictionary<string, string> SelectedThemeIds = new Dictionary<string, string>();
        public string FavoriteGuildId = "";
        public string ActiveOrgFlairGuildId = "";
        public string ActiveOrgFlairId = "";
        public string ActiveOrgFlairName = "";
        public bool CustomThemeEnabled = false;
        /// <summary>
        /// The case-insensitive comparer makes 'Accent' and 'accent' the same colour slot.
        /// </summary>
        public Dictionary<string, int> CustomThemeColors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the dictionaries and netUidBySlot for the accessor methods, Save and
        /// RegisterNetUid. Monitor locks are reentrant, so RegisterNetUid can call Save while it
        /// already holds this lock.
        /// </summary>
        private readonly object sync = new object();
        // "guildId.netId" slot key -> user id currently registered on that slot.
        private readonly Dictionary<string, string> netUidBySlot = new Dictionary<string, string>();

        /// <summary>
        /// Starts from the field defaults and applies each saved line on top of them. Keys are
        /// matched case-sensitively and exactly as written. Values are not trimmed unless a cleaner
        /// trims them. Unknown keys are ignored, and when a key appears twice the last value wins.
        /// </summary>
        public static ClientConfig Load()
        {
            ClientConfig config = new ClientConfig();
            string builtInBackendUrl = BuiltInBackendUrl;
            string[] lines = ReadSavedConfigLines();
            // Neither the file nor its backup held a key=value line, so the defaults are returned
            // with the built-in backend URL applied.
            if (lines.Length == 0)
            {
                if (builtInBackendUrl.Length > 0)
                {
                    config.BackendUrl = builtInBackendUrl;
                    config.BackendUrlLocked = true;
                }
                return config;
            }

            foreach (string raw in lines)
            {
                // A line counts as a comment only when '#' is its very first character; an
                // indented '#' line is parsed like any other line.
                if (raw.Trim().Length == 0 || raw.StartsWith("#")) continue;
                // The split is at the first '=', so the value may itself contain '='; for example,
                // 'KeyCombo.g.3=Ctrl+=' gives the key 'KeyCombo.g.3' and the value 'Ctrl+='.
                int split = raw.IndexOf('=');
                if (split < 0) continue;
                string key = raw.Substring(0, split);
                string value = raw.Substring(split + 1);

                // Each scalar falls back to its field default when parsing fails and is clamped or
                // cleaned the way Save does it; for example, 'RadioCueVolume=abc' loads 70 and
                // 'WindowWidth=500' loads 860. The prefixed keys further down fill the per-channel
                // and per-user maps.
                if (key == "BackendUrl") config.BackendUrl = value;
                else if (key == "SessionToken") config.SessionToken = value;
                else if (key == "LanguageCode") config.LanguageCode = ClientLanguage.Normalize(value);
                else if (key == "DisplayName") config.DisplayName = CleanDisplayName(value, "");
                else if (key == "InputDeviceId") config.InputDeviceId = SafeInt(value, 0);
                else if (key == "OutputDeviceId") config.OutputDeviceId = SafeInt(value, 0);
                else if (key == "MicGainPercent") config.MicGainPercent = ClampMicGain(SafeInt(value, DefaultMicGainPercent));
                else if (key == "OverlayEnabled") config.OverlayEnabled = SafeBool(value, true);
                else if (key == "OverlayScreenDeviceName") config.OverlayScreenDeviceName = value;
                else if (key == "OverlayPosition") config.OverlayPosition = value;
                else if (key == "OverlayScalePercent") config.OverlayScalePercent = ClampOverlayScale(SafeInt(value, 100));
                else if (key == "OverlayCustomLeft") config.OverlayCustomLeft = SafeInt(value, int.MinValue);
                else if (key == "OverlayCustomTop") config.OverlayCustomTop = SafeInt(value, int.MinValue);
                else if (key == "RadioCueVolume") config.RadioCueVolume = Clamp(SafeInt(value, 70), 0, 100);
                else if (key == "InboundRadioCueSound") config.InboundRadioCueSound = ChirpSoundLibrary.NormalizeSoundId(value);
                else if (key == "OutboundRadioCueVolume") config.OutboundRadioCueVolume = Clamp(SafeInt(value, 70), 0, 100);
                else if (key == "OutboundRadioCueSound") config.OutboundRadioCueSound = ChirpSoundLibrary.NormalizeSoundId(value);
                else if (key == "RadioStaticEnabled") config.RadioStaticEnabled = SafeBool(value, false);
                else if (key == "RadioStaticVolume") config.RadioStaticVolume = Clamp(SafeInt(value, 35), 0, 100);
                else if (key == "RadioStaticSound") config.RadioStaticSound = StaticSoundLibrary.NormalizeSoundId(value);
                else if (key == "UseUdpVoiceTransport") config.UseUdpVoiceTransport = SafeBool(value, true);
                else if (key == "GenerateRuntimeLogs") config.GenerateRuntimeLogs = SafeBool(value, true);
                else if (key == "PttReleaseDelayEnabled") config.PttReleaseDelayEnabled = SafeBool(value, false);
                else if (key == "PttReleaseDelayMs") config.PttReleaseDelayMs = ClampPttReleaseDelay(SafeInt(value, 250));
                else if (key == "AcarsDurationMs") config.AcarsDurationMs = ClampAcarsDuration(SafeInt(value, DefaultAcarsDurationMs));
                else if (key == "MobileRemoteControlEnabled") config.MobileRemoteControlEnabled = SafeBool(value, false);
                else if (key == "MobileRemoteControlPort") config.MobileRemoteControlPort = Clamp(SafeInt(value, 8798), 1024, 65535);
                else if (key == "MobileRemoteControlToken") config.MobileRemoteControlToken = CleanPairingToken(value);
                else if (key == "StreamerModeEnabled") config.StreamerModeEnabled = SafeBool(value, false);
                else if (key == "StreamerOverlayEnabled") config.StreamerOverlayEnabled = SafeBool(value, false);
                else if (key == "StreamerOverlayObsUrl") config.StreamerOverlayObsUrl = CleanObsWebSocketUrl(value);
                else if (key == "StreamerOverlayWidth") config.StreamerOverlayWidth = Clamp(SafeInt(value, 1920), 320, 7680);
                else if (key == "StreamerOverlayHeight") config.StreamerOverlayHeight = Clamp(SafeInt(value, 1080), 180, 4320);
                else if (key == "DiscordAttenuationEnabled") config.DiscordAttenuationEnabled = SafeBool(value, false);
                else if (key == "DiscordAttenuationPercent") config.DiscordAttenuationPercent = ClampDiscordAttenuation(SafeInt(value, 35));
                else if (key == "PriorityAttenuationPercent") config.PriorityAttenuationPercent = ClampPriorityAttenuation(SafeInt(value, 35));
                else if (key == "WindowLeft") config.WindowLeft = SafeInt(value, int.MinValue);
                else if (key == "WindowTop") config.WindowTop = SafeInt(value, int.MinValue);
                else if (key == "WindowWidth") config.WindowWidth = Clamp(SafeInt(value, 1200), 860, 7680);
                else if (key == "WindowHeight") config.WindowHeight = Clamp(SafeInt(value, 780), 620, 4320);
                else if (key.StartsWith("Keybind."))
                {
                    // Enum.Parse accepts a name, a comma-separated flag list such as 'A, Control'
                    // (the form Keys.ToString writes) or a number; a value that does not parse
                    // drops only this one binding.
                    try { config.Keybinds[key.Substring("Keybind.".Length)] = (Keys)Enum.Parse(typeof(Keys), value); }
                    catch { }
                }
                else if (key.StartsWith("KeyCombo."))
                {
                    string comboTarget = key.Substring("KeyCombo.".Length);
                    // A blank combo is not stored, so it cannot take precedence over a Keybind
                    // entry for the same key.
                    if (value.Trim().Length > 0) config.KeyCombos[comboTarget] = value.Trim();
                }
                else if (key.StartsWith("Volume."))
                {
                    // Channel volume, clamped to 0..100; an unparsable value loads as 100.
                    config.ChannelVolumes[key.Substring("Volume.".Length)] = Clamp(SafeInt(value, 100), 0, 100);
                }
                else if (key.StartsWith("OutputMode."))
                {
                    // An unknown mode name throws, and the catch skips only this entry.
                    try { config.ChannelOutputModes[key.Substring("OutputMode.".Length)] = (ChannelOutputMode)Enum.Parse(typeof(ChannelOutputMode), value); }
                    catch { }
                }
                else if (key.StartsWith("InboundCue."))
                {
                    config.ChannelInboundCueSounds[key.Substring("InboundCue.".Length)] = ChirpSoundLibrary.NormalizeSoundId(value);
                }
                else if (key.StartsWith("UserVolume."))
                {
                    // The text after the prefix must have a '.' between guild and user; for
                    // example, 'UserVolume.123.ab!c=150' stores the key '123.abc' with 150. A key
                    // with no dot, or with an empty part after cleaning, is skipped.
                    string userTarget = CleanUserVolumeKey(key.Substring("UserVolume.".Length));
                    if (userTarget.Length > 0)
                    {
                        config.UserVolumes[userTarget] = Clamp(SafeInt(value, 100), 0, MaxUserVolumePercent);
                    }
                }
                else if (key.StartsWith("UserMute."))
                {
                    string muteTarget = CleanUserVolumeKey(key.Substring("UserMute.".Length));
                    // Only a true value adds the user; 'False' or an unparsable value leaves the
                    // user unmuted.
                    if (muteTarget.Length > 0 && SafeBool(value, false))
                    {
                        config.MutedUsers.Add(muteTarget);
                    }
                }
                else if (key.StartsWith("OverlayReceiveColor."))
                {
                    // A 0 is stored here, but lookups treat it as no override and Save drops it.
                    config.ChannelReceiveOverlayColors[key.Substring("OverlayReceiveColor.".Length)] = SafeInt(value, 0);
                }
                else if (key.StartsWith("OverlayTransmitColor."))
                {
                    config.ChannelTransmitOverlayColors[key.Substring("OverlayTransmitColor.".Length)] = SafeInt(value, 0);
                }
                else if (key.StartsWith("PriorityNet."))
                {
                    int priorityNet = SafeInt(value, 0);
                    // A net id of 0 or below, including an unparsable value, is ignored.
                    if (priorityNet > 0) config.PriorityNetIds[CleanGuildKey(key.Substring("PriorityNet.".Length))] = priorityNet;
                }
                else if (key.StartsWith("Theme."))
                {
                    string themeGuild = CleanGuildKey(key.Substring("Theme.".Length));
                    string themeId = CleanThemeId(value);
                    // The entry is kept only when both the guild key and the cleaned theme id are
                    // non-empty.
                    if (themeGuild.Length > 0 && themeId.Length > 0) config.SelectedThemeIds[themeGuild] = themeId;
                }
                else if (key == "FavoriteGuildId") config.FavoriteGuildId = CleanGuildKey(value);
                else if (key == "ActiveOrgFlairGuildId") config.ActiveOrgFlairGuildId = CleanGuildKey(value);
                else if (key == "ActiveOrgFlairId") config.ActiveOrgFlairId = CleanThemeId(value);
                else if (key == "ActiveOrgFlairName") config.ActiveOrgFlairName = CleanIniValue(value, 96);
                else if (key == "CustomThemeEnabled") config.CustomThemeEnabled = SafeBool(value, false);
                else if (key.StartsWith("CustomThemeColor."))
                {
                    string colorKey = CleanThemeColorKey(key.Substring("CustomThemeColor.".Length));
                    int colorValue = SafeInt(value, 0);
                    // A key that cleans to empty or a colour of 0 is skipped; for example,
                    // 'CustomThemeColor.Accent-1=255' stores 255 under 'Accent1', while '=0'
                    // stores nothing.
                    if (colorKey.Length > 0 && colorValue != 0) config.CustomThemeColors[colorKey] = colorValue;
                }
            }
            // Applied after parsing, so the built-in URL overrides any saved BackendUrl and the
            // URL stays locked.
            if (builtInBackendUrl.Length > 0)
            {
                config.BackendUrl = builtInBackendUrl;
                config.BackendUrlLocked = true;
            }
            return config;
        }

        /// <summary>
        /// Writes every scalar setting plus the map entries that differ from their defaults,
        /// cleaned and clamped the same way Load does, so reloading reproduces the in-memory values
        /// as the cleaners leave them. Runs under sync. I/O exceptions from WriteConfigFile reach
        /// the caller.
        /// </summary>
        public void Save()
        {
            lock (sync)
            {
                List<string> lines = new List<string>();
                // BackendUrl and SessionToken are written exactly as held, with no cleaning.
                lines.Add("BackendUrl=" + BackendUrl);
                lines.Add("SessionToken=" + SessionToken);
                lines.Add("LanguageCode=" + ClientLanguage.Normalize(LanguageCode));
                lines.Add("DisplayName=" + CleanDisplayName(DisplayName, ""));
                lines.Add("InputDeviceId=" + InputDeviceId);
                lines.Add("OutputDeviceId=" + OutputDeviceId);
                lines.Add("MicGainPercent=" + ClampMicGain(MicGainPercent));
                // Bools are written as 'True' or 'False', which SafeBool parses back.
                lines.Add("OverlayEnabled=" + OverlayEnabled);
                lines.Add("OverlayScreenDeviceName=" + OverlayScreenDeviceName);
                lines.Add("OverlayPosition=" + OverlayPosition);
                lines.Add("OverlayScalePercent=" + ClampOverlayScale(OverlayScalePercent));
                // Overlay and window coordinates are written unclamped, so int.MinValue
                // round-trips.
                lines.Add("OverlayCustomLeft=" + OverlayCustomLeft);
                lines.Add("OverlayCustomTop=" + OverlayCustomTop);
                lines.Add("RadioCueVolume=" + Clamp(RadioCueVolume, 0, 100));
                lines.Add("InboundRadioCueSound=" + ChirpSoundLibrary.NormalizeSoundId(InboundRadioCueSound));
                lines.Add("OutboundRadioCueVolume=" + Clamp(OutboundRadioCueVolume, 0, 100));
                lines.Add("OutboundRadioCueSound=" + ChirpSoundLibrary.NormalizeSoundId(OutboundRadioCueSound));
                lines.Add("RadioStaticEnabled=" + RadioStaticEnabled);
                lines.Add("RadioStaticVolume=" + Clamp(RadioStaticVolume, 0, 100));
                lines.Add("RadioStaticSound=" + StaticSoundLibrary.NormalizeSoundId(RadioStaticSound));
                lines.Add("UseUdpVoiceTransport=" + UseUdpVoiceTransport);
                lines.Add("GenerateRuntimeLogs=" + GenerateRuntimeLogs);
                lines.Add("PttReleaseDelayEnabled=" + PttReleaseDelayEnabled);
                lines.Add("PttReleaseDelayMs=" + ClampPttReleaseDelay(PttReleaseDelayMs));
                lines.Add("AcarsDurationMs=" + ClampAcarsDuration(AcarsDurationMs));
                lines.Add("MobileRemoteControlEnabled=" + MobileRemoteControlEnabled);
                lines.Add("MobileRemoteControlPort=" + Clamp(MobileRemoteControlPort, 1024, 65535));
                lines.Add("MobileRemoteControlToken=" + CleanPairingToken(MobileRemoteControlToken));
                lines.Add("StreamerModeEnabled=" + StreamerModeEnabled);
                lines.Add("StreamerOverlayEnabled=" + StreamerOverlayEnabled);
                lines.Add("StreamerOverlayObsUrl=" + CleanObsWebSocketUrl(StreamerOverlayObsUrl));
                lines.Add("StreamerOverlayWidth=" + Clamp(StreamerOverlayWidth, 320, 7680));
                lines.Add("StreamerOverlayHeight=" + Clamp(StreamerOverlayHeight, 180, 4320));
                lines.Add("DiscordAttenuationEnabled=" + DiscordAttenuationEnabled);
                lines.Add("DiscordAttenuationPercent=" + ClampDiscordAttenuation(DiscordAttenuationPercent));
                lines.Add("PriorityAttenuationPercent=" + ClampPriorityAttenuation(PriorityAttenuationPercent));
                lines.Add("WindowLeft=" + WindowLeft);
                lines.Add("WindowTop=" + WindowTop);
                lines.Add("WindowWidth=" + Clamp(WindowWidth, 860, 7680));
                lines.Add("WindowHeight=" + Clamp(WindowHeight, 620, 4320));
                // A binding that also has a combo is written only as a KeyCombo line, which
                // KeyComboForNetSlot prefers anyway.
                foreach (KeyValuePair<string, Keys> kv in Keybinds)
                {
                    if (!KeyCombos.ContainsKey(kv.Key)) lines.Add("Keybind." + kv.Key + "=" + kv.Value);
                }
                foreach (KeyValuePair<string, string> kv in KeyCombos)
                {
                    if (kv.Value.Trim().Length > 0) lines.Add("KeyCombo." + kv.Key + "=" + kv.Value.Trim());
                }
                foreach (KeyValuePair<string, int> kv in ChannelVolumes)
                {
                    lines.Add("Volume." + kv.Key + "=" + Clamp(kv.Value, 0, 100));
                }
                foreach (KeyValuePair<string, ChannelOutputMode> kv in ChannelOutputModes)
                {
                    lines.Add("OutputMode." + kv.Key + "=" + kv.Value);
                }
                // Default inbound cues are not written, so after a reload such a channel follows
                // InboundRadioCueSound.
                foreach (KeyValuePair<string, string> kv in ChannelInboundCueSounds)
                {
                    string soundId = ChirpSoundLibrary.NormalizeSoundId(kv.Value);
                    if (!ChirpSoundLibrary.IsDefault(soundId)) lines.Add("InboundCue." + kv.Key + "=" + soundId);
                }
                foreach (KeyValuePair<string, int> kv in UserVolumes)
                {
                    string normalizedKey = CleanUserVolumeKey(kv.Key);
                    int normalizedValue = Clamp(kv.Value, 0, MaxUserVolumePercent);
                    // 100 is the implied volume, so only other volumes are written; for example, a
                    // stored 250 is written as 200.
                    if (normalizedKey.Length > 0 && normalizedValue != 100)
                    {
                        lines.Add("UserVolume." + normalizedKey + "=" + normalizedValue);
                    }
                }
                foreach (string target in MutedUsers)
                {
                    string normalizedKey = CleanUserVolumeKey(target);
                    if (normalizedKey.Length > 0)
                    {
                        // Muted users are written as 'True'; unmuted users produce no line at all.
                        lines.Add("UserMute." + normalizedKey + "=True");
                    }
                }
                foreach (KeyValuePair<string, int> kv in ChannelReceiveOverlayColors)
                {
                    if (kv.Key.Trim().Length > 0 && kv.Value != 0) lines.Add("OverlayReceiveColor." + kv.Key + "=" + kv.Value);
                }
                foreach (KeyValuePair<string, int> kv in ChannelTransmitOverlayColors)
                {
                    if (kv.Key.Trim().Length > 0 && kv.Value != 0) lines.Add("OverlayTransmitColor." + kv.Key + "=" + kv.Value);
                }
                foreach (KeyValuePair<string, int> kv in PriorityNetIds)
                {
                    // The guild key is trimmed only in the written line; the map entry keeps its
                    // original text.
                    if (kv.Value > 0 && kv.Key.Trim().Length > 0) lines.Add("PriorityNet." + CleanGuildKey(kv.Key) + "=" + kv.Value);
                }
                foreach (KeyValuePair<string, string> kv in SelectedThemeIds)
                {
                    string themeGuild = CleanGuildKey(kv.Key);
                    string themeId = CleanThemeId(kv.Value);
                    if (themeGuild.Length > 0 && themeId.Length > 0) lines.Add("Theme." + themeGuild + "=" + themeId);
                }
                lines.Add("FavoriteGuildId=" + CleanGuildKey(FavoriteGuildId));
                lines.Add("ActiveOrgFlairGuildId=" + CleanGuildKey(ActiveOrgFlairGuildId));
                lines.Add("ActiveOrgFlairId=" + CleanThemeId(ActiveOrgFlairId));
                lines.Add("ActiveOrgFlairName=" + CleanIniValue(ActiveOrgFlairName, 96));
                lines.Add("CustomThemeEnabled=" + CustomThemeEnabled);
                // Colour keys are cleaned to letters and digits; zero colours are not written.
                foreach (KeyValuePair<string, int> kv in CustomThemeColors)
                {
                    string colorKey = CleanThemeColorKey(kv.Key);
                    if (colorKey.Length > 0 && kv.Value != 0) lines.Add("CustomThemeColor." + colorKey + "=" + kv.Value);
                }
                // Called only after the whole list is built, so an exception while building it
                // leaves the files on disk as they were.
                WriteConfigFile(lines);
            }
        }

        /// <summary>
        /// The backup is read only when the main file is missing, unreadable or has no key=value
        /// line, for example when it was left empty.
        /// </summary>
        private static string[] ReadSavedConfigLines()
        {
            string primaryPath = ConfigPath;
            string backupPath = ConfigBackupPath;
            string[] primary = TryReadConfigLines(primaryPath);
            if (primary.Length > 0) return primary;
            return TryReadConfigLines(backupPath);
        }

        /// <summary>
        /// Any exception while reading counts as no content, which lets ReadSavedConfigLines try
        /// the backup instead.
        /// </summary>
        private static string[] TryReadConfigLines(string path)
        {
            try
            {
                if (!File.Exists(path)) return new string[0];
                string[] lines = File.ReadAllLines(path);
                return HasSavedConfigValues(lines) ? lines : new string[0];
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Returns true at the first non-comment line that has '=' after at least one character; a
        /// line such as '=x' does not count.
        /// </summary>
        private static bool HasSavedConfigValues(string[] lines)
        {
            if (lines == null) return false;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                if (raw.IndexOf('=') > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the new content to client.ini.tmp first. When client.ini exists, File.Replace
        /// swaps the temp file in and moves the previous file to .bak in one step; when it does not
        /// exist, the temp file is renamed. An exception from the temp write propagates.
        /// </summary>
        private static void WriteConfigFile(List<string> lines)
        {
            string path = ConfigPath;
            string temp = path + ".tmp";
            string backup = ConfigBackupPath;
            File.WriteAllLines(temp, lines.ToArray(), Encoding.UTF8);
            if (!File.Exists(path))
            {
                File.Move(temp, path);
                return;
            }
            try
            {
                // The final true tells File.Replace to ignore errors while merging file attributes
                // and access lists.
                File.Replace(temp, path, backup, true);
            }
            catch
            {
                // When Replace fails, the old file is copied to .bak on a best-effort basis,
                // client.ini is overwritten with the temp content and the temp file is deleted. An
                // exception from that overwrite propagates.
                try { File.Copy(path, backup, true); } catch { }
                File.Copy(temp, path, true);
                try { File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Records which user id holds a guild net slot. When the owner is new or has changed,
        /// entries keyed by 'guild.netId' move to 'guild.uid' and the settings are saved. Guild ids
        /// are used as given, untrimmed, while uids are trimmed and lower-cased. An empty uid
        /// unregisters the slot, so KeyForNet goes back to the slot key.
        /// </summary>
        public void RegisterNetUid(string guildId, int netId, string uid)
        {
            if (string.IsNullOrEmpty(guildId) || netId <= 0) return;
            string normalized = (uid ?? "").Trim().ToLowerInvariant();
            lock (sync)
            {
                string key = guildId + "." + netId;
                if (normalized.Length == 0)
                {
                    netUidBySlot.Remove(key);
                    return;
                }
                string existing;
                // Registering the same owner again skips both the migration scan and the save.
                bool sameStableSlotOwner = netUidBySlot.TryGetValue(key, out existing) && existing == normalized;
                netUidBySlot[key] = normalized;
                // The slot map is updated either way, but Save runs only when at least one entry
                // actually moved.
                if (!sameStableSlotOwner && MigrateChannelKeys(key, guildId + "." + normalized)) Save();
            }
        }

        /// <summary>
        /// Runs MoveChannelKeys over each per-channel map, and writing the call before '|| changed'
        /// makes every call run even after an earlier one returned true. User volumes, mutes,
        /// priority nets and themes use other keys and are left alone.
        /// </summary>
        private bool MigrateChannelKeys(string legacyBase, string uidBase)
        {
            bool changed = false;
            changed = MoveChannelKeys(Keybinds, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(KeyCombos, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(ChannelVolumes, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(ChannelOutputModes, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(ChannelInboundCueSounds, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(ChannelReceiveOverlayColors, legacyBase, uidBase) || changed;
            changed = MoveChannelKeys(ChannelTransmitOverlayColors, legacyBase, uidBase) || changed;
            return changed;
        }

        /// <summary>
        /// Collects the matching keys first and changes the map afterwards, because a Dictionary
        /// cannot be modified while its Keys are being enumerated. A key matches when it equals the
        /// base, or is the base plus '.' and an integer slot. For example, with base 'g.3' and
        /// target 'g.abc', 'g.3' becomes 'g.abc' and 'g.3.2' becomes 'g.abc.2', while 'g.35' and
        /// 'g.3.x' stay as they are.
        /// </summary>
        private static bool MoveChannelKeys<TValue>(Dictionary<string, TValue> map, string legacyBase, string uidBase)
        {
            List<string> moved = new List<string>();
            foreach (string key in map.Keys)
            {
                if (key == legacyBase)
                {
                    moved.Add(key);
                    continue;
                }
                if (key.StartsWith(legacyBase + ".", StringComparison.Ordinal))
                {
                    int ignored;
                    if (int.TryParse(key.Substring(legacyBase.Length + 1), out ignored)) moved.Add(key);
                }
            }
            foreach (string key in moved)
            {
                string target = key == legacyBase ? uidBase : uidBase + key.Substring(legacyBase.Length);
                // An entry already stored under the target key wins; the old entry is removed
                // either way.
                if (!map.ContainsKey(target)) map[target] = map[key];
                map.Remove(key);
            }
            return moved.Count > 0;
        }

        /// <summary>
        /// Returns 'guild.uid' when a user is registered on the slot, otherwise 'guild.netId'; for
        /// example, guild 'g' net 3 gives 'g.abc' after RegisterNetUid('g', 3, 'ABC'), and 'g.3'
        /// otherwise.
        /// </summary>
        public string KeyForNet(string guildId, int netId)
        {
            lock (sync)
            {
                string uid;
                if (netUidBySlot.TryGetValue(guildId + "." + netId, out uid) && uid.Length > 0) return guildId + "." + uid;
            }
            // No user registered on this slot: fall back to the slot key.
            return guildId + "." + netId;
        }

        public string KeyForNetSlot(string guildId, int netId, int slot)
        {
            string stableKey = KeyForNet(guildId, netId);
            // Slot 1, or any lower number, uses the bare key; for example, slot 2 on 'g.abc' gives
            // 'g.abc.2'.
            return slot <= 1 ? stableKey : stableKey + "." + slot;
        }

        /// <summary>
        /// A non-blank combo wins over a legacy Keybinds entry, which is returned as its Keys name;
        /// an unbound slot returns an empty string.
        /// </summary>
        public string KeyComboForNetSlot(string guildId, int netId, int slot)
        {
            lock (sync)
            {
                string key = KeyForNetSlot(guildId, netId, slot);
                string combo;
                if (KeyCombos.TryGetValue(key, out combo) && combo.Trim().Length > 0) return combo.Trim();
                Keys legacy;
                return Keybinds.TryGetValue(key, out legacy) ? legacy.ToString() : "";
            }
        }

        public List<string> KeyCombosForNet(string guildId, int netId)
        {
            lock (sync)
            {
                List<string> combos = new List<string>();
                // Always returns three entries, for slots 1 to 3, with empty strings for unbound
                // slots.
                for (int slot = 1; slot <= 3; slot++)
                    combos.Add(KeyComboForNetSlot(guildId, netId, slot));
                return combos;
            }
        }

        // Backwards-compatible single-key helpers (slot 1).
        public string KeyComboForNet(string guildId, int netId)
        {
            return KeyComboForNetSlot(guildId, netId, 1);
        }

        /// <summary>
        /// A null or blank combo clears both maps for the slot; a non-blank combo removes any
        /// legacy Keybind entry, so only the combo remains.
        /// </summary>
        public void SetKeyComboForNetSlot(string guildId, int netId, int slot, string combo)
        {
            lock (sync)
            {
                string key = KeyForNetSlot(guildId, netId, slot);
                if (combo == null || combo.Trim().Length == 0)
                {
                    KeyCombos.Remove(key);
                    Keybinds.Remove(key);
                    return;
                }
                KeyCombos[key] = combo.Trim();
                Keybinds.Remove(key);
            }
        }

        public void SetKeyComboForNet(string guildId, int netId, string combo)
        {
            SetKeyComboForNetSlot(guildId, netId, 1, combo);
        }

        /// <summary>
        /// A channel with no stored volume plays at 100, and stored values are clamped again when
        /// read.
        /// </summary>
        public int VolumeForNet(string guildId, int netId)
        {
            lock (sync)
            {
                int v;
                return ChannelVolumes.TryGetValue(KeyForNet(guildId, netId), out v) ? Clamp(v, 0, 100) : 100;
            }
        }

        public void SetVolumeForNet(string guildId, int netId, int volume)
        {
            lock (sync)
            {
                // Unlike user volumes, a volume of 100 is stored here as an explicit entry.
                ChannelVolumes[KeyForNet(guildId, netId)] = Clamp(volume, 0, 100);
            }
        }

        public ChannelOutputMode OutputModeForNet(string guildId, int netId)
        {
            lock (sync)
            {
                ChannelOutputMode mode;
                // A channel with no stored mode reports ChannelOutputMode.Radio.
                return ChannelOutputModes.TryGetValue(KeyForNet(guildId, netId), out mode) ? mode : ChannelOutputMode.Radio;
            }
        }

        public void SetOutputModeForNet(string guildId, int netId, ChannelOutputMode mode)
        {
            lock (sync)
            {
                ChannelOutputModes[KeyForNet(guildId, netId)] = mode;
            }
        }

        /// <summary>
        /// A channel without its own cue falls back to the global inbound cue sound.
        /// </summary>
        public string InboundCueSoundForNet(string guildId, int netId)
        {
            lock (sync)
            {
                string soundId;
                return ChannelInboundCueSounds.TryGetValue(KeyForNet(guildId, netId), out soundId)
                    ? ChirpSoundLibrary.NormalizeSoundId(soundId)
                    : ChirpSoundLibrary.NormalizeSoundId(InboundRadioCueSound);
            }
        }

        public void SetInboundCueSoundForNet(string guildId, int netId, string soundId)
        {
            lock (sync)
            {
                string key = KeyForNet(guildId, netId);
                string normalized = ChirpSoundLibrary.NormalizeSoundId(soundId);
                // Choosing an id that ChirpSoundLibrary.IsDefault accepts deletes the channel
                // override, so the channel then follows InboundRadioCueSound.
                if (ChirpSoundLibrary.IsDefault(normalized)) ChannelInboundCueSounds.Remove(key);
                else ChannelInboundCueSounds[key] = normalized;
            }
        }

        /// <summary>
        /// An invalid guild or user gives an empty key, which is never stored, so the result is
        /// 100.
        /// </summary>
        public int VolumeForUser(string guildId, string userId)
        {
            lock (sync)
            {
                string key = KeyForUser(guildId, userId);
                int value;
                return UserVolumes.TryGetValue(key, out value) ? Clamp(value, 0, MaxUserVolumePercent) : 100;
            }
        }

        public void SetVolumeForUser(string guildId, string userId, int volume)
        {
            lock (sync)
            {
                string key = KeyForUser(guildId, userId);
                if (key.Length == 0) return;
                int normalized = Clamp(volume, 0, MaxUserVolumePercent);
                // Keeps the map sparse: setting 300 stores 200, and setting 100 deletes the entry.
                if (normalized == 100) UserVolumes.Remove(key);
                else UserVolumes[key] = normalized;
            }
        }

        public bool UserMuted(string guildId, string userId)
        {
            lock (sync)
            {
                string key = KeyForUser(guildId, userId);
                return key.Length > 0 && MutedUsers.Contains(key);
            }
        }

        public void SetUserMuted(string guildId, string userId, bool muted)
        {
            lock (sync)
            {
                string key = KeyForUser(guildId, userId);
                if (key.Length == 0) return;
                if (muted) MutedUsers.Add(key);
                else MutedUsers.Remove(key);
            }
        }

        /// <summary>
        /// The guild is trimmed, and the user keeps only letters, digits, '_' and '-'; for example,
        /// (' 42 ', 'a.b!c') gives '42.abc'. If either part is empty the result is an empty string.
        /// </summary>
        public string KeyForUser(string guildId, string userId)
        {
            string normalizedGuild = CleanGuildKey(guildId);
            string normalizedUser = CleanUserKey(userId);
            if (normalizedGuild.Length == 0 || normalizedUser.Length == 0) return "";
            return normalizedGuild + "." + normalizedUser;
        }

        public int ReceiveOverlayColorForNet(string guildId, int netId, int fallbackArgb)
        {
            lock (sync)
            {
                int color;
                // A stored 0 counts as unset and returns the caller's fallback.
                return ChannelReceiveOverlayColors.TryGetValue(KeyForNet(guildId, netId), out color) && color != 0 ? color : fallbackArgb;
            }
        }

        public void SetReceiveOverlayColorForNet(string guildId, int netId, int argb, int fallbackArgb)
        {
            lock (sync)
            {
                string key = KeyForNet(guildId, netId);
                // Setting 0 or the fallback colour removes the override, so the channel follows
                // later changes to the fallback.
                if (argb == 0 || argb == fallbackArgb) ChannelReceiveOverlayColors.Remove(key);
                else ChannelReceiveOverlayColors[key] = argb;
            }
        }

        public int TransmitOverlayColorForNet(string guildId, int netId, int fallbackArgb)
        {
            lock (sync)
            {
                int color;
                return ChannelTransmitOverlayColors.TryGetValue(KeyForNet(guildId, netId), out color) && color != 0 ? color : fallbackArgb;
            }
        }

        public void SetTransmitOverlayColorForNet(string guildId, int netId, int argb, int fallbackArgb)
        {
            lock (sync)
            {
                string key = KeyForNet(guildId, netId);
                // Same rule as the receive colour: 0 or the fallback clears the entry.
                if (argb == 0 || argb == fallbackArgb) ChannelTransmitOverlayColors.Remove(key);
                else ChannelTransmitOverlayColors[key] = argb;
            }
        }

        public int PriorityNetForGuild(string guildId)
        {
            lock (sync)
            {
                int value;
                // Returns 0 when the guild has no priority net.
                return PriorityNetIds.TryGetValue(CleanGuildKey(guildId), out value) ? Math.Max(0, value) : 0;
            }
        }

        public void SetPriorityNetForGuild(string guildId, int netId)
        {
            lock (sync)
            {
                string key = CleanGuildKey(guildId);
                // A blank guild or a net id of 0 or less clears the entry.
                if (key.Length == 0 || netId <= 0) PriorityNetIds.Remove(key);
                else PriorityNetIds[key] = netId;
            }
        }

        public string SelectedThemeForGuild(string guildId)
        {
            lock (sync)
            {
                string value;
                return SelectedThemeIds.TryGetValue(CleanGuildKey(guildId), out value) ? CleanThemeId(value) : "";
            }
        }

        public void SetSelectedThemeForGuild(string guildId, string themeId)
        {
            lock (sync)
            {
                string key = CleanGuildKey(guildId);
                string normalized = CleanThemeId(themeId);
                // A theme id that cleans to empty clears the guild's selection.
                if (key.Length == 0 || normalized.Length == 0) SelectedThemeIds.Remove(key);
                else SelectedThemeIds[key] = normalized;
            }
        }

        public string FavoriteGuild()
        {
            lock (sync)
            {
                return CleanGuildKey(FavoriteGuildId);
            }
        }

        public bool IsFavoriteGuild(string guildId)
        {
            lock (sync)
            {
                string favorite = CleanGuildKey(FavoriteGuildId);
                // An empty favourite never matches, not even a blank guild id.
                return favorite.Length > 0 && string.Equals(favorite, CleanGuildKey(guildId), StringComparison.Ordinal);
            }
        }

        public void SetFavoriteGuild(string guildId)
        {
            lock (sync)
            {
                FavoriteGuildId = CleanGuildKey(guildId);
            }
        }

        /// <summary>
        /// Stores the cleaned values. An empty name falls back to the theme id, or to a fixed
        /// default label when the id is empty too.
        /// </summary>
        public void SetActiveOrgFlair(string guildId, string themeId, string themeName)
        {
            lock (sync)
            {
                ActiveOrgFlairGuildId = CleanGuildKey(guildId);
                ActiveOrgFlairId = CleanThemeId(themeId);
                ActiveOrgFlairName = CleanIniValue(themeName, 96);
                if (ActiveOrgFlairName.Length == 0)
                {
                    ActiveOrgFlairName = ActiveOrgFlairId.Length == 0 ? "CynoVik Default" : ActiveOrgFlairId;
                }
            }
        }

        public int CustomThemeColor(string key, int fallbackArgb)
        {
            lock (sync)
            {
                int color;
                // The map's comparer makes the lookup case-insensitive; a missing key or a 0
                // colour returns the fallback.
                return CustomThemeColors.TryGetValue(CleanThemeColorKey(key), out color) && color != 0 ? color : fallbackArgb;
            }
        }

        public void SetCustomThemeColor(string key, int argb)
        {
            lock (sync)
            {
                string normalized = CleanThemeColorKey(key);
                // A zero colour is ignored rather than clearing the key; ResetCustomThemeColors
                // removes colours instead.
                if (normalized.Length == 0 || argb == 0) return;
                CustomThemeColors[normalized] = argb;
            }
        }

        public void ResetCustomThemeColors()
        {
            lock (sync)
            {
                // Clears every colour and turns the custom theme off in the same locked step.
                CustomThemeColors.Clear();
                CustomThemeEnabled = false;
            }
        }

        // Clamp helpers intentionally normalize malformed config before the client uses it.
        public static int ClampMicGain(int value)
        {
            return Clamp(value, MinMicGainPercent, MaxMicGainPercent);
        }

        public static int ClampPriorityAttenuation(int value)
        {
            return Clamp(value, 0, 100);
        }

        public static int ClampDiscordAttenuation(int value)
        {
            return Clamp(value, 0, 100);
        }

        public static int ClampPttReleaseDelay(int value)
        {
            return Clamp(value, 0, MaxPttReleaseDelayMs);
        }

        public static int ClampAcarsDuration(int value)
        {
            // Zero or a negative value means unset and becomes 8500; other values are clamped, for
            // example 5000 becomes 7000 and 12000 becomes 10000.
            return Clamp(value <= 0 ? DefaultAcarsDurationMs : value, MinAcarsDurationMs, MaxAcarsDurationMs);
        }

        public static int ClampOverlayScale(int value)
        {
            return Clamp(value, MinOverlayScalePercent, MaxOverlayScalePercent);
        }

        /// <summary>
        /// FormKD splits accented and compatibility characters into a base letter plus marks, and
        /// the filter then drops the marks; for example, 'Zoë  Ray!' becomes 'Zoe Ray'. Only ASCII
        /// letters, digits, space and '._-[]()' survive, runs of spaces collapse to one, at most 32
        /// characters are kept and the result is trimmed.
        /// </summary>
        public static string CleanDisplayName(string value, string fallback)
        {
            string raw = value ?? "";
            List<char> chars = new List<char>();
            bool lastSpace = false;
            foreach (char ch in raw.Normalize(NormalizationForm.FormKD))
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == ' ' || ch == '.' || ch == '_' || ch == '-' || ch == '[' || ch == ']' || ch == '(' || ch == ')')
                {
                    if (ch == ' ')
                    {
                        if (lastSpace) continue;
                        lastSpace = true;
                    }
                    else
                    {
                        lastSpace = false;
                    }
                    chars.Add(ch);
                    // The 32-character cap counts characters before trimming, so a name with a
                    // leading space can end up with 31.
                    if (chars.Count >= 32) break;
                }
            }
            string clean = new string(chars.ToArray()).Trim();
            if (clean.Length > 0) return clean;
            // An empty result is retried once with the fallback, unless the fallback equals the
            // input, which would give the same empty result.
            if (!string.IsNullOrEmpty(fallback) && fallback != value) return CleanDisplayName(fallback, "");
            return "";
        }

        /// <summary>
        /// int.TryParse accepts whitespace around the digits; text or numbers outside the int range
        /// return the fallback.
        /// </summary>
        private static int SafeInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// bool.TryParse ignores case and surrounding whitespace, so 'true' and ' TRUE ' both read
        /// as true; anything else returns the fallback.
        /// </summary>
        private static bool SafeBool(string value, bool fallback)
        {
            bool parsed;
            return bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        public static string CleanPairingToken(string value)
        {
            string raw = (value ?? "").Trim();
            List<char> chars = new List<char>();
            foreach (char ch in raw)
            {
                bool allowed = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_';
                if (!allowed) continue;
                chars.Add(ch);
                if (chars.Count >= 96) break;
            }
            return new string(chars.ToArray());
        }

        public static string CleanObsWebSocketUrl(string value)
        {
            string raw = CleanIniValue(value, 192);
            if (raw.Length == 0) return "ws://127.0.0.1:4455";
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)) return "ws://127.0.0.1:4455";
            if (!string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase) && !string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
            {
                return "ws://127.0.0.1:4455";
            }
            return uri.ToString().TrimEnd('/');
        }

        /// <summary>
        /// Only trims, so a guild id keeps every other character, including a '.', which
        /// CleanUserVolumeKey would read as the guild/user separator.
        /// </summary>
        private static string CleanGuildKey(string value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-', with no length cap.
        /// </summary>
        private static string CleanUserKey(string value)
        {
            List<char> chars = new List<char>();
            string raw = value ?? "";
            foreach (char ch in raw)
            {
                bool allowed = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                if (allowed) chars.Add(ch);
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Splits at the first '.'; for example, 'g.1.x' parses as guild 'g' and user '1x'.
        /// </summary>
        private static string CleanUserVolumeKey(string value)
        {
            string raw = value ?? "";
            int split = raw.IndexOf('.');
            if (split < 0) return "";
            string guild = CleanGuildKey(raw.Substring(0, split));
            string user = CleanUserKey(raw.Substring(split + 1));
            if (guild.Length == 0 || user.Length == 0) return "";
            return guild + "." + user;
        }

        /// <summary>
        /// Theme ids keep letters, digits, '-', '_' and '.', up to 64 characters after trimming.
        /// </summary>
        public static string CleanThemeId(string value)
        {
            string raw = (value ?? "").Trim();
            List<char> chars = new List<char>();
            foreach (char ch in raw)
            {
                bool allowed = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_' || ch == '.';
                if (!allowed) continue;
                chars.Add(ch);
                if (chars.Count >= 64) break;
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Keeps letters and digits only, up to 32; for example, ' accent-2 ' becomes 'accent2'.
        /// </summary>
        public static string CleanThemeColorKey(string value)
        {
            string raw = (value ?? "").Trim();
            List<char> chars = new List<char>();
            foreach (char ch in raw)
            {
                bool allowed = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
                if (!allowed) continue;
                chars.Add(ch);
                if (chars.Count >= 32) break;
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Drops CR, LF and '=' anywhere, caps the value at maxLength characters and trims again,
        /// so the value stays on one line of the file; for example, 'a=b' followed by a newline
        /// becomes 'ab'.
        /// </summary>
        private static string CleanIniValue(string value, int maxLength)
        {
            string raw = (value ?? "").Trim();
            List<char> chars = new List<char>();
            foreach (char ch in raw)
            {
                if (ch == '\r' || ch == '\n' || ch == '=') continue;
                chars.Add(ch);
                if (chars.Count >= maxLength) break;
            }
            return new string(chars.ToArray()).Trim();
        }

        /// <summary>
        /// Expects min &lt;= max; returns min for a value below it, max for a value above it and
        /// the value itself otherwise.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
