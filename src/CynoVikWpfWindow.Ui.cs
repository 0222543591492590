using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // Wording, languages, theme styling and the small UI-thread helpers the whole window uses.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private string L(string key)
        {
            return ClientLanguage.Text(config == null ? "en" : config.LanguageCode, key);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it, so a worker's next step sees what
        /// the action changed. Nothing runs once the window is closing.
        /// </summary>
        private void UiInvoke(Action action)
        {
            if (action == null || closing) return;
            Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Marks the config dirty and restarts the short save timer, so a burst of changes is
        /// written once. FlushConfigSave writes anything still pending on close.
        /// </summary>
        private void SaveConfigSoon()
        {
            configSavePending = true;
            if (configSaveTimer == null) { FlushConfigSave(); return; }
            configSaveTimer.Stop();
            configSaveTimer.Start();
        }

        private void PopulateLanguageCombo()
        {
            languageCombo.Items.Clear();
            languageCombo.Items.Add(new LanguageOption("en", "🇬🇧", "English"));
            languageCombo.Items.Add(new LanguageOption("fr", "🇫🇷", "Français"));
            languageCombo.Items.Add(new LanguageOption("es", "🇪🇸", "Español"));
            languageCombo.Items.Add(new LanguageOption("de", "🇩🇪", "Deutsch"));
            SelectLanguageCombo();
        }

        private void SelectLanguageCombo()
        {
            if (languageCombo == null) return;
            string code = ClientLanguage.Normalize(config.LanguageCode);
            for (int i = 0; i < languageCombo.Items.Count; i++)
            {
                LanguageOption option = languageCombo.Items[i] as LanguageOption;
                if (option != null && option.Code == code) { languageCombo.SelectedIndex = i; return; }
            }
        }

        private void ApplyLanguageToRegisteredElements()
        {
            foreach (FrameworkElement element in localizedElements) ApplyLocalizedText(element);
        }

        /// <summary>
        /// Also reaches localized elements in the tree that were never registered.
        /// </summary>
        private void ApplyLanguageToTree(DependencyObject root)
        {
            if (root == null) return;
            FrameworkElement element = root as FrameworkElement;
            if (element != null) ApplyLocalizedText(element);
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject childObject = child as DependencyObject;
                if (childObject != null) ApplyLanguageToTree(childObject);
            }
        }

        /// <summary>
        /// The key is read back from the Uid that MarkLocalized wrote. Text shown in capitals, as
        /// section titles are, stays in capitals in the new language.
        /// </summary>
        private void ApplyLocalizedText(FrameworkElement element)
        {
            string uid = element.Uid ?? "";
            if (!uid.StartsWith(LocalizationPrefix, StringComparison.Ordinal)) return;
            string value = L(uid.Substring(LocalizationPrefix.Length));
            TextBlock block = element as TextBlock;
            if (block != null)
            {
                string current = block.Text ?? "";
                block.Text = current.Length > 0 && current == current.ToUpperInvariant() ? value.ToUpperInvariant() : value;
                return;
            }
            ContentControl control = element as ContentControl;
            if (control != null && (control.Content == null || control.Content is string)) control.Content = value;
        }

        /// <summary>
        /// Texts built from a template and a value, which the key lookup above cannot redo.
        /// </summary>
        private void RefreshDynamicLanguageLabels()
        {
            if (languageCombo != null) languageCombo.ToolTip = L("Language");
            UpdatePttReleaseDelayUi();
            if (overlayScaleText != null) overlayScaleText.Text = ClientLanguage.Format(config.LanguageCode, "OverlaySize", config.OverlayScalePercent);
            UpdateMicMonitorButton();
            UpdateConnectedOperatorsCount();
            UpdateAcarsPanelText();
            RefreshSettingsLabels();
        }

        /// <summary>
        /// The built-in emblem (the orbit rings of the earlier client's banner), used when the
        /// active theme brings no logo of its own.
        /// </summary>
        private ImageSource LoadDefaultLogoSource()
        {
            Point center = new Point(40, 40);
            Pen ring = new Pen(ToBrush(Color.FromArgb(190, 64, 208, 163)), 2);
            DrawingGroup emblem = new DrawingGroup();
            emblem.Children.Add(new GeometryDrawing(null, new Pen(ToBrush(Color.FromArgb(60, 64, 208, 163)), 10), new EllipseGeometry(center, 28, 28)));
            emblem.Children.Add(new GeometryDrawing(null, ring, new EllipseGeometry(center, 36, 18)));
            emblem.Children.Add(new GeometryDrawing(null, ring, new EllipseGeometry(center, 22, 34)));
            emblem.Children.Add(new GeometryDrawing(ToBrush(Color.FromArgb(64, 208, 163)), null, new EllipseGeometry(center, 13, 13)));
            emblem.Children.Add(new GeometryDrawing(ToBrush(Color.FromArgb(238, 242, 246)), null, new EllipseGeometry(center, 4, 4)));
            DrawingImage image = new DrawingImage(emblem);
            image.Freeze();
            return image;
        }

        private void SetThemeLogo(Image image, ImageSource source, double maxWidth, double height)
        {
            if (image == null) return;
            image.Source = source;
            image.MaxWidth = maxWidth;
            image.Height = height;
            image.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A theme with a button glow lights its buttons in the accent colour, primary buttons
        /// more strongly; without one the buttons are flat.
        /// </summary>
        private void ApplyButtonGlow(Button button, bool primary)
        {
            if (button == null) return;
            string glow = activeTheme == null ? "" : (activeTheme.ButtonGlow ?? "");
            if (glow.Length == 0 || string.Equals(glow, "none", StringComparison.OrdinalIgnoreCase)) { button.Effect = null; return; }
            button.Effect = new DropShadowEffect { Color = ToBrush(accent).Color, BlurRadius = primary ? 16 : 8, ShadowDepth = 0, Opacity = primary ? 0.8 : 0.45 };
        }

        /// <summary>
        /// Restyles the elements tagged with a theme role ("panel", "panelSoft", "muted",
        /// "primary", "secondary") after the colours changed; "fixed" and untagged elements keep
        /// their own colours.
        /// </summary>
        private void UpdateVisualTree(DependencyObject root)
        {
            if (root == null) return;
            FrameworkElement element = root as FrameworkElement;
            string role = element == null ? null : element.Tag as string;
            Border box = root as Border;
            Button button = root as Button;
            TextBlock block = root as TextBlock;
            if (box != null && role == "panel") { box.Background = ThemeBackgroundOr(ToBrush(panel)); box.BorderBrush = ToBrush(border); }
            else if (box != null && role == "panelSoft") { box.Background = ToBrush(panelSoft); box.BorderBrush = ToBrush(border); }
            else if (block != null && role == "muted") block.Foreground = ToBrush(muted);
            else if (button != null && (role == "primary" || role == "secondary")) { SetTabButtonState(button, role == "primary"); ApplyButtonGlow(button, role == "primary"); }
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject childObject = child as DependencyObject;
                if (childObject != null) UpdateVisualTree(childObject);
            }
        }

        /// <summary>
        /// A theme's main screen effect plays behind the login and server screens, not over the
        /// network console.
        /// </summary>
        private void UpdateThemeEffectVisibility()
        {
            if (themeEffectCanvas == null) return;
            bool show = !string.IsNullOrEmpty(activeTheme.MainScreenEffect) && (networkPanel == null || networkPanel.Visibility != Visibility.Visible);
            themeEffectCanvas.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string DescribeLaunchTarget(UriLaunchIntent intent)
        {
            string guild = string.IsNullOrEmpty(intent.GuildName) ? intent.GuildId : intent.GuildName;
            if (intent.OrgLink) return intent.OrgLinkNetName + " with " + guild;
            if (string.Equals(intent.Action, "select:guild", StringComparison.OrdinalIgnoreCase)) return "select " + guild;
            return "join " + guild;
        }
    }
}
