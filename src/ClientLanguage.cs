/*
 * Maps a language code and a text key to a user-facing string, using tables for English, French,
 * Spanish and German. Normalize reduces a code such as "es-MX" to one of four short codes. Text
 * uses that short code to pick a table, falls back to the English table, and finally falls back to
 * the key itself. Format passes the found text to string.Format. All four tables are built once,
 * in field order, when the class is first touched; because the German table starts as a copy of
 * the English one, English must be initialized first.
 */
using System;
using System.Collections.Generic;

namespace CynoVik.Client
{
    /// <summary>
    /// Holds no instance state. The four tables are private static readonly fields filled during
    /// type initialization, and nothing in this class writes to them afterward, so every call reads
    /// the same data. Callers reach the text only through Normalize, Text and Format. If an
    /// exception is thrown while any table is built, such as a duplicate key in an initializer, it
    /// surfaces as a TypeInitializationException. Every later call into the class then fails the
    /// same way for the life of the process.
    /// </summary>
    internal static class ClientLanguage
    {
        /// <summary>
        /// The English table is the base for every other lookup: Text falls back to it when the
        /// chosen language table lacks a key, and CreateGerman copies it as its starting point. The
        /// collection initializer calls Add for each pair. Under OrdinalIgnoreCase, two keys that
        /// differ only in letter case, such as "Welcome" and "welcome", collide and throw during
        /// type initialization. Values containing {0} or {1} are composite format strings meant for
        /// Format; if such a value goes through Text alone, the braces show literally. A key added
        /// here needs no change elsewhere, because the fallback serves the English text until a
        /// translation exists.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SelectOrgNetwork", "Select Org Network" },
            { "Welcome", "Welcome" },
            { "DiscordServer", "Discord server" },
            { "EnterNetwork", "Enter Network" },
            { "Refresh", "Refresh" },
            { "CheckUpdates", "Check Updates" },
            { "OrgFlair", "Org flair" },
            { "BuyBeer", "Buy me a Beer" },
            { "PremiumFeatures", "Premium Features" },
            { "RelinkDiscord", "Relink Discord" },
            { "DiscordSupport", "Join the Discord for Help/Support" },
            { "Language", "Language" },
            { "LinkedAs", "Linked as {0}" },
            { "Radio", "Radio" },
            { "Admin", "Admin" },
            { "ShardControls", "Shard Controls" },
            { "ShardApi", "Shard API" },
            { "Listeners", "Listeners" },
            { "UriControls", "URI" },
            { "Configuration", "Configuration" },
            { "ShardAdmin", "Shard Admin" },
            { "Api", "API" },
            { "Settings", "Settings" },
            { "AssignedChannels", "Assigned Channels" },
            { "RadioConsole", "Radio Console" },
            { "PttIdle", "PTT IDLE" },
            { "LeaveNetwork", "Leave Network" },
            { "Transmitting", "TRANSMITTING" },
            { "Receiving", "RECEIVING" },
            { "GlobalAlert", "GLOBAL ALERT" },
            { "PublicBroadcast", "PUBLIC BROADCAST" },
            { "OrgLink", "ORG LINK" },
            { "AdminGlobal", "ADMIN GLOBAL" },
            { "PublicNet", "PUBLIC NET" },
            { "PublicListen", "PUBLIC LISTEN" },
            { "Assigned", "ASSIGNED" },
            { "ReceiveOnly", "RECEIVE ONLY" },
            { "TransmittingAllChannels", "TRANSMITTING TO ALL CHANNELS" },
            { "AdminOnlyShardBroadcast", "Admin-only shard broadcast" },
            { "Command", "Command" },
            { "Operator", "Operator" },
            { "Unknown", "Unknown" },
            { "OverlayPreview", "OVERLAY PREVIEW" },
            { "OverlayPreviewDetail", "The overlay will appear here" },
            { "AcarsBroadcast", "ACARS // SHARD BROADCAST" },
            { "CommandAlert", "COMMAND ALERT" },
            { "From", "FROM:" },
            { "CynoVikReady", "CynoVik ready" },
            { "TitleClient", "CYNOVIK CLIENT" },
            { "LoginDescription", "Discord-linked radio nets for organized operations." },
            { "LinkDiscord", "Link Discord" },
            { "DemoAccount", "Test / Demonstration Account" },
            { "FavoriteSelectedNetwork", "Favorite selected network" },
            { "OrgLinkAction", "Org Link" },
            { "Join", "Join" },
            { "Leave", "Leave" },
            { "InputDevice", "Input device" },
            { "OutputDevice", "Output device" },
            { "MicrophoneGain", "Microphone gain  {0}%" },
            { "TestMic", "Test Mic" },
            { "SaveAudio", "Save Audio" },
            { "EnableOverlay", "Enable overlay" },
            { "ConnectedOperators", "Connected Operators" },
            { "ConnectedOperatorsCount", "{0} connected operators" },
            { "DisconnectUser", "Disconnect User" },
            { "AcarsBroadcastTitle", "ACARS Broadcast" },
            { "AcarsHelp", "Premium shard alert. Broadcasts to every connected operator overlay." },
            { "AcarsTooltip", "Short text alert shown top center on every client overlay." },
            { "AcarsTtl", "ACARS TTL  {0}" },
            { "SendAcars", "Send ACARS" },
            { "ChannelEditing", "Channel Editing" },
            { "AddNet", "Add Net" },
            { "Rename", "Rename" },
            { "Remove", "Remove" },
            { "ShardAdminHelp", "Dedicated shard features only. Changes here update the shard config without touching the normal channel assignment board." },
            { "EnablePublicNet", "Enable public net" },
            { "PublicNetName", "Public net name" },
            { "PublicNetAccessRoles", "Public net access roles" },
            { "PublicNetRoleHelp", "Leave every role unchecked to let everyone hear the public net. Check roles to restrict who auto-joins it." },
            { "EnableGlobalPtt", "Enable global PTT" },
            { "EnableAcarsBroadcasts", "Enable ACARS broadcasts" },
            { "SaveShardSettings", "Save Shard Settings" },
            { "AdvancedApiIntegration", "Advanced API Integration" },
            { "AdvancedApiHelp", "Create and manage API keys for this shard. Keys let your own bots, websites, and tools monitor your network and pre-assign channels. Keys are tied to this shard and only work while the shard's subscription is active." },
            { "CreateNewKey", "Create a new key" },
            { "KeyName", "Key name" },
            { "Permissions", "Permissions" },
            { "ExpiresInDays", "Expires in (days)" },
            { "CreateApiKey", "Create API Key" },
            { "ApiKeyShownOnce", "Copy this key now - it is shown only once and cannot be retrieved later." },
            { "CopyKey", "Copy Key" },
            { "ExistingKeys", "Existing keys" },
            { "NoApiKeys", "No API keys yet. Create one above." },
            { "Revoke", "Revoke" },
            { "ChooseSection", "Choose a section" },
            { "AudioSettings", "Audio Settings" },
            { "DisplayName", "Display name" },
            { "InboundChirpVolume", "Inbound radio click volume  {0}%" },
            { "DefaultInboundChirp", "Default inbound chirp" },
            { "PreviewInboundChirp", "Preview the inbound chirp" },
            { "OutboundChirpVolume", "Outbound PTT chirp volume  {0}%" },
            { "OutboundChirp", "Outbound chirp" },
            { "PreviewOutboundChirp", "Preview the outbound chirp" },
            { "PttTiming", "PTT Timing" },
            { "EnableReleaseDelay", "Enable release delay" },
            { "ReleaseDelayTooltip", "Keeps transmit held briefly after releasing PTT. Maximum 1 second." },
            { "ReleaseDelay", "Release delay  {0} ms" },
            { "EnableReceiveStatic", "Enable receive static layer" },
            { "ReceiveStaticVolume", "Receive static volume  {0}%" },
            { "ReceiveStaticSound", "Receive static sound" },
            { "DiscordAttenuation", "Discord Attenuation" },
            { "LowerDiscord", "Lower Discord while radio traffic is active" },
            { "LowerDiscordTooltip", "Windows-only. Temporarily lowers Discord's Windows volume mixer session while CynoVik is transmitting or receiving." },
            { "DiscordAttenuatedVolume", "Discord volume while attenuated  {0}%" },
            { "ChirpFolder", "Chirp Folder" },
            { "StaticFolder", "Static Folder" },
            { "Rescan", "Rescan" },
            { "ExperimentalUdpVoice", "Experimental UDP voice transport" },
            { "ExperimentalUdpVoiceTooltip", "Opt in to the Rust UDP voice path when the selected backend advertises it. Legacy WebSocket voice remains the fallback." },
            { "MobileRemote", "Mobile Remote" },
            { "EnableApkLink", "Enable APK companion link" },
            { "EnableApkLinkTooltip", "Lets the Android APK pair to this desktop client over your local network. The desktop client remains the source of truth." },
            { "StreamerMode", "Streamer mode (hide sensitive pairing details)" },
            { "StreamerModeTooltip", "Masks the APK pairing token, link, QR, and LAN diagnostics when screen sharing." },
            { "LanControlPort", "LAN control port" },
            { "PairingToken", "Pairing token" },
            { "PairingTokenHidden", "Pairing token hidden in streamer mode" },
            { "ApplyLink", "Apply Link" },
            { "NewToken", "New Token" },
            { "MobileQrHint", "Scan this QR from the APK pairing screen. Phone and PC must be on the same LAN." },
            { "OverlaySettings", "Overlay Settings" },
            { "PriorityAttenuation", "Priority channel attenuation  {0}%" },
            { "CustomColorScheme", "Custom Color Scheme" },
            { "OverlayPosition", "Overlay position" },
            { "OverlayDisplay", "Overlay display" },
            { "TopRight", "Top right" },
            { "TopLeft", "Top left" },
            { "BottomRight", "Bottom right" },
            { "BottomLeft", "Bottom left" },
            { "Custom", "Custom" },
            { "AdvancedOverlayCustomization", "Advanced Overlay Customization" },
            { "SaveWindow", "Save Window" },
            { "ResetWindow", "Reset Window" },
            { "OverlaySize", "Overlay size  {0}%" },
            { "StreamerOverlay", "Streamer Overlay" },
            { "EnableStreamerOverlay", "Enable OBS/browser stream overlay" },
            { "EnableStreamerOverlayTooltip", "Serves a localhost-only transparent overlay page that OBS can capture as a browser source." },
            { "CopyOverlayUrl", "Copy Overlay URL" },
            { "Preview", "Preview" },
            { "ObsWebSocketUrl", "OBS WebSocket URL" },
            { "ObsSetupHelp", "OBS setup: open OBS, go to Tools > WebSocket Server Settings, enable the WebSocket server, keep the default port 4455 unless you changed it, then click Auto Setup OBS. If OBS has a WebSocket password, CynoVik will ask for it once and will not save it." },
            { "ObsBrowserCanvas", "OBS browser canvas" },
            { "ObsBrowserWidthTooltip", "OBS browser source width." },
            { "ObsBrowserHeightTooltip", "OBS browser source height." },
            { "AutoSetupObs", "Auto Setup OBS" },
            { "Diagnostics", "Diagnostics" },
            { "GenerateRuntimeLogs", "Generate Runtime Logs" },
            { "GenerateRuntimeLogsTooltip", "Writes runtime diagnostics to the CynoVik logs folder. Crash logs remain enabled even when this is off." },
            { "ViewLogs", "View Logs" },
            { "ConnectedUsers", "Connected users {0} ({1})" },
            { "Priority", "PRIORITY" },
            { "InChirp", "IN CHIRP" },
            { "Volume", "🔊 {0}%" },
            { "SpeakerIcon", "🔊" },
            { "OutputLeft", "L" },
            { "OutputBoth", "B" },
            { "OutputRight", "R" },
            { "ConnectedUsersHeader", "CONNECTED USERS ({0})" },
            { "NoConnectedUsersNet", "No connected users on this net." },
            { "Muted", "Muted" },
            { "UserAudio", "USER AUDIO {0}%" },
            { "SetKey", "Set Key" },
            { "PressInput", "Press Input" },
            { "InputCaptured", "Input Captured" },
            { "StopMic", "Stop Mic" },
            { "SaveKeybind", "Save keybind" },
            { "ClearKeybind", "Clear keybind" },
            { "SaveGlobalAlertKeybind", "Save global alert keybind" },
            { "ClearGlobalAlertKeybind", "Clear global alert keybind" },
            { "StatusConnectingNetwork", "Connecting CynoVik network..." },
            { "StatusJoiningNetwork", "Joining CynoVik network..." },
            { "StatusDisconnected", "Disconnected." },
            { "Connected", "Connected." },
            { "Idle", "Idle." },
            { "BackendUnavailable", "CynoVik backend unavailable." },
            { "StatusWindowLayoutSaved", "Window layout saved." },
            { "StatusWindowLayoutReset", "Window layout reset." },
            { "StatusStartingAudioDevices", "Starting WASAPI audio devices..." },
            { "StatusWasapiReady", "WASAPI audio ready. Hold an assigned key to transmit." },
            { "StatusWasapiReceiveOnly", "WASAPI receive-only mode. No active microphone input device was found." },
            { "StatusNoInputReceiveOnly", "No active microphone input device. Receive-only mode is still connected." },
            { "StatusMicTestActive", "Mic test active. Speak to hear your current input gain." },
            { "StatusConnectedWaitingAssignment", "Connected. Waiting for admin channel assignment." },
            { "StatusAdminSetupClosed", "Admin setup mode. Operation is closed." },
            { "StatusAssignmentsUpdated", "Channel assignments updated." },
            { "StatusSelectAudioDevices", "Select both an input and output device before saving audio." },
            { "StatusAudioSavedRestarting", "Audio devices saved. Restarting WASAPI audio..." },
            { "StatusAudioSaved", "Audio devices saved." },
            { "StatusDisplayListRefreshed", "Display list refreshed." },
            { "StatusOverlayUpdated", "Overlay position and scale updated." },
            { "StatusChirpStaticRefreshed", "Chirp and static sound files refreshed." },
            { "StatusRuntimeLogsEnabled", "Runtime log generation enabled." },
            { "StatusRuntimeLogsDisabled", "Runtime log generation disabled." },
            { "StatusReleaseDelayEnabled", "PTT release delay enabled." },
            { "StatusReleaseDelayDisabled", "PTT release delay disabled." },
            { "StatusUdpVoiceEnabledIdle", "UDP voice enabled. Voice transport will reconnect after transmit is idle." },
            { "StatusUdpVoiceDisabledIdle", "UDP voice disabled. Voice transport will reconnect after transmit is idle." },
            { "StatusUdpVoiceEnabledReconnect", "UDP voice enabled. Reconnecting audio transport..." },
            { "StatusUdpVoiceDisabledReconnect", "UDP voice disabled. Reconnecting legacy voice transport..." },
            { "StatusChannelNotAssigned", "That channel is not assigned to you." },
            { "StatusChannelReceiveOnly", "That channel is receive-only for your role." },
            { "StatusPressKeybind", "Press keyboard keys, mouse buttons, joystick buttons, POV hats, pedals, or panel inputs for {0} keybind {1}, then click the green checkmark or press Enter." },
            { "StatusPressKeyBeforeSaving", "Press at least one key before saving." },
            { "StatusCapturedCombo", "Captured combo: {0}. Click the green checkmark or press Enter to save." },
            { "StatusKeybindSaved", "Keybind {0} saved: {1}" },
            { "StatusKeybindRemoved", "Keybind {0} removed for {1}." },
            { "Cancel", "Cancel" },
            { "Continue", "Continue" }
        };

