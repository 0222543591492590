/*
 * Drives the CynoVik WinForms client's network screen end to end against a backend test host,
 * through the window's private fields and methods, which it reaches by name via the FormHost
 * helper and reflection. NetworkSession signs one window in and opens the network panel once;
 * every test in FormsNetworkTests then reuses that window, so each test restores whatever it
 * changes (key bindings, the watchdog timer, the overlay switch). Keyboard and joystick input are
 * fed straight into the window's handlers, because the hook and joystick API do not open here. A
 * second operator is played through BackendTests.Peer sockets. Its results are read back from the
 * UI, from ClientConfig on disk and from the backend API.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CynoVik.Client;
using NAudio.Wave;
using Xunit;

namespace CynoVik.Tests
{
    // One WinForms window, signed in as the seed's linked user (Falcon, admin of Northwind Wing,
    // on Command and Flight), in Northwind's network for all the tests of the class.
    public sealed class NetworkSession : IDisposable
    {
        /// <summary>
        /// The shared window; null until Start first succeeds, and then reused by every later call.
        /// </summary>
        public FormHost Form;

        /// <summary>
        /// Signs in and brings the window to the network panel; only the first call does any work.
        /// </summary>
        public void Start(string url)
        {
            // xUnit builds a fresh test class instance for each test and each one calls Start, so
            // this guard keeps the window and its sign-in to a single one per fixture.
            if (Form != null) return;
            ClientConfig config = ClientConfig.Load();
            // The token and display name are written to the saved config before the window exists,
            // so the window can read them when it loads.
            config.SessionToken = BackendTests.SignInByLink(url);
            config.DisplayName = "Falcon";
            config.Save();
            Form = new FormHost();
            // The guild list fills asynchronously after sign-in, so it has to be non-empty before
            // a guild can be picked from it.
            Form.WaitFor(() => Form.Field<ListBox>("guildList").Items.Count > 0);
            Form.Ui(() => Form.Field<ListBox>("guildList").SelectedIndex = Form.Field<ListBox>("guildList").FindStringExact("Northwind Wing"));
            Form.Click("enterServerButton");
            // Ready means the panel is shown, the control socket exists and at least one admin
            // state message has arrived; the admin tab test reads that state later.
            Form.WaitFor(() => Form.Visible("networkPanel") && Form.Field<StarWebSocket>("socket") != null && Form.Field<Dictionary<string, object>>("latestAdminStateMessage") != null);
        }

        public void Dispose()
        {
            // Closing the window is left to FormHost; nothing happens if Start never ran.
            if (Form != null) Form.Dispose();
        }
    }

    // The jobs of the network screen's tabs, through the window's own code, against the stand-in.
    // A second operator (the demo user, on Command) is played by the test over its own sockets.
    [Collection("backend")]
    public class FormsNetworkTests : IClassFixture<NetworkSession>
    {
        private const string Northwind = BackendTests.Northwind;
        private readonly BackendHost backend;
        private readonly FormHost form;

        /// <summary>
        /// The backend comes from the "backend" collection fixture and the session from the class
        /// fixture, so all tests share one server and one window.
        /// </summary>
        public FormsNetworkTests(BackendHost backend, NetworkSession session)
        {
            this.backend = backend;
            session.Start(backend.Url);
            form = session.Form;
        }

        [Fact]
        public void RadioCardsCaptureKeyCombosAndKeepEachNetsOutputCueAndVolume()
        {
            form.Click("radioTabButton");
            form.WaitFor(() => form.Visible("radioContent"));
            // With no sound device, both device pickers show their default entries.
            Assert.Equal("Default Input|Default Output", form.Ui(() => form.Field<ComboBox>("inputCombo").Text + "|" + form.Field<ComboBox>("outputCombo").Text));
            // One card per assigned net, headed by its name and roster.
            Assert.Equal("Command|USERS  Falcon, Demo Operator|Flight|USERS  Falcon, Viper", CardText("title_1", "roster_1", "title_2", "roster_2"));
            // No third card exists, because the user is assigned to only two nets.
            Assert.Null(CardText("title_3"));

            // Pressing the key button puts card 1 into capture mode; anything pressed until Save
            // is added to the combo.
            ClickCard("key_button_1");
            form.WaitFor(() => CardText("key_label_1") == "PRESS INPUTS, THEN SAVE");
            // The right Control key is captured, but the combo is later stored as K:ControlKey, so
            // left and right Control count as one key.
            Key(true, Keys.RControlKey);
            Key(true, Keys.F9);
            Joystick(true, "J:0:B:3");
            // Joystick index 0 is shown as "Joystick 1", while the button number stays as it is.
            form.WaitFor(() => CardText("key_button_1") == "Ctrl + F9 + Joystick 1 Button 3");
            ClickCard("key_save_1");
            // The inputs are released only after Save, so the stored combo is everything that was
            // held down at that point.
            Key(false, Keys.RControlKey);
            Key(false, Keys.F9);
            Joystick(false, "J:0:B:3");
            form.WaitFor(() => Config().KeyComboForNet(Northwind, 1) == "K:ControlKey+K:F9+J:0:B:3");
            Assert.Equal("KEY  Ctrl + F9 + Joystick 1 Button 3", CardText("key_label_1"));
            ClickCard("key_clear_1");
            // Clear empties the stored combo for net 1, and the button text goes back to its
            // prompt.
            Assert.Equal("|Set key", Config().KeyComboForNet(Northwind, 1) + "|" + CardText("key_button_1"));

            ClickCard("output_2_Left");
            Assert.Equal(ChannelOutputMode.Left, Config().OutputModeForNet(Northwind, 2));
            // The selected output mode is marked by AccentFill on its button, and only on that
            // one.
            Assert.True(form.Ui(() => ((SciFiButton)Card("output_2_Left")).AccentFill && !((SciFiButton)Card("output_2_Both")).AccentFill));
            string cue = form.Ui(() =>
            {
                // An always-true predicate takes the first ComboBox under the Flight card, which
                // holds the inbound cue choices; the last entry is chosen.
                ComboBox cues = FormHost.Find<ComboBox>(Card("title_2").Parent, c => true);
                cues.SelectedIndex = cues.Items.Count - 1;
                FormHost.Find<RadioVolumeSlider>(Card("title_2").Parent, s => true).Value = 40;
                return ((ChirpSoundOption)cues.SelectedItem).Id;
            });
            // The volume label follows the slider at once and reads the value as a percentage.
            Assert.Equal("VOL 40%", form.Ui(() => FormHost.Find<Label>(Card("title_2").Parent, l => l.Text.StartsWith("VOL")).Text));
            // The choices are saved shortly after, and a fresh load reads them back.
            form.WaitFor(() =>
            {
                // A new Load reads the file from disk, so this proves the choices were written out
                // and not only held in memory.
                ClientConfig saved = ClientConfig.Load();
                return saved.OutputModeForNet(Northwind, 2) == ChannelOutputMode.Left && saved.InboundCueSoundForNet(Northwind, 2) == cue && saved.VolumeForNet(Northwind, 2) == 40;
            });
        }

        [Fact]
        public void KeysOrAJoystickButtonKeyTheFullestMatchingNetWhileNeitherTheHookNorTheJoystickOpens()
        {
            // Mono has no global keyboard hook and no winmm joystick: each is reported in the log
            // and input still reaches the window's input handlers.
            Assert.Null(form.Field<GlobalKeyboardHook>("keyboardHook"));
            // The private flag is read through reflection, because it is the only sign that
            // joystick polling was switched off.
            Assert.True((bool)typeof(JoystickInputManager).GetField("joystickApiUnavailable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form.Field<JoystickInputManager>("joystickInput")));
            string log = RuntimeLog();
            Assert.Contains("Global keyboard hook unavailable; keyboard PTT is off, joystick PTT still works.", log);
            Assert.Contains("Joystick polling disabled because joyGetNumDevs failed.", log);

            // The demo peer joins over its own control socket, so it receives the ptt.state
            // messages that the window sends for Command.
            using (BackendTests.Peer demo = new BackendTests.Peer(backend.Url, BackendTests.DemoToken(backend.Url), "control", "Demo"))
            {
                demo.Next("joined");
                // Command is bound to F9 and Flight to Ctrl+F9, so holding both keys matches both
                // combos, and the one with more keys wins.
                Bind("K:F9", "K:ControlKey+K:F9");
                Key(true, Keys.LControlKey);
                Key(true, Keys.F9);
                // Ctrl+F9 completes both nets' combos: the fuller one, Flight, transmits.
                form.WaitFor(() => form.Field<Label>("pttLabel").Text == "PTT ACTIVE  Flight" && CardText("tx_2") == "TRANSMITTING");
                Assert.Equal("TRANSMITTING|Flight|True", Overlay());
                // F9 alone still completes Command's combo, so Command takes over; Demo is on it.
                Key(false, Keys.LControlKey);
                // Releasing Control leaves only F9, which matches Command alone; the switch goes
                // out as an active ptt.state that the demo peer sees.
                AssertPtt(demo.Next("ptt.state"), true);
                Assert.Equal("PTT ACTIVE  Command|ASSIGNED", form.Ui(() => form.Field<Label>("pttLabel").Text + "|" + CardText("tx_2")));
                Key(false, Keys.F9);
                AssertPtt(demo.Next("ptt.state"), false);
                // After the last key is released, the window goes back to idle and hides the
                // overlay.
                form.WaitFor(() => form.Field<Label>("pttLabel").Text == "PTT IDLE" && Overlay().EndsWith("False"));

                // Command is bound to a joystick button with Flight unbound, which shows a button
                // alone keys a net the same way a key does.
                Bind("J:0:B:3", "");
                Joystick(true, "J:0:B:3");
                AssertPtt(demo.Next("ptt.state"), true);
                Joystick(false, "J:0:B:3");
                AssertPtt(demo.Next("ptt.state"), false);
                // Both nets are unbound again, so later tests on the shared window start with no
                // combos.
                Bind("", "");
            }
        }

        [Fact]
        public void WithoutASoundDeviceAudioFailsAndTheWatchdogStartsItAgain()
        {
            int generation = 0;
            // The tick is only triggered when no audio start is in progress, and the generation is
            // recorded first, so any later change can be traced to this tick.
            form.WaitFor(() =>
            {
                // The watchdog's own tick, while no start is under way.
                if (form.Field<bool>("audioStarting")) return false;
                generation = form.Field<int>("audioGeneration");
                form.Call("AudioWatchdogTick");
                return true;
            });
            // The recovery starts audio again (a new generation), and that start fails the same way.
            form.WaitFor(() => form.Field<int>("audioGeneration") > generation + 1 && !form.Field<bool>("audioStarting") && form.Field<Label>("networkStatusLabel").Text.StartsWith("Audio failed: "));
            // A failed start leaves no output player in place.
            Assert.Null(form.Ui(() => form.Field<WaveOutPlayer>("output")));
        }

        [Fact]
        public void VoiceCuesAndTheReceiveOverlayWorkBothWaysThroughTheStandIn()
        {
            using (BackendTests.Peer demo = new BackendTests.Peer(backend.Url, BackendTests.DemoToken(backend.Url), "control", "Demo"))
            using (BackendTests.Peer demoVoice = new BackendTests.Peer(backend.Url, demo.Token, "voice", "Demo"))
            {
                demo.Next("joined");
                demoVoice.Next("voice.ready");
                form.Click("radioTabButton");
                // Fake audio objects are put in place so that received voice and cues go into a
                // recorder instead of a device.
                VoicePathTests.RecordingPlayer player = StartRecordedAudio();
                try
                {
                    // Demo keys Command: the window shows whom it receives and plays the receive click.
                    demo.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":1,\"active\":true}");
                    // Cues=1 in the recorder's diagnostics means the receive click was played once
                    // for Demo's key-up.
                    form.WaitFor(() => Overlay() == "RECEIVING|Demo / Command|True" && player.Diagnostics.Contains("Cues=1"));
                    // Demo's PCM voice plays on Command's output side, left.
                    form.WaitFor(() => form.Visible("radioContent"));
                    ClickCard("output_1_Left");
                    // The encoded packets for net 1 are sent as binary frames over the demo voice
                    // socket.
                    foreach (byte[] packet in new PcmAudioEncoder().EncodePackets(1, VoicePathTests.Sine(4, 440, 9000))) Assert.True(demoVoice.Socket.SendBinary(packet));
                    // Channel 0 must reach a peak above 5000 in some frame, which shows the voice
                    // was played on the left.
                    Assert.True(VoicePathTests.WaitFor(() => Array.Exists(player.Snapshot(), f => VoicePathTests.ChannelPeak(f, 0) > 5000)), "frames played: " + player.Snapshot().Length);
                    // Channel 1 stays at zero in every frame, because Command's output mode was
                    // set to Left just before.
                    Assert.True(Array.TrueForAll(player.Snapshot(), f => VoicePathTests.ChannelPeak(f, 1) == 0));
                    demo.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":1,\"active\":false}");
                    form.WaitFor(() => Overlay().EndsWith("False"));

                    // Falcon keys Command: the chirp plays and each captured frame reaches Demo.
                    Bind("K:F9", "");
                    Key(true, Keys.F9);
                    AssertPtt(demo.Next("ptt.state"), true);
                    // Demo keys as well: a receive row under the transmission, disposed when Demo
                    // lets go.
                    demo.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":1,\"active\":true}");
                    // Demo keying while the user is transmitting adds a single receive row to the
                    // overlay under the transmit display.
                    form.WaitFor(() => ReceiveRows().Count == 1);
                    Control row = form.Ui(() => ReceiveRows()[0]);
                    demo.Socket.SendText("{\"type\":\"ptt.state\",\"netId\":1,\"active\":false}");
                    // The row is checked through the reference kept earlier, which proves it was
                    // disposed and not only removed from the panel.
                    form.WaitFor(() => ReceiveRows().Count == 0 && row.IsDisposed);
                    byte[] frame = VoicePathTests.Sine(1, 300, 8000);
                    // A capture callback is simulated directly; with the user keyed on Command,
                    // the frame is sent over the voice socket.
                    form.Call("OnAudioCaptured", frame);
                    byte[] envelope;
                    Assert.True(demoVoice.Binaries.TryTake(out envelope, 5000));
                    // Bytes 1 through 20 of the envelope hold "00" followed by the linked user's
                    // id, in ASCII.
                    Assert.Equal("00" + BackendTests.LinkedUserId, Encoding.ASCII.GetString(envelope, 1, 20));
                    Assert.Equal(frame, PcmAudioPacket.ReadServerPcm(envelope));
                    Key(false, Keys.F9);
                    AssertPtt(demo.Next("ptt.state"), false);
                    // The second cue counted is the chirp played when the user keyed Command.
                    Assert.Contains("Cues=2", player.Diagnostics);
                }
                finally
                {
                    // The finally block undoes the bindings and the fake audio, and starts the
                    // watchdog again so later tests find it running as usual.
                    Bind("", "");
                    form.Ui(() => { form.Call("StopAudio"); form.Field<System.Windows.Forms.Timer>("audioWatchdogTimer").Start(); });
                }
            }
        }

        [Fact]
        public void AdminsEditNetsDragOperatorsOntoNetsAndBackAndDisconnectThem()
        {
            using (BackendTests.Peer demo = new BackendTests.Peer(backend.Url, BackendTests.DemoToken(backend.Url), "control", "Demo"))
            {
                demo.Next("joined");
                form.Click("adminTabButton");
                // The operators and the nets' rosters come from the stand-in's admin.state.
                form.WaitFor(() => form.Visible("adminContent") && Operators() == "Falcon,Demo" && Roster(3) == "");
                Assert.Equal("Falcon,Demo|Falcon", Roster(1) + "|" + Roster(2));

                // Demo is dragged onto Flight, from Flight to Logistics, then back to the operators.
                DragEventArgs onto = Drop(Operator("Demo"));
                // A drop of a plain AdminUser that allows both Copy and Move is accepted as Copy
                // on a roster list.
                Assert.Equal(DragDropEffects.Copy, form.Ui(() => { form.Call("AdminListDragEnter", RosterList(2), onto); return onto.Effect; }));
                form.Ui(() => form.Call("ChannelListDragDrop", RosterList(2), onto));
                // The change is checked on the backend with Demo's own token, not in the window,
                // so this proves the assignment was sent to the server.
                Assert.True(VoicePathTests.WaitFor(() => DemoNets(demo.Token) == "1,2"));
                form.WaitFor(() => Roster(2) == "Falcon,Demo");
                // A roster drag allows only Move, and another net's roster takes it.
                DragEventArgs across = new DragEventArgs(new DataObject(new AdminChannelAssignment { User = Operator("Demo"), NetId = 2 }), 0, 0, 0, DragDropEffects.Move, DragDropEffects.None);
                Assert.Equal(DragDropEffects.Move, form.Ui(() => { form.Call("AdminListDragEnter", RosterList(3), across); return across.Effect; }));
                form.Ui(() => form.Call("ChannelListDragDrop", RosterList(3), across));
                Assert.True(VoicePathTests.WaitFor(() => DemoNets(demo.Token) == "1,3"));
                DragEventArgs back = Drop(new AdminChannelAssignment { User = Operator("Demo"), NetId = 3 });
                // Dropping on the operators list accepts a roster entry as Move, but refuses a
                // plain operator, who is already listed there.
                Assert.Equal("Move,None", form.Ui(() =>
                {
                    DragEventArgs plain = Drop(Operator("Demo"));
                    form.Call("ConnectedUsersDragEnter", form.Field<ListBox>("connectedUsersList"), back);
                    form.Call("ConnectedUsersDragEnter", form.Field<ListBox>("connectedUsersList"), plain);
                    return back.Effect + "," + plain.Effect;
                }));
                // Dropping the net 3 entry back onto the operators list removes Demo from net 3,
                // leaving only net 1.
                form.Ui(() => form.Call("ConnectedUsersDragDrop", form.Field<ListBox>("connectedUsersList"), back));
                Assert.True(VoicePathTests.WaitFor(() => DemoNets(demo.Token) == "1"));

                // Nets are added, renamed and removed (after a confirmation).
                form.Ui(() => form.Field<TextBox>("netNameBox").Text = "Tanker");
                form.Click("addNetButton");
                // The new net's id is 4, and it starts with an empty roster list.
                form.WaitFor(() => Nets().Contains("Tanker") && Roster(4) == "");
                form.Ui(() => { SelectNet("Tanker"); form.Field<TextBox>("netNameBox").Text = "Refuel"; });
                form.Click("renameNetButton");
                // The rename also changes the heading of that net's assignment card, shown as id
                // and upper-case name.
                form.WaitFor(() => Nets() == "Command,Flight,Logistics,Refuel" && FormHost.Find<Label>(form.Field<Control>("channelAssignmentFlow"), l => l.Text == "4 / REFUEL") != null);
                form.Ui(() => SelectNet("Refuel"));
                form.Click("removeNetButton");
                // Removing a net asks for confirmation first; the dialog is answered Yes so the
                // removal goes ahead.
                form.AnswerDialog(DialogResult.Yes);
                // After the removal, the net's roster list is gone as well.
                form.WaitFor(() => Nets() == "Command,Flight,Logistics" && RosterList(4) == null);

                form.Ui(() => form.Field<ListBox>("connectedUsersList").SelectedItem = Operator("Demo"));
                form.Click("kickButton");
                // The kicked peer gets a disconnect message with this reason, and it then drops
                // from the operators list.
                Assert.Equal("Disconnected by a guild admin.", JsonUtil.GetString(demo.Next("disconnect"), "reason"));
                form.WaitFor(() => Operators() == "Falcon");
            }
        }

        [Fact]
        public void SettingsAreSavedAndAppliedToCuesOverlayAndWindow()
        {
            form.Click("settingsTabButton");
            form.WaitFor(() => form.Visible("settingsContent"));
            // A short silent outbound WAV of 960 bytes is written into the chirp folder.
            using (WaveFileWriter wav = new WaveFileWriter(Path.Combine(ChirpSoundLibrary.OutboundDirectory, "TEST_ROGER.wav"), new WaveFormat(48000, 16, 1))) wav.Write(new byte[960], 0, 960);
            // A legacy Inbound sound of that name but another size is copied beside it once, however
            // often the folder is scanned.
            string legacy = Directory.CreateDirectory(Path.Combine(ChirpSoundLibrary.RootDirectory, "Inbound")).FullName;
            // The legacy file has the same name but holds 480 bytes, so the sizes differ.
            using (WaveFileWriter wav = new WaveFileWriter(Path.Combine(legacy, "TEST_ROGER.wav"), new WaveFormat(48000, 16, 1))) wav.Write(new byte[480], 0, 480);
            form.Ui(() =>
            {
                form.Field<TrackBar>("chirpVolumeSlider").Value = 35;
                form.Field<TrackBar>("outboundChirpVolumeSlider").Value = 60;
                // A sound dropped in the chirp folder is offered once the folder is rescanned.
                FormHost.Find<Button>(form.Field<Control>("settingsContent"), b => b.Text == "Rescan" && ((SciFiButton)b).AccentFill).PerformClick();
                ComboBox sounds = form.Field<ComboBox>("outboundChirpSoundCombo");
                sounds.SelectedItem = sounds.Items.Cast<ChirpSoundOption>().Single(o => o.Id == "TEST_ROGER.wav");
                ComboBox positions = form.Field<ComboBox>("overlayPositionCombo");
                positions.SelectedIndex = positions.FindStringExact("Bottom left");
                form.Field<TrackBar>("overlayScaleSlider").Value = 120;
            });
            // Only one renamed copy exists after the scan, named with an _Inbound suffix beside
            // the outbound file.
            Assert.Equal(new[] { "TEST_ROGER_Inbound.wav" }, Directory.GetFiles(ChirpSoundLibrary.DirectoryPath, "TEST_ROGER_*.wav").Select(Path.GetFileName));
            Assert.Equal("Inbound radio click volume  35%|Outbound PTT chirp volume  60%|Overlay size  120%", form.Ui(() =>
                form.Field<Label>("chirpVolumeLabel").Text + "|" + form.Field<Label>("outboundChirpVolumeLabel").Text + "|" + form.Field<Label>("overlaySizeLabel").Text));
            string display = form.Ui(() => form.Field<ComboBox>("overlayDisplayCombo").Text);
            // The overlay display picker has to have a screen selected; its name is saved in
            // OverlayScreenDeviceName.
            Assert.False(string.IsNullOrEmpty(display));

            // The overlay shows the transmitting net bottom left, at 120% (margins of 36 and 48).
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Bind("K:F9", "");
            Key(true, Keys.F9);
            form.WaitFor(() => Overlay() == "TRANSMITTING|Command|True");
            Rectangle shown = form.Ui(() => form.Field<OverlayForm>("overlayForm").Bounds);
            // At 120%, the 36 margin scales to about 43 and the 48 margin to about 58, measured
            // from the left and bottom of the primary working area.
            Assert.Equal(new Rectangle(area.Left + 43, area.Bottom - 115 - 58, 468, 115), shown);
            // Switching the overlay off hides it even while a transmission goes on.
            form.Ui(() => form.Field<CheckBox>("overlayEnabledCheck").Checked = false);
            form.WaitFor(() => Overlay().EndsWith("False"));
            Key(false, Keys.F9);
            form.WaitFor(() => form.Field<Label>("pttLabel").Text == "PTT IDLE");
            form.Ui(() => form.Field<CheckBox>("overlayEnabledCheck").Checked = true);
            Bind("", "");

            // Window placement: saved at once, and reset to the default size.
            form.Ui(() => FormHost.Find<Button>(form.Field<Control>("settingsContent"), b => b.Text == "Save Window").PerformClick());
            Size saved = form.Ui(() => form.Window.Size);
            // Save Window writes the current window size into the config file straight away.
            Assert.Equal(saved, new Size(ClientConfig.Load().WindowWidth, ClientConfig.Load().WindowHeight));
            form.Ui(() => FormHost.Find<Button>(form.Field<Control>("settingsContent"), b => b.Text == "Reset Window").PerformClick());
            // Reset Window brings the window back to 1200 by 780.
            Assert.Equal(new Size(1200, 780), form.Ui(() => form.Window.Size));
            form.WaitFor(() =>
            {
                ClientConfig config = ClientConfig.Load();
                // WindowLeft equal to int.MinValue is how the saved config shows the position was
                // reset.
                return config.WindowLeft == int.MinValue && config.RadioCueVolume == 35 && config.OutboundRadioCueVolume == 60 && config.OutboundRadioCueSound == "TEST_ROGER.wav"
                    && config.OverlayPosition == "BottomLeft" && config.OverlayScalePercent == 120 && config.OverlayScreenDeviceName.Length > 0 && config.OverlayEnabled;
            });
        }

        /// <summary>
        /// Gives the window's live config object, not a copy reloaded from disk.
        /// </summary>
        private ClientConfig Config()
        {
            return form.Ui(() => form.Field<ClientConfig>("config"));
        }

        private Control Card(string name)
        {
            // Looks up a named control anywhere under the assigned-net cards; it gives null when
            // none exists.
            return FormHost.Find<Control>(form.Field<Control>("assignedChannelFlow"), c => c.Name == name);
        }

        // The texts of the named card controls, joined by "|"; null when one is missing.
        private string CardText(params string[] names)
        {
            // The whole check runs on the UI thread, so every name is read from the same state of
            // the cards.
            return form.Ui(() => names.Any(n => Card(n) == null) ? null : string.Join("|", names.Select(n => Card(n).Text)));
        }

        private void ClickCard(string name)
        {
            // Clicks the named card button on the UI thread.
            form.Ui(() => ((Button)Card(name)).PerformClick());
        }

        // What the global keyboard hook hands the window for a key.
        private void Key(bool down, Keys key)
        {
            // The window's hook handlers are called directly, because no global hook exists here.
            form.Call(down ? "OnGlobalKeyPressed" : "OnGlobalKeyReleased", key);
        }

        // What the joystick manager raises for a button edge.
        private void Joystick(bool down, string token)
        {
            JoystickInputManager joystick = form.Field<JoystickInputManager>("joystickInput");
            // The private Raise methods are invoked on the UI thread, which runs the same handlers
            // that real joystick polling would run.
            form.Ui(() => typeof(JoystickInputManager).GetMethod(down ? "RaisePressed" : "RaiseReleased", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(joystick, new object[] { token }));
        }

        /// <summary>
        /// Sets the combos for Command (net 1) and Flight (net 2) in the live config; an empty
        /// string unbinds the net.
        /// </summary>
        private void Bind(string command, string flight)
        {
            form.Ui(() =>
            {
                form.Field<ClientConfig>("config").SetKeyComboForNet(Northwind, 1, command);
                form.Field<ClientConfig>("config").SetKeyComboForNet(Northwind, 2, flight);
                // The cards are rendered again so they show the new combos.
                form.Call("RenderChannels");
            });
        }

        private static void AssertPtt(Dictionary<string, object> ptt, bool active)
        {
            // The message must be about net 1 and come from the linked user under the display name
            // Falcon, with the expected active flag.
            Assert.Equal("1|" + BackendTests.LinkedUserId + "|Falcon|" + active, JsonUtil.GetInt(ptt, "netId") + "|" + JsonUtil.GetString(ptt, "senderId") + "|" + JsonUtil.GetString(ptt, "name") + "|" + JsonUtil.GetBool(ptt, "active"));
        }

        // The overlay's mode and detail lines and whether it is shown.
        private string Overlay()
        {
            return form.Ui(() =>
            {
                OverlayForm overlay = form.Field<OverlayForm>("overlayForm");
                // The overlay's labels are private, so they are read through reflection.
                Func<string, string> label = name => ((Label)typeof(OverlayForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(overlay)).Text;
                return label("modeLabel") + "|" + label("detailLabel") + "|" + overlay.Visible;
            });
        }

        private Control.ControlCollection ReceiveRows()
        {
            // The receive rows are the child controls of the overlay's private receive panel.
            return ((FlowLayoutPanel)typeof(OverlayForm).GetField("receiveFlow", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form.Field<OverlayForm>("overlayForm"))).Controls;
        }

        // No device opens here, so the objects the audio start worker publishes are put in place
        // as it would, with a player that records what it is handed instead of a WASAPI device.
        private VoicePathTests.RecordingPlayer StartRecordedAudio()
        {
            // With the watchdog stopped, nothing can start audio again and replace the objects set
            // here.
            form.Ui(() => form.Field<System.Windows.Forms.Timer>("audioWatchdogTimer").Stop());
            // With the watchdog stopped, a start still under way fails and clears up: the audio
            // generation then holds still.
            int generation = -1;
            DateTime since = DateTime.UtcNow;
            form.WaitFor(() =>
            {
                // While a start is in progress the value is -1; any change resets the timer, so
                // the wait ends only after 300 ms with the same generation and no start in
                // progress.
                int now = form.Field<bool>("audioStarting") ? -1 : form.Field<int>("audioGeneration");
                if (now != generation) since = DateTime.UtcNow;
                generation = now;
                return now >= 0 && DateTime.UtcNow - since > TimeSpan.FromMilliseconds(300);
            });
            // A real voice socket is opened through the window's own method, so both sending and
            // receiving go through the backend.
            StarWebSocket voice = form.Call<StarWebSocket>("ConnectVoiceSocket", Northwind, "Falcon");
            VoicePathTests.RecordingPlayer player = new VoicePathTests.RecordingPlayer();
            player.Start(0, 60);
            ReceiveAudioMixer mixer = new ReceiveAudioMixer(player, true);
            mixer.Start();
            form.Ui(() =>
            {
                // The generation is checked again on the UI thread, just before the objects are
                // swapped, to catch a start that slipped in.
                Assert.Equal(generation, form.Field<int>("audioGeneration"));
                form.Set("voiceSocket", voice);
                form.Set("output", player);
                form.Set("receiveMixer", mixer);
                form.Set("capture", new WaveInCapture());
                form.Set("pcmEncoder", new PcmAudioEncoder());
            });
            return player;
        }

        private string Operators()
        {
            return form.Ui(() => string.Join(",", form.Field<ListBox>("connectedUsersList").Items.Cast<AdminUser>().Select(u => u.Name)));
        }

        private AdminUser Operator(string name)
        {
            // Throws unless exactly one listed operator has that name.
            return form.Ui(() => form.Field<ListBox>("connectedUsersList").Items.Cast<AdminUser>().Single(u => u.Name == name));
        }

        private ListBox RosterList(int netId)
        {
            // Each roster list is tagged with the id of its net, and that tag is used to find it.
            return FormHost.Find<ListBox>(form.Field<Control>("channelAssignmentFlow"), l => Equals(l.Tag, netId));
        }

        private string Roster(int netId)
        {
            return form.Ui(() => RosterList(netId) == null ? null : string.Join(",", RosterList(netId).Items.Cast<AdminUser>().Select(u => u.Name)));
        }

        private string Nets()
        {
            return form.Ui(() => string.Join(",", form.Field<ComboBox>("netManagementCombo").Items.Cast<NetInfo>().Select(n => n.Name)));
        }

        private void SelectNet(string name)
        {
            ComboBox nets = form.Field<ComboBox>("netManagementCombo");
            // Throws unless exactly one net in the management combo has that name.
            nets.SelectedItem = nets.Items.Cast<NetInfo>().Single(n => n.Name == name);
        }

        // What a drag from the operators list (an AdminUser) or a roster (an AdminChannelAssignment) carries.
        private static DragEventArgs Drop(object data)
        {
            // The drag allows both Copy and Move; each handler then picks the effect it accepts.
            return new DragEventArgs(new DataObject(data), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
        }

        private string DemoNets(string token)
        {
            // The ids of the nets assigned to the token's user, joined with commas, as the backend
            // reports them.
            return string.Join(",", new CynoVikApi(backend.Url, token).GetGuildView(Northwind).Nets.Where(n => n.Assigned).Select(n => n.Id));
        }

        private static string RuntimeLog()
        {
            // The log is opened with ReadWrite and Delete sharing, so it can be read while the
            // client still has it open for writing.
            using (FileStream file = new FileStream(CrashLog.SessionRuntimePathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(file)) return reader.ReadToEnd();
        }
    }
}
