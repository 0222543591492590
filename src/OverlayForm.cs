/*
 * Shows a borderless, always-on-top status window that never takes focus, with a TRANSMITTING or
 * RECEIVING headline, a detail line and one row per further receive line. The public setters can
 * be called from any thread: they repost themselves to the UI thread through PostToOverlay, skip
 * the work when nothing changed and then call RenderState. RenderState sizes everything by
 * scalePercent, rebuilds the receive rows, positions the window from Configure's settings and
 * hides it when there is nothing to show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CynoVik.Client {
    internal sealed class OverlayForm : Form {
        private readonly Label modeLabel;
        private readonly Label detailLabel;
        private readonly Label tagLabel;
        private readonly FlowLayoutPanel receiveFlow;
        private Rectangle configuredWorkingArea;
        private readonly Color bg = Color.FromArgb(14, 18, 24);
        private readonly Color panel = Color.FromArgb(20, 26, 33);
        private readonly Color text = Color.FromArgb(238, 242, 246);
        private readonly Color muted = Color.FromArgb(167, 176, 189);
        private readonly Color accent = Color.FromArgb(64, 208, 163);
        private readonly Color receive = Color.FromArgb(116, 197, 255);
        /// <summary>
        /// Receive lines, with null and empty entries already filtered out.
        /// </summary>
        private readonly List<string> receiveLines = new List<string>();
        private string transmitChannel = "";
        private string configuredPosition = "TopRight";
        /// <summary>
        /// The size factor for every dimension and font, held to 80..150 by Configure.
        /// </summary>
        private int scalePercent = 100;

        public OverlayForm() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = bg;
            Opacity = .90;
            Font = new Font("Segoe UI", 9F);

            tagLabel = new Label {Text = "CYNOVIK", ForeColor = muted};
            Controls.Add(tagLabel);
            modeLabel = new Label {Text = "", ForeColor = text};
            Controls.Add(modeLabel);
            detailLabel = new Label {Text = "", ForeColor = muted};
            Controls.Add(detailLabel);
            receiveFlow = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = bg
            };
            Controls.Add(receiveFlow);
            // Renders the empty state once, so the window starts hidden with its controls laid
            // out.
            RenderState();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                // WS_EX_NOACTIVATE keeps clicks from taking focus away from the active
                // application, and WS_EX_TOOLWINDOW keeps the window out of Alt+Tab.
                const int WS_EX_NOACTIVATE = 0x08000000;
                const int WS_EX_TOOLWINDOW = 0x00000080;
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The border uses the accent color while transmitting and the receive color otherwise;
            // the two short lines are corner marks at the bottom left and top right.
            using (Pen border = new Pen(transmitChannel.Length > 0 ? accent : receive, 2))
            using (Pen frame = new Pen(Color.FromArgb(116, 197, 255), 1)) {
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                e.Graphics.DrawRectangle(border, rect);
                e.Graphics.DrawLine(frame, Scale(10), Height - Scale(8), Scale(42), Height - Scale(8));
                e.Graphics.DrawLine(frame, Width - Scale(42), Scale(8), Width - Scale(10), Scale(8));
            }
        }

        public void Configure(Rectangle workingArea, string position, int sizePercent) {
            // An empty rectangle falls back to the primary screen's working area.
            configuredWorkingArea = workingArea.Width > 0 && workingArea.Height > 0 ? workingArea : Screen.PrimaryScreen.WorkingArea;
            configuredPosition = string.IsNullOrEmpty(position) ? "TopRight" : position;
            // Example: 60 becomes 80 and 200 becomes 150.
            scalePercent = Math.Max(80, Math.Min(150, sizePercent));
            RenderState();
        }

        public void SetTransmit(string channel) {
            if (InvokeRequired) { PostToOverlay(delegate { SetTransmit(channel); }); return; }
            // null and empty count as the same value, so either one clears transmit.
            if (transmitChannel == (channel ?? "")) return;
            transmitChannel = channel ?? "";
            RenderState();
        }

        public void SetReceiving(List<string> lines) {
            if (InvokeRequired) { PostToOverlay(delegate { SetReceiving(lines); }); return; }
            // ReceiveLinesEqual compares after dropping null and empty lines, so unchanged input
            // causes no re-render.
            if (ReceiveLinesEqual(lines)) return;
            receiveLines.Clear();
            AddReceiveLines(lines);
            RenderState();
        }

        public void SetStatus(string channel, List<string> lines) {
            if (InvokeRequired) { PostToOverlay(delegate { SetStatus(channel, lines); }); return; }
            string normalized = channel ?? "";
            // Both values must match to skip the render; otherwise transmit and lines are replaced
            // together in a single render.
            if (transmitChannel == normalized && ReceiveLinesEqual(lines)) return;
            transmitChannel = normalized;
            receiveLines.Clear();
            AddReceiveLines(lines);
            RenderState();
        }

        public void ClearStatus() {
            if (InvokeRequired) { PostToOverlay(delegate { ClearStatus(); }); return; }
            transmitChannel = "";
            receiveLines.Clear();
            // Hides without rendering, so the labels keep their old text until the next render
            // replaces it.
            Hide();
        }

        private void PostToOverlay(MethodInvoker action) {
            // BeginInvoke needs a window handle, so calls made before the handle exists or after
            // disposal are dropped.
            if (action == null || IsDisposed || Disposing || !IsHandleCreated) return;
            try {
                BeginInvoke((MethodInvoker)delegate {
                    // The form can close between posting and running, so disposal is checked again
                    // on the UI thread.
                    if (IsDisposed || Disposing) return;
                    try { action(); }
                    catch (Exception ex) { CrashLog.Write(ex); }
                });
            }
            catch (ObjectDisposedException) {
            }
            catch (InvalidOperationException ex) {
                CrashLog.Write(ex);
            }
        }

        private void RenderState() {
            bool transmitting = transmitChannel.Length > 0;
            bool receiving = receiveLines.Count > 0;
            // When only receiving, the first line goes in detailLabel, so one row fewer is needed.
            // Example at 100 percent with three lines and no transmit: 2 rows and height 96 + 2*38
            // + 8 = 180; transmitting with no lines gives 96.
            int receiveRows = transmitting ? receiveLines.Count : Math.Max(0, receiveLines.Count - 1);
            Width = Scale(390);
            Height = Scale(96 + receiveRows * 38 + (receiveRows > 0 ? 8 : 0));
            tagLabel.Left = Scale(18);
            tagLabel.Top = Scale(12);
            tagLabel.Width = Scale(170);
            tagLabel.Height = Scale(18);
            // Every call creates new Font objects; ReplaceFont disposes the ones they replace.
            ReplaceFont(tagLabel, new Font("Consolas", Math.Max(7, 8 * scalePercent / 100f), FontStyle.Bold));
            modeLabel.Left = Scale(18);
            modeLabel.Top = Scale(30);
            modeLabel.Width = Width - Scale(42);
            modeLabel.Height = Scale(32);
            // Font sizes follow the same factor: 16 points becomes 24 at 150 percent and 12.8 at
            // 80 percent.
            ReplaceFont(modeLabel, new Font("Bahnschrift SemiBold", Math.Max(12, 16 * scalePercent / 100f), FontStyle.Bold));
            detailLabel.Left = Scale(20);
            detailLabel.Top = Scale(64);
            detailLabel.Width = Width - Scale(44);
            detailLabel.Height = Scale(22);
            ReplaceFont(detailLabel, new Font("Segoe UI", Math.Max(8, 10 * scalePercent / 100f), FontStyle.Bold));
            receiveFlow.Left = Scale(12);
            receiveFlow.Top = Scale(96);
            receiveFlow.Width = Width - Scale(24);
            // The row area fills what is left below the headline, keeps a 10-unit bottom margin
            // and is never negative.
            receiveFlow.Height = Math.Max(0, Height - receiveFlow.Top - Scale(10));
            receiveFlow.SuspendLayout();
            // The rows are rebuilt from scratch on every render, with SuspendLayout keeping
            // FlowLayoutPanel from reflowing after each add. The old rows are disposed with their
            // labels' fonts.
            while (receiveFlow.Controls.Count > 0) {
                Control row = receiveFlow.Controls[0];
                foreach (Control label in row.Controls) label.Font.Dispose();
                row.Dispose();
            }
            if (transmitting) {
                modeLabel.Text = "TRANSMITTING";
                modeLabel.ForeColor = accent;
                detailLabel.Text = transmitChannel;
                AddReceiveRows(0);
            } else if (receiving) {
                modeLabel.Text = "RECEIVING";
                modeLabel.ForeColor = receive;
                detailLabel.Text = receiveLines[0];
                AddReceiveRows(1);
            } else {
                // Layout is resumed before the early return, so the panel is never left suspended.
                receiveFlow.ResumeLayout(false);
                Hide();
                return;
            }
            receiveFlow.ResumeLayout(false);
            Reposition();
            // Show is called only when the window is hidden, while TopMost and BringToFront put it
            // back on top with every visible render.
            if (!Visible) Show();
            TopMost = true;
            BringToFront();
            Invalidate();
        }

        private void AddReceiveRows(int startIndex) {
            for (int i = startIndex; i < receiveLines.Count; i++) {
                Panel row = new Panel();
                // Each row is 32 units high with a 6-unit gap below it, which matches the 38 per
                // row used in RenderState's height.
                row.Width = receiveFlow.Width - Scale(2);
                row.Height = Scale(32);
                row.Margin = new Padding(0, 0, 0, Scale(6));
                row.BackColor = panel;
                row.Paint += delegate(object sender, PaintEventArgs e) {
                    Panel panelControl = sender as Panel;
                    if (panelControl == null) return;
                    using (Pen border = new Pen(receive, 1)) {
                        e.Graphics.DrawRectangle(border, 0, 0, panelControl.Width - 1, panelControl.Height - 1);
                    }
                };
                Label text = new Label();
                text.Text = "RECEIVING  " + receiveLines[i];
                text.ForeColor = this.text;
                // Each row label gets its own Font, which RenderState disposes when it clears the
                // rows.
                text.Font = new Font("Consolas", Math.Max(7, 9 * scalePercent / 100f), FontStyle.Bold);
                text.Left = Scale(10);
                text.Top = Scale(7);
                text.Width = row.Width - Scale(20);
                text.Height = Scale(18);
                row.Controls.Add(text);
                receiveFlow.Controls.Add(row);
            }
        }

        private void ReplaceFont(Label label, Font font) {
            // Before the first render a label shows the form's own font, which stays.
            Font old = label.Font;
            label.Font = font;
            if (!ReferenceEquals(old, Font)) old.Dispose();
        }

        private void Reposition() {
            Rectangle wa = configuredWorkingArea.Width > 0 && configuredWorkingArea.Height > 0
                ? configuredWorkingArea
                : Screen.PrimaryScreen.WorkingArea;
            int margin = Scale(36);
            int topOffset = Scale(48);
            // Any position string other than the four known names places the window top-right.
            // Example for BottomLeft at 100 percent: Left = wa.Left + 36 and Top = wa.Bottom -
            // Height - 48.
            if (configuredPosition == "TopLeft" || configuredPosition == "BottomLeft") {
                Left = wa.Left + margin;
            } else {
                Left = wa.Right - Width - margin;
            }
            if (configuredPosition == "BottomRight" || configuredPosition == "BottomLeft") {
                Top = wa.Bottom - Height - topOffset;
            } else {
                Top = wa.Top + topOffset;
            }
        }

        private int Scale(int value) {
            // Rounds to the nearest value with a minimum of 1. Example at 125 percent: Scale(8) is
            // 10, and Scale(390) is 487.5, which Math.Round takes to the even 488.
            return Math.Max(1, (int)Math.Round(value * (scalePercent / 100.0)));
        }

        /// <summary>
        /// Counts non-empty lines first so a length mismatch returns early, then compares them in
        /// order. Example: ["A", "", "B"] equals stored ["A", "B"], and null equals an empty list.
        /// </summary>
        private bool ReceiveLinesEqual(List<string> lines) {
            int count = 0;
            if (lines != null) {
                foreach (string line in lines) {
                    if (string.IsNullOrEmpty(line)) continue;
                    count += 1;
                }
            }
            if (receiveLines.Count != count) return false;
            int i = 0;
            if (lines != null) {
                foreach (string line in lines) {
                    if (string.IsNullOrEmpty(line)) continue;
                    if (receiveLines[i] != line) return false;
                    i++;
                }
            }
            return true;
        }

        private void AddReceiveLines(List<string> lines) {
            if (lines == null) return;
            foreach (string line in lines) {
                if (!string.IsNullOrEmpty(line)) receiveLines.Add(line);
            }
        }
    }
}
