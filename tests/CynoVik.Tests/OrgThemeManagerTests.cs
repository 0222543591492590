/*
 * Serves a theme manifest and a logo from a local HttpListener, then checks
 * OrgThemeManager.LoadTheme. It must verify the manifest bytes against OrgThemeInfo.Sha256, read
 * the colours and settings, and download the logo from a path relative to the manifest URL.
 * Colours the manifest leaves out come from ClientTheme.Default. Changing the expected hash
 * afterwards must make LoadTheme throw an error that names SHA256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    public class OrgThemeManagerTests
    {
        [Fact]
        public void LoadThemeVerifiesTheManifestAndFetchesItsLogo()
        {
            TestHome.Ensure();
            // Two colours, a relative logo path and an opacity, with no background, so
            // BackgroundPath must come back empty.
            byte[] manifest = Encoding.UTF8.GetBytes("{\"colors\":{\"accent\":\"#FF8800\",\"panel\":\"#0A0B0C\"},\"buttonGlow\":\"accent\",\"logo\":\"img/logo.png\",\"backgroundOpacity\":0.2}");
            byte[] logo = { 137, 80, 78, 71, 1, 2, 3 };
            var files = new Dictionary<string, byte[]> { { "/themes/alpha/manifest.json", manifest }, { "/themes/alpha/img/logo.png", logo } };
            using (HttpListener server = Serve(files, out string baseUrl))
            {
                // The hash is given in upper case while Sha256Hex yields lower case, so the
                // comparison must ignore case.
                var theme = new OrgThemeInfo { Id = "alpha", Name = "Alpha Wing", Version = 3, ManifestUrl = baseUrl + "themes/alpha/manifest.json", Sha256 = Sha256Hex(manifest).ToUpperInvariant() };
                ClientTheme loaded = OrgThemeManager.LoadTheme(theme);

                Assert.Equal("alpha", loaded.Id);
                // "#FF8800" parses to 255, 136, 0.
                Assert.Equal(System.Drawing.Color.FromArgb(255, 136, 0).ToArgb(), loaded.Accent.ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(10, 11, 12).ToArgb(), loaded.Panel.ToArgb());
                // Danger is absent from the manifest, so it keeps the default theme's value.
                Assert.Equal(ClientTheme.Default().Danger, loaded.Danger);
                Assert.Equal("accent", loaded.ButtonGlow);
                Assert.Equal(0.2f, loaded.BackgroundOpacity);
                // "img/logo.png" resolves against the manifest URL to /themes/alpha/img/logo.png,
                // and LogoPath is a local file holding exactly the served bytes.
                Assert.Equal(logo, File.ReadAllBytes(loaded.LogoPath));
                Assert.Equal("", loaded.BackgroundPath);

                // The hash of "{}" cannot match the served manifest, so loading must fail.
                theme.Sha256 = Sha256Hex(Encoding.UTF8.GetBytes("{}"));
                var error = Assert.Throws<InvalidOperationException>(() => OrgThemeManager.LoadTheme(theme));
                Assert.Contains("SHA256", error.Message);
            }
        }

        private static HttpListener Serve(Dictionary<string, byte[]> files, out string baseUrl)
        {
            baseUrl = "http://127.0.0.1:" + TestHome.FreePort() + "/";
            var server = new HttpListener();
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // Once the listener is stopped by disposal, GetContext throws and the thread
                    // ends.
                    try { context = server.GetContext(); } catch { return; }
                    byte[] body;
                    // Files are keyed by AbsolutePath; an unknown path gets 404 with an empty
                    // body.
                    context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                    if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        private static string Sha256Hex(byte[] data)
        {
            // BitConverter yields "AB-CD-…" in upper case; the dashes are removed and the result
            // lowered.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
