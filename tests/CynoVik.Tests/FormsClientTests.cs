using System;
using System.Collections.Generic;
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
                // The demo operator administers Demo Squadron, so its network shows the admin tab.
                form.Ui(() => form.Field<ListBox>("guildList").SelectedIndex = form.Field<ListBox>("guildList").FindStringExact("Demo Squadron"));
                form.Click("enterServerButton");
                // The control socket has joined when the stand-in sends this admin its admin.state.
                form.WaitFor(() => form.Visible("networkPanel") && form.Field<StarWebSocket>("socket") != null && form.Field<Dictionary<string, object>>("latestAdminStateMessage") != null);
                Assert.True(form.Ui(() => form.Visible("radioContent") && form.Visible("adminTabButton") && form.Visible("settingsTabButton")));
                Assert.Equal("Training", form.Ui(() => form.Field<GuildView>("currentView").Nets[0].Name));

                form.Click("leaveButton");
                form.WaitFor(() => form.Visible("serverPanel") && form.Field<StarWebSocket>("socket") == null);
                form.Ui(() => ButtonNamed(form.Field<Control>("serverPanel"), "Sign Out").PerformClick());
                form.WaitFor(() => form.Visible("loginPanel"));
            }
            Assert.Equal("", ClientConfig.Load().SessionToken);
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

        private static Button ButtonNamed(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                Button found = child is Button && child.Text == text ? (Button)child : ButtonNamed(child, text);
                if (found != null) return found;
            }
            return null;
        }

        private sealed class FormHost : IDisposable
        {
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
                return (T)typeof(CynoVikForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            }

            public bool Visible(string name)
            {
                return Field<Control>(name).Visible;
            }

            public void Click(string button)
            {
                Ui(() => Field<Button>(button).PerformClick());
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

            public void Dispose()
            {
                Ui(() => form.Close());
                thread.Join(TimeSpan.FromSeconds(10));
            }
        }
    }
}
