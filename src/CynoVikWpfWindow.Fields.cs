/*
 * Holds the whole state of the main client window, shared by every other part of the partial
 * class. That state covers the theme colours and brushes, the controls built later, the dispatcher
 * timers, the sockets and audio devices, and the counters, flags and ids that tie them together.
 * Controls, timers and devices stay null until another part creates them. Sentinels such as -1,
 * DateTime.MinValue and the empty string mark "none", so callers compare values rather than test
 * for null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The window's state. Strings start empty and collections and locks exist from the start,
    // because the code reads them without null checks; the colours start as the default theme,
    // because BuildUi draws with them before the first ApplyClientTheme.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// These match the Win32 hit-test codes for the left and right window borders, so a
        /// hit-test answer with either is treated by Windows as that resize edge.
        /// </summary>
        private const int HtLeft = 10;
        private const int HtRight = 11;
        /// <summary>
        /// Times in milliseconds: 10000 is a 10 s lifetime for a receive overlay entry, and 1000 is
        /// a 1 s delay for the shard recovery probe.
        /// </summary>
        private const int ReceiveOverlayActiveTtlMs = 10000;
        private const int ShardRecoveryStableProbeDelayMs = 1000;
        /// <summary>
        /// Backend reconnect bounds in milliseconds: 5 s is the lower bound for the first attempt
        /// and 60 s is the ceiling.
        /// </summary>
        private const int BackendReconnectFirstMinMs = 5000;
        private const int BackendReconnectMaxMs = 60000;
        /// <summary>
        /// 1.5 s between control join retries. The retry state is kept in controlJoinRetryAttempts,
        /// controlJoinRetryUntilUtc and the controlJoinRetry guild and endpoint strings.
        /// </summary>
        private const int ControlJoinRetryDelayMs = 1500;
        private const string LocalizationPrefix = "L10n:";
        // Placeholders: the support pages of this build are not known.
        private const string PayPalDonateUrl = "https://cynovik.example/donate";
        private const string PatreonSupportUrl = "https://cynovik.example/premium";
        private const string DiscordSupportUrl = "https://cynovik.example/discord";

        private ClientConfig config;
        private CynoVikApi api;
        private ClientTheme activeTheme = ClientTheme.Default();
        private ClientTheme currentBaseTheme = ClientTheme.Default();
        /// <summary>
        /// Each colour comes from its own ClientTheme.Default() call and is a System.Drawing colour
        /// (see the alias above), not a WPF brush. The mobile snapshot, for one, turns these
        /// colours into hex strings through ColorRgbHex.
        /// </summary>
        private Color bg = ClientTheme.Default().Background;
        private Color panel = ClientTheme.Default().Panel;
        private Color panelStrong = ClientTheme.Default().PanelStrong;
        private Color panelSoft = ClientTheme.Default().PanelSoft;
        private Color border = ClientTheme.Default().Border;
        private Color text = ClientTheme.Default().Text;
        private Color muted = ClientTheme.Default().Muted;
        private Color accent = ClientTheme.Default().Accent;
        private Color warn = ClientTheme.Default().Warn;
        private Color danger = ClientTheme.Default().Danger;
        /// <summary>
        /// success is the fixed colour (64, 208, 163) and is not taken from the theme, unlike the
        /// colours above it.
        /// </summary>
        private Color success = Color.FromArgb(64, 208, 163);
        private Color pendingCloseColor = ClientTheme.Default().Warn;
        private ImageBrush themeBackgroundBrush;
        private ImageSource themeLogoSource, defaultLogoSource;

        private Grid rootGrid, contentHost, statusGrid, loginPanel, serverPanel, networkPanel;
        private FrameworkElement radioContent, adminContent, shardControlsContent, settingsContent, shardFeatureAdminPanel, customThemeRow;
        private Canvas themeEffectCanvas;
        private WrapPanel channelAssignmentWrap;
        private ListBox connectedUsersList;
        private StackPanel apiKeyListStack, serviceKeyListStack, uriLinkListStack, shardPublicNetRoleStack;
        private Border serviceKeySecretHost, uriLinkSecretHost;
        private Image titleLogoImage, loginLogoImage, serverLogoImage;
        private Button linkButton, demoButton, loginCheckUpdatesButton, serverCheckUpdatesButton, enterServerButton, refreshGuildsButton, favoriteGuildButton;
        private Button beerButton, premiumButton, relinkDiscordButton, discordSupportButton;
        private Button radioTabButton, adminTabButton, shardControlsTabButton, settingsTabButton;
        private Button leaveButton, micTestButton, customThemeButton, createApiKeyButton, createServiceKeyButton, createUriLinkButton, saveShardFeaturesButton;
        private TextBlock titleText, loginTitleText, loginStatusText, serverTitleText, serverStatusText, serverDiscordLabel, serverOrgFlairLabel, accountText;
        private TextBlock networkStatusText, clientVersionText, pttText, radioConsoleTitleText, assignedChannelsTitleText, orgLinkStatusText;
        private TextBlock pttReleaseDelayText, overlayScaleText, serviceKeyStatusText, uriLinkStatusText;
        private TextBox displayNameBox, settingsDisplayNameBox, apiKeyNameBox, apiKeyExpiryBox, adminPublicNetNameBox;
        private TextBox serviceKeyNameBox, serviceKeyExpiryBox, serviceKeyIpAllowBox, serviceKeySecretBox;
        private TextBox uriLinkNameBox, uriLinkExpiryBox, uriLinkMaxUsesBox, uriLinkLaunchUrlBox, uriLinkSecretBox;
        private ComboBox guildCombo, orgFlairCombo, languageCombo, inputCombo, outputCombo, overlayDisplayCombo, overlayPositionCombo;
        private ComboBox inboundChirpSoundCombo, outboundChirpSoundCombo, radioStaticSoundCombo, uriLinkActionCombo;
        private Slider pttReleaseDelaySlider, overlayScaleSlider;
        private CheckBox adminPublicNetEnabledCheck, adminGlobalPttEnabledCheck, adminAcarsEnabledCheck;

        /// <summary>
        /// These timers stay null until they are created, so code that may run earlier must test
        /// them first. PublishMobileRemoteSnapshot does this by broadcasting at once when
        /// mobileRemoteSnapshotTimer is null.
        /// </summary>
        private DispatcherTimer linkTimer, overlayClearTimer, audioWatchdogTimer, configSaveTimer, channelRenderTimer, adminStateRenderTimer, serverResyncTimer;
        private DispatcherTimer backendReconnectTimer, inputHookWatchdogTimer, inputStatePollTimer, pttReleaseDelayTimer, discordAttenuationTimer;
        private DispatcherTimer mobileRemoteWatchdogTimer, mobileRemoteSnapshotTimer, apiKeySecretHideTimer;

        private GuildView currentView, orgLinkView;
        private OrgLinkInfo activeOrgLink;
        private UriLaunchIntent pendingLaunchIntent;
        private GuildInfo[] allGuilds;
        private OrgThemeInfo[] availableOrgThemes;
        private List<OrgLinkInfo> availableOrgLinks = new List<OrgLinkInfo>();
        /// <summary>
        /// There are two parallel sets of connection objects: the control socket, voice socket and
        /// UDP transport of the current guild, and a matching set for the org link. Each socket has
        /// its own intentional-close flag further down.
        /// </summary>
        private StarWebSocket socket, voiceSocket, orgLinkSocket, orgLinkVoiceSocket;
        private UdpVoiceTransport udpVoiceTransport, orgLinkUdpVoiceTransport;
        private WaveInCapture capture, micMonitorCapture;
        private WaveOutPlayer output, micMonitorOutput;
        private ReceiveAudioMixer receiveMixer;
        private OpusAudioEncoder opusEncoder;
        private DirectInputJoystickManager directInput;
        private VirpilRawInputManager virpilInput;
        private HwndSource hwndSource;
        private IDisposable keyboardHook, mouseHook;
        /// <summary>
        /// Unlike the other devices, this one is created with the window and is never null.
        /// </summary>
        private DiscordAudioAttenuator discordAudioAttenuator = new DiscordAudioAttenuator();
        private MobileRemoteServer mobileRemoteServer;
        private WpfOverlayWindow overlayWindow, acarsOverlayWindow;
        private readonly Random backendReconnectRandom = new Random();

        private readonly HashSet<string> activeInputs = new HashSet<string>();
        private readonly HashSet<string> polledActiveInputs = new HashSet<string>();
        private readonly HashSet<string> pendingInputCombo = new HashSet<string>();
        private readonly Dictionary<string, AdminUser> adminUsersById = new Dictionary<string, AdminUser>();
        private readonly Dictionary<int, ListBox> adminChannelLists = new Dictionary<int, ListBox>();
        private readonly Dictionary<string, DateTime> receiveCueByStream = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, long> receiveOverlayAudioTouchTicks = new Dictionary<string, long>();
        private readonly Dictionary<string, ReceiveOverlayEntry> receiveOverlayEntries = new Dictionary<string, ReceiveOverlayEntry>();
        private readonly Dictionary<string, CheckBox> serviceKeyScopeChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, CheckBox> shardPublicNetRoleChecks = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, Border> shardControlsSectionPanels = new Dictionary<string, Border>();
        private readonly List<Button> shardControlsSectionButtons = new List<Button>();
        private SettingsSectionBuilder settingsSections;
        private readonly List<FrameworkElement> localizedElements = new List<FrameworkElement>();
        private Dictionary<string, object> latestAdminStateMessage;

        /// <summary>
        /// Each lock object is readonly, so a lock on it always targets the same instance. Holding
        /// one of them does not block code that holds another.
        /// </summary>
        private readonly object audioCodecLock = new object();
        private readonly object audioLifecycleLock = new object();
        private readonly object micMonitorLock = new object();
        private readonly object receiveCueLock = new object();
        private readonly object receiveOverlayAudioTouchLock = new object();

        private int accountLoadGeneration, guildLoadGeneration, themeLoadGeneration, orgLinkConnectGeneration, networkConnectGeneration;
        private int enterServerGeneration, adminNetActionGeneration, audioGeneration;
        private int audioRecoveryPending, captureRecoveryPending, chirpPreviewActive, linkPollActive, orgLinkVoiceConnectInFlight, orgLinkVoiceReady;
        private int serverResyncActive, shardRecoveryProbeActive, capturePeakSample;
        /// <summary>
        /// -1 marks "no net". When the phone releases and no input is held, activeNetId is compared
        /// with -1 to decide whether transmit must switch off. The mobile watchdog treats any
        /// mobileRemoteActiveNetId of 0 or less as no phone hold. waitingForKeySlot starts at 1
        /// rather than -1.
        /// </summary>
        private int activeNetId = -1, waitingForKeyNetId = -1, waitingForKeySlot = 1, pendingReleaseNetId = -1, mobileRemoteActiveNetId = -1;
        private int activePttNetStart = -1, activePttPeakStart, backendReconnectAttemptCount, controlJoinRetryAttempts, shardRetryAttempts;
        private long lastCaptureTicks, lastSendTicks, lastReceiveTicks, lastAudioWatchLogTicks, lastReceiveOnlyCaptureRecoveryTicks;
        private long lastUdpVoiceRetryTicks, lastUdpVoiceFailureTicks, lastShardRecoveryProbeTicks, lastDiscordAttenuationReceiveTicks, lastDiscordAttenuationPostTicks;
        /// <summary>
        /// mobileRemoteLastHoldTicks holds the UTC tick count of the phone's latest ptt.start and
        /// is reset to 0 on release. It is written on the server's connection thread and read by
        /// the watchdog on the UI side, both through Interlocked, so the long is never torn.
        /// </summary>
        private long capturedAudioFrames, sentAudioPackets, receivedAudioPackets, capturedFramesWithoutVoice, mobileRemoteLastHoldTicks;
        private long activePttStartedTicks, activePttCapturedStart, activePttSentStart;
        /// <summary>
        /// DateTime.MinValue is earlier than any UTC time, so an until-time of MinValue has always
        /// passed and no retry or bypass window is open at start.
        /// </summary>
        private DateTime shardRetryUntilUtc = DateTime.MinValue, shardBypassUntilUtc = DateTime.MinValue, controlJoinRetryUntilUtc = DateTime.MinValue;

        private bool closing, systemShutdownSaveAttempted, configSavePending, syncingDisplayName, suppressOrgFlairEvents, launchIntentInFlight;
        private bool intentionalSocketClose, intentionalVoiceSocketClose, intentionalOrgLinkSocketClose, intentionalOrgLinkVoiceSocketClose;
        private bool controlJoinAccepted, audioStarting, backendReconnectScheduled, udpVoiceReady, micMonitorActive, orgLinkDiscoveryAttempted;
        /// <summary>
        /// mobileRemoteSnapshotPending is set when the snapshot timer starts. While it is set,
        /// further publish requests return at once, because the pending send will build the
        /// snapshot from the latest state.
        /// </summary>
        private bool adminDragInProgress, adminRenderPendingAfterDrag, shardFeatureEditorDirty, suppressShardFeatureEditorEvents, mobileRemoteSnapshotPending;

        private string currentGuildId = "", currentUserId = "", currentVoiceEndpoint = "", currentUdpVoiceEndpoint = "", controlSocketEndpoint = "";
        private string activeTab = "", activeShardControlsSection = "", linkId = "", pendingCloseStatus = "", pendingDiscordLaunchUri = "";
        /// <summary>
        /// activeNetGuildId is "" when nothing transmits. It is checked together with activeNetId
        /// against a net's guild id, because a net id alone does not tell apart nets of different
        /// guilds.
        /// </summary>
        private string activeNetGuildId = "", activeVoiceAttemptEndpoint = "", activeVoiceAttemptGuildId = "", backendReconnectGuildId = "";
        private string orgLinkGuildId = "", orgLinkControlEndpoint = "", orgLinkVoiceEndpoint = "", orgLinkUdpVoiceEndpoint = "";
        private string shardBypassGuildId = "", shardBypassEndpoint = "", shardRetryGuildId = "", shardRetryEndpoint = "";
        private string controlJoinRetryGuildId = "", controlJoinRetryEndpoint = "", waitingForKeyGuildId = "", pendingReleaseGuildId = "";
    }
}
