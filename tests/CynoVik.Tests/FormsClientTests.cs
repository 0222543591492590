using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CynoVik.Client;
using Xunit;

namespace CynoVik.Tests
{
    // The WinForms client's real window against the backend stand-in, run under Xvfb: each form
    // gets its own STA thread and message loop, and the test acts on it through that thread.
    [Collection("backend")]
    public class FormsClientTests
    {
        private readonly BackendHost backend;

        public FormsClientTests(BackendHost backend)
        {
            this.backend = backend;
            ClientConfig config = ClientConfig.Load();
            config.SessionToken = "";
            config.DisplayName = "";
            config.Save();
        }

        [Fact]
        public void DemoLoginEntersANetworkThenLeavesAndSignsOut()
        {
            Assert.Equal(backend.Url, ClientConfig.BuiltInBackendUrl);
            using (FormHost form = new FormHost())
            {
                form.Click("demoButton");
                form.WaitFor(() => form.Visible("serverPanel") && form.Field<ListBox>("guildList").Items.Count == 3);
                // With no display name set, the demo account's name is taken.
                Assert.Equal("Demo Operator", form.Ui(() => form.Field<TextBox>("displayNameBox").Text));
                // The demo operator administers Demo Squadron, so its network shows the admin tab.
                form.Ui(() => form.Field<ListBox>("guildList").SelectedIndex = form.Field<ListBox>("guildList").FindStringExact("Demo Squadron"));
                form.Click("enterServerButton");
                // The control socket has joined when the stand-in sends this admin its admin.state.
                form.WaitFor(() => form.Visible("networkPanel") && form.Field<StarWebSocket>("socket") != null && form.Field<Dictionary<string, object>>("latestAdminStateMessage") != null);
                Assert.True(form.Ui(() => form.Visible("radioContent") && form.Visible("adminTabButton") && form.Visible("settingsTabButton")));
                Assert.Equal("Training", form.Ui(() => form.Field<GuildView>("currentView").Nets[0].Name));

                form.Click("leaveButton");
                form.WaitFor(() => form.Visible("serverPanel") && form.Field<StarWebSocket>("socket") == null);
                form.Ui(() => FormHost.Find<Button>(form.Field<Control>("serverPanel"), b => b.Text == "Sign Out").PerformClick());
                form.WaitFor(() => form.Visible("loginPanel"));
                // Signed out of the demo account, both ways to sign in again are open.
                Assert.True(form.Ui(() => form.Field<Button>("demoButton").Enabled && form.Field<Button>("linkButton").Enabled));
                // The header still paints once collapsed to no width.
                form.Ui(() =>
                {
                    LogoPanel logo = FormHost.Find<LogoPanel>(form.Window, l => true);
                    logo.Dock = DockStyle.None;
                    logo.Width = 0;
                    using (System.Drawing.Bitmap page = new System.Drawing.Bitmap(1, 1)) logo.DrawToBitmap(page, new System.Drawing.Rectangle(0, 0, 1, 1));
                });
            }
            Assert.Equal("", ClientConfig.Load().SessionToken);
        }

        [Fact]
        public void AJoinTheServerRejectsClosesTheNetworkWithItsReason()
        {
            using (FormHost form = new FormHost())
            {
                form.Click("demoButton");
                form.WaitFor(() => form.Visible("serverPanel"));
                form.Ui(() => { form.Set("currentGuildId", "999"); form.Call("ConnectNetworkSocket"); });
                form.WaitFor(() => form.Field<Label>("networkStatusLabel").Text == "Operator network closed: Unknown guild.");
                Assert.True(form.Ui(() => form.Field<StarWebSocket>("socket") == null && form.Field<Label>("connectionStateLabel").Text == "OFFLINE"));
            }
        }

        [Fact]
        public void DiscordLinkCompletesFromItsUrlAndTheSessionRestoresOnTheNextStart()
        {
            using (FormHost form = new FormHost())
            {
                form.Click("linkButton");
                // Mono has no browser to hand the URL to, so the window shows it and the test opens it.
                form.WaitFor(() => form.Field<Label>("loginStatusLabel").Text.Contains("http"));
                string status = form.Ui(() => form.Field<Label>("loginStatusLabel").Text);
                using (WebClient browser = new WebClient()) browser.DownloadString(status.Substring(status.IndexOf("http", StringComparison.Ordinal)));
                form.WaitFor(() => form.Visible("serverPanel") && form.Field<ListBox>("guildList").Items.Count > 0);
            }
            Assert.NotEqual("", ClientConfig.Load().SessionToken);
            using (FormHost restarted = new FormHost())
            {
                restarted.WaitFor(() => restarted.Visible("serverPanel") && restarted.Field<ListBox>("guildList").Items.Count > 0);
            }
        }

