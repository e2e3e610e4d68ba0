/*
 * Fills a rounded rectangle on a Graphics by tracing four corner arcs into a closed path, filling
 * it with the given brush, then disposing the path.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    internal static class ReboundRadarGraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF bounds, float radius)
        {
            float diameter = radius * 2f;

            using (GraphicsPath path = new GraphicsPath())
            {
                // Quarter arcs go clockwise from the top-left corner, each one inside a
                // diameter-sized square at its corner, and the path joins consecutive arcs with
                // straight edges.
                path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
                path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
                path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();

                graphics.FillPath(brush, path);
            }
        }
    }
}
