/*
 * Works out one release channel on first use of the class and derives every channel-dependent
 * name, title, folder and manifest path from it. The channel comes from the CYNOVIK_CLIENT_CHANNEL
 * environment variable, else from a client.channel file beside the executable, and is then
 * cleaned, with empty meaning "stable". Any other channel marks the build as beta and adds itself
 * to the derived strings.
 */
using System;
using System.IO;
using System.Text;

namespace CynoVik.Client
{
    internal static class ClientFlavor
    {
        /// <summary>
        /// Static fields initialise in textual order, so Channel must stay above every field that
        /// reads it, or they would see null.
        /// </summary>
        public static readonly string Channel = ResolveChannel();
        /// <summary>
        /// Channel is already lower-case after cleaning, so " STABLE " from the environment also
        /// yields false.
        /// </summary>
        public static readonly bool IsBeta = !string.Equals(Channel, "stable", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Only "staging" gets a capitalised display name; other channels show as cleaned, for
        /// example "CynoVik nightly".
        /// </summary>
        public static readonly string ProductName = IsBeta ? "CynoVik " + ChannelName : "CynoVik";
        public static readonly string WindowTitle = ProductName + " Client";
        /// <summary>
        /// Uses the cleaned channel upper-cased rather than ChannelName, so "staging" shows as
        /// "CYNOVIK STAGING".
        /// </summary>
        public static readonly string LogoTitle = IsBeta ? "CYNOVIK " + Channel.ToUpperInvariant() : "CYNOVIK";
        public static readonly string OverlayTag = IsBeta ? "CYNOVIK " + Channel.ToUpperInvariant() : "CYNOVIK";
        public static readonly string LauncherExeName = "CynoVikLauncher.exe";
        public static readonly string LauncherCheckAndLaunchArg = "--check-and-launch";
        public static readonly string LauncherProcessPrefix = "CynoVikLauncher";
        public static readonly string MicrosoftStoreUpdatesUri = "ms-windows-store://downloadsandupdates";
        /// <summary>
        /// Safe as a folder and URL segment because CleanChannel keeps only a-z, 0-9 and '-'. For
        /// example, " Staging " gives "CynoVik-staging".
        /// </summary>
        public static readonly string ConfigRootFolder = IsBeta ? "CynoVik-" + Channel : "CynoVik";
        public static readonly string UpdateManifestPath = IsBeta
            ? "/updates/client/windows-" + Channel + "/manifest.json"
            : "/updates/client/windows/manifest.json";

        public static string VersionLabel => ProductName + " v1.1.13";

        private static string ChannelName =>
            string.Equals(Channel, "staging", StringComparison.OrdinalIgnoreCase) ? "Staging" : Channel;

        private static string ResolveChannel()
        {
            string value = Environment.GetEnvironmentVariable("CYNOVIK_CLIENT_CHANNEL");
            // A variable holding only whitespace also falls through to the file.
            if (string.IsNullOrWhiteSpace(value))
                value = ReadAdjacentText("client.channel");
            value = CleanChannel(value);
            // Input made only of stripped characters, such as "!!", cleans to empty and falls back
            // to "stable".
            return value.Length == 0 ? "stable" : value;
        }

        private static string ReadAdjacentText(string fileName)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            }
            catch
            {
                // Any read failure counts as no channel rather than stopping type initialisation.
                return "";
            }
        }

        private static string CleanChannel(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            value = value.Trim().ToLowerInvariant();
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                // Other characters are dropped, not replaced, so "Beta 2_x" becomes "beta2x".
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
