/*
 * Builds the controls and small helper types for a dark-themed WPF window. Factory methods create
 * buttons, rows, combo boxes, text fields, sliders and check boxes, colored from the window's
 * shared color fields (text, border, panelSoft, muted, accent). ToBrush turns System.Drawing
 * colors into frozen WPF brushes. Two section builders each wrap a stack in a PanelBox, add a
 * matching nav button and record both in shared collections. The three request classes make
 * CynoVikApi calls inside Run and hand the outcome to the UI with PostToUi. A link request stores
 * the new window.linkId and starts linkTimer; a poll result is applied only while its pollLinkId
 * still matches window.linkId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Like the other ...L variants, this resolves the key through L for the initial text, then
        /// returns whatever MarkLocalized returns for the control and key.
        /// </summary>
        private Button CompactButtonL(string key, bool primary, double width, double height)
        {
            var button = CompactButton(L(key), primary, width, height);
            return MarkLocalized(button, key);
        }

        /// <summary>
        /// A fixed 180x38 size and a 12-unit right margin keep tabs the same size in a row, with
        /// equal gaps between them.
        /// </summary>
        private Button TabButton(string value)
        {
            Button button = UiButton(value, false);
            button.Width = 180; button.Height = 38; button.Margin = new Thickness(0,0,12,0);
            return button;
        }

        private Button TabButtonL(string key)
        {
            var button = TabButton(L(key));
            return MarkLocalized(button, key);
        }

        /// <summary>
        /// The button's own width, minimum width and margin are cleared and it is stretched, so it
        /// fills exactly the host's fixed width (a 240 host gives a 240-wide button). A null button
        /// gives an empty host that still takes up that width.
        /// </summary>
        private Grid CenteredButtonHost(Button button, double width, Thickness margin)
        {
            Grid host = new Grid { Width=width, HorizontalAlignment=HorizontalAlignment.Center, Margin=margin };
            if (button != null)
            {
                button.Width=double.NaN; button.MinWidth=0; button.HorizontalAlignment=HorizontalAlignment.Stretch; button.Margin=new Thickness(0);
                host.Children.Add(button);
            }
            return host;
        }

        /// <summary>
        /// Each button gets one star column, so all columns are equal: width 300 with three buttons
        /// gives 100 per column. Inner edges get a 6-unit margin and outer edges none. Neighbors
        /// are therefore 12 apart, and the middle one of three is drawn 88 wide.
        /// </summary>
        private Grid EqualButtonRow(double width, params Button[] buttons)
        {
            Grid row = new Grid { Width=width, HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,4,0,4) };
            // With no buttons the row has no columns, but it keeps its width and margin.
            if (buttons==null || buttons.Length==0) return row;
            for (int i=0;i<buttons.Length;i++) row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1, GridUnitType.Star) });
            for (int i=0;i<buttons.Length;i++)
            {
                // A null entry is skipped, but its column stays, so the slot is left blank and the
                // other buttons keep their positions.
                Button button=buttons[i]; if (button==null) continue;
                button.Width=double.NaN; button.MinWidth=0; button.HorizontalAlignment=HorizontalAlignment.Stretch;
                button.Margin=new Thickness(i==0 ? 0 : 6,0,i==buttons.Length-1 ? 0 : 6,0);
                Grid.SetColumn(button,i); row.Children.Add(button);
            }
            return row;
        }

        /// <summary>
        /// The row width is taken from the combo before its width is reset further down. A combo
        /// set to 400 keeps a 400 row, while an unset (NaN) or non-positive width falls back to
        /// 330. With a side button, a 6-unit gap and a 34-unit column are subtracted, leaving the
        /// combo 360 of 400.
        /// </summary>
        private Grid AudioPickerRow(ComboBox combo, Button sideButton)
        {
            double width=330;
            if (combo!=null && !double.IsNaN(combo.Width) && combo.Width>0) width=combo.Width;
            Grid row = new Grid { Width=width, HorizontalAlignment=HorizontalAlignment.Left, Margin=new Thickness(0,0,8,8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1, GridUnitType.Star) });
            // The side-button columns exist only when a side button is given, so a lone combo
            // spans the full row.
            if (sideButton!=null) { row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(6) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(34) }); }
            // The combo's width is set to NaN and it is stretched, so it fills the star column
            // instead of keeping the fixed width read above.
            if (combo!=null) { combo.Width=double.NaN; combo.Margin=new Thickness(0); combo.HorizontalAlignment=HorizontalAlignment.Stretch; combo.VerticalAlignment=VerticalAlignment.Top; Grid.SetColumn(combo,0); row.Children.Add(combo); }
            if (sideButton!=null)
            {
                sideButton.Margin=new Thickness(0); sideButton.VerticalAlignment=VerticalAlignment.Top; sideButton.HorizontalAlignment=HorizontalAlignment.Stretch;
                sideButton.HorizontalContentAlignment=HorizontalAlignment.Center; sideButton.VerticalContentAlignment=VerticalAlignment.Center;
                // Column 2 skips the 6-unit spacer column at index 1.
                Grid.SetColumn(sideButton,2); row.Children.Add(sideButton);
            }
            return row;
        }

        private WrapPanel ButtonRow(params Button[] buttons)
        {
            // A WrapPanel moves buttons to a new line when the available width runs out, instead
            // of clipping them.
            WrapPanel panel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            foreach (Button button in buttons) panel.Children.Add(button);
            return panel;
        }

        /// <summary>
        /// Both dark colors are fixed here and passed on to both the combo style and the item
        /// style, so the closed box, the hover state and the drop-down list match.
        /// </summary>
        private ComboBox Combo(double width)
        {
            Color comboBlue = Drawing.Color.FromArgb(255, 13, 29, 45);
            Color comboHover = Drawing.Color.FromArgb(255, 20, 48, 72);
            ComboBox combo = new ComboBox { Width=width, MinHeight=30, Margin=new Thickness(0,0,8,8), HorizontalAlignment=HorizontalAlignment.Left, Background=ToBrush(comboBlue), Foreground=ToBrush(text), BorderBrush=ToBrush(border), BorderThickness=new Thickness(1), FontWeight=FontWeights.Bold, IsTextSearchEnabled=true };
            combo.Style = DarkComboBoxStyle(comboBlue, comboHover);
            combo.ItemContainerStyle = DarkComboBoxItemStyle(comboBlue, comboHover);
            // These system brush keys are overridden in the combo's own resources. Any element
            // inside it that looks up these keys then resolves the dark colors, not the OS
            // defaults.
            combo.Resources[SystemColors.WindowBrushKey] = ToBrush(comboBlue);
            combo.Resources[SystemColors.ControlBrushKey] = ToBrush(comboBlue);
            combo.Resources[SystemColors.HighlightBrushKey] = ToBrush(comboHover);
            combo.Resources[SystemColors.HighlightTextBrushKey] = ToBrush(text);
            return combo;
        }

        private Style DarkComboBoxStyle(Color comboBlue, Color comboHover)
        {
            // The colors are spliced into the XAML text as #AARRGGBB strings.
            // OverridesDefaultStyle drops the theme template, so this template alone defines the
            // look. The toggle's IsChecked is bound two-way to IsDropDownOpen, so a press opens
            // and closes the list. PART_Popup is the part name ComboBox looks for. The content's
            // 28-unit right margin clears the 8-unit arrow and its 9-unit margin.
            string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ComboBox}'>
  <Setter Property='SnapsToDevicePixels' Value='True'/>
  <Setter Property='OverridesDefaultStyle' Value='True'/>
  <Setter Property='ScrollViewer.HorizontalScrollBarVisibility' Value='Auto'/>
  <Setter Property='ScrollViewer.VerticalScrollBarVisibility' Value='Auto'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='{x:Type ComboBox}'>
        <Grid>
          <ToggleButton x:Name='ToggleButton'
                        Focusable='False'
                        ClickMode='Press'
                        Background='" + ColorHex(comboBlue) + @"'
                        BorderBrush='" + ColorHex(border) + @"'
                        BorderThickness='1'
                        IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
            <ToggleButton.Template>
              <ControlTemplate TargetType='{x:Type ToggleButton}'>
                <Border x:Name='ToggleBorder'
                        Background='{TemplateBinding Background}'
                        BorderBrush='{TemplateBinding BorderBrush}'
                        BorderThickness='{TemplateBinding BorderThickness}'>
                  <Grid>
                    <Path HorizontalAlignment='Right'
                          VerticalAlignment='Center'
                          Margin='0,0,9,0'
                          Fill='" + ColorHex(text) + @"'
                          Data='M 0 0 L 4 4 L 8 0 Z'/>
                  </Grid>
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property='IsMouseOver' Value='True'>
                    <Setter TargetName='ToggleBorder' Property='Background' Value='" + ColorHex(comboHover) + @"'/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </ToggleButton.Template>
          </ToggleButton>
          <ContentPresenter x:Name='ContentSite'
                            IsHitTestVisible='False'
                            Content='{TemplateBinding SelectionBoxItem}'
                            ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                            ContentStringFormat='{TemplateBinding SelectionBoxItemStringFormat}'
                            Margin='8,3,28,3'
                            VerticalAlignment='Center'
                            HorizontalAlignment='Left'
                            TextElement.Foreground='" + ColorHex(text) + @"'
                            TextElement.FontWeight='Bold'/>
          <Popup x:Name='PART_Popup'
                 Placement='Bottom'
                 IsOpen='{TemplateBinding IsDropDownOpen}'
                 AllowsTransparency='True'
                 Focusable='False'
                 PopupAnimation='Slide'>
            <Grid MinWidth='{TemplateBinding ActualWidth}' MaxHeight='280'>
              <Border Background='" + ColorHex(comboBlue) + @"'
                      BorderBrush='" + ColorHex(border) + @"'
                      BorderThickness='1'/>
              <ScrollViewer SnapsToDevicePixels='True'>
                <ItemsPresenter/>
              </ScrollViewer>
            </Grid>
          </Popup>
        </Grid>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            // Each call parses a new Style. The colors are fixed as text at parse time, so later
            // changes to the window's color fields do not reach styles already built.
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Highlighted and selected items both use the hover color. The item presenter sets its
        /// text color directly, just as the combo's content site does.
        /// </summary>
        private Style DarkComboBoxItemStyle(Color comboBlue, Color comboHover)
        {
            string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ComboBoxItem}'>
  <Setter Property='SnapsToDevicePixels' Value='True'/>
  <Setter Property='OverridesDefaultStyle' Value='True'/>
  <Setter Property='Background' Value='" + ColorHex(comboBlue) + @"'/>
  <Setter Property='Foreground' Value='" + ColorHex(text) + @"'/>
  <Setter Property='FontWeight' Value='Bold'/>
  <Setter Property='Padding' Value='8,5,8,5'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='{x:Type ComboBoxItem}'>
        <Border x:Name='ItemBorder'
                Background='{TemplateBinding Background}'
                Padding='{TemplateBinding Padding}'>
          <ContentPresenter TextElement.Foreground='" + ColorHex(text) + @"'
                            TextElement.FontWeight='Bold'/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsHighlighted' Value='True'>
            <Setter TargetName='ItemBorder' Property='Background' Value='" + ColorHex(comboHover) + @"'/>
          </Trigger>
          <Trigger Property='IsSelected' Value='True'>
            <Setter TargetName='ItemBorder' Property='Background' Value='" + ColorHex(comboHover) + @"'/>
          </Trigger>
          <Trigger Property='IsEnabled' Value='False'>
            <Setter Property='Foreground' Value='" + ColorHex(muted) + @"'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>";
            return (Style)XamlReader.Parse(xaml);
        }

        private static string ColorHex(Color color)
        {
            // Alpha comes first, then each channel as two uppercase hex digits: A=255, R=13, G=29,
            // B=45 gives "#FF0D1D2D", which XAML reads as an ARGB color.
            return "#" + color.A.ToString("X2") + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private TextBox TextField(string value, double width)
        {
            return new TextBox { Text=value, Width=width, MinHeight=30, Margin=new Thickness(0,0,8,8), HorizontalAlignment=HorizontalAlignment.Left, Background=ToBrush(panelSoft), Foreground=ToBrush(text), BorderBrush=ToBrush(border), BorderThickness=new Thickness(1), Padding=new Thickness(8,4,8,4) };
        }

        private Slider Slider(int minimum, int maximum, int value)
        {
            // The starting value is clamped into the slider's range: with 0 to 100, a value of 150
            // starts at 100 and -5 starts at 0. Snapping is off, so TickFrequency 10 only spaces
            // the tick marks and the value stays continuous.
            return new Slider { Minimum=minimum, Maximum=maximum, Value=Math.Max(minimum, Math.Min(maximum, value)), Margin=new Thickness(0,0,8,8), TickFrequency=10, IsSnapToTickEnabled=false };
        }

        private CheckBox Check(string value, bool isChecked)
        {
            return new CheckBox { Content=value, IsChecked=isChecked, Foreground=ToBrush(text), Margin=new Thickness(0,6,0,10), FontWeight=FontWeights.Bold };
        }

        private CheckBox CheckL(string key, bool isChecked)
        {
            var check = Check(L(key), isChecked);
            return MarkLocalized(check, key);
        }

        private FrameworkElement WindowDotButton(Color color, RoutedEventHandler click, string tooltip)
        {
            // The dot cannot take focus, so clicking it leaves keyboard focus where it was.
            // Background and border share one color and the border thickness is 0, so it draws as
            // a plain 18x18 square.
            Button button = new Button { Width=18, Height=18, Margin=new Thickness(0,0,16,0), Padding=new Thickness(0), Background=ToBrush(color), BorderBrush=ToBrush(color), BorderThickness=new Thickness(0), ToolTip=tooltip, Cursor=Cursors.Hand, Focusable=false, Tag="fixed" };
            button.Click += click;
            return button;
        }

        private static SolidColorBrush ToBrush(Color color)
        {
            // The source alpha is kept. Freezing makes the brush immutable, so it can be shared
            // and used from any thread.
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B)); brush.Freeze(); return brush;
        }

        /// <summary>
        /// The color's own alpha is ignored and replaced with the clamped opacity. For example, 0.5
        /// gives Math.Round(127.5), which is 128 under round-half-to-even, and 1.4 is clamped to
        /// 255.
        /// </summary>
        private static SolidColorBrush ToBrush(Color color, double opacity)
        {
            opacity = Math.Max(0, Math.Min(1, opacity));
            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * opacity), color.R, color.G, color.B)); brush.Freeze(); return brush;
        }

        /// <summary>
        /// Each channel is interpolated linearly and then truncated by the int cast: R from 0 to
        /// 255 at 0.5 gives 127. Clamping the amount keeps every channel within 0 to 255, which
        /// Color.FromArgb requires. The three-argument FromArgb makes the result fully opaque,
        /// whatever the inputs' alpha.
        /// </summary>
        private static Color BlendColor(Color from, Color to, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            int red = (int)(from.R + (to.R - from.R) * amount);
            int green = (int)(from.G + (to.G - from.G) * amount);
            int blue = (int)(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(red, green, blue);
        }

        private static Color ContrastText(Color color)
        {
            // The weights add up to 1000, so the integer luminance stays in 0 to 255. Above 145
            // the near-black text color is chosen, otherwise near-white. White scores 255 and gets
            // dark text; (13,29,45) scores 26040/1000 = 26 and gets light text.
            int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
            return luminance > 145 ? Color.FromArgb(8, 12, 16) : Color.FromArgb(245, 247, 250);
        }

        /// <summary>
        /// Every string field starts non-empty-safe as "" (OrgLinkNetName as "Org Link"), so
        /// readers can test Length without null checks.
        /// </summary>
        private sealed class UriLaunchIntent
        {
            public bool OrgLink;
            public string Action = "";
            public string GuildId = "";
            public string GuildName = "";
            public string ShardUrl = "";
            public string OrgLinkNetUid = "";
            public string OrgLinkNetName = "Org Link";
        }
        /// <summary>
        /// A null display stands for the primary screen, with an empty DeviceName and the primary
        /// screen's working area. ToString supplies the text shown when an instance is displayed as
        /// an item with no template.
        /// </summary>
        private sealed class OverlayScreenOption { public DisplayInfo Display; public string DeviceName; public Drawing.Rectangle WorkingArea; public OverlayScreenOption(DisplayInfo display){Display=display; DeviceName=display==null?"":display.DeviceName; WorkingArea=display==null?Forms.Screen.PrimaryScreen.WorkingArea:display.WorkingArea;} public override string ToString(){return Display==null?"Primary display":Display.Label();}}
        private sealed class OverlayPositionOption { public string Code; public string Label; public OverlayPositionOption(string code,string label){Code=code;Label=label;} public override string ToString(){return Label;}}
        /// <summary>
        /// The code is normalized on construction, and a null flag or name becomes "". Trim removes
        /// the leading space when there is no flag: "" plus "English" shows as "English".
        /// </summary>
        private sealed class LanguageOption { public string Code,Flag,Name; public LanguageOption(string code,string flag,string name){Code=ClientLanguage.Normalize(code);Flag=flag ?? "";Name=name ?? "";} public override string ToString(){return (Flag+" "+Name).Trim();}}

        /// <summary>
        /// Both resizing and moving go through SaveWindowBoundsSoon instead of saving bounds here.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            SaveWindowBoundsSoon();
        }

        private void OnWindowMoved(object sender, EventArgs e)
        {
            SaveWindowBoundsSoon();
        }

        private sealed class ThemePetal
        {
            /// <summary>
            /// Holds one petal's visual, its three transforms and its numeric motion values
            /// (position, drift, speed, fall acceleration, rotation, phase and size) as plain
            /// mutable fields.
            /// </summary>
            public Canvas Visual; public List<Path> Petals; public TranslateTransform Translate; public RotateTransform Rotate; public ScaleTransform Scale; public double X; public double Y; public double Drift; public double Speed; public double FallAcceleration; public double Rotation; public double RotationSpeed; public double Phase; public double PhaseSpeed; public double Size;
        }
        private sealed class ReceiveOverlayEntry { public string GuildId; public int NetId; public string SenderId; public string Name; public string Channel; public DateTime LastSeen; public DateTime ExpiresAt; }

        private sealed class WindowHandleHolder
        {
            public nint windowHandle;
            /// <summary>
            /// Both read methods return the current value of the same windowHandle field.
            /// </summary>
            public nint ReadHandle()
            {
                return windowHandle;
            }
            public nint ReadHandleAgain()
            {
                return windowHandle;
            }
        }

        private sealed class ShardControlsSectionBuilder
        {
            public StackPanel navStack;
            public CynoVikWpfWindow window;
            /// <summary>
            /// navStack and window must be set before this is called. The panel is stored under
            /// sectionId, so a repeated id replaces the earlier panel but still adds another
            /// button. The index is read before the button is added, so the first button gets a
            /// 12-unit top margin and later ones 8. The Tag holds the section id, and a click
            /// passes that id to SelectShardControlsSection.
            /// </summary>
            public void AddSection(string sectionId, string titleKey, StackPanel stack)
            {
                Border panelBorder = window.PanelBox();
                panelBorder.Margin = new Thickness(0, 0, 10, 0);
                panelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
                stack.HorizontalAlignment = HorizontalAlignment.Left;
                stack.MaxWidth = 720;
                panelBorder.Child = stack;
                window.shardControlsSectionPanels[sectionId] = panelBorder;
                int index = window.shardControlsSectionButtons.Count;
                Button button = window.UiButtonL(titleKey, false);
                button.Tag = sectionId;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, index == 0 ? 12 : 8, 0, 0);
                string capturedId = sectionId;
                button.Click += (s, e) => window.SelectShardControlsSection(capturedId);
                window.shardControlsSectionButtons.Add(button);
                navStack.Children.Add(button);
            }
        }

        private sealed class SettingsSectionBuilder
        {
            public StackPanel navStack;
            public List<Button> sectionButtons;
            public List<Border> sectionPanels;
            public ContentControl contentHost;
            public Action<int> selectSection;
            public CynoVikWpfWindow window;
            public int selectedIndex;
            /// <summary>
            /// Every button is restyled: the active one gets an accent background with the panel
            /// color as text, and the others get the soft panel look. The panel is looked up only
            /// after the loop, so an index outside sectionPanels throws from the list indexer,
            /// after the buttons have already been restyled.
            /// </summary>
            public void SelectSection(int selectedIndex)
            {
                this.selectedIndex = selectedIndex;
                for (int i = 0; i < sectionButtons.Count; i++)
                {
                    bool active = i == selectedIndex;
                    sectionButtons[i].Background = ToBrush(active ? window.accent : window.panelSoft);
                    sectionButtons[i].Foreground = ToBrush(active ? window.panel : window.text);
                    sectionButtons[i].BorderBrush = ToBrush(active ? window.accent : window.border);
                }
                contentHost.Content = sectionPanels[selectedIndex];
            }
            /// <summary>
            /// sectionPanels and sectionButtons grow together, so a section's index is its position
            /// in both. The index is copied into a local for each call, so the third section's
            /// button always passes 2. A click goes through the selectSection delegate, which must
            /// be assigned beforehand; it does not call SelectSection directly.
            /// </summary>
            public void AddSection(string title, StackPanel stack)
            {
                Border panelBorder = window.PanelBox();
                panelBorder.Margin = new Thickness(0, 0, 10, 0);
                panelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
                stack.HorizontalAlignment = HorizontalAlignment.Left;
                stack.MaxWidth = 620;
                panelBorder.Child = stack;
                sectionPanels.Add(panelBorder);
                int index = sectionPanels.Count - 1;
                Button button = window.UiButtonL(title, false);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, index == 0 ? 12 : 8, 0, 0);
                button.Click += (s, e) => selectSection(index);
                sectionButtons.Add(button);
                navStack.Children.Add(button);
            }
        }

        private sealed class DesktopLinkRequest
        {
            public string backendUrl;
            public string sessionToken;
            public CynoVikWpfWindow window;
            /// <summary>
            /// Any exception from Health or CreateDesktopLink is caught, and its message is shown.
            /// Health runs first, so if it fails no link is created. The UI callback re-enables the
            /// link, demo and update buttons before checking the result, so they come back on both
            /// success and failure.
            /// </summary>
            public void Run()
            {
                Dictionary<string, object> link = null;
                Exception error = null;
                try { CynoVikApi api = new CynoVikApi(backendUrl, sessionToken); api.Health(); link = api.CreateDesktopLink(); }
                catch (Exception ex) { error = ex; }
                window.PostToUi(() => {
                    window.SetButtonsEnabled(true, window.linkButton, window.demoButton, window.loginCheckUpdatesButton);
                    if (error != null) { window.SetLoginStatus(error.Message, window.danger); return; }
                    // linkId is stored before the response is checked, so even an incomplete
                    // response replaces the window's current linkId. Pending poll results for the
                    // older id are then discarded.
                    window.linkId = JsonUtil.GetString(link, "id");
                    string loginUrl = JsonUtil.GetString(link, "loginUrl");
                    if (window.linkId.Length == 0 || loginUrl.Length == 0) { window.SetLoginStatus("The CynoVik server did not return a valid Discord link.", window.danger); return; }
                    window.SetLoginStatus("Opening Discord authorization in your browser...", window.warn);
                    // The timer is started before the browser is opened, so it runs whether or not
                    // OpenExternal succeeds.
                    window.linkTimer.Start();
                    window.OpenExternal(loginUrl);
                });
            }
        }

        private sealed class DemoSessionRequest
        {
            public string backendUrl;
            public string sessionToken;
            public CynoVikWpfWindow window;
            /// <summary>
            /// As with the link request, the buttons are re-enabled first and any exception message
            /// is shown in the login status.
            /// </summary>
            public void Run()
            {
                Dictionary<string, object> demo = null;
                Exception error = null;
                try { CynoVikApi api = new CynoVikApi(backendUrl, sessionToken); demo = api.CreateDemoSession(); }
                catch (Exception ex) { error = ex; }
                window.PostToUi(() => {
                    window.SetButtonsEnabled(true, window.linkButton, window.demoButton, window.loginCheckUpdatesButton);
                    if (error != null) { window.SetLoginStatus(error.Message, window.danger); return; }
                    string token = JsonUtil.GetString(demo, "token");
                    if (token.Length == 0) { window.SetLoginStatus("The CynoVik server did not return a demonstration session.", window.danger); return; }
                    // The token goes into both the saved config and the live api object, so
                    // current and later calls use it.
                    window.config.SessionToken = token; window.api.SessionToken = token;
                    Dictionary<string, object> user = JsonUtil.AsObject(JsonUtil.GetValue(demo, "user"));
                    string globalName = JsonUtil.GetString(user, "globalName");
                    // The server's globalName is used only when the configured display name is
                    // blank. It is cleaned through ClientConfig.CleanDisplayName with "Demo
                    // Operator" as the fallback.
                    if (globalName.Length > 0 && window.config.DisplayName.Trim().Length == 0) { window.config.DisplayName = ClientConfig.CleanDisplayName(globalName, "Demo Operator"); window.SyncDisplayNameBoxes(null); }
                    window.config.Save(); window.SetLoginStatus("Demonstration account ready.", window.accent); window.TryLoadAccount(false);
                });
            }
        }

        private sealed class DesktopLinkPoll
        {
            public string pollLinkId;
            public string backendUrl;
            public string sessionToken;
            public CynoVikWpfWindow window;
            /// <summary>
            /// A failed API call is caught and handled on the UI side, like any other outcome.
            /// </summary>
            public void Run()
            {
                Dictionary<string, object> link = null;
                Exception error = null;
                try { CynoVikApi api = new CynoVikApi(backendUrl, sessionToken); link = api.PollDesktopLink(pollLinkId); }
                catch (Exception ex) { error = ex; }
                window.PostToUi(() => {
                    // The in-progress flag is cleared before the stale check, so a result for a
                    // replaced link still frees the next poll.
                    Interlocked.Exchange(ref window.linkPollActive, 0);
                    // A result for a link id that no longer matches the window's current linkId is
                    // dropped without touching the timer or the status.
                    if (pollLinkId != window.linkId) return;
                    if (error != null) { window.linkTimer.Stop(); window.SetLoginStatus(error.Message, window.danger); return; }
                    // Any status other than "complete" leaves the timer running and only updates
                    // the waiting message.
                    if (JsonUtil.GetString(link, "status") != "complete") { window.SetLoginStatus("Waiting for Discord authorization to complete...", window.warn); return; }
                    window.linkTimer.Stop();
                    // On completion the timer is stopped first, then the token is stored in config
                    // and api, saved, and the account load begins.
                    window.config.SessionToken = JsonUtil.GetString(link, "token"); window.api.SessionToken = window.config.SessionToken; window.config.Save();
                    window.TryLoadAccount(false);
                });
            }
        }
    }
}
