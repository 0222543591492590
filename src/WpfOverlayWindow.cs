using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The click-through overlay: transmit and receive lines, the ACARS banner and the position
    // preview (the window creates one for status and one for ACARS alerts). It draws the earlier
    // WinForms OverlayForm's card in WPF and hides itself whenever there is nothing to show.
    internal sealed class WpfOverlayWindow : Window
    {
        private const int BaseWidth = 390;
        private const int BaseHeight = 96;
        private static readonly Color CardColor = Color.FromArgb(230, 14, 18, 24);
        private static readonly Color RowColor = Color.FromArgb(20, 26, 33);
        private static readonly Color TextColor = Color.FromArgb(238, 242, 246);
        private static readonly Color MutedColor = Color.FromArgb(167, 176, 189);
        private static readonly Color PreviewColor = Color.FromArgb(64, 208, 163);
        private static readonly Color AcarsColor = Color.FromArgb(240, 188, 94);
        private readonly Border frame;
        private readonly StackPanel body;
        private readonly DispatcherTimer hideTimer;
        private Func<string, string> text = key => key;
        private System.Drawing.Rectangle workingArea;
        private string position = "TopRight";
        private int scalePercent = 100;
        private int customLeft = int.MinValue;
        private int customTop = int.MinValue;
        private string transmitChannel = "";
        private Color transmitColor = PreviewColor;
        private List<OverlayStatusLine> receiveLines = new List<OverlayStatusLine>();
        private string acarsText = "";
        private string acarsSender = "";
        private bool previewing;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        public WpfOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            SizeToContent = SizeToContent.WidthAndHeight;
            body = new StackPanel();
            // The margin leaves room for a theme glow around the card.
            frame = new Border { Child = body, BorderThickness = new Thickness(2), Margin = new Thickness(12), Background = ToBrush(CardColor) };
            Content = frame;
            hideTimer = new DispatcherTimer();
            hideTimer.Tick += delegate
            {
                hideTimer.Stop();
                previewing = false;
                acarsText = "";
                Render();
            };
            // A tick after closing would Show() a closed window.
            Closed += delegate { hideTimer.Stop(); };
            SourceInitialized += delegate { MakeClickThrough(); };
            SizeChanged += delegate { Reposition(); };
        }

        public void Configure(System.Drawing.Rectangle workingArea, string position, int scalePercent, int customLeft, int customTop)
        {
            this.workingArea = workingArea;
            this.position = string.IsNullOrEmpty(position) ? "TopRight" : position;
            this.scalePercent = ClientConfig.ClampOverlayScale(scalePercent);
            this.customLeft = customLeft;
            this.customTop = customTop;
            Render();
        }

        public void SetStatus(string transmitChannel, Color transmitColor, List<OverlayStatusLine> receiveLines)
        {
            this.transmitChannel = transmitChannel ?? "";
            this.transmitColor = transmitColor;
            this.receiveLines = receiveLines ?? new List<OverlayStatusLine>();
            Render();
        }

        public void ClearStatus()
        {
            SetStatus("", transmitColor, null);
        }

        /// <summary>
        /// Shows a sample card where the overlay sits, over any status, for durationMs.
        /// </summary>
        public void ShowPositionPreview(int durationMs)
        {
            previewing = true;
            RestartHideTimer(durationMs);
            Render();
        }

        /// <summary>
        /// The banner sits top centre of the configured display whatever the overlay position.
        /// </summary>
        public void ShowAcarsAlert(string text, string sender, int durationMs)
        {
            acarsText = text ?? "";
            acarsSender = sender ?? "";
            RestartHideTimer(durationMs);
            Render();
        }

        public void ClearAcarsAlert()
        {
            acarsText = "";
            hideTimer.Stop();
            previewing = false;
            Render();
        }

        /// <summary>
        /// The labels come from the client's language tables, looked up by key.
        /// </summary>
        public void ApplyLanguage(Func<string, string> lookup)
        {
            text = lookup ?? (key => key);
            Render();
        }

        /// <summary>
        /// A theme's overlay glow lights the card's edge; Color.Empty leaves it flat.
        /// </summary>
        public void ApplyGlow(Color glow)
        {
            frame.Effect = glow.IsEmpty ? null : new DropShadowEffect { Color = ToBrush(glow).Color, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.85 };
        }

        private void RestartHideTimer(int durationMs)
        {
            hideTimer.Stop();
            hideTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(500, durationMs));
            hideTimer.Start();
        }

        private void Render()
        {
            double scale = scalePercent / 100.0;
            body.Children.Clear();
            body.Width = BaseWidth * scale - 4;
            body.MinHeight = BaseHeight * scale - 4;
            frame.Padding = new Thickness(16 * scale, 10 * scale, 16 * scale, 10 * scale);
            Color edge;
            int firstRow = 0;
            if (acarsText.Length > 0)
            {
                edge = AcarsColor;
                AddText(text("AcarsBroadcast"), AcarsColor, 9, "Consolas");
                AddText(acarsText, TextColor, 15, "Bahnschrift SemiBold").TextWrapping = TextWrapping.Wrap;
                AddText(text("From") + " " + acarsSender, MutedColor, 10, "Segoe UI");
                firstRow = int.MaxValue;
            }
            else if (previewing)
            {
                edge = PreviewColor;
                AddText(ClientFlavor.OverlayTag, MutedColor, 8, "Consolas");
                AddText(text("OverlayPreview"), PreviewColor, 16, "Bahnschrift SemiBold");
                AddText(text("OverlayPreviewDetail"), MutedColor, 10, "Segoe UI");
                firstRow = int.MaxValue;
            }
            else if (transmitChannel.Length > 0)
            {
                edge = transmitColor;
                AddText(ClientFlavor.OverlayTag, MutedColor, 8, "Consolas");
                AddText(text("Transmitting"), transmitColor, 16, "Bahnschrift SemiBold");
                AddText(transmitChannel, MutedColor, 10, "Segoe UI");
            }
            else if (receiveLines.Count > 0)
            {
                // While only receiving, the first line is the card's detail, as in OverlayForm.
                edge = receiveLines[0].Color;
                AddText(ClientFlavor.OverlayTag, MutedColor, 8, "Consolas");
                AddText(text("Receiving"), edge, 16, "Bahnschrift SemiBold");
                AddText(receiveLines[0].Text, MutedColor, 10, "Segoe UI");
                firstRow = 1;
            }
            else
            {
                Hide();
                return;
            }
            for (int i = firstRow; i < receiveLines.Count; i++)
            {
                Border row = new Border { BorderBrush = ToBrush(receiveLines[i].Color), BorderThickness = new Thickness(1), Background = ToBrush(RowColor), Padding = new Thickness(10 * scale, 5 * scale, 10 * scale, 5 * scale), Margin = new Thickness(0, 6 * scale, 0, 0) };
                row.Child = Label(text("Receiving") + "  " + receiveLines[i].Text, TextColor, 9, "Consolas");
                body.Children.Add(row);
            }
            frame.BorderBrush = ToBrush(edge);
            if (!IsVisible) Show();
            // Set again on every render so the overlay stays above windows that took the topmost
            // order in the meantime.
            Topmost = true;
            Reposition();
        }

        private TextBlock AddText(string value, Color color, double size, string font)
        {
            TextBlock block = Label(value, color, size, font);
            body.Children.Add(block);
            return block;
        }

        private TextBlock Label(string value, Color color, double size, string font)
        {
            return new TextBlock { Text = value ?? "", Foreground = ToBrush(color), FontFamily = new FontFamily(font), FontSize = Math.Max(7, size * scalePercent / 100.0) * 4 / 3, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        }

        /// <summary>
        /// The working area is in device pixels and the window in DIPs. Custom coordinates are the
        /// overlay centre (see the position editor); the card grows downwards from there.
        /// </summary>
        private void Reposition()
        {
            System.Drawing.Rectangle area = workingArea.Width > 0 && workingArea.Height > 0 ? workingArea : System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scale = scalePercent / 100.0;
            double left = area.Left / dpi.DpiScaleX, top = area.Top / dpi.DpiScaleY;
            double right = area.Right / dpi.DpiScaleX, bottom = area.Bottom / dpi.DpiScaleY;
            double width = ActualWidth > 0 ? ActualWidth : BaseWidth * scale;
            double height = ActualHeight > 0 ? ActualHeight : BaseHeight * scale;
            double x, y;
            if (acarsText.Length > 0)
            {
                x = (left + right - width) / 2;
                y = top + 48 * scale;
            }
            else if (position == "Custom" && customLeft != int.MinValue && customTop != int.MinValue)
            {
                x = customLeft / dpi.DpiScaleX - width / 2;
                y = customTop / dpi.DpiScaleY - BaseHeight * scale / 2;
            }
            else
            {
                // Unknown codes behave like TopRight, as in CurrentOverlayEditorLocation.
                x = position == "TopLeft" || position == "BottomLeft" ? left + 36 * scale : right - width - 36 * scale;
                y = position == "BottomRight" || position == "BottomLeft" ? bottom - height - 48 * scale : top + 48 * scale;
            }
            Left = Math.Max(left, Math.Min(x, right - width));
            Top = Math.Max(top, Math.Min(y, bottom - height));
        }

        /// <summary>
        /// Clicks pass through to the game below, and the overlay never takes focus or shows in
        /// Alt+Tab.
        /// </summary>
        private void MakeClickThrough()
        {
            const int GWL_EXSTYLE = -20;
            const int WS_EX_TRANSPARENT = 0x00000020;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            const int WS_EX_NOACTIVATE = 0x08000000;
            IntPtr handle = new WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        }

        private static SolidColorBrush ToBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }
    }

    internal sealed class OverlayStatusLine
    {
        public readonly string Text;
        public readonly Color Color;

        public OverlayStatusLine(string text, Color color)
        {
            Text = text ?? "";
            Color = color;
        }
    }
}
