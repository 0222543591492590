/*
 * Holds the form's shared helpers: small option types that combo boxes display through ToString, a
 * way to run code on the UI thread, the client self-update path, version comparison, and factories
 * for themed controls. The update path starts in DownloadClientUpdatePackage, which resolves the
 * manifest URL through ResolveUpdateUrl, downloads to a temporary file, checks it with Sha256File
 * and renames it into place. LaunchDownloadedUpdateAndClose then opens that file and closes the
 * form, reporting failure through SetUpdateStatus. The control factories read the form's shared
 * color fields, and the panel, list and combo factories add double buffering or dark scrollbars as
 * each control is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikForm : Form
    {
        /// <summary>
        /// Snapshot of one display for the overlay screen picker. The label is computed once in the
        /// constructor, and ToString returns it so the combo box shows it as the item text.
        /// </summary>
        private sealed class OverlayScreenOption
        {
            public readonly Screen Screen;
            public readonly string DeviceName;
            public readonly DisplayInfo Display;
            public readonly Rectangle WorkingArea;
            private readonly string label;

            public OverlayScreenOption(DisplayInfo display)
            {
                Display = display;
                Screen = display.Screen;
                DeviceName = display.DeviceName;
                // Rectangle is a struct, so this stores a copy taken at construction; later
                // changes to the display are not seen through this option.
                WorkingArea = display.WorkingArea;
                label = display.Label();
            }

            public override string ToString()
            {
                return label;
            }
        }

        /// <summary>
        /// Pairs a stored position code with the text shown in the combo box. SelectOverlayPosition
        /// matches items by Code, so Code must equal the value kept in config.OverlayPosition.
        /// </summary>
        private sealed class OverlayPositionOption
        {
            public readonly string Code;
            private readonly string label;

            public OverlayPositionOption(string code, string labelText)
            {
                Code = code;
                label = labelText;
            }

            public override string ToString()
            {
                return label;
            }
        }

        /// <summary>
        /// Mutable record of per-sender fields with a LastSeen timestamp; it has no behavior of its
        /// own.
        /// </summary>
        private sealed class ReceiveOverlayEntry
        {
            public int NetId;
            public string SenderId;
            public string Name;
            public string Channel;
            public DateTime LastSeen;
        }

        /// <summary>
        /// Selects the combo item whose Code equals config.OverlayPosition. If none matches, for
        /// example a stale or empty stored code, it falls back to the first item. It does nothing
        /// when the combo has not been built or is empty.
        /// </summary>
        private void SelectOverlayPosition()
        {
            if (overlayPositionCombo == null)
            {
                return;
            }

            for (int i = 0; i < overlayPositionCombo.Items.Count; i++)
            {
                OverlayPositionOption option = overlayPositionCombo.Items[i] as OverlayPositionOption;
                if (option != null && option.Code == config.OverlayPosition)
                {
                    overlayPositionCombo.SelectedIndex = i;
                    return;
                }
            }

            if (overlayPositionCombo.Items.Count > 0)
            {
                overlayPositionCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Runs action on the UI thread. From another thread it queues the action with BeginInvoke
        /// and returns at once; on the UI thread it runs the action inline before returning.
        /// </summary>
        private void PostToUi(MethodInvoker action)
        {
            try
            {
                if (IsDisposed)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // Checked again when the queued delegate runs, because the form may start
                        // closing or be disposed between queuing and execution.
                        if (closing || IsDisposed)
                        {
                            return;
                        }
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            // An exception from a queued action is logged here. The outer catch
                            // absorbs anything thrown by BeginInvoke itself or by an inline
                            // action.
                            CrashLog.Write(ex);
                        }
                    }));
                }
                else
                {
                    action();
                }
            }
            catch
            {
            }
        }

        private void SetLoginStatus(string message, Color color)
        {
            loginStatusLabel.Text = message;
            loginStatusLabel.ForeColor = color;
        }

        /// <summary>
        /// Sends update progress to whichever screen started the update: the server selection
        /// status label or the login status label. If the target label has not been created yet,
        /// the message is dropped.
        /// </summary>
        private void SetUpdateStatus(bool fromServerSelection, string message, Color color)
        {
            if (fromServerSelection)
            {
                if (serverStatusLabel != null)
                {
                    SetServerStatus(message, color);
                }
            }
            else if (loginStatusLabel != null)
            {
                SetLoginStatus(message, color);
            }
        }

        /// <summary>
        /// Downloads the update named in the manifest and returns the verified file path. The msix
        /// fields are preferred; when msixUrl is empty, both the URL and the checksum come from the
        /// generic downloadUrl and sha256 fields instead.
        /// </summary>
        private string DownloadClientUpdatePackage(Dictionary<string, object> manifest, string latestVersion)
        {
            string downloadUrl = JsonUtil.GetString(manifest, "msixUrl");
            string expectedSha = JsonUtil.GetString(manifest, "msixSha256");
            if (downloadUrl.Length == 0)
            {
                downloadUrl = JsonUtil.GetString(manifest, "downloadUrl");
                expectedSha = JsonUtil.GetString(manifest, "sha256");
            }
            downloadUrl = ResolveUpdateUrl(downloadUrl);
            if (downloadUrl.Length == 0)
            {
                throw new InvalidOperationException("The CynoVik update manifest did not include a download URL.");
            }
            // A checksum is required. Without one the download is refused before any network
            // traffic.
            expectedSha = (expectedSha ?? "").Trim();
            if (expectedSha.Length == 0)
            {
                throw new InvalidOperationException("The CynoVik update manifest did not include a SHA256 checksum.");
            }

            // Defaults to .msix when the URL has no extension or cannot be parsed. For example, a
            // path ending in "/CynoVikClient.exe" keeps ".exe", which decides how the shell
            // opens the file later.
            string updateExtension = ".msix";
            try
            {
                Uri updateUri = new Uri(downloadUrl);
                string candidate = Path.GetExtension(updateUri.AbsolutePath);
                if (candidate.Length > 0)
                {
                    updateExtension = candidate;
                }
            }
            catch
            {
            }

            // This ORs TLS 1.2 into the process-wide protocol setting, so other web requests in
            // the process also see it.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            string updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoVik", "Updates");
            Directory.CreateDirectory(updateDir);
            // The version is made file-name-safe because it becomes part of the path, for example
            // "CynoVikClient-1.4.0.msix".
            string safeVersion = SafeFileName(latestVersion);
            string targetPath = Path.Combine(updateDir, "CynoVikClient-" + safeVersion + updateExtension);
            string tempPath = targetPath + ".download";
            // Leftovers from an earlier interrupted download are removed so the hash below covers
            // only this download.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            using (System.Net.WebClient downloader = new System.Net.WebClient())
            {
                downloader.Headers[System.Net.HttpRequestHeader.UserAgent] = "CynoVikClient/0.5.59";
                downloader.DownloadFile(downloadUrl, tempPath);
            }

            // The hash is compared case-insensitively because Sha256File emits lowercase hex while
            // the manifest may use uppercase.
            string actualSha = Sha256File(tempPath);
            if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
                throw new InvalidOperationException("Downloaded update failed SHA256 verification.");
            }

            // File.Move does not overwrite, so an older copy of the same version is deleted first.
            // The file gets its final name only after it passes the hash check.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }
            File.Move(tempPath, targetPath);
            return targetPath;
        }

        /// <summary>
        /// Close runs only after the shell launch succeeds. If the launch fails, the form stays
        /// open and the message is shown in the danger color.
        /// </summary>
        private void LaunchDownloadedUpdateAndClose(string packagePath, bool fromServerSelection)
        {
            try
            {
                OpenExternal(packagePath);
                Close();
            }
            catch (Exception ex)
            {
                SetUpdateStatus(fromServerSelection, "Update launch failed: " + ex.Message, danger);
            }
        }

        /// <summary>
        /// Returns absolute http or https URLs unchanged and resolves any other value against the
        /// backend URL. The base always ends with one slash and the leading slash of the value is
        /// trimmed, so a BackendUrl ending in "/api" plus "/updates/pkg.msix" resolves to
        /// ".../api/updates/pkg.msix" rather than to the host root. Blank input returns "".
        /// </summary>
        private string ResolveUpdateUrl(string value)
        {
            string clean = (value ?? "").Trim();
            if (clean.Length == 0)
            {
                return "";
            }
            if (clean.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                clean.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return clean;
            }
            Uri baseUri = new Uri(config.BackendUrl.TrimEnd('/') + "/");
            return new Uri(baseUri, clean.TrimStart('/')).ToString();
        }

        /// <summary>
        /// Shell execution lets Windows choose the handler by file type or URL scheme, which is why
        /// the update file extension matters.
        /// </summary>
        private void OpenExternal(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Trims the value, uses "update" when it is blank, and replaces every invalid file name
        /// character with '-', so "1.2/3" becomes "1.2-3".
        /// </summary>
        private static string SafeFileName(string value)
        {
            string clean = (value ?? "").Trim();
            if (clean.Length == 0)
            {
                clean = "update";
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                clean = clean.Replace(c, '-');
            }
            return clean;
        }

        /// <summary>
        /// Hashes the file as a stream and returns 64 lowercase hex characters, two per byte of the
        /// 32-byte digest.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder output = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    output.Append(b.ToString("x2"));
                }
                return output.ToString();
            }
        }

        /// <summary>
        /// Returns a negative, zero or positive value in the manner of CompareTo. Numeric parts are
        /// compared first, and a missing part counts as 0, so "1.2" equals "1.2.0" and "1.10" is
        /// above "1.9".
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            int[] leftParts = MainVersionParts(left);
            int[] rightParts = MainVersionParts(right);
            int count = Math.Max(leftParts.Length, rightParts.Length);
            for (int i = 0; i < count; i++)
            {
                int a = i < leftParts.Length ? leftParts[i] : 0;
                int b = i < rightParts.Length ? rightParts[i] : 0;
                if (a != b)
                {
                    return a.CompareTo(b);
                }
            }

            // When the numbers tie, a release with no suffix ranks above a prerelease, so "2.0.0"
            // is above "2.0.0-beta". Two suffixes compare as text ignoring case, so "beta" is
            // below "rc".
            string leftSuffix = VersionSuffix(left);
            string rightSuffix = VersionSuffix(right);
            if (leftSuffix.Length == 0 && rightSuffix.Length > 0)
            {
                return 1;
            }
            if (leftSuffix.Length > 0 && rightSuffix.Length == 0)
            {
                return -1;
            }
            return string.Compare(leftSuffix, rightSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops everything from the first dash onward and splits the rest on dots. Any part that
        /// is not an integer becomes 0, so "1.x.3" gives [1,0,3]. Null becomes [0], and "" also
        /// yields [0] because Split returns one empty part.
        /// </summary>
        private static int[] MainVersionParts(string version)
        {
            string clean = (version ?? "0").Trim();
            int dash = clean.IndexOf('-');
            if (dash >= 0)
            {
                clean = clean.Substring(0, dash);
            }
            string[] raw = clean.Split('.');
            int[] parts = new int[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                int value;
                parts[i] = int.TryParse(raw[i], out value) ? value : 0;
            }
            return parts;
        }

        /// <summary>
        /// Returns the text after the first dash. A trailing dash, as in "1.0-", gives "", so that
        /// version ranks as a release.
        /// </summary>
        private static string VersionSuffix(string version)
        {
            string clean = (version ?? "").Trim();
            int dash = clean.IndexOf('-');
            return dash >= 0 && dash < clean.Length - 1 ? clean.Substring(dash + 1) : "";
        }

        private void SetServerStatus(string message, Color color)
        {
            serverStatusLabel.Text = message;
            serverStatusLabel.ForeColor = color;
        }

        private void SetNetworkStatus(string message, Color color)
        {
            networkStatusLabel.Text = message;
            networkStatusLabel.ForeColor = color;
        }

        /// <summary>The connection state readout above the PTT state in the radio console.</summary>
        private void SetConnectionState(string state, Color color)
        {
            connectionStateLabel.Text = state;
            connectionStateLabel.ForeColor = color;
        }

        /// <summary>
        /// Builds a one-row grid whose two columns share the width by the given percentages, for
        /// example 60 and 40.
        /// </summary>
        private TableLayoutPanel TwoColumn(int leftPercent, int rightPercent)
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, leftPercent),
                    new ColumnStyle(SizeType.Percent, rightPercent)
                }
            };
        }

        /// <summary>
        /// Fixed-size card with Anchor set to None, so WinForms keeps it at the same relative spot
        /// when the parent is resized after CenterInParent has placed it. The paint handler draws a
        /// one-pixel border and a two-pixel accent line along the top edge.
        /// </summary>
        private Panel FloatingPanelBox(int width, int height)
        {
            Panel box = new Panel();
            EnableDoubleBuffer(box);
            box.Width = width;
            box.Height = height;
            box.Padding = new Padding(18);
            box.BackColor = panel;
            box.Anchor = AnchorStyles.None;
            box.Paint += delegate(object sender, PaintEventArgs e)
            {
                Panel p = sender as Panel;
                if (p == null)
                {
                    return;
                }
                using (Pen pen = new Pen(border, 1))
                using (Pen glow = new Pen(Color.FromArgb(120, 64, 208, 163), 2))
                {
                    // Width - 1 and Height - 1 are used because a pen rectangle covers its right
                    // and bottom edge pixels; without them those edges would fall outside the
                    // panel and not show.
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                    e.Graphics.DrawLine(glow, 0, 0, p.Width, 0);
                }
            };
            return box;
        }

        /// <summary>
        /// Centers the child in the parent's client area but never at a negative offset. A 500-wide
        /// child in a 400-wide parent gets Left 0 instead of -50, so its top-left corner stays
        /// visible.
        /// </summary>
        private static void CenterInParent(Control parent, Control child)
        {
            child.Left = Math.Max(0, (parent.ClientSize.Width - child.Width) / 2);
            child.Top = Math.Max(0, (parent.ClientSize.Height - child.Height) / 2);
        }

        /// <summary>
        /// Fill-docked card with a one-pixel border. The right margin separates it from the next
        /// card in a row.
        /// </summary>
        private Panel PanelBox()
        {
            Panel box = new Panel();
            EnableDoubleBuffer(box);
            box.Dock = DockStyle.Fill;
            box.Padding = new Padding(20);
            box.Margin = new Padding(0, 0, 12, 0);
            box.BackColor = panel;
            box.Paint += delegate(object sender, PaintEventArgs e)
            {
                Panel p = sender as Panel;
                if (p == null)
                {
                    return;
                }
                using (Pen pen = new Pen(border, 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                }
            };
            return box;
        }

        /// <summary>
        /// Vertical, non-wrapping flow with AutoScroll, so children stack top to bottom and a
        /// scrollbar appears when they overflow.
        /// </summary>
        private FlowLayoutPanel Stack()
        {
            FlowLayoutPanel stack = new FlowLayoutPanel();
            EnableDoubleBuffer(stack);
            stack.Dock = DockStyle.Fill;
            stack.FlowDirection = FlowDirection.TopDown;
            stack.WrapContents = false;
            stack.AutoScroll = true;
            stack.BackColor = panel;
            return stack;
        }

        private FlowLayoutPanel Row()
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            EnableDoubleBuffer(row);
            row.Dock = DockStyle.Top;
            row.Height = 44;
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = false;
            row.Margin = new Padding(0, 0, 0, 8);
            // Mono's flow layout does not stretch a docked child across the stack, so the row
            // sizes itself to its buttons.
            row.AutoSize = true;
            return row;
        }

        /// <summary>
        /// Labels are AutoSize, so they size to their text and the font chosen here.
        /// </summary>
        private Label Title(string value)
        {
            return new Label
            {
                Text = value,
                ForeColor = text,
                Font = new Font("Bahnschrift SemiBold", 13, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 12, 12)
            };
        }

        /// <summary>
        /// The text is upper-cased with invariant culture, so casing does not depend on the user's
        /// locale.
        /// </summary>
        private Label SectionTitle(string value)
        {
            return new Label
            {
                Text = value.ToUpperInvariant(),
                ForeColor = text,
                Font = new Font("Bahnschrift SemiBold", 12f, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 12, 14)
            };
        }

        private Label FieldLabel(string value)
        {
            return new Label
            {
                Text = value,
                ForeColor = muted,
                Font = new Font("Consolas", 9, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Fixed 275x54 readout on the softer panel color; its paint handler adds a one-pixel frame
        /// using the same Width - 1 rule as the panels.
        /// </summary>
        private Label StatusReadout(string value, Color color)
        {
            Label label = new Label();
            label.Text = value;
            label.ForeColor = color;
            label.BackColor = panelSoft;
            label.Font = new Font("Bahnschrift SemiBold", 11, FontStyle.Bold);
            label.Width = 275;
            label.Height = 54;
            label.Padding = new Padding(12, 0, 12, 0);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(0, 4, 0, 18);
            label.Paint += delegate(object sender, PaintEventArgs e)
            {
                Label l = sender as Label;
                if (l == null)
                {
                    return;
                }
                using (Pen pen = new Pen(Color.FromArgb(65, 82, 96), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, l.Width - 1, l.Height - 1);
                }
            };
            return label;
        }

        private Label MutedLabel(string value)
        {
            return new Label
            {
                Text = value,
                ForeColor = muted,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// A maximum height of 0 means no height limit, so this AutoSize label wraps its text at
        /// 520 pixels and grows downward.
        /// </summary>
        private Label Paragraph(string value)
        {
            return new Label
            {
                Text = value,
                ForeColor = muted,
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(0, 0, 0, 14)
            };
        }

        private TextBox TextField(string value, int width)
        {
            return new TextBox
            {
                Text = value,
                Width = width,
                BackColor = panelSoft,
                ForeColor = text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// DropDownList lets the user choose only from the listed items, not type free text.
        /// </summary>
        private ComboBox DeviceCombo(int width)
        {
            ComboBox combo = new ComboBox();
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.BackColor = panelSoft;
            combo.ForeColor = text;
            combo.Width = width;
            combo.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            combo.Margin = new Padding(0, 0, 0, 12);
            EnableDarkScrollbars(combo);
            return combo;
        }

        /// <summary>
        /// The value is clamped because TrackBar throws when Value is outside Minimum to Maximum.
        /// The initializer sets Minimum and Maximum before Value, so the clamp is checked against
        /// the final range; with 0 to 100, a value of 150 becomes 100.
        /// </summary>
        private TrackBar Slider(int minimum, int maximum, int value)
        {
            return new TrackBar
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Max(minimum, Math.Min(maximum, value)),
                TickFrequency = 10,
                SmallChange = 5,
                LargeChange = 10,
                Width = 360,
                Height = 42,
                BackColor = panel,
                Margin = new Padding(0, 0, 0, 16)
            };
        }

        private CheckBox CheckOption(string value, bool isChecked, int width)
        {
            return new CheckBox
            {
                Text = value,
                Checked = isChecked,
                Width = width,
                Height = 28,
                ForeColor = text,
                BackColor = panel,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Returns the custom SciFiButton. A primary button gets the accent fill and color, any
        /// other the stronger panel color.
        /// </summary>
        private Button Button(string value, bool primary, int width)
        {
            return new SciFiButton
            {
                Text = value,
                Width = width,
                Height = 38,
                Font = new Font("Bahnschrift SemiBold", 9.5f, FontStyle.Bold),
                AccentFill = primary,
                BackColor = primary ? accent : panelStrong,
                Margin = new Padding(0, 0, 8, 8)
            };
        }

        /// <summary>
        /// OwnerDrawFixed sends every item, each 30 pixels tall, through DrawThemedListItem, so the
        /// list has no default item rendering.
        /// </summary>
        private void StyleListBox(ListBox list)
        {
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 30;
            list.Font = new Font("Consolas", 9, FontStyle.Bold);
            list.DrawItem += DrawThemedListItem;
            EnableDarkScrollbars(list);
        }

        private void DrawThemedListItem(object sender, DrawItemEventArgs e)
        {
            // WinForms can raise DrawItem with index -1, for example when the list is empty; there
            // is no item to draw then.
            if (e.Index < 0)
            {
                return;
            }
            ListBox list = sender as ListBox;
            if (list == null)
            {
                return;
            }
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (SolidBrush back = new SolidBrush(selected ? Color.FromArgb(32, 78, 74) : Color.FromArgb(14, 18, 25)))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }
            using (Pen edge = new Pen(selected ? accent : Color.FromArgb(56, 66, 78)))
            {
                e.Graphics.DrawLine(edge, e.Bounds.Left, e.Bounds.Top, e.Bounds.Left, e.Bounds.Bottom);
            }
            // Convert.ToString uses the item's ToString, so option objects show their labels. The
            // text is inset 8 pixels to clear the one-pixel left marker and is cut with an
            // ellipsis when it is too wide.
            string textValue = Convert.ToString(list.Items[e.Index]);
            TextRenderer.DrawText(
                e.Graphics,
                textValue,
                list.Font,
                new Rectangle(e.Bounds.Left + 8, e.Bounds.Top + 4, e.Bounds.Width - 14, e.Bounds.Height - 8),
                selected ? text : muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Subscribing to HandleCreated reapplies the theme whenever WinForms recreates the window
        /// handle. The direct call covers a control whose handle already exists when this runs.
        /// </summary>
        private void EnableDarkScrollbars(Control control)
        {
            if (control == null)
            {
                return;
            }
            control.HandleCreated += delegate
            {
                ApplyDarkWindowTheme(control);
            };
            if (control.IsHandleCreated)
            {
                ApplyDarkWindowTheme(control);
            }
        }

        private void ApplyDarkWindowTheme(Control control)
        {
            try
            {
                // Any exception from SetWindowTheme is swallowed, so the control keeps its default
                // scrollbars when theming is not available.
                SetWindowTheme(control.Handle, "DarkMode_Explorer", null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// DoubleBuffered is a protected property of Control, so reflection with the NonPublic flag
        /// is used to turn it on for stock controls and reduce flicker while they repaint. If the
        /// property is not found or setting it fails, the control is left as it was.
        /// </summary>
        private static void EnableDoubleBuffer(Control control)
        {
            if (control == null)
            {
                return;
            }
            try
            {
                System.Reflection.PropertyInfo property = typeof(Control).GetProperty(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (property != null)
                {
                    property.SetValue(control, true, null);
                }
            }
            catch
            {
            }
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added in front of each quote would be doubled again and break the string.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Draws a 32x32 accent emblem on a dark background and turns it into an icon. The icon is
        /// built from the HICON returned by GetHicon, so it stays usable after the bitmap is
        /// disposed.
        /// </summary>
        private Icon CreateIcon()
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(16, 18, 22));
                using (Pen pen = new Pen(accent, 2f))
                using (SolidBrush brush = new SolidBrush(accent))
                {
                    graphics.DrawEllipse(pen, 5, 8, 22, 16);
                    graphics.DrawEllipse(pen, 10, 4, 12, 24);
                    graphics.FillEllipse(brush, 12, 12, 8, 8);
                }
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
