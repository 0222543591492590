using System;
using System.Windows;
using System.Windows.Controls;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The Settings tab, the overlay, the OBS streamer overlay and the theme effects (issue 11).
    // Members the window's start reaches are safe while the area has nothing to act on; the
    // rest throw until the area is written.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private FrameworkElement BuildSettingsContent()
        {
            return new Grid();
        }

        private void UpdateOverlayPositionLabels()
        {
            if (overlayPositionCombo == null) return;
            throw new NotImplementedException("overlay settings (issue 11)");
        }

        private void ApplyOverlayLanguage()
        {
            if (overlayWindow == null && acarsOverlayWindow == null) return;
            throw new NotImplementedException("overlay (issue 11)");
        }

        private void ApplyOverlayThemeEffects()
        {
            if (overlayWindow == null && acarsOverlayWindow == null) return;
            throw new NotImplementedException("overlay (issue 11)");
        }

        private void EnsureThemeEffectPetals() { throw new NotImplementedException("theme effects (issue 11)"); }
        private void LoadOverlayDisplays() { throw new NotImplementedException("overlay settings (issue 11)"); }
        private Color DefaultTransmitOverlayColor() { throw new NotImplementedException("overlay (issue 11)"); }
        private Color OverlayTransmitColorForNet(string guildId, int netId) { throw new NotImplementedException("overlay (issue 11)"); }
        private Color OverlayReceiveColorForNet(string guildId, int netId) { throw new NotImplementedException("overlay (issue 11)"); }
        private void UpdateStreamerOverlayStatus(string message, Color color) { throw new NotImplementedException("OBS streamer overlay (issue 11)"); }
        private string PromptObsWebSocketPassword() { throw new NotImplementedException("OBS streamer overlay (issue 11)"); }
        private void RunObsStreamerOverlaySetup(string password) { throw new NotImplementedException("OBS streamer overlay (issue 11)"); }
    }
}
