/*
 * Hosts a drawing panel that can be zoomed with the mouse wheel, panned with a middle-button drag
 * and reset with a left double-click. The wheel and mouse handlers only update the shared zoom and
 * pan fields and then invalidate the panel. PaintViewport turns those fields into a transform
 * around the client centre for whatever drawing the caller passes in. Panning state is cleared on
 * middle-button release, on a left double-click or whenever mouse capture is lost.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class GA : Form
    {
        private sealed partial class GannCanvas : Panel
        {
            public void PaintViewport(Graphics graphics, Action<Graphics> draw)
            {
                // The graphics state is saved and restored in finally so the zoom transform never
                // leaks into painting that happens after draw returns, even if draw throws.
                var state = graphics.Save();
                try
                {
                    // The matrix maps a point p to c + zoom*(p - c) + pan, so zoom scales about
                    // the client centre c and pan is a plain screen offset applied afterwards.
                    float cx = ClientSize.Width / 2f, cy = ClientSize.Height / 2f;
                    using (var matrix = new Matrix(zoom, 0, 0, zoom,
                        cx * (1 - zoom) + pan.X, cy * (1 - zoom) + pan.Y))
                        graphics.Transform = matrix;
                    draw(graphics);
                }
                finally { graphics.Restore(state); }
            }
            protected override void OnMouseEnter(EventArgs e)
            { base.OnMouseEnter(e); if (CanFocus) Focus(); }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Marking the event handled keeps the wheel from also scrolling a parent
                // container.
                if (e is HandledMouseEventArgs handled) handled.Handled = true;
                // Wheel zoom is ignored during a middle-button drag, because the drag holds
                // capture.
                if (Capture || e.Delta == 0) return;
                // Each 120-unit notch multiplies zoom by 1.15, and the result is clamped to the
                // range 0.5 to 6; for example, one notch up from 1 gives 1.15, and at 6 further
                // notches give factor 1.
                float next = (float)Math.Max(.5, Math.Min(6, zoom * Math.Pow(1.15, e.Delta / 120.0)));
                float factor = next / zoom;
                // Keeps the content under the cursor fixed: with x measured from the centre,
                // solving x = next*(p - c) + pan' gives pan' = x - (x - pan)*factor.
                float x = e.X - ClientSize.Width / 2f, y = e.Y - ClientSize.Height / 2f;
                pan = new PointF(x - (x - pan.X) * factor, y - (y - pan.Y) * factor);
                zoom = next; Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                Focus();
                if (e.Button == MouseButtons.Middle)
                {
                    // Capture keeps mouse moves arriving while the drag is outside the panel.
                    IsPanning = true; previousPanPoint = e.Location; Capture = true; Cursor = Cursors.SizeAll;
                }
                base.OnMouseDown(e);
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (IsPanning)
                {
                    // Pan moves by the raw screen delta since the last move, independent of zoom.
                    pan = new PointF(pan.X + e.X - previousPanPoint.X, pan.Y + e.Y - previousPanPoint.Y);
                    previousPanPoint = e.Location; Invalidate();
                }
                base.OnMouseMove(e);
            }
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Middle) { IsPanning = false; Capture = false; 
                    Cursor = Cursors.Default;
                }
                base.OnMouseUp(e);
            }
            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                // Capture can be lost without a button-up, for example when the window loses
                // focus, so panning is cleared here to keep it from sticking.
                if (!Capture) { IsPanning = false; Cursor = Cursors.Default; }
                base.OnMouseCaptureChanged(e);
            }
            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                // Only a left double-click resets the view; other buttons pass straight to the
                // base handler.
                if (e.Button != MouseButtons.Left) { base.OnMouseDoubleClick(e); return; }
                zoom = 1f; pan = PointF.Empty; IsPanning = false; Capture = false; Cursor = Cursors.Default; Invalidate();
                base.OnMouseDoubleClick(e);
            }
        }
    }
}
