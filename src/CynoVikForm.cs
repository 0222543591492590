/*
 * Builds the three tabbed content areas of the network view (radio, admin and settings) and
 * switches between the login, server-select and network screens and their tabs. It also runs the
 * account flows: Discord linking and polling, demo sessions, restoring a saved session, loading
 * guilds and checking for client updates. Each flow copies the backend URL and session token,
 * calls the API on a background thread with its own CynoVikApi, and uses BeginInvoke to return to
 * the UI thread. There, the result is applied to the shared config, api, currentIdentity and
 * button states. Results that arrive late are dropped by comparing generation counters, linkId or
 * linkPollActive, and by checking that the URL and token have not changed since the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;

namespace CynoVik.Client
{
	internal sealed partial class CynoVikForm : Form
	{
		/// <summary>
		/// Lays out the radio tab as a 27/73 split. The left column holds the connection and PTT
		/// readouts, the input and output device combos, the overlay toggle and Leave Network. The
		/// right column holds the scrolling list of assigned channels. The controls are stored in
		/// form fields so that other members can fill and update them later.
		/// </summary>
		private Panel BuildRadioContent()
		{
			Panel content = new Panel();
			content.Dock = DockStyle.Fill;
			content.BackColor = bg;

			TableLayoutPanel columns = TwoColumn(27, 73);
			content.Controls.Add(columns);

			Panel radio = PanelBox();
			FlowLayoutPanel radioStack = Stack();
			radioStack.AutoScroll = false;
			radio.Controls.Add(radioStack);
			radioStack.Controls.Add(SectionTitle("Radio Console"));

			// Both readouts start in the idle, muted state. They are kept in fields so that
			// connection and push-to-talk code can change their text and colour later.
			connectionStateLabel = StatusReadout("OFFLINE", muted);
			radioStack.Controls.Add(connectionStateLabel);
			pttLabel = StatusReadout("PTT IDLE", muted);
			radioStack.Controls.Add(pttLabel);

			radioStack.Controls.Add(FieldLabel("Input device"));
			inputCombo = DeviceCombo(275);
			radioStack.Controls.Add(inputCombo);

			radioStack.Controls.Add(FieldLabel("Output device"));
			outputCombo = DeviceCombo(275);
			radioStack.Controls.Add(outputCombo);

			overlayEnabledCheck = CheckOption("Enable overlay", config.OverlayEnabled, 275);
			// The config value is written, a save is scheduled, and the overlay is reapplied and
			// refreshed. The position, display and size handlers on the settings tab follow the
			// same sequence.
			overlayEnabledCheck.CheckedChanged += delegate
			{
				config.OverlayEnabled = overlayEnabledCheck.Checked;
				SaveConfigSoon();
				ApplyOverlaySettings();
				RefreshOverlayState();
			};
			radioStack.Controls.Add(overlayEnabledCheck);

			FlowLayoutPanel leaveRow = Row();
			leaveButton = Button("Leave Network", false, 132);
			// Disconnects first and then returns to server selection. ShowServerSelect only
			// toggles panel visibility and does not reconnect.
			leaveButton.Click += delegate { LeaveNetwork(); ShowServerSelect(); };
			leaveRow.Controls.Add(leaveButton);
			radioStack.Controls.Add(leaveRow);

			columns.Controls.Add(radio, 0, 0);

			Panel channels = PanelBox();
			// The header (title) sits in its own fixed-height row at the top, and the
			// channel grid fills the rest below it.
			TableLayoutPanel rightLayout = new TableLayoutPanel();
			// BuildAdminContent also assigns this field, so it ends up holding the layout from
			// whichever of the two builders runs last.
			adminRightLayout = rightLayout;
			rightLayout.Dock = DockStyle.Fill;
			rightLayout.RowCount = 2;
			rightLayout.ColumnCount = 1;
			rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
			rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			channels.Controls.Add(rightLayout);
			rightLayout.Controls.Add(SectionTitle("Assigned Channels"), 0, 0);

			assignedChannelFlow = new FlowLayoutPanel();
			EnableDoubleBuffer(assignedChannelFlow);
			assignedChannelFlow.Dock = DockStyle.Fill;
			// Top-down flow with WrapContents off gives one full-width row per channel, and
			// AutoScroll adds a vertical scrollbar when the rows overflow.
			assignedChannelFlow.FlowDirection = FlowDirection.TopDown; // each channel on its own row
			assignedChannelFlow.WrapContents = false;
			assignedChannelFlow.AutoScroll = true;
			assignedChannelFlow.BackColor = panel;
			assignedChannelFlow.Margin = new Padding(0, 0, 0, 0);
			// The renderingChannels check keeps a resize raised while RenderChannels is already
			// running from starting a nested render. The currentView check skips rendering before
			// any view is loaded.
			assignedChannelFlow.Resize += delegate
			{
				if (currentView != null && !renderingChannels) RenderChannels();
			};
			EnableDarkScrollbars(assignedChannelFlow);
			rightLayout.Controls.Add(assignedChannelFlow, 0, 1);

			columns.Controls.Add(channels, 1, 0);

			return content;
		}

		/// <summary>
		/// Lays out the admin tab. A 116-pixel net management card sits on top, and below it a
		/// 32/68 split holds the connected operators list and the flow of net cards.
		/// </summary>
		private Panel BuildAdminContent()
		{
			Panel content = new Panel();
			content.Dock = DockStyle.Fill;
			content.BackColor = bg;

			TableLayoutPanel layout = new TableLayoutPanel();
			adminRightLayout = layout;
			layout.Dock = DockStyle.Fill;
			layout.RowCount = 2;
			layout.ColumnCount = 1;
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			content.Controls.Add(layout);

			netManagementPanel = BuildNetManagementPanel();
			layout.Controls.Add(netManagementPanel, 0, 0);

			TableLayoutPanel columns = TwoColumn(32, 68);
			layout.Controls.Add(columns, 0, 1);

			Panel users = PanelBox();
			TableLayoutPanel usersLayout = new TableLayoutPanel();
			usersLayout.Dock = DockStyle.Fill;
			usersLayout.RowCount = 3;
			usersLayout.ColumnCount = 1;
			// The user column rows are, in order: an 86-pixel header with title and hint, a
			// 48-pixel row for the Disconnect button, and the list filling the remaining height.
			usersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
			usersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
			usersLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			users.Controls.Add(usersLayout);

			FlowLayoutPanel usersHeader = new FlowLayoutPanel();
			usersHeader.Dock = DockStyle.Fill;
			usersHeader.FlowDirection = FlowDirection.TopDown;
			usersHeader.WrapContents = false;
			usersHeader.Controls.Add(SectionTitle("Connected Operators"));
			usersHeader.Controls.Add(Paragraph("Drag operators into nets. Drag assigned roster entries back here to unassign."));
			usersLayout.Controls.Add(usersHeader, 0, 0);

			kickButton = Button("Disconnect User", false, 150);
			kickButton.Click += delegate { DisconnectSelectedAdminUser(); };
			usersLayout.Controls.Add(kickButton, 0, 1);

			connectedUsersList = new ListBox();
			EnableDoubleBuffer(connectedUsersList);
			connectedUsersList.Dock = DockStyle.Fill;
			connectedUsersList.BackColor = Color.FromArgb(20, 26, 33);
			connectedUsersList.ForeColor = text;
			connectedUsersList.BorderStyle = BorderStyle.FixedSingle;
			// The list is both a drag source, through MouseDown, and a drop target, through
			// DragEnter and DragDrop. This lets roster entries be dragged back from a net to
			// unassign them.
			connectedUsersList.AllowDrop = true;
			connectedUsersList.MouseDown += new MouseEventHandler(AdminUserListMouseDown);
			connectedUsersList.DragEnter += new DragEventHandler(ConnectedUsersDragEnter);
			connectedUsersList.DragDrop += new DragEventHandler(ConnectedUsersDragDrop);
			StyleListBox(connectedUsersList);
			usersLayout.Controls.Add(connectedUsersList, 0, 2);

			columns.Controls.Add(users, 0, 0);

			Panel channels = PanelBox();
			TableLayoutPanel channelsLayout = new TableLayoutPanel();
			channelsLayout.Dock = DockStyle.Fill;
			channelsLayout.RowCount = 2;
			channelsLayout.ColumnCount = 1;
			channelsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
			channelsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			channels.Controls.Add(channelsLayout);

			FlowLayoutPanel channelsHeader = new FlowLayoutPanel();
			channelsHeader.Dock = DockStyle.Fill;
			channelsHeader.FlowDirection = FlowDirection.TopDown;
			channelsHeader.WrapContents = false;
			channelsHeader.Controls.Add(SectionTitle("Operation Nets"));
			channelsHeader.Controls.Add(Paragraph("Drop operators onto a net to grant access. Drag roster entries back left or double-click to remove them."));
			channelsLayout.Controls.Add(channelsHeader, 0, 0);

			channelAssignmentFlow = new FlowLayoutPanel();
			EnableDoubleBuffer(channelAssignmentFlow);
			channelAssignmentFlow.Dock = DockStyle.Fill;
			channelAssignmentFlow.FlowDirection = FlowDirection.LeftToRight;
			// Unlike the radio tab's channel list, net cards flow left to right and wrap, so they
			// tile into rows and scroll vertically when they overflow.
			channelAssignmentFlow.WrapContents = true;
			channelAssignmentFlow.AutoScroll = true;
			channelAssignmentFlow.BackColor = panel;
			EnableDarkScrollbars(channelAssignmentFlow);
			channelsLayout.Controls.Add(channelAssignmentFlow, 0, 1);

			columns.Controls.Add(channels, 1, 0);

			return content;
		}

		/// <summary>
		/// Builds the net management card as a 2x2 table. The title spans both columns in a
		/// 30-pixel row. Below it, the 44% column holds the new-net name box and Add Net, and the
		/// 56% column holds the net selector with Rename and Remove.
		/// </summary>
		private Panel BuildNetManagementPanel()
		{
			Panel card = new Panel();
			card.Dock = DockStyle.Fill;
			card.Padding = new Padding(18, 12, 18, 12);
			card.BackColor = panel;
			card.Margin = new Padding(0, 0, 0, 12);
			// Paints a one-pixel border and a two-pixel, semi-transparent accent line across the
			// top edge. The pens are disposed at the end of each paint.
			card.Paint += delegate(object sender, PaintEventArgs e)
			{
				Panel source = sender as Panel;
				if (source == null) return;
				using (Pen pen = new Pen(border, 1F))
				using (Pen accentPen = new Pen(Color.FromArgb(120, 64, 208, 163), 2F))
				{
					// Width - 1 and Height - 1 are needed because GDI+ DrawRectangle covers width
					// + 1 pixels. Without them, the right and bottom edges would fall outside the
					// panel and not show.
					e.Graphics.DrawRectangle(pen, 0, 0, source.Width - 1, source.Height - 1);
					e.Graphics.DrawLine(accentPen, 0, 0, source.Width, 0);
				}
			};

			TableLayoutPanel layout = new TableLayoutPanel();
			layout.Dock = DockStyle.Fill;
			layout.RowCount = 2;
			layout.ColumnCount = 2;
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
			card.Controls.Add(layout);

			Label title = SectionTitle("Channel Control");
			layout.Controls.Add(title, 0, 0);
			layout.SetColumnSpan(title, 2);

			FlowLayoutPanel addRow = Row();
			addRow.Height = 44;
			netNameBox = TextField("", 240);
			netNameBox.Margin = new Padding(0, 0, 8, 8);
			addRow.Controls.Add(netNameBox);
			addNetButton = Button("Add Net", true, 104);
			addNetButton.Click += delegate { AddNetFromAdminPanel(); };
			addRow.Controls.Add(addNetButton);
			layout.Controls.Add(addRow, 0, 1);

			FlowLayoutPanel actionRow = Row();
			actionRow.Height = 44;
			// The net selector reuses the DeviceCombo factory only for its styling; it is filled
			// with nets elsewhere.
			netManagementCombo = DeviceCombo(240);
			actionRow.Controls.Add(netManagementCombo);
			renameNetButton = Button("Rename", false, 104);
			renameNetButton.Click += delegate { RenameNetFromAdminPanel(); };
			actionRow.Controls.Add(renameNetButton);
			removeNetButton = Button("Remove", false, 104);
			removeNetButton.Click += delegate { RemoveNetFromAdminPanel(); };
			actionRow.Controls.Add(removeNetButton);
			layout.Controls.Add(actionRow, 1, 1);

			return card;
		}

		/// <summary>
		/// Lays out the settings tab as a 46/54 split. The left column holds the audio cue volumes,
		/// the outbound chirp sound, the chirp folder buttons and the display name. The right
		/// column holds the overlay position, display, size and the window placement buttons. Each
		/// control writes straight into config and schedules a save.
		/// </summary>
		private Panel BuildSettingsContent()
		{
			Panel content = new Panel();
			content.Dock = DockStyle.Fill;
			content.BackColor = bg;

			TableLayoutPanel columns = TwoColumn(46, 54);
			content.Controls.Add(columns);

			Panel audio = PanelBox();
			FlowLayoutPanel audioStack = Stack();
			audioStack.AutoScroll = false;
			audio.Controls.Add(audioStack);
			audioStack.Controls.Add(SectionTitle("Audio Settings"));

			// The label shows the live percentage, for example "Inbound radio click volume  35%"
			// when the value is 35. The ValueChanged handler rebuilds the same text on every
			// change.
			chirpVolumeLabel = FieldLabel("Inbound radio click volume  " + config.RadioCueVolume + "%");
			audioStack.Controls.Add(chirpVolumeLabel);
			chirpVolumeSlider = Slider(0, 100, config.RadioCueVolume);
			chirpVolumeSlider.ValueChanged += delegate
			{
				config.RadioCueVolume = chirpVolumeSlider.Value;
				chirpVolumeLabel.Text = "Inbound radio click volume  " + config.RadioCueVolume + "%";
				SaveConfigSoon();
			};
			audioStack.Controls.Add(chirpVolumeSlider);

			outboundChirpVolumeLabel = FieldLabel("Outbound PTT chirp volume  " + config.OutboundRadioCueVolume + "%");
			audioStack.Controls.Add(outboundChirpVolumeLabel);
			outboundChirpVolumeSlider = Slider(0, 100, config.OutboundRadioCueVolume);
			outboundChirpVolumeSlider.ValueChanged += delegate
			{
				config.OutboundRadioCueVolume = outboundChirpVolumeSlider.Value;
				outboundChirpVolumeLabel.Text = "Outbound PTT chirp volume  " + config.OutboundRadioCueVolume + "%";
				SaveConfigSoon();
			};
			audioStack.Controls.Add(outboundChirpVolumeSlider);

			audioStack.Controls.Add(FieldLabel("Outbound PTT chirp sound"));
			outboundChirpSoundCombo = DeviceCombo(360);
			// The combo is filled before its handler is attached, so the first selection does not
			// write config. On a later Rescan the handler is attached. The selection then writes
			// the chosen Id back, so a saved sound missing from the list is replaced by the first
			// option.
			PopulateChirpCombo(outboundChirpSoundCombo, ChirpSoundLibrary.OutboundOptions(), config.OutboundRadioCueSound);
			outboundChirpSoundCombo.SelectedIndexChanged += delegate
			{
				ChirpSoundOption option = outboundChirpSoundCombo.SelectedItem as ChirpSoundOption;
				// SelectedItem is null while the combo is cleared during a repopulate; that event
				// is ignored.
				if (option == null) return;
				config.OutboundRadioCueSound = option.Id;
				SaveConfigSoon();
			};
			audioStack.Controls.Add(outboundChirpSoundCombo);

			FlowLayoutPanel chirpButtons = Row();
			Button openInboundFolder = Button("Inbound Folder", false, 136);
			openInboundFolder.Click += delegate { OpenChirpFolder(ChirpSoundLibrary.InboundDirectory); };
			Button openOutboundFolder = Button("Outbound Folder", false, 146);
			openOutboundFolder.Click += delegate { OpenChirpFolder(ChirpSoundLibrary.OutboundDirectory); };
			chirpButtons.Height = 50;
			Button rescanChirps = Button("Rescan", true, 108);
			// Rescan rereads the sound folders, repopulates the outbound combo and re-renders the
			// channel list.
			rescanChirps.Click += delegate { RefreshChirpSoundControls(); };
			chirpButtons.Controls.Add(openInboundFolder);
			chirpButtons.Controls.Add(openOutboundFolder);
			chirpButtons.Controls.Add(rescanChirps);
			audioStack.Controls.Add(chirpButtons);

			audioStack.Controls.Add(FieldLabel("Radio display name"));
			settingsDisplayNameBox = TextField(config.DisplayName, 360);
			// MaxLength stops typing past 32 characters. SaveDisplayNameFrom still cleans each
			// change.
			settingsDisplayNameBox.MaxLength = 32;
			// Runs on every keystroke; SaveConfigSoon inside it schedules the save instead of
			// writing on each character.
			settingsDisplayNameBox.TextChanged += delegate { SaveDisplayNameFrom(settingsDisplayNameBox); };
			audioStack.Controls.Add(settingsDisplayNameBox);

			Panel overlay = PanelBox();
			FlowLayoutPanel overlayStack = Stack();
			overlayStack.AutoScroll = false;
			overlay.Controls.Add(overlayStack);
			overlayStack.Controls.Add(SectionTitle("Overlay & Interface"));

			overlayStack.Controls.Add(FieldLabel("Overlay position"));
			overlayPositionCombo = DeviceCombo(360);
			// Each option's Code, such as "TopRight", is what gets stored in
			// config.OverlayPosition; the second text is only for display.
			overlayPositionCombo.Items.Add(new OverlayPositionOption("TopRight", "Top right"));
			overlayPositionCombo.Items.Add(new OverlayPositionOption("TopLeft", "Top left"));
			overlayPositionCombo.Items.Add(new OverlayPositionOption("BottomRight", "Bottom right"));
			overlayPositionCombo.Items.Add(new OverlayPositionOption("BottomLeft", "Bottom left"));
			// The saved position is selected before the handler is attached, so the initial
			// selection does not save config or reapply the overlay.
			SelectOverlayPosition();
			overlayPositionCombo.SelectedIndexChanged += delegate
			{
				OverlayPositionOption option = overlayPositionCombo.SelectedItem as OverlayPositionOption;
				if (option == null) return;
				config.OverlayPosition = option.Code;
				SaveConfigSoon();
				ApplyOverlaySettings();
				RefreshOverlayState();
			};
			overlayStack.Controls.Add(overlayPositionCombo);

			overlayStack.Controls.Add(FieldLabel("Overlay display"));
			FlowLayoutPanel displayRow = Row();
			displayRow.Height = 48;
			// The display combo starts empty here; Rescan calls RescanOverlayDisplays to list
			// screens, and a pick stores the screen's DeviceName.
			overlayDisplayCombo = DeviceCombo(360);
			overlayDisplayCombo.Margin = new Padding(0, 0, 10, 8);
			overlayDisplayCombo.SelectedIndexChanged += delegate
			{
				OverlayScreenOption option = overlayDisplayCombo.SelectedItem as OverlayScreenOption;
				if (option == null) return;
				config.OverlayScreenDeviceName = option.DeviceName;
				SaveConfigSoon();
				ApplyOverlaySettings();
				RefreshOverlayState();
			};
			displayRow.Controls.Add(overlayDisplayCombo);
			Button rescanDisplays = Button("Rescan", false, 96);
			rescanDisplays.Click += delegate { RescanOverlayDisplays(); };
			displayRow.Controls.Add(rescanDisplays);
			overlayStack.Controls.Add(displayRow);

			overlaySizeLabel = FieldLabel("Overlay size  " + config.OverlayScalePercent + "%");
			overlayStack.Controls.Add(overlaySizeLabel);
			// The range is 80 to 150 percent, and a tick every 10 gives eight tick marks.
			overlayScaleSlider = Slider(80, 150, config.OverlayScalePercent);
			overlayScaleSlider.TickFrequency = 10;
			overlayScaleSlider.ValueChanged += delegate
			{
				config.OverlayScalePercent = overlayScaleSlider.Value;
				overlaySizeLabel.Text = "Overlay size  " + config.OverlayScalePercent + "%";
				SaveConfigSoon();
				ApplyOverlaySettings();
				RefreshOverlayState();
			};
			overlayStack.Controls.Add(overlayScaleSlider);

			FlowLayoutPanel overlayButtons = Row();
			Button saveWindow = Button("Save Window", false, 136);
			// This saves at once with config.Save rather than SaveConfigSoon, so the placement is
			// written before the status message appears.
			saveWindow.Click += delegate
			{
				SaveWindowBounds();
				config.Save();
				SetNetworkStatus("Window placement saved.", accent);
			};
			Button resetWindow = Button("Reset Window", false, 136);
			resetWindow.Click += delegate
			{
				// Left and top are set to int.MinValue and the size goes back to 1200 by 780. The
				// live form is resized and centred straight away, then the config is saved at
				// once.
				config.WindowLeft = int.MinValue;
				config.WindowTop = int.MinValue;
				config.WindowWidth = 1200;
				config.WindowHeight = 780;
				Size = new Size(config.WindowWidth, config.WindowHeight);
				CenterToScreen();
				config.Save();
				SetNetworkStatus("Window placement reset.", accent);
			};
			overlayButtons.Controls.Add(saveWindow);
			overlayButtons.Controls.Add(resetWindow);
			overlayStack.Controls.Add(overlayButtons);

			columns.Controls.Add(audio, 0, 0);
			columns.Controls.Add(overlay, 1, 0);
			return content;
		}

		/// <summary>
		/// Fills a combo with the given sound options and selects the one whose Id matches the
		/// normalized saved id, ignoring case. With no match, index 0 is selected. With an empty
		/// list, nothing is selected. For example, if the normalized id equals options[2].Id with
		/// different casing, index 2 is chosen. BeginUpdate and EndUpdate only hold off redrawing;
		/// selection events still fire.
		/// </summary>
		private void PopulateChirpCombo(ComboBox combo, List<ChirpSoundOption> options, string selectedId)
		{
			if (combo == null) return;
			string normalized = ChirpSoundLibrary.NormalizeSoundId(selectedId);
			combo.BeginUpdate();
			combo.Items.Clear();
			int selectedIndex = 0;
			for (int i = 0; i < options.Count; i++)
			{
				combo.Items.Add(options[i]);
				if (string.Equals(options[i].Id, normalized, StringComparison.OrdinalIgnoreCase)) selectedIndex = i;
			}
			if (combo.Items.Count > 0) combo.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, combo.Items.Count - 1));
			combo.EndUpdate();
		}

		/// <summary>
		/// Creates the chirp folders if needed, then repopulates the outbound combo from the files
		/// now present. It also re-renders the channel list and reports the refresh in the network
		/// status line.
		/// </summary>
		private void RefreshChirpSoundControls()
		{
			ChirpSoundLibrary.EnsureDirectories();
			if (outboundChirpSoundCombo != null)
			{
				PopulateChirpCombo(outboundChirpSoundCombo, ChirpSoundLibrary.OutboundOptions(), config.OutboundRadioCueSound);
			}
			RenderChannels();
			SetNetworkStatus("Chirp sound files refreshed.", accent);
		}

		/// <summary>
		/// Opens a chirp folder in the system file browser. Any failure is logged and shown in the
		/// status line rather than thrown.
		/// </summary>
		private void OpenChirpFolder(string path)
		{
			try
			{
				// CreateDirectory does nothing if the folder exists. Calling it first means a
				// folder not yet created can still be opened.
				Directory.CreateDirectory(path);
				// UseShellExecute is set so the shell opens the folder path instead of trying to
				// run it as a program.
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
			catch (Exception exception)
			{
				CrashLog.Write(exception);
				SetNetworkStatus("Could not open chirp folder: " + exception.Message, danger);
			}
		}

		/// <summary>
		/// Shows the login panel and hides the other two. It then calls LeaveNetwork, so returning
		/// to login also drops any active network connection.
		/// </summary>
		private void ShowLogin()
		{
			loginPanel.Visible = true;
			serverPanel.Visible = false;
			networkPanel.Visible = false;
			loginPanel.BringToFront();
			LeaveNetwork();
		}

		private void ShowServerSelect()
		{
			loginPanel.Visible = false;
			serverPanel.Visible = true;
			networkPanel.Visible = false;
			serverPanel.BringToFront();
		}

		/// <summary>
		/// Entering the network view always resets to the radio tab, whichever tab was open before.
		/// </summary>
		private void ShowNetwork()
		{
			loginPanel.Visible = false;
			serverPanel.Visible = false;
			networkPanel.Visible = true;
			networkPanel.BringToFront();
			ShowRadioTab();
		}

		private void ShowRadioTab()
		{
			radioContent.Visible = true;
			adminContent.Visible = false;
			settingsContent.Visible = false;
			radioContent.BringToFront();
			SetTabButtonState(radioTabButton, true);
			SetTabButtonState(adminTabButton, false);
			SetTabButtonState(settingsTabButton, false);
		}

		/// <summary>
		/// Does nothing while the admin tab button is hidden. On entry it queues a render of the
		/// last admin state message, so the tab shows the latest known state.
		/// </summary>
		private void ShowAdminTab()
		{
			if (!adminTabButton.Visible) return;
			radioContent.Visible = false;
			adminContent.Visible = true;
			settingsContent.Visible = false;
			adminContent.BringToFront();
			SetTabButtonState(radioTabButton, false);
			SetTabButtonState(adminTabButton, true);
			SetTabButtonState(settingsTabButton, false);
			QueueAdminStateRender(latestAdminStateMessage);
		}

		private void ShowSettingsTab()
		{
			radioContent.Visible = false;
			adminContent.Visible = false;
			settingsContent.Visible = true;
			settingsContent.BringToFront();
			SetTabButtonState(radioTabButton, false);
			SetTabButtonState(adminTabButton, false);
			SetTabButtonState(settingsTabButton, true);
		}

		/// <summary>
		/// Marks a tab button active or inactive. A SciFiButton also gets its AccentFill flag,
		/// every button gets the accent or strong panel colour, and Invalidate forces a repaint
		/// with the new look.
		/// </summary>
		private void SetTabButtonState(Button button, bool active)
		{
			SciFiButton sciFi = button as SciFiButton;
			if (sciFi != null) sciFi.AccentFill = active;
			button.BackColor = active ? accent : panelStrong;
			button.Invalidate();
		}

		/// <summary>
		/// Runs synchronously on the UI thread. ApplyBackend and the health request must both
		/// succeed before the server's "app" value is shown and the config is saved. Any exception
		/// text goes to the login status.
		/// </summary>
		private void TestServerConnection()
		{
			try
			{
				ApplyBackend(true);
				Dictionary<string, object> health = api.Health();
				SetLoginStatus("Server reached: " + JsonUtil.GetString(health, "app"), accent);
				config.Save();
			}
			catch (Exception exception)
			{
				SetLoginStatus(exception.Message, danger);
			}
		}

		/// <summary>
		/// Starts Discord linking. The backend is applied on the UI thread; if that throws, the
		/// method returns before any button is disabled. Otherwise the link, demo and update
		/// buttons are disabled while a worker thread asks the backend for a desktop link. Its id
		/// is stored in linkId, which PollDiscordLink uses, and its login URL is opened in the
		/// browser. The buttons are re-enabled once the URL is issued or the request fails.
		/// </summary>
		private void StartDiscordLink()
		{
			try
			{
				ApplyBackend(true);
			}
			catch (Exception exception)
			{
				SetLoginStatus(exception.Message, danger);
				return;
			}
			if (linkButton != null) linkButton.Enabled = false;
			if (demoButton != null) demoButton.Enabled = false;
			if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = false;
			SetLoginStatus("Preparing Discord authorization...", warn);

			// URL and token are copied on the UI thread, so the worker never reads config while
			// the UI may be changing it.
			string backendUrl = config.BackendUrl;
			string sessionToken = config.SessionToken;
			Thread thread = new Thread(delegate()
			{
				try
				{
					CynoVikApi worker = new CynoVikApi(backendUrl, sessionToken);
					Dictionary<string, object> result = worker.CreateDesktopLink();
					// BeginInvoke runs the result handling on the UI thread, where linkId and the
					// controls are safe to touch.
					BeginInvoke((MethodInvoker)delegate
					{
						linkId = JsonUtil.GetString(result, "id");
						string url = JsonUtil.GetString(result, "loginUrl");
						SetLoginStatus("Complete Discord authorization in your browser. Waiting for authentication...", warn);
						try
						{
							Process.Start(url);
						}
						catch (Exception exception)
						{
							// Mono cannot always hand a URL to a browser, so the address is shown to be
							// opened by hand; the poll completes the link either way.
							CrashLog.Write(exception);
							SetLoginStatus("Open this address in your browser to link Discord: " + url, warn);
						}
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = true;
					});
				}
				catch (Exception exception)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = true;
						SetLoginStatus(exception.Message, danger);
					});
				}
			});
			// A background thread does not keep the process alive if the form closes while the
			// request is still running.
			thread.IsBackground = true;
			thread.Name = "CynoVik Discord Link";
			thread.Start();
		}

		/// <summary>
		/// Requests a demo account using the same structure as StartDiscordLink. On success, the
		/// token is stored in config and api, the identity is replaced and marked unfinalized, and
		/// the config is saved. The form then moves to server selection and loads guilds.
		/// </summary>
		private void StartDemoSession()
		{
			try
			{
				ApplyBackend(true);
			}
			catch (Exception exception)
			{
				SetLoginStatus(exception.Message, danger);
				return;
			}

			if (linkButton != null) linkButton.Enabled = false;
			if (demoButton != null) demoButton.Enabled = false;
			if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = false;
			SetLoginStatus("Preparing demonstration account...", warn);

			string backendUrl = config.BackendUrl;
			string sessionToken = config.SessionToken;
			Thread thread = new Thread(delegate()
			{
				try
				{
					CynoVikApi worker = new CynoVikApi(backendUrl, sessionToken);
					Dictionary<string, object> result = worker.CreateDemoSession();
					Dictionary<string, object> identity = JsonUtil.GetObject(result, "user");

					BeginInvoke((MethodInvoker)delegate
					{
						config.BackendUrl = backendUrl;
						backendUrlBox.Text = backendUrl;
						// The token must be stored before LoadGuilds, which copies
						// config.SessionToken for its own request.
						config.SessionToken = JsonUtil.GetString(result, "token");
						api.SessionToken = config.SessionToken;
						identityFinalized = false;
						currentIdentity = identity;
						lastLoadedToken = config.SessionToken;
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = true;
						SetLoginStatus("Demonstration account loaded.", accent);
						config.Save();
						// ApplyDemoAccountAppearance reads currentIdentity, so it must run after
						// the identity is assigned above.
						ApplyDemoAccountAppearance();
						ShowServerSelect();
						LoadGuilds();
					});
				}
				catch (Exception exception)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.Enabled = true;
						SetLoginStatus(exception.Message, danger);
					});
				}
			});
			thread.IsBackground = true;
			thread.Name = "CynoVik Demo Session";
			thread.Start();
		}

		/// <summary>
		/// Checks for a client update from either the login or the server-select screen. A null or
		/// already disabled button makes it return, so clicking again while a check runs does
		/// nothing. From the login screen, the link and demo buttons are also disabled until the
		/// result arrives.
		/// </summary>
		private void BeginClientUpdateCheck(bool fromServerSelection)
		{
			Button button = fromServerSelection ? serverCheckUpdatesButton : loginCheckUpdatesButton;
			if (button == null || !button.Enabled) return;

			button.Enabled = false;
			if (!fromServerSelection && linkButton != null) linkButton.Enabled = false;
			if (!fromServerSelection && demoButton != null) demoButton.Enabled = false;
			SetUpdateStatus(fromServerSelection, "Checking for CynoVik updates...", warn);

			Thread thread = new Thread(delegate()
			{
				ClientUpdater.CheckResult result = updater.CheckForUpdate();
				BeginInvoke((MethodInvoker)delegate
				{
					// pendingUpdate keeps the result only when an update exists and is cleared
					// otherwise. The prompt is skipped while an update is already being installed.
					pendingUpdate = result.UpdateAvailable ? result : null;
					if (result.UpdateAvailable)
					{
						SetUpdateStatus(fromServerSelection, "Client update found: " + result.LatestVersion, warn);
						if (!installingClientUpdate) ShowClientUpdatePrompt(result);
					}
					else
					{
						SetUpdateStatus(fromServerSelection, "Client is current: " + result.LatestVersion, accent);
					}
					if (button != null) button.Enabled = true;
					if (!fromServerSelection)
					{
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
					}
				});
			});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Polls the backend once for the pending Discord link. Interlocked.Exchange sets
		/// linkPollActive to 1 and returns early if it was already 1, so at most one poll is in
		/// flight. The link id is copied so the reply can be matched against the current linkId.
		/// </summary>
		private void PollDiscordLink()
		{
			if (string.IsNullOrEmpty(linkId)) return;
			if (Interlocked.Exchange(ref linkPollActive, 1) == 1) return;
			string pollLinkId = linkId;
			string backendUrl = config.BackendUrl;
			string sessionToken = config.SessionToken;
			Thread thread = new Thread(delegate()
			{
				try
				{
					CynoVikApi worker = new CynoVikApi(backendUrl, sessionToken);
					Dictionary<string, object> result = worker.PollDesktopLink(pollLinkId);
					string status = JsonUtil.GetString(result, "status");
					BeginInvoke((MethodInvoker)delegate
					{
						// Resetting the flag here lets the next poll start. The reply is dropped
						// if the flag was not set, or if linkId has since been replaced or
						// cleared.
						if (Interlocked.Exchange(ref linkPollActive, 0) != 1) return;
						if (linkId != pollLinkId) return;
						// Any status other than "complete" or "error" leaves linkId set, so the next
						// poll asks again. The buttons stay disabled while the browser
						// authorization is still pending.
						if (status == "complete")
						{
							// Clearing linkId stops further polls. The token and identity are then
							// stored as in the demo flow before moving to server selection.
							linkId = "";
							Dictionary<string, object> identity = JsonUtil.GetObject(result, "user");
							config.BackendUrl = backendUrl;
							backendUrlBox.Text = backendUrl;
							config.SessionToken = JsonUtil.GetString(result, "token");
							api.SessionToken = config.SessionToken;
							identityFinalized = false;
							currentIdentity = identity;
							lastLoadedToken = config.SessionToken;
							SetLoginStatus("Discord linked.", accent);
							config.Save();
							ShowServerSelect();
							LoadGuilds();
						}
						else if (status == "error")
						{
							linkId = "";
							if (linkButton != null) linkButton.Enabled = true;
							if (demoButton != null) demoButton.Enabled = true;
							SetLoginStatus(JsonUtil.GetString(result, "error"), danger);
						}
					});
				}
				catch (Exception exception)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						// A failed poll ends the link attempt, unlike a pending status: linkId is
						// cleared and the link and demo buttons are re-enabled.
						if (Interlocked.Exchange(ref linkPollActive, 0) != 1) return;
						if (linkId != pollLinkId) return;
						linkId = "";
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						SetLoginStatus(exception.Message, danger);
					});
				}
			});
			thread.IsBackground = true;
			thread.Name = "CynoVik Discord Link Poll";
			thread.Start();
		}

		/// <summary>
		/// Loads the account for the current token. A saved token longer than 512 characters is
		/// discarded without a request, and the user is sent back to login. Otherwise the
		/// generation counter is bumped, so only the newest load applies its result. For example,
		/// if load 5 is still running when load 6 starts, load 5's reply sees generation 6 and
		/// returns.
		/// </summary>
		private void TryLoadAccount(bool fromSavedSession)
		{
			if (fromSavedSession && config.SessionToken.Length > 512)
			{
				config.SessionToken = "";
				api.SessionToken = "";
				config.Save();
				ShowLogin();
				SetLoginStatus("Login storage was upgraded. Link Discord once more to continue.", warn);
				return;
			}
			int generation = ++accountLoadGeneration;
			string backendUrl = config.BackendUrl;
			string sessionToken = config.SessionToken;
			SetLoginStatus(fromSavedSession ? "Restoring Discord session..." : "Checking Discord account...", warn);
			if (linkButton != null) linkButton.Enabled = false;
			if (demoButton != null) demoButton.Enabled = false;
			Thread thread = new Thread(delegate()
			{
				try
				{
					CynoVikApi worker = new CynoVikApi(backendUrl, sessionToken);
					Dictionary<string, object> me = worker.GetMe();
					BeginInvoke((MethodInvoker)delegate
					{
						// A success also requires that the backend URL and token still match the
						// copies taken before the request.
						if (generation != accountLoadGeneration || backendUrl != config.BackendUrl || sessionToken != config.SessionToken) return;
						identityFinalized = false;
						currentIdentity = me;
						lastLoadedToken = config.SessionToken;
						config.Save();
						ShowServerSelect();
						LoadGuilds();
					});
				}
				catch (Exception exception)
				{
					// As on the success path, a failure is ignored once a newer load started or
					// the backend URL or token changed; otherwise it clears the stored token and
					// returns to login.
					BeginInvoke((MethodInvoker)delegate
					{
						if (generation != accountLoadGeneration || backendUrl != config.BackendUrl || sessionToken != config.SessionToken) return;
						if (linkButton != null) linkButton.Enabled = true;
						if (demoButton != null) demoButton.Enabled = true;
						SetLoginStatus(exception.Message, danger);
						config.SessionToken = "";
						api.SessionToken = "";
						config.Save();
						ShowLogin();
					});
				}
			});
			thread.IsBackground = true;
			thread.Name = "CynoVik Account Load";
			thread.Start();
		}

		private void SaveDisplayNameFrom(TextBox source)
		{
			// syncingDisplayName is set while text is changed programmatically. The TextChanged
			// caused by that change then returns here instead of re-entering.
			if (syncingDisplayName || source == null) return;
			string cleaned = ClientConfig.CleanDisplayName(source.Text, "");
			if (cleaned != source.Text)
			{
				// The caret position is read before Text is replaced, because assigning Text moves
				// the caret. It is clamped to the cleaned length. For example, caret 10 with an
				// 8-character cleaned name becomes 8.
				int desired = Math.Min(cleaned.Length, source.SelectionStart);
				syncingDisplayName = true;
				source.Text = cleaned;
				source.SelectionStart = desired;
				syncingDisplayName = false;
			}
			config.DisplayName = cleaned;
			SyncDisplayNameBoxes(source);
			SaveConfigSoon();
		}

		private void ApplyDemoAccountAppearance()
		{
			// As in the WPF client, the demo account's name becomes the radio display name only
			// while none is set.
			string globalName = JsonUtil.GetString(currentIdentity, "globalName");
			if (globalName.Length == 0 || config.DisplayName.Trim().Length > 0) return;
			config.DisplayName = ClientConfig.CleanDisplayName(globalName, "Demo Operator");
			// No source box is passed, so both name boxes receive the new name.
			SyncDisplayNameBoxes();
			SaveConfigSoon();
		}

		/// <summary>
		/// Copies config.DisplayName into the login and settings name boxes, skipping the box being
		/// edited so its caret is left alone. The flag stops their TextChanged handlers from saving
		/// again.
		/// </summary>
		private void SyncDisplayNameBoxes(TextBox source = null)
		{
			syncingDisplayName = true;
			if (displayNameBox != null && !ReferenceEquals(displayNameBox, source)) displayNameBox.Text = config.DisplayName;
			if (settingsDisplayNameBox != null && !ReferenceEquals(settingsDisplayNameBox, source)) settingsDisplayNameBox.Text = config.DisplayName;
			syncingDisplayName = false;
		}

		/// <summary>
		/// Refreshes the guild list. A generation counter plus the copied URL and token decide
		/// whether a reply is still current. The refresh and enter buttons stay disabled until the
		/// current request finishes. On success the list is replaced and the first guild selected.
		/// On failure only a hint is shown and the previous entries stay.
		/// </summary>
		private void LoadGuilds()
		{
			int generation = ++guildLoadGeneration;
			if (refreshGuildsButton != null) refreshGuildsButton.Enabled = false;
			if (enterServerButton != null) enterServerButton.Enabled = false;
			SetServerStatus("Refreshing available org networks...", warn);
			string backendUrl = config.BackendUrl;
			string sessionToken = config.SessionToken;
			Thread thread = new Thread(delegate()
			{
				try
				{
					CynoVikApi worker = new CynoVikApi(backendUrl, sessionToken);
					// GetGuilds skips entries in "guilds" that are not JSON objects. An empty or
					// malformed list gives an empty selector rather than an error.
					List<GuildInfo> guilds = worker.GetGuilds();
					BeginInvoke((MethodInvoker)delegate
					{
						if (generation != guildLoadGeneration || backendUrl != config.BackendUrl || sessionToken != config.SessionToken) return;
						guildList.Items.Clear();
						foreach (GuildInfo guild in guilds) guildList.Items.Add(guild);
						if (guildList.Items.Count > 0) guildList.SelectedIndex = 0;
						SetServerStatus("Select an org network.", text);
					});
				}
				catch (Exception)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						if (generation == guildLoadGeneration && backendUrl == config.BackendUrl && sessionToken == config.SessionToken) SetServerStatus("Select Enter Net without a guild ID to browse organizations.", muted);
					});
				}
				finally
				{
					// BeginInvoke calls run in the order they were posted. This re-enable
					// therefore runs after the success or failure handler above, and only for the
					// load that is still current.
					BeginInvoke((MethodInvoker)delegate
					{
						if (generation == guildLoadGeneration && backendUrl == config.BackendUrl && sessionToken == config.SessionToken)
						{
							if (refreshGuildsButton != null) refreshGuildsButton.Enabled = true;
							if (enterServerButton != null) enterServerButton.Enabled = true;
						}
					});
				}
			});
			thread.IsBackground = true;
			thread.Name = "CynoVik Guild Refresh";
			thread.Start();
		}
	}
}
