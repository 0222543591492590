/*
 * Paints a fixed banner: a dark diagonal gradient, a few faint star dots, a ringed orbit emblem on
 * the left and the title text beside it. All drawing happens in OnPaint, with double buffering
 * against flicker on repaint. Sizes and positions are hard-coded pixels; only the emblem's
 * vertical center follows the panel height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CynoVik.Client {
    internal sealed class LogoPanel : Panel {
        public LogoPanel() {
            DoubleBuffered = true;
            Height = 118;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle r = ClientRectangle;
            // A gradient needs a non-empty rectangle; a collapsed panel has nothing to fill.
            if (r.Width > 0 && r.Height > 0)
            using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(17, 22, 30), Color.FromArgb(25, 38, 53), 35)) {
                g.FillRectangle(bg, r);
            }
            DrawStars(g, r);

            // The emblem center sits 64 px from the left edge at half the panel height, so the
            // default height of 118 puts it at y 59.
            int cx = 64;
            int cy = r.Height / 2;
            using (Pen glow = new Pen(Color.FromArgb(60, 64, 208, 163), 10))
            using (Pen ring = new Pen(Color.FromArgb(190, 64, 208, 163), 2))
            using (SolidBrush core = new SolidBrush(Color.FromArgb(238, 242, 246)))
            using (SolidBrush accent = new SolidBrush(Color.FromArgb(64, 208, 163))) {
                g.DrawEllipse(glow, cx - 28, cy - 28, 56, 56);
                // Two crossed ellipses, one wide and one tall, form the orbit rings around the
                // filled disc.
                g.DrawEllipse(ring, cx - 36, cy - 18, 72, 36);
                g.DrawEllipse(ring, cx - 22, cy - 34, 44, 68);
                g.FillEllipse(accent, cx - 13, cy - 13, 26, 26);
                g.FillEllipse(core, cx - 4, cy - 4, 8, 8);
            }

            using (Font title = new Font("Segoe UI", 23, FontStyle.Bold))
            using (Font small = new Font("Segoe UI", 9, FontStyle.Regular))
            using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(238, 242, 246)))
            using (SolidBrush mutedBrush = new SolidBrush(Color.FromArgb(167, 176, 189))) {
                g.DrawString("CYNOVIK", title, textBrush, 120, 28);
                g.DrawString("orbital radio network console", small, mutedBrush, 123, 70);
            }
        }

        private static void DrawStars(Graphics g, Rectangle bounds) {
            using (SolidBrush star = new SolidBrush(Color.FromArgb(120, 238, 242, 246))) {
                int[,] stars = { {18, 18}, {260, 22}, {430, 35}, {350, 88}, {36, 92}, {540, 72}, {188, 96} };
                for (int i = 0; i < stars.GetLength(0); i++) {
                    // Modulo wraps each fixed point into the panel, and Math.Max avoids dividing
                    // by zero when a dimension is 0. Example: on a 300-wide panel, x 430 lands at
                    // 130.
                    int x = stars[i, 0] % Math.Max(bounds.Width, 1);
                    int y = stars[i, 1] % Math.Max(bounds.Height, 1);
                    g.FillEllipse(star, x, y, 2, 2);
                }
            }
        }
    }
}
