using System;
using System.Collections.Generic;
using System.Windows;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The click-through overlay: transmit and receive lines, the ACARS banner and the position
    // preview (the window creates one for status and one for ACARS alerts).
    internal sealed class WpfOverlayWindow : Window
    {
        public void Configure(System.Drawing.Rectangle workingArea, string position, int scalePercent, int customLeft, int customTop) { throw new NotImplementedException("overlay (issue 11)"); }
        public void SetStatus(string transmitChannel, Color transmitColor, List<OverlayStatusLine> receiveLines) { throw new NotImplementedException("overlay (issue 11)"); }
        public void ClearStatus() { throw new NotImplementedException("overlay (issue 11)"); }
        public void ShowPositionPreview(int durationMs) { throw new NotImplementedException("overlay (issue 11)"); }
        public void ShowAcarsAlert(string text, string sender, int durationMs) { throw new NotImplementedException("overlay (issue 11)"); }
        public void ClearAcarsAlert() { throw new NotImplementedException("overlay (issue 11)"); }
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
