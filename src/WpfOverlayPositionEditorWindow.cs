/*
 * Shows a borderless, topmost dialog that covers one screen's working area and lets the user place
 * and size a preview of the overlay, then reports the chosen center point and scale percent. The
 * preview is positioned by its Margin in WPF device-independent units, while SelectedLocation is a
 * screen center in device pixels. CurrentCenter and CenterToMargin convert between the two, using
 * the working-area origin and the DPI factors. Dragging changes only the Margin. The center is
 * read back by SaveAndClose, SetScale and OnDpiChanged, so a scale or DPI change keeps the preview
 * centered where it was. ClampCenter keeps the whole overlay inside the working area.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Point = System.Drawing.Point;
using WinForms = System.Windows.Forms;
namespace CynoVik.Client
{
    /// <summary>
    /// Callers read SelectedLocation and SelectedScalePercent after a true DialogResult.
    /// </summary>
    internal sealed class WpfOverlayPositionEditorWindow : Window
    {
        /// <summary>
        /// Preview size at 100% scale, in device-independent units; the preview is sized as these
        /// times scale percent / 100.
        /// </summary>
        private const double BaseWidth = 440;
        private const double BaseHeight = 112;
        /// <summary>
        /// Screen rectangle in device pixels; every center conversion is relative to its Left/Top.
        /// </summary>
        private readonly Rectangle workingArea;
        private readonly Border sample;
        private readonly TextBlock previewTitle;
        private readonly TextBlock previewSubtitle;
        private readonly TextBlock scaleLabel;
        private readonly Slider scaleSlider;
        private readonly Border resizeHandle;
        /// <summary>
        /// dragging and resizing are mutually exclusive; starting a resize clears dragging, and a
        /// press on the preview is ignored while resizing.
        /// </summary>
        private bool dragging;
        private bool resizing;
        /// <summary>
        /// Point inside the preview where the drag began, so the same spot stays under the pointer.
        /// </summary>
        private System.Windows.Point dragOffset;
        private System.Windows.Point resizeStartPoint;
        private int resizeStartScale;
        /// <summary>
        /// Device pixels per device-independent unit; 1 means 96 DPI. Updated from GDI, then from
        /// the window's composition target, then on DPI changes.
        /// </summary>
        private double dpiScaleX = 1;
        private double dpiScaleY = 1;
        /// <summary>
        /// Used to position the window in raw device pixels, since Left/Top are in units that
        /// depend on DPI.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        public Point SelectedLocation { get; private set; }
        public int SelectedScalePercent { get; private set; }

        public WpfOverlayPositionEditorWindow(Rectangle targetArea, Point initialLocation, int scalePercent)
        {
            // A zero-sized target falls back to the primary screen's working area.
            workingArea = targetArea.Width > 0 && targetArea.Height > 0 ? targetArea : WinForms.Screen.PrimaryScreen.WorkingArea;
            SelectedScalePercent = ClientConfig.ClampOverlayScale(scalePercent);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // First DPI estimate, taken from the desktop device context, e.g. 144 DPI gives 1.5.
            // Any failure leaves the factors at 1.
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    if (graphics.DpiX > 0)
                        dpiScaleX = graphics.DpiX / 96.0;
                    if (graphics.DpiY > 0)
                        dpiScaleY = graphics.DpiY / 96.0;
                }
            }
            catch
            {
            }
            // Provisional placement in device-independent units; SourceInitialized later moves the
            // window exactly in pixels.
            Left = workingArea.Left / dpiScaleX;
            Top = workingArea.Top / dpiScaleY;
            Width = workingArea.Width / dpiScaleX;
            Height = workingArea.Height / dpiScaleY;
            SelectedLocation = ClampCenter(initialLocation, SelectedScalePercent);
            // Once the HWND exists, the window is moved to exact pixels and the real DPI is read.
            // The center is then re-clamped and the preview re-laid out under that DPI.
            SourceInitialized += delegate { PlaceOnTargetScreen(); RefreshDpiScale(); SelectedLocation = ClampCenter(SelectedLocation, SelectedScalePercent); ApplySampleScale(SelectedLocation); };
            Background = ToBrush(Color.FromArgb(184, 8, 12, 18));
            // Escape cancels and Enter saves, even when a focused control would otherwise take the
            // key.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    CancelAndClose();
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    SaveAndClose();
                    e.Handled = true;
                }
            };
            Grid panel = new Grid();
            Content = panel;
            TextBlock title = Text("Drag the overlay preview to its new position", Color.FromArgb(238, 242, 246), 20, true);
            // The 440 right margin keeps the top-right area free for the scale row.
            title.Margin = new Thickness(24, 22, 440, 0);
            title.VerticalAlignment = VerticalAlignment.Top;
            panel.Children.Add(title);
            TextBlock subtitle = Text("Resize from the corner or use the scale slider. Save locks the overlay to its center point.", Color.FromArgb(167, 176, 189), 12, true);
            subtitle.Margin = new Thickness(26, 56, 440, 0);
            subtitle.VerticalAlignment = VerticalAlignment.Top;
            panel.Children.Add(subtitle);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24) };
            Button save = Button("Save", true);
            Button cancel = Button("Cancel", false);
            save.IsDefault = true;
            cancel.IsCancel = true;
            save.Click += delegate { SaveAndClose(); };
            cancel.Click += delegate { CancelAndClose(); };
            actions.Children.Add(save);
            actions.Children.Add(cancel);
            panel.Children.Add(actions);
            StackPanel scaleRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 68, 24, 0) };
            scaleLabel = Text("Scale " + SelectedScalePercent + "%", Color.FromArgb(238, 242, 246), 12, true);
            scaleLabel.Width = 94;
            scaleLabel.VerticalAlignment = VerticalAlignment.Center;
            // The slider range is 50 to 400; SetScale still passes the value through
            // ClampOverlayScale. syncSlider is false here, so the slider is not written back from
            // its own event.
            scaleSlider = new Slider { Minimum = 50, Maximum = 400, Value = SelectedScalePercent, Width = 260, TickFrequency = 25, IsSnapToTickEnabled = false, VerticalAlignment = VerticalAlignment.Center };
            scaleSlider.ValueChanged += delegate { SetScale((int)Math.Round(scaleSlider.Value), false); };
            scaleRow.Children.Add(scaleLabel);
            scaleRow.Children.Add(scaleSlider);
            panel.Children.Add(scaleRow);
            sample = new Border
            {
                Background = ToBrush(Color.FromArgb(224, 14, 18, 24)),
                BorderBrush = ToBrush(Color.FromArgb(64, 208, 163)),
                BorderThickness = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.SizeAll,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid sampleGrid = new Grid();
            StackPanel body = new StackPanel();
            previewTitle = Text("OVERLAY PREVIEW", Color.FromArgb(64, 208, 163), 18, true);
            previewSubtitle = Text("DRAG TO POSITION", Color.FromArgb(167, 176, 189), 12, true);
            body.Children.Add(previewTitle);
            body.Children.Add(previewSubtitle);
            sampleGrid.Children.Add(body);
            // Corner handle inside the preview; its own mouse handlers mark events handled, so a
            // press on it starts a resize rather than a drag.
            resizeHandle = new Border
            {
                Width = 18,
                Height = 18,
                Background = ToBrush(Color.FromArgb(64, 208, 163)),
                BorderBrush = ToBrush(Color.FromArgb(8, 12, 18)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = System.Windows.Input.Cursors.SizeNWSE,
                ToolTip = "Drag to resize"
            };
            sampleGrid.Children.Add(resizeHandle);
            sample.Child = sampleGrid;
            sample.MouseLeftButtonDown += SampleMouseDown;
            sample.MouseMove += SampleMouseMove;
            sample.MouseLeftButtonUp += SampleMouseUp;
            resizeHandle.MouseLeftButtonDown += ResizeMouseDown;
            resizeHandle.MouseMove += ResizeMouseMove;
            resizeHandle.MouseLeftButtonUp += ResizeMouseUp;
            panel.Children.Add(sample);
            // Gives the preview its initial size and places it at the clamped initial center.
            ApplySampleScale(SelectedLocation);
        }

        private void SaveAndClose()
        {
            // Dragging updates only the Margin, so the center is recomputed from it here before it
            // is reported.
            SelectedLocation = CurrentCenter();
            SelectedScalePercent = ClientConfig.ClampOverlayScale(SelectedScalePercent);
            DialogResult = true;
            Close();
        }

        private void CancelAndClose()
        {
            DialogResult = false;
            Close();
        }

        private void SampleMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (resizing)
                return;
            dragging = true;
            // Both the grab point and the later pointer positions are in device-independent units.
            dragOffset = e.GetPosition(sample);
            // Capture keeps move and up events coming when the pointer leaves the preview.
            sample.CaptureMouse();
        }

        private void SampleMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!dragging)
                return;
            System.Windows.Point parent = e.GetPosition((UIElement)Content);
            double left = parent.X - dragOffset.X;
            double top = parent.Y - dragOffset.Y;
            // Keeps the preview inside the window. If the preview is wider than the window, Clamp
            // returns the midpoint, which centers it.
            left = Clamp(left, 0, ActualWidth - SampleWidth());
            top = Clamp(top, 0, ActualHeight - SampleHeight());
            sample.Margin = new Thickness(left, top, 0, 0);
        }

        private void SampleMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            sample.ReleaseMouseCapture();
        }

        private void ResizeMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            resizing = true;
            dragging = false;
            // The starting point and scale are kept, so each move computes the scale from the
            // press point and does not add up increments.
            resizeStartPoint = e.GetPosition((UIElement)Content);
            resizeStartScale = SelectedScalePercent;
            resizeHandle.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!resizing)
                return;
            System.Windows.Point point = e.GetPosition((UIElement)Content);
            // The larger of the horizontal and vertical movement counts, so dragging either right
            // or down grows the preview.
            double delta = Math.Max(point.X - resizeStartPoint.X, point.Y - resizeStartPoint.Y);
            // Every 2 units of movement change the scale by 1 percent; e.g. 100% dragged 40 units
            // down-right gives SetScale(120).
            SetScale(resizeStartScale + (int)Math.Round(delta / 2.0), true);
            e.Handled = true;
        }

        private void ResizeMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!resizing)
                return;
            resizing = false;
            resizeHandle.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Reports the clamped value unchanged when it already equals the current scale; only the
        /// label is refreshed. This is also what ends the loop when setting the slider value raises
        /// ValueChanged again.
        /// </summary>
        private void SetScale(int value, bool syncSlider)
        {
            int clamped = ClientConfig.ClampOverlayScale(value);
            if (clamped == SelectedScalePercent)
            {
                UpdateScaleLabel();
                return;
            }
            // The center is read at the old size, before the scale changes, so the preview grows
            // or shrinks around a fixed point.
            Point center = CurrentCenter();
            SelectedScalePercent = clamped;
            // The 0.1 tolerance avoids writing a value the slider already shows.
            if (syncSlider && scaleSlider != null && Math.Abs(scaleSlider.Value - clamped) > 0.1)
                scaleSlider.Value = clamped;
            ApplySampleScale(center);
        }

        /// <summary>
        /// Recomputes the sizes from the scale and places the preview so its center lands on the
        /// given point after clamping. Fonts and the handle have minimum sizes, so they stay
        /// legible at small scales.
        /// </summary>
        private void ApplySampleScale(Point center)
        {
            double scale = SelectedScalePercent / 100.0;
            sample.Width = BaseWidth * scale;
            sample.Height = BaseHeight * scale;
            sample.Padding = new Thickness(18 * scale, 16 * scale, 18 * scale, 14 * scale);
            previewTitle.FontSize = Math.Max(9, 18 * scale);
            previewSubtitle.FontSize = Math.Max(8, 12 * scale);
            resizeHandle.Width = Math.Max(14, 18 * scale);
            resizeHandle.Height = Math.Max(14, 18 * scale);
            sample.Margin = CenterToMargin(ClampCenter(center, SelectedScalePercent), SelectedScalePercent);
            UpdateScaleLabel();
        }

        private void UpdateScaleLabel()
        {
            if (scaleLabel != null)
                scaleLabel.Text = "Scale " + SelectedScalePercent + "%";
        }

        private void PlaceOnTargetScreen()
        {
            try
            {
                // The handle is zero before SourceInitialized; the method then does nothing.
                IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                    return;
                MoveWindow(
                    handle,
                    workingArea.Left,
                    workingArea.Top,
                    workingArea.Width,
                    workingArea.Height,
                    true);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Reads the window's real pixels-per-unit ratio; non-positive values or errors leave the
        /// earlier factors in place.
        /// </summary>
        private void RefreshDpiScale()
        {
            try
            {
                PresentationSource source = PresentationSource.FromVisual(this);
                if (source != null && source.CompositionTarget != null)
                {
                    double x = source.CompositionTarget.TransformToDevice.M11;
                    double y = source.CompositionTarget.TransformToDevice.M22;
                    if (x > 0) dpiScaleX = x;
                    if (y > 0) dpiScaleY = y;
                }
            }
            catch
            {
            }
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // The center is taken while the old factors still apply, so the same screen point can
            // be restored under the new ones.
            Point center = CurrentCenter();
            if (newDpi.DpiScaleX > 0)
                dpiScaleX = newDpi.DpiScaleX;
            if (newDpi.DpiScaleY > 0)
                dpiScaleY = newDpi.DpiScaleY;
            // Re-placement and re-layout are queued at Loaded priority, so they run after WPF has
            // handled the DPI change.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                PlaceOnTargetScreen();
                ApplySampleScale(center);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Converts the Margin to a screen center in pixels, e.g. area Left 1920, Margin.Left 100,
        /// width 440 and factor 1.5 give 1920 + (100 + 220) × 1.5 = 2400. A null preview counts as
        /// margin 0.
        /// </summary>
        private Point CurrentCenter()
        {
            double left = sample == null ? 0 : sample.Margin.Left;
            double top = sample == null ? 0 : sample.Margin.Top;
            int x = (int)Math.Round(workingArea.Left + ((left + (SampleWidth() / 2.0)) * dpiScaleX));
            int y = (int)Math.Round(workingArea.Top + ((top + (SampleHeight() / 2.0)) * dpiScaleY));
            return ClampCenter(new Point(x, y), SelectedScalePercent);
        }

        /// <summary>
        /// Inverse of CurrentCenter: with the same numbers, (2400 − 1920) / 1.5 − 220 = 100. The
        /// margin is clamped to [0, parent − size], with the upper bound floored at 0.
        /// </summary>
        private Thickness CenterToMargin(Point center, int scalePercent)
        {
            double width = BaseWidth * (ClientConfig.ClampOverlayScale(scalePercent) / 100.0);
            double height = BaseHeight * (ClientConfig.ClampOverlayScale(scalePercent) / 100.0);
            double parentWidth = workingArea.Width / dpiScaleX;
            double parentHeight = workingArea.Height / dpiScaleY;
            double left = Clamp(((center.X - workingArea.Left) / dpiScaleX) - (width / 2.0), 0, Math.Max(0, parentWidth - width));
            double top = Clamp(((center.Y - workingArea.Top) / dpiScaleY) - (height / 2.0), 0, Math.Max(0, parentHeight - height));
            return new Thickness(left, top, 0, 0);
        }

        /// <summary>
        /// Keeps half the overlay's pixel size between the center and each edge; e.g. area 0–1920
        /// and width 440 at factor 1 allow x from 220 to 1700.
        /// </summary>
        private Point ClampCenter(Point location, int scalePercent)
        {
            double width = BaseWidth * (ClientConfig.ClampOverlayScale(scalePercent) / 100.0) * dpiScaleX;
            double height = BaseHeight * (ClientConfig.ClampOverlayScale(scalePercent) / 100.0) * dpiScaleY;
            int x = (int)Math.Round(Clamp(location.X, workingArea.Left + (width / 2.0), workingArea.Right - (width / 2.0)));
            int y = (int)Math.Round(Clamp(location.Y, workingArea.Top + (height / 2.0), workingArea.Bottom - (height / 2.0)));
            return new Point(x, y);
        }

        /// <summary>
        /// Falls back to the computed size when Width is unset (NaN is not &gt; 0) or the preview
        /// does not exist yet.
        /// </summary>
        private double SampleWidth()
        {
            return sample != null && sample.Width > 0 ? sample.Width : BaseWidth * (SelectedScalePercent / 100.0);
        }

        private double SampleHeight()
        {
            return sample != null && sample.Height > 0 ? sample.Height : BaseHeight * (SelectedScalePercent / 100.0);
        }

        /// <summary>
        /// When the range is inverted (the item is larger than the space), the midpoint is
        /// returned, which centers the item.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min)
                return (min + max) / 2.0;
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// primary picks the accent colors for the Save button; the other style is the neutral one
        /// used for Cancel.
        /// </summary>
        private static Button Button(string value, bool primary)
        {
            return new Button
            {
                Content = value,
                Width = 94,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0),
                Background = primary ? ToBrush(Color.FromArgb(64, 208, 163)) : ToBrush(Color.FromArgb(24, 34, 45)),
                Foreground = primary ? ToBrush(Color.FromArgb(8, 12, 18)) : ToBrush(Color.FromArgb(238, 242, 246)),
                BorderBrush = primary ? ToBrush(Color.FromArgb(64, 208, 163)) : ToBrush(Color.FromArgb(50, 67, 82)),
                BorderThickness = new Thickness(1),
                FontFamily = new System.Windows.Media.FontFamily("Bahnschrift SemiBold"),
                FontWeight = FontWeights.Bold
            };
        }

        private static TextBlock Text(string value, Color color, double size, bool bold)
        {
            return new TextBlock
            {
                Text = value ?? "",
                Foreground = ToBrush(color),
                FontFamily = new System.Windows.Media.FontFamily(bold ? "Bahnschrift SemiBold" : "Segoe UI"),
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Converts a System.Drawing color to a WPF brush. Freezing makes it immutable, so the same
        /// brush can be shared between elements.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush ToBrush(Color color)
        {
            System.Windows.Media.SolidColorBrush brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }
    }
}