        /// <summary>
        /// The French table is written out in full rather than copied from English, so any key it
        /// leaves out resolves through the English fallback in Text. It has no "Connected", "Idle"
        /// or "BackendUnavailable" entry, so Text("fr", "Idle") returns the English "Idle.".
        /// Translated values that carry placeholders keep the same indices as the English ones; for
        /// example, "ConnectedUsers" uses {0} and {1} in both. A French value referencing {2} would
        /// make Format throw FormatException when called with two arguments. As with English, a
        /// duplicate key in any letter case throws during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> French = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SelectOrgNetwork", "Selectionner le reseau d'organisation" },
            { "Welcome", "Bienvenue" },
            { "DiscordServer", "Serveur Discord" },
            { "EnterNetwork", "Entrer dans le reseau" },
            { "Refresh", "Actualiser" },
            { "CheckUpdates", "Verifier les mises a jour" },
            { "OrgFlair", "Theme d'organisation" },
            { "BuyBeer", "Offrir une biere" },
            { "PremiumFeatures", "Fonctions Premium" },
            { "RelinkDiscord", "Relier Discord" },
            { "DiscordSupport", "Rejoindre le Discord d'aide/support" },
            { "Language", "Langue" },
            { "LinkedAs", "Connecte en tant que {0}" },
            { "Radio", "Radio" },
            { "Admin", "Admin" },
            { "ShardControls", "Controles shard" },
            { "ShardApi", "API shard" },
            { "Listeners", "Listeners" },
            { "UriControls", "URI" },
            { "Configuration", "Configuration" },
            { "ShardAdmin", "Shard Admin" },
            { "Api", "API" },
            { "Settings", "Reglages" },
            { "AssignedChannels", "Canaux assignes" },
            { "RadioConsole", "Console radio" },
            { "PttIdle", "PTT INACTIF" },
            { "LeaveNetwork", "Quitter le reseau" },
            { "Transmitting", "TRANSMISSION" },
            { "Receiving", "RECEPTION" },
            { "GlobalAlert", "ALERTE GLOBALE" },
            { "PublicBroadcast", "DIFFUSION PUBLIQUE" },
            { "OrgLink", "LIEN ORG" },
            { "AdminGlobal", "ADMIN GLOBAL" },
            { "PublicNet", "RESEAU PUBLIC" },
            { "PublicListen", "ECOUTE PUBLIQUE" },
            { "Assigned", "ASSIGNE" },
            { "ReceiveOnly", "RECEPTION SEULE" },
            { "TransmittingAllChannels", "TRANSMISSION VERS TOUS LES CANAUX" },
            { "AdminOnlyShardBroadcast", "Diffusion shard reservee aux admins" },
            { "Command", "Commandement" },
            { "Operator", "Operateur" },
            { "Unknown", "Inconnu" },
            { "OverlayPreview", "APERCU OVERLAY" },
            { "OverlayPreviewDetail", "L'overlay apparaitra ici" },
            { "AcarsBroadcast", "ACARS // DIFFUSION SHARD" },
            { "CommandAlert", "ALERTE COMMANDE" },
            { "From", "DE :" },
            { "CynoVikReady", "CynoVik pret" },
            { "TitleClient", "CLIENT CYNOVIK" },
            { "LoginDescription", "Reseaux radio lies a Discord pour operations organisees." },
            { "LinkDiscord", "Lier Discord" },
            { "DemoAccount", "Compte test / demonstration" },
            { "FavoriteSelectedNetwork", "Reseau favori selectionne" },
            { "OrgLinkAction", "Lien Org" },
            { "Join", "Rejoindre" },
            { "Leave", "Quitter" },
            { "InputDevice", "Peripherique d'entree" },
            { "OutputDevice", "Peripherique de sortie" },
            { "MicrophoneGain", "Gain microphone  {0}%" },
            { "TestMic", "Tester le micro" },
            { "SaveAudio", "Sauver audio" },
            { "EnableOverlay", "Activer l'overlay" },
            { "ConnectedOperators", "Operateurs connectes" },
            { "ConnectedOperatorsCount", "{0} operateurs connectes" },
            { "DisconnectUser", "Deconnecter utilisateur" },
            { "AcarsBroadcastTitle", "Diffusion ACARS" },
            { "AcarsHelp", "Alerte shard premium. Diffuse vers l'overlay de chaque operateur connecte." },
            { "AcarsTooltip", "Alerte courte affichee en haut au centre sur chaque overlay client." },
            { "AcarsTtl", "TTL ACARS  {0}" },
            { "SendAcars", "Envoyer ACARS" },
            { "ChannelEditing", "Edition des canaux" },
            { "AddNet", "Ajouter net" },
            { "Rename", "Renommer" },
            { "Remove", "Supprimer" },
            { "ShardAdminHelp", "Fonctions shard dedie uniquement. Ces changements mettent a jour la configuration shard sans toucher au tableau normal d'assignation." },
            { "EnablePublicNet", "Activer le reseau public" },
            { "PublicNetName", "Nom du reseau public" },
            { "PublicNetAccessRoles", "Roles d'acces au reseau public" },
            { "PublicNetRoleHelp", "Ne cochez aucun role pour laisser tout le monde entendre le reseau public. Cochez des roles pour limiter l'auto-jonction." },
            { "EnableGlobalPtt", "Activer PTT global" },
            { "EnableAcarsBroadcasts", "Activer diffusions ACARS" },
            { "SaveShardSettings", "Sauver reglages shard" },
            { "AdvancedApiIntegration", "Integration API avancee" },
            { "AdvancedApiHelp", "Creez et gerez des cles API pour ce shard. Les cles permettent a vos bots, sites et outils de surveiller le reseau et pre-assigner des canaux. Elles sont liees a ce shard et fonctionnent seulement si l'abonnement est actif." },
            { "CreateNewKey", "Creer une nouvelle cle" },
            { "KeyName", "Nom de cle" },
            { "Permissions", "Permissions" },
            { "ExpiresInDays", "Expire dans (jours)" },
            { "CreateApiKey", "Creer cle API" },
            { "ApiKeyShownOnce", "Copiez cette cle maintenant - elle n'est affichee qu'une seule fois." },
            { "CopyKey", "Copier la cle" },
            { "ExistingKeys", "Cles existantes" },
            { "NoApiKeys", "Aucune cle API. Creez-en une ci-dessus." },
            { "Revoke", "Revoquer" },
            { "ChooseSection", "Choisissez une section" },
            { "AudioSettings", "Reglages audio" },
            { "DisplayName", "Nom affiche" },
            { "InboundChirpVolume", "Volume clic radio entrant  {0}%" },
            { "DefaultInboundChirp", "Chirp entrant par defaut" },
            { "PreviewInboundChirp", "Previsualiser le chirp entrant" },
            { "OutboundChirpVolume", "Volume chirp PTT sortant  {0}%" },
            { "OutboundChirp", "Chirp sortant" },
            { "PreviewOutboundChirp", "Previsualiser le chirp sortant" },
            { "PttTiming", "Timing PTT" },
            { "EnableReleaseDelay", "Activer delai de relache" },
            { "ReleaseDelayTooltip", "Garde la transmission un court instant apres relache du PTT. Maximum 1 seconde." },
            { "ReleaseDelay", "Delai de relache  {0} ms" },
            { "EnableReceiveStatic", "Activer couche statique de reception" },
            { "ReceiveStaticVolume", "Volume statique reception  {0}%" },
            { "ReceiveStaticSound", "Son statique reception" },
            { "DiscordAttenuation", "Attenuation Discord" },
            { "LowerDiscord", "Baisser Discord pendant le trafic radio" },
            { "LowerDiscordTooltip", "Windows seulement. Baisse temporairement la session Discord dans le mixeur Windows pendant transmission ou reception CynoVik." },
            { "DiscordAttenuatedVolume", "Volume Discord attenue  {0}%" },
            { "ChirpFolder", "Dossier chirps" },
            { "StaticFolder", "Dossier statique" },
            { "Rescan", "Renum." },
            { "ExperimentalUdpVoice", "Transport vocal UDP experimental" },
            { "ExperimentalUdpVoiceTooltip", "Active le chemin vocal UDP Rust quand le backend selectionne l'annonce. La voix WebSocket reste le secours." },
            { "MobileRemote", "Telecommande mobile" },
            { "EnableApkLink", "Activer lien compagnon APK" },
            { "EnableApkLinkTooltip", "Permet a l'APK Android de se lier a ce client desktop sur le reseau local. Le client desktop reste la source de verite." },
            { "StreamerMode", "Mode streamer (masquer les details sensibles)" },
            { "StreamerModeTooltip", "Masque le jeton, lien, QR et diagnostics LAN du jumelage APK pendant le partage d'ecran." },
            { "LanControlPort", "Port controle LAN" },
            { "PairingToken", "Jeton de jumelage" },
            { "PairingTokenHidden", "Jeton masque en mode streamer" },
            { "ApplyLink", "Appliquer lien" },
            { "NewToken", "Nouveau jeton" },
            { "MobileQrHint", "Scannez ce QR depuis l'ecran de jumelage APK. Telephone et PC doivent etre sur le meme LAN." },
            { "OverlaySettings", "Reglages overlay" },
            { "PriorityAttenuation", "Attenuation canal prioritaire  {0}%" },
            { "CustomColorScheme", "Couleurs personnalisees" },
            { "OverlayPosition", "Position overlay" },
            { "OverlayDisplay", "Ecran overlay" },
            { "TopRight", "Haut droite" },
            { "TopLeft", "Haut gauche" },
            { "BottomRight", "Bas droite" },
            { "BottomLeft", "Bas gauche" },
            { "Custom", "Personnalise" },
            { "AdvancedOverlayCustomization", "Personnalisation overlay avancee" },
            { "SaveWindow", "Sauver fenetre" },
            { "ResetWindow", "Reinitialiser fenetre" },
            { "OverlaySize", "Taille overlay  {0}%" },
            { "StreamerOverlay", "Overlay streamer" },
            { "EnableStreamerOverlay", "Activer overlay OBS/navigateur" },
            { "EnableStreamerOverlayTooltip", "Sert une page overlay transparente locale que OBS peut capturer comme source navigateur." },
            { "CopyOverlayUrl", "Copier URL overlay" },
            { "Preview", "Apercu" },
            { "ObsWebSocketUrl", "URL WebSocket OBS" },
            { "ObsSetupHelp", "Configuration OBS: ouvrez OBS, allez dans Outils > Reglages du serveur WebSocket, activez le serveur WebSocket, gardez le port 4455 par defaut sauf changement, puis cliquez Auto Setup OBS. Si OBS a un mot de passe WebSocket, CynoVik le demandera une fois et ne le sauvegardera pas." },
            { "ObsBrowserCanvas", "Canevas navigateur OBS" },
            { "ObsBrowserWidthTooltip", "Largeur de la source navigateur OBS." },
            { "ObsBrowserHeightTooltip", "Hauteur de la source navigateur OBS." },
            { "AutoSetupObs", "Auto Setup OBS" },
            { "Diagnostics", "Diagnostics" },
            { "GenerateRuntimeLogs", "Generer journaux runtime" },
            { "GenerateRuntimeLogsTooltip", "Ecrit les diagnostics runtime dans le dossier logs CynoVik. Les logs crash restent actifs meme si cette option est desactivee." },
            { "ViewLogs", "Voir logs" },
            { "ConnectedUsers", "Utilisateurs connectes {0} ({1})" },
            { "Priority", "PRIORITE" },
            { "InChirp", "CHIRP IN" },
            { "Volume", "🔊 {0}%" },
            { "SpeakerIcon", "🔊" },
            { "OutputLeft", "G" },
            { "OutputBoth", "2" },
            { "OutputRight", "D" },
            { "ConnectedUsersHeader", "UTILISATEURS CONNECTES ({0})" },
            { "NoConnectedUsersNet", "Aucun utilisateur connecte sur ce net." },
            { "Muted", "Muet" },
            { "UserAudio", "AUDIO UTILISATEUR {0}%" },
            { "SetKey", "Definir touche" },
            { "PressInput", "Appuyez entree" },
            { "InputCaptured", "Entree capturee" },
            { "StopMic", "Arreter micro" },
            { "SaveKeybind", "Sauver raccourci" },
            { "ClearKeybind", "Effacer raccourci" },
            { "SaveGlobalAlertKeybind", "Sauver raccourci alerte globale" },
            { "ClearGlobalAlertKeybind", "Effacer raccourci alerte globale" },
            { "StatusConnectingNetwork", "Connexion au reseau CynoVik..." },
            { "StatusJoiningNetwork", "Entree dans le reseau CynoVik..." },
            { "StatusDisconnected", "Deconnecte." },
            { "StatusWindowLayoutSaved", "Disposition de fenetre sauvegardee." },
            { "StatusWindowLayoutReset", "Disposition de fenetre reinitialisee." },
            { "StatusStartingAudioDevices", "Demarrage des peripheriques audio WASAPI..." },
            { "StatusWasapiReady", "Audio WASAPI pret. Maintenez une touche assignee pour transmettre." },
            { "StatusWasapiReceiveOnly", "Mode reception seule WASAPI. Aucun micro actif trouve." },
            { "StatusNoInputReceiveOnly", "Aucun micro actif. Le mode reception seule reste connecte." },
            { "StatusMicTestActive", "Test micro actif. Parlez pour entendre le gain actuel." },
            { "StatusConnectedWaitingAssignment", "Connecte. En attente d'assignation de canal par un admin." },
            { "StatusAdminSetupClosed", "Mode configuration admin. Operation fermee." },
            { "StatusAssignmentsUpdated", "Assignations de canaux mises a jour." },
            { "StatusSelectAudioDevices", "Selectionnez une entree et une sortie audio avant de sauvegarder." },
            { "StatusAudioSavedRestarting", "Peripheriques audio sauvegardes. Redemarrage WASAPI..." },
            { "StatusAudioSaved", "Peripheriques audio sauvegardes." },
            { "StatusDisplayListRefreshed", "Liste des ecrans actualisee." },
            { "StatusOverlayUpdated", "Position et taille overlay mises a jour." },
            { "StatusChirpStaticRefreshed", "Fichiers chirp et statique actualises." },
            { "StatusRuntimeLogsEnabled", "Generation des logs runtime activee." },
            { "StatusRuntimeLogsDisabled", "Generation des logs runtime desactivee." },
            { "StatusReleaseDelayEnabled", "Delai de relache PTT active." },
            { "StatusReleaseDelayDisabled", "Delai de relache PTT desactive." },
            { "StatusUdpVoiceEnabledIdle", "Voix UDP activee. Le transport vocal se reconnectera apres la transmission." },
            { "StatusUdpVoiceDisabledIdle", "Voix UDP desactivee. Le transport vocal se reconnectera apres la transmission." },
            { "StatusUdpVoiceEnabledReconnect", "Voix UDP activee. Reconnexion du transport audio..." },
            { "StatusUdpVoiceDisabledReconnect", "Voix UDP desactivee. Reconnexion du transport vocal herite..." },
            { "StatusChannelNotAssigned", "Ce canal ne vous est pas assigne." },
            { "StatusChannelReceiveOnly", "Ce canal est en reception seule pour votre role." },
            { "StatusPressKeybind", "Appuyez sur clavier, souris, joystick, POV, pedales ou panneau pour {0} raccourci {1}, puis cliquez la coche verte ou appuyez sur Entree." },
            { "StatusPressKeyBeforeSaving", "Appuyez sur au moins une touche avant de sauvegarder." },
            { "StatusCapturedCombo", "Combo capture: {0}. Cliquez la coche verte ou appuyez sur Entree pour sauvegarder." },
            { "StatusKeybindSaved", "Raccourci {0} sauvegarde: {1}" },
            { "StatusKeybindRemoved", "Raccourci {0} supprime pour {1}." },
            { "Cancel", "Annuler" },
            { "Continue", "Continuer" }
        };

        /// <summary>
        /// This table is built by a factory method rather than an inline initializer, but the
        /// result is the same: one dictionary created during type initialization and kept for the
        /// life of the process. Static field initializers run in the order they appear, so this
        /// runs after English and French already exist. CreateSpanish reads neither of them, so its
        /// position only matters relative to code that reads Spanish.
        /// </summary>
        private static readonly Dictionary<string, string> Spanish = CreateSpanish();
        /// <summary>
        /// This field must stay below the English field. CreateGerman copies English, and static
        /// initializers run top to bottom. If this line moved above English, the copy constructor
        /// would receive null and throw ArgumentNullException, which would surface as a
        /// TypeInitializationException for the whole class. Its order relative to French and
        /// Spanish does not matter, because CreateGerman reads neither of them.
        /// </summary>
        private static readonly Dictionary<string, string> German = CreateGerman();

        /// <summary>
        /// In the shown code, only the Spanish field initializer calls this method. Each call
        /// builds a fresh, separate dictionary, so calling it from anywhere else would not change
        /// what Text reads.
        /// </summary>
        private static Dictionary<string, string> CreateSpanish()
        {
            // Like the French table, this one lists its entries explicitly through Add, so a key
            // repeated in any letter case throws ArgumentException, and a key absent here falls
            // back to English in Text. It also has no "Connected", "Idle" or "BackendUnavailable"
            // entry, so Text("es-MX", "Connected") yields "Connected.". Displayed text differs per
            // language; for example, "OutputLeft" is "I" here and "L" in English. Any logic that
            // needs a value that stays the same across languages should therefore hold the key,
            // not the returned text.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "SelectOrgNetwork", "Seleccionar red de org" },
                { "Welcome", "Bienvenido" },
                { "DiscordServer", "Servidor Discord" },
                { "EnterNetwork", "Entrar a la red" },
                { "Refresh", "Actualizar" },
                { "CheckUpdates", "Buscar actualizaciones" },
                { "OrgFlair", "Tema de org" },
                { "BuyBeer", "Invitame una cerveza" },
                { "PremiumFeatures", "Funciones premium" },
                { "RelinkDiscord", "Volver a vincular Discord" },
                { "DiscordSupport", "Unirse al Discord de ayuda/soporte" },
                { "Language", "Idioma" },
                { "LinkedAs", "Vinculado como {0}" },
                { "Radio", "Radio" },
                { "Admin", "Admin" },
                { "ShardControls", "Controles de shard" },
                { "ShardApi", "API de shard" },
                { "Listeners", "Listeners" },
                { "UriControls", "URI" },
                { "Configuration", "Configuracion" },
                { "ShardAdmin", "Admin de shard" },
                { "Api", "API" },
                { "Settings", "Ajustes" },
                { "AssignedChannels", "Canales asignados" },
                { "RadioConsole", "Consola de radio" },
                { "PttIdle", "PTT INACTIVO" },
                { "LeaveNetwork", "Salir de la red" },
                { "Transmitting", "TRANSMITIENDO" },
                { "Receiving", "RECIBIENDO" },
                { "GlobalAlert", "ALERTA GLOBAL" },
                { "PublicBroadcast", "TRANSMISION PUBLICA" },
                { "OrgLink", "ORG LINK" },
                { "AdminGlobal", "ADMIN GLOBAL" },
                { "PublicNet", "RED PUBLICA" },
                { "PublicListen", "ESCUCHA PUBLICA" },
                { "Assigned", "ASIGNADO" },
                { "ReceiveOnly", "SOLO RECEPCION" },
                { "TransmittingAllChannels", "TRANSMITIENDO A TODOS LOS CANALES" },
                { "AdminOnlyShardBroadcast", "Transmision de shard solo para admins" },
                { "Command", "Comando" },
                { "Operator", "Operador" },
                { "Unknown", "Desconocido" },
                { "OverlayPreview", "VISTA PREVIA DEL OVERLAY" },
                { "OverlayPreviewDetail", "El overlay aparecera aqui" },
                { "AcarsBroadcast", "ACARS // TRANSMISION DE SHARD" },
                { "CommandAlert", "ALERTA DE COMANDO" },
                { "From", "DE:" },
                { "CynoVikReady", "CynoVik listo" },
                { "TitleClient", "CLIENTE CYNOVIK" },
                { "LoginDescription", "Redes de radio vinculadas a Discord para operaciones organizadas." },
                { "LinkDiscord", "Vincular Discord" },
                { "DemoAccount", "Cuenta de prueba / demostracion" },
                { "FavoriteSelectedNetwork", "Marcar red seleccionada como favorita" },
                { "OrgLinkAction", "Org Link" },
                { "Join", "Unirse" },
                { "Leave", "Salir" },
                { "InputDevice", "Dispositivo de entrada" },
                { "OutputDevice", "Dispositivo de salida" },
                { "MicrophoneGain", "Ganancia de microfono  {0}%" },
                { "TestMic", "Probar microfono" },
                { "SaveAudio", "Guardar audio" },
                { "EnableOverlay", "Activar overlay" },
                { "ConnectedOperators", "Operadores conectados" },
                { "ConnectedOperatorsCount", "{0} operadores conectados" },
                { "DisconnectUser", "Desconectar usuario" },
                { "AcarsBroadcastTitle", "Transmision ACARS" },
                { "AcarsHelp", "Alerta de shard premium. Se muestra en el overlay de cada operador conectado." },
                { "AcarsTooltip", "Alerta corta mostrada arriba al centro en cada overlay de cliente." },
                { "AcarsTtl", "TTL ACARS  {0}" },
                { "SendAcars", "Enviar ACARS" },
                { "ChannelEditing", "Edicion de canales" },
                { "AddNet", "Agregar red" },
                { "Rename", "Renombrar" },
                { "Remove", "Quitar" },
                { "ShardAdminHelp", "Funciones de shard dedicado solamente. Los cambios aqui actualizan la configuracion del shard sin tocar el tablero normal de asignaciones." },
                { "EnablePublicNet", "Activar red publica" },
                { "PublicNetName", "Nombre de red publica" },
                { "PublicNetAccessRoles", "Roles de acceso a red publica" },
                { "PublicNetRoleHelp", "Deja todos los roles sin marcar para que todos escuchen la red publica. Marca roles para restringir quien se une automaticamente." },
                { "EnableGlobalPtt", "Activar PTT global" },
                { "EnableAcarsBroadcasts", "Activar transmisiones ACARS" },
                { "SaveShardSettings", "Guardar ajustes de shard" },
                { "AdvancedApiIntegration", "Integracion API avanzada" },
                { "AdvancedApiHelp", "Crea y administra claves API para este shard. Las claves permiten que tus bots, sitios y herramientas monitoreen la red y preasignen canales. Estan ligadas a este shard y solo funcionan mientras la suscripcion del shard este activa." },
                { "CreateNewKey", "Crear una clave nueva" },
                { "KeyName", "Nombre de clave" },
                { "Permissions", "Permisos" },
                { "ExpiresInDays", "Expira en (dias)" },
                { "CreateApiKey", "Crear clave API" },
                { "ApiKeyShownOnce", "Copia esta clave ahora; solo se muestra una vez y no se puede recuperar despues." },
                { "CopyKey", "Copiar clave" },
                { "ExistingKeys", "Claves existentes" },
                { "NoApiKeys", "Aun no hay claves API. Crea una arriba." },
                { "Revoke", "Revocar" },
                { "ChooseSection", "Elige una seccion" },
                { "AudioSettings", "Ajustes de audio" },
                { "DisplayName", "Nombre visible" },
                { "InboundChirpVolume", "Volumen de clic entrante  {0}%" },
                { "DefaultInboundChirp", "Chirp entrante por defecto" },
                { "PreviewInboundChirp", "Previsualizar chirp entrante" },
                { "OutboundChirpVolume", "Volumen de chirp PTT saliente  {0}%" },
                { "OutboundChirp", "Chirp saliente" },
                { "PreviewOutboundChirp", "Previsualizar chirp saliente" },
                { "PttTiming", "Tiempo PTT" },
                { "EnableReleaseDelay", "Activar retardo de liberacion" },
                { "ReleaseDelayTooltip", "Mantiene la transmision brevemente despues de soltar PTT. Maximo 1 segundo." },
                { "ReleaseDelay", "Retardo de liberacion  {0} ms" },
                { "EnableReceiveStatic", "Activar capa de estatica en recepcion" },
                { "ReceiveStaticVolume", "Volumen de estatica en recepcion  {0}%" },
                { "ReceiveStaticSound", "Sonido de estatica en recepcion" },
                { "DiscordAttenuation", "Atenuacion de Discord" },
                { "LowerDiscord", "Bajar Discord mientras hay trafico de radio" },
                { "LowerDiscordTooltip", "Solo Windows. Baja temporalmente la sesion de Discord en el mezclador de volumen de Windows mientras CynoVik transmite o recibe." },
                { "DiscordAttenuatedVolume", "Volumen de Discord atenuado  {0}%" },
                { "ChirpFolder", "Carpeta de chirps" },
                { "StaticFolder", "Carpeta de estatica" },
                { "Rescan", "Reescanear" },
                { "ExperimentalUdpVoice", "Transporte de voz UDP experimental" },
                { "ExperimentalUdpVoiceTooltip", "Usa la ruta de voz UDP Rust cuando el backend seleccionado la anuncia. La voz WebSocket legacy queda como respaldo." },
                { "MobileRemote", "Control movil" },
                { "EnableApkLink", "Activar enlace APK companion" },
                { "EnableApkLinkTooltip", "Permite que la APK Android se empareje con este cliente de escritorio por tu red local. El cliente de escritorio sigue siendo la fuente de verdad." },
                { "StreamerMode", "Modo streamer (ocultar datos sensibles de emparejamiento)" },
                { "StreamerModeTooltip", "Oculta token, enlace, QR y diagnosticos LAN del emparejamiento APK al compartir pantalla." },
                { "LanControlPort", "Puerto de control LAN" },
                { "PairingToken", "Token de emparejamiento" },
                { "PairingTokenHidden", "Token oculto en modo streamer" },
                { "ApplyLink", "Aplicar enlace" },
                { "NewToken", "Nuevo token" },
                { "MobileQrHint", "Escanea este QR desde la pantalla de emparejamiento de la APK. Telefono y PC deben estar en la misma LAN." },
                { "OverlaySettings", "Ajustes de overlay" },
                { "PriorityAttenuation", "Atenuacion de canal prioritario  {0}%" },
                { "CustomColorScheme", "Esquema de color personalizado" },
                { "OverlayPosition", "Posicion del overlay" },
                { "OverlayDisplay", "Pantalla del overlay" },
                { "TopRight", "Arriba derecha" },
                { "TopLeft", "Arriba izquierda" },
                { "BottomRight", "Abajo derecha" },
                { "BottomLeft", "Abajo izquierda" },
                { "Custom", "Personalizado" },
                { "AdvancedOverlayCustomization", "Personalizacion avanzada del overlay" },
                { "SaveWindow", "Guardar ventana" },
                { "ResetWindow", "Restablecer ventana" },
                { "OverlaySize", "Tamano de overlay  {0}%" },
                { "StreamerOverlay", "Overlay de streamer" },
                { "EnableStreamerOverlay", "Activar overlay OBS/navegador" },
                { "EnableStreamerOverlayTooltip", "Sirve una pagina de overlay transparente solo localhost que OBS puede capturar como fuente de navegador." },
                { "CopyOverlayUrl", "Copiar URL de overlay" },
                { "Preview", "Vista previa" },
                { "ObsWebSocketUrl", "URL WebSocket OBS" },
                { "ObsSetupHelp", "Configuracion OBS: abre OBS, ve a Herramientas > Ajustes del servidor WebSocket, activa el servidor WebSocket, deja el puerto 4455 por defecto salvo que lo hayas cambiado, y haz clic en Auto Setup OBS. Si OBS tiene contrasena WebSocket, CynoVik la pedira una vez y no la guardara." },
                { "ObsBrowserCanvas", "Lienzo de navegador OBS" },
                { "ObsBrowserWidthTooltip", "Ancho de la fuente de navegador OBS." },
                { "ObsBrowserHeightTooltip", "Alto de la fuente de navegador OBS." },
                { "AutoSetupObs", "Auto Setup OBS" },
                { "Diagnostics", "Diagnosticos" },
                { "GenerateRuntimeLogs", "Generar logs de ejecucion" },
                { "GenerateRuntimeLogsTooltip", "Escribe diagnosticos de ejecucion en la carpeta de logs de CynoVik. Los crash logs siguen activos aunque esto este apagado." },
                { "ViewLogs", "Ver logs" },
                { "ConnectedUsers", "Usuarios conectados {0} ({1})" },
                { "Priority", "PRIORIDAD" },
                { "InChirp", "CHIRP ENTRANTE" },
                { "Volume", "🔊 {0}%" },
                { "SpeakerIcon", "🔊" },
                { "OutputLeft", "I" },
                { "OutputBoth", "A" },
                { "OutputRight", "D" },
                { "ConnectedUsersHeader", "USUARIOS CONECTADOS ({0})" },
                { "NoConnectedUsersNet", "No hay usuarios conectados en esta red." },
                { "Muted", "Silenciado" },
                { "UserAudio", "AUDIO DE USUARIO {0}%" },
                { "SetKey", "Asignar tecla" },
                { "PressInput", "Pulsa entrada" },
                { "InputCaptured", "Entrada capturada" },
                { "StopMic", "Detener microfono" },
                { "SaveKeybind", "Guardar atajo" },
                { "ClearKeybind", "Borrar atajo" },
                { "SaveGlobalAlertKeybind", "Guardar atajo de alerta global" },
                { "ClearGlobalAlertKeybind", "Borrar atajo de alerta global" },
                { "StatusConnectingNetwork", "Conectando a la red CynoVik..." },
                { "StatusJoiningNetwork", "Entrando a la red CynoVik..." },
                { "StatusDisconnected", "Desconectado." },
                { "StatusWindowLayoutSaved", "Diseno de ventana guardado." },
                { "StatusWindowLayoutReset", "Diseno de ventana restablecido." },
                { "StatusStartingAudioDevices", "Iniciando dispositivos de audio WASAPI..." },
                { "StatusWasapiReady", "Audio WASAPI listo. Mantiene una tecla asignada para transmitir." },
                { "StatusWasapiReceiveOnly", "Modo solo recepcion WASAPI. No se encontro microfono activo." },
                { "StatusNoInputReceiveOnly", "No hay microfono activo. El modo solo recepcion sigue conectado." },
                { "StatusMicTestActive", "Prueba de microfono activa. Habla para escuchar tu ganancia actual." },
                { "StatusConnectedWaitingAssignment", "Conectado. Esperando asignacion de canal por un admin." },
                { "StatusAdminSetupClosed", "Modo configuracion admin. La operacion esta cerrada." },
                { "StatusAssignmentsUpdated", "Asignaciones de canales actualizadas." },
                { "StatusSelectAudioDevices", "Selecciona entrada y salida de audio antes de guardar." },
                { "StatusAudioSavedRestarting", "Dispositivos de audio guardados. Reiniciando WASAPI..." },
                { "StatusAudioSaved", "Dispositivos de audio guardados." },
                { "StatusDisplayListRefreshed", "Lista de pantallas actualizada." },
                { "StatusOverlayUpdated", "Posicion y escala de overlay actualizadas." },
                { "StatusChirpStaticRefreshed", "Archivos de chirp y estatica actualizados." },
                { "StatusRuntimeLogsEnabled", "Generacion de logs de ejecucion activada." },
                { "StatusRuntimeLogsDisabled", "Generacion de logs de ejecucion desactivada." },
                { "StatusReleaseDelayEnabled", "Retardo de liberacion PTT activado." },
                { "StatusReleaseDelayDisabled", "Retardo de liberacion PTT desactivado." },
                { "StatusUdpVoiceEnabledIdle", "Voz UDP activada. El transporte de voz se reconectara cuando la transmision este inactiva." },
                { "StatusUdpVoiceDisabledIdle", "Voz UDP desactivada. El transporte de voz legacy se reconectara cuando la transmision este inactiva." },
                { "StatusUdpVoiceEnabledReconnect", "Voz UDP activada. Reconectando transporte de audio..." },
                { "StatusUdpVoiceDisabledReconnect", "Voz UDP desactivada. Reconectando transporte de voz legacy..." },
                { "StatusChannelNotAssigned", "Ese canal no esta asignado a ti." },
                { "StatusChannelReceiveOnly", "Ese canal es solo recepcion para tu rol." },
                { "StatusPressKeybind", "Pulsa teclado, mouse, joystick, POV, pedales o panel para {0} atajo {1}, luego haz clic en la marca verde o pulsa Enter." },
                { "StatusPressKeyBeforeSaving", "Pulsa al menos una tecla antes de guardar." },
                { "StatusCapturedCombo", "Combo capturado: {0}. Haz clic en la marca verde o pulsa Enter para guardar." },
                { "StatusKeybindSaved", "Atajo {0} guardado: {1}" },
                { "StatusKeybindRemoved", "Atajo {0} quitado para {1}." },
                { "Cancel", "Cancelar" },
                { "Continue", "Continuar" }
            };
        }

        /// <summary>
        /// Starts from a full copy of English and overwrites entries one at a time through the
        /// indexer, so the German table contains every English key, and any key not assigned below
        /// keeps its English text. Unlike the collection initializers, the indexer never throws on
        /// a repeated key: a second assignment to the same key silently replaces the first. An
        /// assignment whose key does not exist in English, such as a misspelling, adds a new entry
        /// and leaves the intended key in English.
        /// </summary>
        private static Dictionary<string, string> CreateGerman()
        {
            // The copy constructor takes the entries but not the source's comparer, so
            // OrdinalIgnoreCase is passed again here. Without it, the copy would use the default
            // case-sensitive comparer. Text("de", "welcome") would then miss and fall back to the
            // English "Welcome", even though a German entry exists. Because this is a separate
            // dictionary, the writes below never change the English table.
            var output = new Dictionary<string, string>(English, StringComparer.OrdinalIgnoreCase);
            // Each assignment replaces the English value copied in by the previous step, keyed by
            // the English key name. The key match ignores case, so writing "selectorgnetwork"
            // would replace this same entry rather than add a new one.
            output["SelectOrgNetwork"] = "Org-Netzwerk auswaehlen";
            // Text("de-AT", "welcome") reaches this entry: Normalize turns the code into "de", and
            // the comparer matches "welcome" to "Welcome", returning "Willkommen".
            output["Welcome"] = "Willkommen";
            output["DiscordServer"] = "Discord-Server";
            output["EnterNetwork"] = "Netzwerk betreten";
            output["Refresh"] = "Aktualisieren";
            output["CheckUpdates"] = "Updates suchen";
            output["OrgFlair"] = "Org-Design";
            output["BuyBeer"] = "Ein Bier ausgeben";
            output["PremiumFeatures"] = "Premium-Funktionen";
            output["RelinkDiscord"] = "Discord neu verknuepfen";
            output["DiscordSupport"] = "Discord fuer Hilfe/Support beitreten";
            output["Language"] = "Sprache";
            // The {0} placeholder must survive translation, because callers reach this text
            // through Format, which substitutes the first argument. For example, Format("de",
            // "LinkedAs", "Nova") gives "Verknuepft als Nova".
            output["LinkedAs"] = "Verknuepft als {0}";
            output["Radio"] = "Funk";
            output["Admin"] = "Admin";
            output["ShardControls"] = "Shard-Steuerung";
            output["ShardApi"] = "Shard-API";
            output["Listeners"] = "Listeners";
            output["UriControls"] = "URI";
            output["Configuration"] = "Konfiguration";
            output["ShardAdmin"] = "Shard-Admin";
            output["Api"] = "API";
            output["Settings"] = "Einstellungen";
            output["AssignedChannels"] = "Zugewiesene Kanaele";
            output["RadioConsole"] = "Funkkonsole";
            output["PttIdle"] = "PTT INAKTIV";
            output["LeaveNetwork"] = "Netzwerk verlassen";
            // The "Transmitting" and "Receiving" values are upper-case in every table. The
            // case-insensitive comparer applies only to keys, so values are returned with exactly
            // the casing written here.
            output["Transmitting"] = "SENDET";
            output["Receiving"] = "EMPFANG";
            output["GlobalAlert"] = "GLOBALER ALARM";
            output["PublicBroadcast"] = "OEFFENTLICHE SENDUNG";
            // OrgLink and OrgLinkAction are separate keys, even though their English values differ
            // only in letter case. Only the spelling of the key decides whether two entries
            // collide.
            output["OrgLink"] = "ORG LINK";
            output["AdminGlobal"] = "ADMIN GLOBAL";
            output["PublicNet"] = "OEFFENTLICHES NETZ";
            output["PublicListen"] = "OEFFENTLICH MITHOEREN";
            output["Assigned"] = "ZUGEWIESEN";
            output["ReceiveOnly"] = "NUR EMPFANG";
            output["TransmittingAllChannels"] = "SENDET AUF ALLEN KANAELEN";
            output["AdminOnlyShardBroadcast"] = "Shard-Sendung nur fuer Admins";
            output["Command"] = "Kommando";
            // This assigns the same text that English already holds; it rewrites the copied value
            // with an identical one, as the "Admin" and "Api" lines also do.
            output["Operator"] = "Operator";
            output["Unknown"] = "Unbekannt";
            output["OverlayPreview"] = "OVERLAY-VORSCHAU";
            output["OverlayPreviewDetail"] = "Das Overlay erscheint hier";
            output["AcarsBroadcast"] = "ACARS // SHARD-SENDUNG";
            output["CommandAlert"] = "KOMMANDO-ALARM";
            output["From"] = "VON:";
            output["CynoVikReady"] = "CynoVik bereit";
            output["TitleClient"] = "CYNOVIK CLIENT";
            output["LoginDescription"] = "Discord-verknuepfte Funknetze fuer organisierte Operationen.";
            output["LinkDiscord"] = "Discord verknuepfen";
            output["DemoAccount"] = "Test- / Demokonto";
            output["FavoriteSelectedNetwork"] = "Ausgewaehltes Netzwerk favorisieren";
            output["OrgLinkAction"] = "Org Link";
            output["Join"] = "Beitreten";
            output["Leave"] = "Verlassen";
            output["InputDevice"] = "Eingabegeraet";
            output["OutputDevice"] = "Ausgabegeraet";
            // The two spaces before {0} are part of the string and appear as written, matching the
            // other tables for this key. Format("de", "MicrophoneGain", 80) gives
            // "Mikrofonverstaerkung  80%" with both spaces.
            output["MicrophoneGain"] = "Mikrofonverstaerkung  {0}%";
            output["TestMic"] = "Mikrofon testen";
            output["SaveAudio"] = "Audio speichern";
            output["EnableOverlay"] = "Overlay aktivieren";
            output["ConnectedOperators"] = "Verbundene Operatoren";
            // The number comes first in this value. Format("de", "ConnectedOperatorsCount", 7)
            // gives "7 verbundene Operatoren". The same text is used for every count, because
            // nothing here chooses between singular and plural forms.
            output["ConnectedOperatorsCount"] = "{0} verbundene Operatoren";
            output["DisconnectUser"] = "Benutzer trennen";
            output["AcarsBroadcastTitle"] = "ACARS-Sendung";
            output["AcarsHelp"] = "Premium-Shard-Alarm. Sendet an das Overlay jedes verbundenen Operators.";
            output["AcarsTooltip"] = "Kurzer Textalarm oben mittig auf jedem Client-Overlay.";
            output["AcarsTtl"] = "ACARS TTL  {0}";
            output["SendAcars"] = "ACARS senden";
            output["ChannelEditing"] = "Kanalbearbeitung";
            output["AddNet"] = "Netz hinzufuegen";
            output["Rename"] = "Umbenennen";
            output["Remove"] = "Entfernen";
            output["ShardAdminHelp"] = "Nur Dedicated-Shard-Funktionen. Aenderungen hier aktualisieren die Shard-Konfiguration, ohne das normale Zuweisungsboard zu beruehren.";
            output["EnablePublicNet"] = "Oeffentliches Netz aktivieren";
            output["PublicNetName"] = "Name des oeffentlichen Netzes";
            output["PublicNetAccessRoles"] = "Zugriffsrollen fuer oeffentliches Netz";
            output["PublicNetRoleHelp"] = "Keine Rollen markieren, damit alle das oeffentliche Netz hoeren. Rollen markieren, um automatische Teilnahme einzuschraenken.";
            output["EnableGlobalPtt"] = "Globales PTT aktivieren";
            output["EnableAcarsBroadcasts"] = "ACARS-Sendungen aktivieren";
            output["SaveShardSettings"] = "Shard-Einstellungen speichern";
            output["AdvancedApiIntegration"] = "Erweiterte API-Integration";
            output["AdvancedApiHelp"] = "API-Schluessel fuer diesen Shard erstellen und verwalten. Schluessel erlauben Bots, Websites und Tools, das Netz zu ueberwachen und Kanaele vorzubelegen. Sie sind an diesen Shard gebunden und funktionieren nur bei aktiver Shard-Subscription.";
            output["CreateNewKey"] = "Neuen Schluessel erstellen";
            output["KeyName"] = "Schluesselname";
            output["Permissions"] = "Berechtigungen";
            output["ExpiresInDays"] = "Laeuft ab in (Tagen)";
            output["CreateApiKey"] = "API-Schluessel erstellen";
            output["ApiKeyShownOnce"] = "Diesen Schluessel jetzt kopieren; er wird nur einmal angezeigt und kann spaeter nicht wiederhergestellt werden.";
            output["CopyKey"] = "Schluessel kopieren";
            output["ExistingKeys"] = "Vorhandene Schluessel";
            output["NoApiKeys"] = "Noch keine API-Schluessel. Oben einen erstellen.";
            output["Revoke"] = "Widerrufen";
            output["ChooseSection"] = "Bereich auswaehlen";
            output["AudioSettings"] = "Audio-Einstellungen";
            output["DisplayName"] = "Anzeigename";
            output["InboundChirpVolume"] = "Eingehender Chirp  {0}%";
            output["DefaultInboundChirp"] = "Standard eingehender Chirp";
            output["PreviewInboundChirp"] = "Eingehenden Chirp testen";
            output["OutboundChirpVolume"] = "Ausgehender PTT-Chirp  {0}%";
            output["OutboundChirp"] = "Ausgehender Chirp";
            output["PreviewOutboundChirp"] = "Ausgehenden Chirp testen";
            output["PttTiming"] = "PTT-Timing";
            output["EnableReleaseDelay"] = "Loslassverzoegerung aktivieren";
            // Text returns values unchanged, so the one-second limit stated in this sentence is
            // wording only. Nothing in this class limits the number later passed to "ReleaseDelay"
            // through Format.
            output["ReleaseDelayTooltip"] = "Sendet kurz weiter, nachdem PTT losgelassen wurde. Maximal 1 Sekunde.";
            // Format("de", "ReleaseDelay", 250) gives "Loslassverzoegerung  250 ms"; the unit is
            // fixed text after the placeholder.
            output["ReleaseDelay"] = "Loslassverzoegerung  {0} ms";
            output["EnableReceiveStatic"] = "Empfangsrauschen aktivieren";
            output["ReceiveStaticVolume"] = "Empfangsrauschen  {0}%";
            output["ReceiveStaticSound"] = "Empfangsrauschen-Sound";
            output["DiscordAttenuation"] = "Discord-Absenkung";
            output["LowerDiscord"] = "Discord waehrend Funkverkehr absenken";
            output["LowerDiscordTooltip"] = "Nur Windows. Senkt Discord im Windows-Lautstaerkemixer temporaer, waehrend CynoVik sendet oder empfaengt.";
            output["DiscordAttenuatedVolume"] = "Abgesenkte Discord-Lautstaerke  {0}%";
            output["ChirpFolder"] = "Chirp-Ordner";
            output["StaticFolder"] = "Rauschen-Ordner";
            output["Rescan"] = "Neu suchen";
            output["ExperimentalUdpVoice"] = "Experimenteller UDP-Sprachtransport";
            output["ExperimentalUdpVoiceTooltip"] = "Nutzt die Rust-UDP-Sprachroute, wenn das ausgewaehlte Backend sie anbietet. Legacy-WebSocket-Sprache bleibt als Fallback.";
            output["MobileRemote"] = "Mobiler Controller";
            output["EnableApkLink"] = "APK-Companion-Link aktivieren";
            output["EnableApkLinkTooltip"] = "Erlaubt der Android-APK, sich ueber dein lokales Netzwerk mit diesem Desktop-Client zu koppeln. Der Desktop-Client bleibt die Quelle der Wahrheit.";
            output["StreamerMode"] = "Streamer-Modus (sensible Pairing-Daten ausblenden)";
            output["StreamerModeTooltip"] = "Blendet Token, Link, QR und LAN-Diagnosen des APK-Pairings beim Screensharing aus.";
            output["LanControlPort"] = "LAN-Control-Port";
            output["PairingToken"] = "Pairing-Token";
            output["PairingTokenHidden"] = "Token im Streamer-Modus ausgeblendet";
            output["ApplyLink"] = "Link anwenden";
            output["NewToken"] = "Neuer Token";
            output["MobileQrHint"] = "Diesen QR-Code auf dem APK-Pairing-Bildschirm scannen. Telefon und PC muessen im selben LAN sein.";
            output["OverlaySettings"] = "Overlay-Einstellungen";
            output["PriorityAttenuation"] = "Prioritaetskanal-Absenkung  {0}%";
            output["CustomColorScheme"] = "Benutzerdefiniertes Farbschema";
            output["OverlayPosition"] = "Overlay-Position";
            output["OverlayDisplay"] = "Overlay-Anzeige";
            output["TopRight"] = "Oben rechts";
            output["TopLeft"] = "Oben links";
            output["BottomRight"] = "Unten rechts";
            output["BottomLeft"] = "Unten links";
            output["Custom"] = "Benutzerdefiniert";
            output["AdvancedOverlayCustomization"] = "Erweiterte Overlay-Anpassung";
            output["SaveWindow"] = "Fenster speichern";
            output["ResetWindow"] = "Fenster zuruecksetzen";
            // The percent sign after {0} is literal text, not a format specifier. Format("de",
            // "OverlaySize", 125) gives "Overlay-Groesse  125%"; the argument is not multiplied by
            // 100 as a {0:P} specifier would do.
            output["OverlaySize"] = "Overlay-Groesse  {0}%";
            output["StreamerOverlay"] = "Streamer-Overlay";
            output["EnableStreamerOverlay"] = "OBS-/Browser-Overlay aktivieren";
            output["EnableStreamerOverlayTooltip"] = "Stellt eine transparente localhost-only Overlay-Seite bereit, die OBS als Browserquelle erfassen kann.";
            output["CopyOverlayUrl"] = "Overlay-URL kopieren";
            output["Preview"] = "Vorschau";
            output["ObsWebSocketUrl"] = "OBS-WebSocket-URL";
            output["ObsSetupHelp"] = "OBS-Setup: OBS oeffnen, Tools > WebSocket Server Settings, WebSocket-Server aktivieren, Standardport 4455 behalten sofern nicht geaendert, dann Auto Setup OBS klicken. Falls OBS ein WebSocket-Passwort nutzt, fragt CynoVik einmal danach und speichert es nicht.";
            output["ObsBrowserCanvas"] = "OBS-Browser-Leinwand";
            output["ObsBrowserWidthTooltip"] = "Breite der OBS-Browserquelle.";
            output["ObsBrowserHeightTooltip"] = "Hoehe der OBS-Browserquelle.";
            output["AutoSetupObs"] = "OBS automatisch einrichten";
            output["Diagnostics"] = "Diagnose";
            output["GenerateRuntimeLogs"] = "Runtime-Logs erzeugen";
            output["GenerateRuntimeLogsTooltip"] = "Schreibt Laufzeitdiagnosen in den CynoVik-Logordner. Crash-Logs bleiben auch aktiv, wenn dies aus ist.";
            output["ViewLogs"] = "Logs anzeigen";
            // This value takes two arguments, {0} then {1}. Format("de", "ConnectedUsers", 4,
            // "Alpha") gives "Verbundene Benutzer 4 (Alpha)". Calling it with only one argument
            // throws FormatException, because {1} has no value to fill it.
            output["ConnectedUsers"] = "Verbundene Benutzer {0} ({1})";
            output["Priority"] = "PRIORITAET";
            output["InChirp"] = "EINGEHENDER CHIRP";
            // "Volume" and "SpeakerIcon" are assigned the same values English already holds, so
            // the German table matches English for these two keys.
            output["Volume"] = "🔊 {0}%";
            output["SpeakerIcon"] = "🔊";
            // OutputLeft, OutputBoth and OutputRight keep the English single letters in German.
            // French and Spanish use their own letters, so among the four languages these labels
            // change only for fr and es.
            output["OutputLeft"] = "L";
            output["OutputBoth"] = "B";
            output["OutputRight"] = "R";
            // Takes one argument. Format("de", "ConnectedUsersHeader", 3) gives "VERBUNDENE
            // BENUTZER (3)".
            output["ConnectedUsersHeader"] = "VERBUNDENE BENUTZER ({0})";
            output["NoConnectedUsersNet"] = "Keine verbundenen Benutzer in diesem Netz.";
            output["Muted"] = "Stumm";
            output["UserAudio"] = "BENUTZER-AUDIO {0}%";
            output["SetKey"] = "Taste setzen";
            output["PressInput"] = "Eingabe druecken";
            output["InputCaptured"] = "Eingabe erfasst";
            output["StopMic"] = "Mikrofon stoppen";
            output["SaveKeybind"] = "Tastenbindung speichern";
            output["ClearKeybind"] = "Tastenbindung loeschen";
            output["SaveGlobalAlertKeybind"] = "Global-Alarm-Taste speichern";
            output["ClearGlobalAlertKeybind"] = "Global-Alarm-Taste loeschen";
            // Status messages share the same table and fallback as labels. The "Status" prefix is
            // simply part of the key string, not a separate group with its own lookup.
            output["StatusConnectingNetwork"] = "Verbinde mit CynoVik-Netzwerk...";
            output["StatusJoiningNetwork"] = "Trete CynoVik-Netzwerk bei...";
            // After this line, no German text is assigned for "Connected", "Idle" or
            // "BackendUnavailable", which English defines. Those keys keep the English values from
            // the copy, so Text("de", "Idle") returns "Idle." from the German table itself,
            // without reaching the English fallback in Text.
            output["StatusDisconnected"] = "Getrennt.";
            output["StatusWindowLayoutSaved"] = "Fensterlayout gespeichert.";
            output["StatusWindowLayoutReset"] = "Fensterlayout zurueckgesetzt.";
            output["StatusStartingAudioDevices"] = "WASAPI-Audiogeraete werden gestartet...";
            output["StatusWasapiReady"] = "WASAPI-Audio bereit. Halte eine zugewiesene Taste zum Senden.";
            output["StatusWasapiReceiveOnly"] = "WASAPI nur Empfang. Kein aktives Mikrofon gefunden.";
            output["StatusNoInputReceiveOnly"] = "Kein aktives Mikrofon. Nur-Empfang bleibt verbunden.";
            output["StatusMicTestActive"] = "Mikrofontest aktiv. Sprich, um die aktuelle Verstaerkung zu hoeren.";
            output["StatusConnectedWaitingAssignment"] = "Verbunden. Warte auf Kanalzuweisung durch einen Admin.";
            output["StatusAdminSetupClosed"] = "Admin-Setup-Modus. Operation ist geschlossen.";
            output["StatusAssignmentsUpdated"] = "Kanalzuweisungen aktualisiert.";
            output["StatusSelectAudioDevices"] = "Eingabe- und Ausgabegeraet vor dem Speichern auswaehlen.";
            output["StatusAudioSavedRestarting"] = "Audiogeraete gespeichert. WASAPI wird neu gestartet...";
            output["StatusAudioSaved"] = "Audiogeraete gespeichert.";
            output["StatusDisplayListRefreshed"] = "Anzeigeliste aktualisiert.";
            output["StatusOverlayUpdated"] = "Overlay-Position und Skalierung aktualisiert.";
            output["StatusChirpStaticRefreshed"] = "Chirp- und Rauschdateien aktualisiert.";
            output["StatusRuntimeLogsEnabled"] = "Runtime-Logging aktiviert.";
            output["StatusRuntimeLogsDisabled"] = "Runtime-Logging deaktiviert.";
            output["StatusReleaseDelayEnabled"] = "PTT-Loslassverzoegerung aktiviert.";
            output["StatusReleaseDelayDisabled"] = "PTT-Loslassverzoegerung deaktiviert.";
            // The enabled and disabled variants, and the idle and reconnect variants, are four
            // separate keys. Text does not assemble a message from parts, so each key needs its
            // own translation or falls back to English.
            output["StatusUdpVoiceEnabledIdle"] = "UDP-Sprache aktiviert. Der Sprachtransport verbindet neu, sobald die Uebertragung inaktiv ist.";
            output["StatusUdpVoiceDisabledIdle"] = "UDP-Sprache deaktiviert. Der Legacy-Sprachtransport verbindet neu, sobald die Uebertragung inaktiv ist.";
            output["StatusUdpVoiceEnabledReconnect"] = "UDP-Sprache aktiviert. Audiotransport wird neu verbunden...";
            output["StatusUdpVoiceDisabledReconnect"] = "UDP-Sprache deaktiviert. Legacy-Sprachtransport wird neu verbunden...";
            output["StatusChannelNotAssigned"] = "Dieser Kanal ist dir nicht zugewiesen.";
            output["StatusChannelReceiveOnly"] = "Dieser Kanal ist fuer deine Rolle nur Empfang.";
            // Uses {0} and {1} in that order, and the German sentence keeps both. Callers
            // therefore pass the same two arguments whichever language is chosen.
            output["StatusPressKeybind"] = "Tastatur, Maus, Joystick, POV, Pedale oder Panel fuer {0} Bindung {1} druecken, dann den gruenen Haken klicken oder Enter druecken.";
            output["StatusPressKeyBeforeSaving"] = "Vor dem Speichern mindestens eine Taste druecken.";
            output["StatusCapturedCombo"] = "Kombination erfasst: {0}. Gruenen Haken klicken oder Enter druecken, um zu speichern.";
            // Format("de", "StatusKeybindSaved", 2, "Ctrl+F1") gives "Bindung 2 gespeichert:
            // Ctrl+F1".
            output["StatusKeybindSaved"] = "Bindung {0} gespeichert: {1}";
            // Argument order matches the English "Keybind {0} removed for {1}.". The German
            // sentence moves words around, but {0} is still the binding and {1} still follows
            // "fuer", so the indices stay the same.
            output["StatusKeybindRemoved"] = "Bindung {0} fuer {1} entfernt.";
            output["Cancel"] = "Abbrechen";
            // This is the last key overwritten. A key present in English but not listed in this
            // method shows its English text when German is selected.
            output["Continue"] = "Weiter";
            // Returned to the German field initializer and stored for the life of the process. No
            // code in this class writes to it afterward.
            return output;
        }

        /// <summary>
        /// Reduces a free-form language code to exactly one of "fr", "es", "de" or "en", so Text
        /// can choose a table with simple equality tests. Only the listed codes map to a language
        /// other than English. Everything else becomes "en": null, empty, unknown languages,
        /// unlisted regional variants such as "fr-CA" or "de-LI", and underscore forms such as
        /// "fr_FR".
        /// </summary>
        public static string Normalize(string code)
        {
            // Null becomes an empty string before Trim, so no NullReferenceException occurs.
            // ToLowerInvariant makes the result independent of the current culture, so " FR-fr "
            // becomes "fr-fr" on any machine and matches the test below.
            var value = (code ?? "").Trim().ToLowerInvariant();
            // Only the bare code and the France region map to French; for example, "fr-be" falls
            // through to "en".
            if (value == "fr" || value == "fr-fr") return "fr";
            // Spanish accepts four spellings. "es-419" is matched as plain text, so "es-419" gives
            // "es" while "es-ar" gives "en".
            if (value == "es" || value == "es-es" || value == "es-mx" || value == "es-419") return "es";
            // German accepts the bare code plus three regions; " de-CH " is trimmed and lowered to
            // "de-ch", which gives "de".
            if (value == "de" || value == "de-de" || value == "de-at" || value == "de-ch") return "de";
            // This default covers every other input, so Text always receives one of four known
            // codes and needs no handling of its own for unknown languages.
            return "en";
        }

        /// <summary>
        /// Looks up text at three levels: the chosen language table, then English, then the key
        /// string itself. It never returns null and never throws for a missing key. Text("de",
        /// "nope") returns "nope", and a null key returns an empty string. Key case is ignored in
        /// every table, so Text("es", "WELCOME") returns "Bienvenido".
        /// </summary>
        public static string Text(string code, string key)
        {
            // Normalize runs on every lookup, so callers may pass raw codes such as "de-AT"
            // directly. The cost per call is one trim, one lower-casing and a few string
            // comparisons.
            var normalized = Normalize(code);
            // Selects a reference to an existing table; nothing is copied. Normalize only produces
            // "fr", "es", "de" or "en", so the final branch serves "en" and, through it, every
            // unrecognized code. For example, "es-419" normalizes to "es" and selects Spanish.
            var source = normalized == "fr" ? French
                : normalized == "es" ? Spanish
                : normalized == "de" ? German
                : English;
            // Serves as the out target for both TryGetValue calls. After a failed first lookup it
            // holds null, which the second lookup overwrites.
            string value;
            // The key ?? "" guard is needed because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key. Traces: for Text("fr", "Idle"), French has no
            // "Idle", so the English lookup runs and returns "Idle."; for Text("fr", "Cancel"),
            // the first lookup returns "Annuler". For an unknown key both lookups fail and the key
            // string comes back unchanged, so the caller gets readable text rather than null. For
            // German, the first lookup already finds every English key, because that table started
            // as a copy.
            return source.TryGetValue(key ?? "", out value) ? value : (English.TryGetValue(key ?? "", out value) ? value : key ?? "");
        }

        /// <summary>
        /// Combines Text with string.Format: the found text becomes a composite format string, and
        /// args fill its {0} and {1} placeholders. For example, Format("fr",
        /// "ConnectedOperatorsCount", 12) gives "12 operateurs connectes". If the key is unknown,
        /// the key string itself becomes the format string. Arguments beyond the placeholders are
        /// ignored, and too few arguments throw FormatException.
        /// </summary>
        public static string Format(string code, string key, params object[] args)
        {
            // string.Format without a provider formats arguments with the current thread culture,
            // not the language selected by code. Format("en", "AcarsTtl", 1.5) therefore prints
            // "ACARS TTL  1,5" on a machine set to a French culture. Text containing a brace that
            // does not form a valid placeholder also throws FormatException here, and passing an
            // explicit null array for args throws ArgumentNullException.
            return string.Format(Text(code, key), args);
        }
    }
}
