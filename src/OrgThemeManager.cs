/*
 * Turns an announced org flair into a ClientTheme. LoadTheme downloads the manifest and checks its
 * SHA-256 against the announced hash before parsing it. It then lays the manifest's colours, glow
 * and effect settings over the default theme and downloads the logo and background images to disk.
 * Download and Sha256Hex serve the verification, ColorOr maps each optional colour string, and
 * SaveAsset resolves image locations against the manifest URI. Every failure reaches the caller as
 * an exception, and each call downloads and rewrites everything again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CynoVik.Client
{
    /// <summary>
    /// Loads an org flair. The manifest at OrgThemeInfo.ManifestUrl must hash to the SHA-256 the
    /// guild list announced; its colours, button glow and images make the ClientTheme. The images
    /// are fetched relative to the manifest into the themes folder beside the config (see the
    /// README's protocol notes for the manifest).
    /// </summary>
    internal static class OrgThemeManager
    {
        public static ClientTheme LoadTheme(OrgThemeInfo theme)
        {
            // Fails before any network use when there is nothing to fetch.
            if (theme == null || string.IsNullOrEmpty(theme.ManifestUrl)) throw new InvalidOperationException("The org flair has no manifest.");
            // The absolute manifest URI is kept because SaveAsset resolves relative image
            // locations against it.
            Uri manifestUri = new Uri(theme.ManifestUrl);
            byte[] manifestBytes = Download(manifestUri);
            // Sha256Hex yields lowercase hex, and the comparison ignores case and trims the
            // announced value, so an uppercase hash with a trailing space still matches. A null
            // announced hash becomes "", which never equals a 64-character digest.
            if (!string.Equals(Sha256Hex(manifestBytes), (theme.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Org flair " + theme.Name + " failed SHA256 verification.");
            // Only bytes that passed the hash check are decoded and parsed.
            Dictionary<string, object> manifest = JsonUtil.Object(Encoding.UTF8.GetString(manifestBytes));
            if (manifest == null) throw new InvalidOperationException("Org flair " + theme.Name + " has no valid manifest.");

            // Colours the manifest leaves out keep the default theme's.
            ClientTheme result = ClientTheme.Default();
            result.Id = theme.Id;
            result.Name = theme.Name;
            result.Version = theme.Version;
            Dictionary<string, object> colors = JsonUtil.GetObject(manifest, "colors");
            result.Background = ColorOr(colors, "background", result.Background);
            result.Panel = ColorOr(colors, "panel", result.Panel);
            result.PanelStrong = ColorOr(colors, "panelStrong", result.PanelStrong);
            result.PanelSoft = ColorOr(colors, "panelSoft", result.PanelSoft);
            result.Border = ColorOr(colors, "border", result.Border);
            result.Text = ColorOr(colors, "text", result.Text);
            result.Muted = ColorOr(colors, "muted", result.Muted);
            result.Accent = ColorOr(colors, "accent", result.Accent);
            result.Warn = ColorOr(colors, "warn", result.Warn);
            result.Danger = ColorOr(colors, "danger", result.Danger);
            // The glow and effect strings are copied as given, with no default-theme fallback.
            result.ButtonGlow = JsonUtil.GetString(manifest, "buttonGlow");
            result.OverlayGlow = JsonUtil.GetString(manifest, "overlayGlow");
            result.MainScreenEffect = JsonUtil.GetString(manifest, "mainScreenEffect");
            // Unlike the other colours, a missing effect colour falls back to Color.Empty rather
            // than to a default-theme value.
            result.EffectColor = ColorOr(colors, "effect", Color.Empty);

            // Each theme id gets its own folder under the per-user application data root.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ClientFlavor.ConfigRootFolder, "themes", theme.Id);
            result.LogoPath = SaveAsset(manifestUri, JsonUtil.GetString(manifest, "logo"), folder, "logo");
            result.BackgroundPath = SaveAsset(manifestUri, JsonUtil.GetString(manifest, "background"), folder, "background");
            float opacity;
            // The invariant culture means "0.5" parses the same on comma-decimal locales. A
            // missing or unparsable value gives 0.35, and the value is not range-checked.
            result.BackgroundOpacity = float.TryParse(JsonUtil.GetString(manifest, "backgroundOpacity"), NumberStyles.Float, CultureInfo.InvariantCulture, out opacity) ? opacity : 0.35f;
            return result;
        }

        /// <summary>
        /// Uses the colour from the "colors" block when one is given, else the fallback.
        /// </summary>
        private static Color ColorOr(Dictionary<string, object> colors, string key, Color fallback)
        {
            string value = JsonUtil.GetString(colors, key).Trim();
            // FromHtml accepts forms such as "#1E90FF" or a named colour. A string it cannot read
            // throws, which fails the whole theme load.
            return value.Length == 0 ? fallback : ColorTranslator.FromHtml(value);
        }

        /// <summary>
        /// Returns "" when the manifest names no such image.
        /// </summary>
        private static string SaveAsset(Uri manifestUri, string location, string folder, string name)
        {
            if (string.IsNullOrWhiteSpace(location)) return "";
            Uri assetUri = new Uri(manifestUri, location.Trim());
            byte[] data = Download(assetUri);
            Directory.CreateDirectory(folder);
            // The file name is the fixed asset name plus the extension of the URI path, for
            // example "logo.png"; an existing file is overwritten.
            string path = Path.Combine(folder, name + Path.GetExtension(assetUri.AbsolutePath));
            File.WriteAllBytes(path, data);
            return path;
        }

        private static byte[] Download(Uri uri)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = "CynoVikClient/1.1.13";
                return client.DownloadData(uri);
            }
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder builder = new StringBuilder(64);
                // "x2" writes each of the 32 digest bytes as two lowercase hex digits, giving 64
                // characters.
                foreach (byte value in sha.ComputeHash(data)) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
