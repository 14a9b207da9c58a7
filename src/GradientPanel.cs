using System.Windows.Forms;

namespace DalriTec
{
    public class GradientPanel : Panel
    {
        public GradientPanel()
        {
            // Paints off-screen and repaints fully on resize to avoid flicker and stale areas.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
