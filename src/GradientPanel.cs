/*
 * Panel that fills its client area with a vertical gradient, running from the activation button's
 * color at the top to white at the bottom, before normal painting. Double buffering limits
 * flicker. ResizeRedraw repaints the whole area on every resize because the gradient depends on
 * the height.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriTec
{
    public class GradientPanel : Panel
    {
        public GradientPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A minimised window has an empty client area, where LinearGradientBrush throws.
            if (ClientRectangle.Width > 0 && ClientRectangle.Height > 0)
            {
                using (var brush = new LinearGradientBrush(
                    ClientRectangle, Color.FromArgb(79, 70, 229), Color.White, LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(brush, ClientRectangle);
                }
            }

            base.OnPaint(e);
        }
    }
}