        [Fact]
        public void UpdateCheckFindsTheStandInsNewerBuildAndOnlyAVerifiedPackageIsKept()
        {
            using (FormHost form = new FormHost())
            {
                form.Click("loginCheckUpdatesButton");
                // The stand-in serves 1.1.14 to this 0.5.59 client: the window asks to install it.
                form.AnswerDialog(DialogResult.No);
                form.WaitFor(() => form.Field<Button>("loginCheckUpdatesButton").Enabled);
                Assert.Equal("Client update found: 1.1.14", form.Ui(() => form.Field<Label>("loginStatusLabel").Text));
                Dictionary<string, object> manifest = form.Ui(() => (Dictionary<string, object>)form.Field<object>("pendingUpdate").GetType().GetField("Manifest").GetValue(form.Field<object>("pendingUpdate")));

                string package = form.Call<string>("DownloadClientUpdatePackage", manifest, "1.1.14");
                Assert.EndsWith(Path.Combine("CynoVik", "Updates", "CynoVikClient-1.1.14.msix"), package);
                Assert.Equal(JsonUtil.GetString(manifest, "sha256"), FormHost.Static<string>("Sha256File", package));
                File.Delete(package);
                Dictionary<string, object> tampered = new Dictionary<string, object>(manifest);
                tampered["sha256"] = new string('0', 64);
                Exception failed = Assert.Throws<TargetInvocationException>(() => form.Call<string>("DownloadClientUpdatePackage", tampered, "1.1.14")).InnerException;
                Assert.Equal("Downloaded update failed SHA256 verification.", failed.Message);
                Assert.False(File.Exists(package) || File.Exists(package + ".download"));
            }
            // Newer or not: release parts first, then a release above its pre-release.
            Func<string, string, int> compare = (a, b) => Math.Sign(FormHost.Static<int>("CompareVersions", a, b));
            Assert.Equal(new[] { 1, 0, 0, -1, 1, -1 }, new[]
            {
                compare("1.1.14", "0.5.59"), compare("0.5.59", "0.5.59"), compare("1.2", "1.2.0"),
                compare("0.5.9", "0.5.59"), compare("1.2.0", "1.2.0-beta"), compare("1.2.0-alpha", "1.2.0-beta")
            });
        }
    }

    // Runs a CynoVikForm on its own STA thread with a message loop; the test reaches its
    // controls and members through that thread.
    public sealed class FormHost : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        private readonly Thread thread;
        private readonly ManualResetEventSlim shown = new ManualResetEventSlim();
        private CynoVikForm form;

        public FormHost()
        {
            thread = new Thread(delegate()
            {
                form = new CynoVikForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "The window did not open.");
        }

        public Form Window
        {
            get { return form; }
        }

        public T Ui<T>(Func<T> read)
        {
            return (T)form.Invoke(read);
        }

        public void Ui(Action action)
        {
            form.Invoke(action);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(CynoVikForm).GetField(name, Members).GetValue(form);
        }

        public void Set(string name, object value)
        {
            typeof(CynoVikForm).GetField(name, Members).SetValue(form, value);
        }

        // Calls one of the form's own methods on the calling thread.
        public T Call<T>(string method, params object[] args)
        {
            return (T)typeof(CynoVikForm).GetMethod(method, Members, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(form, args);
        }

        public void Call(string method, params object[] args)
        {
            Call<object>(method, args);
        }

        public static T Static<T>(string method, params object[] args)
        {
            return (T)typeof(CynoVikForm).GetMethod(method, Members).Invoke(null, args);
        }

        public bool Visible(string name)
        {
            return Field<Control>(name).Visible;
        }

        // Clicks without waiting, so a dialog the click opens does not hold the test.
        public void Click(string button)
        {
            form.BeginInvoke((Action)(() => Field<Button>(button).PerformClick()));
        }

        // Answers the message box the window shows next.
        public void AnswerDialog(DialogResult answer)
        {
            WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal));
            Ui(() => Application.OpenForms.Cast<Form>().First(f => f.Modal).DialogResult = answer);
        }

        public void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!Ui(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
                Thread.Sleep(50);
            }
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child is T && match((T)child) ? (T)child : Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        public void Dispose()
        {
            Ui(() => form.Close());
            thread.Join(TimeSpan.FromSeconds(10));
        }
    }
}
