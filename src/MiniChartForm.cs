using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Lightweight form to display an EMA50/EMA200 mini-chart with a horizontal level line.
    /// This class is intentionally self-contained and avoids external chart libraries.
    /// </summary>
    public class MiniChartForm : Form
    {
        private readonly List<double> _closes;
        private readonly List<double> _highs;
        private readonly List<double> _lows;
        private readonly double _level;
        private readonly int _lookback;

        /// <summary>
        /// Constructs a MiniChartForm.
        /// </summary>
        /// <param name="title">Title of the form.</param>
        /// <param name="closes">Close price series (dates ignored; index-based).</param>
        /// <param name="highs">High price series (optional; if null/short, falls back to closes).</param>
        /// <param name="lows">Low price series (optional; if null/short, falls back to closes).</param>
        /// <param name="level">Horizontal line value (e.g., trigger price). Pass NaN to skip.</param>
        /// <param name="lookback">Number of most recent bars to display (window).</param>
        public MiniChartForm(string title, List<double> closes, List<double> highs, List<double> lows, double level, int lookback = 200)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Width = 900;
            Height = 500;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            Padding = new Padding(50, 30, 20, 40);

            // Basic sanitization
            _closes = closes ?? new List<double>();
            _highs = highs ?? new List<double>();
            _lows = lows ?? new List<double>();
            _level = level;
            // Lookback is floored at 50; for example, 20 becomes 50.
            _lookback = Math.Max(50, lookback);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var rect = new Rectangle(
                Padding.Left,
                Padding.Top,
                ClientSize.Width - Padding.Left - Padding.Right,
                ClientSize.Height - Padding.Top - Padding.Bottom);

            // At least 5 closes guarantees window >= 5, so the X projection never divides by zero.
            if (rect.Width < 10 || rect.Height < 10 || _closes.Count < 5)
                return;

            // Window selection
            int window = Math.Min(_closes.Count, _lookback);
            int start = _closes.Count - window;

            var closes = _closes.Skip(start).Take(window).ToList();
            // Highs and lows are used only when their count matches closes exactly, which keeps
            // indices aligned; any other length, including empty, substitutes closes.
            var highs = (_highs.Count == _closes.Count ? _highs : _closes).Skip(start).Take(window).ToList();
            var lows = (_lows.Count == _closes.Count ? _lows : _closes).Skip(start).Take(window).ToList();

            // Compute EMAs
            var ema50  = EMA(_closes, 50).Skip(start).Take(window).ToList();
            var ema200 = EMA(_closes, 200).Skip(start).Take(window).ToList();

            // Determine Y-range from closes/highs/lows and EMAs (robust for NaN & empty)
            double yMin = Math.Min(PositiveMin(lows), Math.Min(PositiveMin(ema50), PositiveMin(ema200)));
            double yMax = Math.Max(PositiveMax(highs), Math.Max(PositiveMax(ema50), PositiveMax(ema200)));

            // The level widens the range only when it is positive and finite, matching the
            // positive-only filter applied to the series.
            if (!double.IsNaN(_level) && !double.IsInfinity(_level) && _level > 0)
            {
                yMin = double.IsNaN(yMin) ? _level : Math.Min(yMin, _level);
                yMax = double.IsNaN(yMax) ? _level : Math.Max(yMax, _level);
            }

            // If still invalid, fallback to closes or static small range
            if (double.IsNaN(yMin) || double.IsNaN(yMax) || (yMin == 0 && yMax == 0))
            {
                double closesMin = PositiveMin(closes);
                double closesMax = PositiveMax(closes);
                if (double.IsNaN(closesMin) || double.IsNaN(closesMax) || (closesMin == 0 && closesMax == 0))
                {
                    yMin = 0.99;
                    yMax = 1.01;
                }
                else
                {
                    yMin = closesMin;
                    yMax = closesMax;
                }
            }

            // Prevent zero-height range
            if (Math.Abs(yMax - yMin) < 1e-9)
            {
                // Zero-height range example: yMin = yMax = 100 gives delta 1 and a 99 to 101
                // range; when both are 0 it gives -1 to 1.
                var delta = yMax == 0 ? 1 : Math.Abs(yMax) * 0.01;
                yMax += delta; yMin -= delta;
            }

            // Projection helpers: X -> [left..right], Y -> [bottom..top]
            Func<double, float> X = i => rect.Left + (float)(i / (window - 1.0)) * rect.Width;
            // GDI+ y grows downward, so values are measured up from rect.Bottom.
            Func<double, float> Y = v => rect.Bottom - (float)((v - yMin) / (yMax - yMin) * rect.Height);

            // Grid (5 horizontal lines)
            using (var gridPen = new Pen(Color.Gainsboro))
            {
                for (int k = 0; k <= 4; k++)
                {
                    float y = rect.Top + k * rect.Height / 4f;
                    g.DrawLine(gridPen, rect.Left, y, rect.Right, y);
                }
            }

            // Price line (close) - black
            using (var penClose = new Pen(Color.Black))
            {
                DrawLine(g, closes, X, Y, penClose, 1.6f);
            }

            // EMA50 - blue
            using (var pen50 = new Pen(Color.SteelBlue, 1.6f))
            {
                DrawLine(g, ema50, X, Y, pen50);
            }

            // EMA200 - orange/red
            using (var pen200 = new Pen(Color.OrangeRed, 1.6f))
            {
                DrawLine(g, ema200, X, Y, pen200);
            }

            // Horizontal level line (dashed dark gray)
            if (!double.IsNaN(_level) && !double.IsInfinity(_level))
            {
                using var levelPen = new Pen(Color.DarkGray, 1.0f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                g.DrawLine(levelPen, rect.Left, Y(_level), rect.Right, Y(_level));
            }

            // Border
            using (var border = new Pen(Color.Silver))
            {
                g.DrawRectangle(border, rect);
            }

            // Minimal scale info
            using var font = new Font("Tahoma", 8f);
            using var brush = new SolidBrush(Color.DimGray);
            g.DrawString($"EMA50/200 | Range: {yMin:0.##} - {yMax:0.##}", font, brush, rect.Left, rect.Top - 18);
        }

        /// <summary>
        /// Draws a polyline from sequential data points (index-based X).
        /// </summary>
        private static void DrawLine(Graphics g, List<double> data, Func<double, float> X, Func<double, float> Y, Pen pen, float? width = null)
        {
            if (data == null || data.Count < 2) return;
            // This changes the caller's pen width and does not restore it.
            if (width.HasValue) pen.Width = width.Value;

            var points = new List<PointF>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                var v = data[i];
                // Invalid points are skipped, but X still uses the original index, so the
                // neighbours on each side are joined by one straight segment.
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                points.Add(new PointF(X(i), Y(v)));
            }

            if (points.Count < 2) return;
            g.DrawLines(pen, points.ToArray());
        }

        /// <summary>
        /// Basic EMA calculation with NaN handling.
        /// </summary>
        private static List<double> EMA(List<double> values, int period)
        {
            var n = values?.Count ?? 0;
            var result = Enumerable.Repeat(double.NaN, n).ToList();
            if (n == 0 || period <= 0) return result;

            // Standard EMA smoothing factor; period 50 gives 2/51, about 0.039.
            double alpha = 2.0 / (period + 1.0);
            double prev = double.NaN;

            // Find first valid starting point
            int firstValid = 0;
            while (firstValid < n && (double.IsNaN(values[firstValid]) || double.IsInfinity(values[firstValid])))
                firstValid++;

            // With no finite input the result stays all NaN, and DrawLine then draws nothing.
            if (firstValid >= n) return result;

            prev = values[firstValid];
            for (int i = firstValid; i < n; i++)
            {
                var x = values[i];
                if (double.IsNaN(x) || double.IsInfinity(x))
                {
                    // Carry forward previous EMA when value is invalid
                    result[i] = result[i - 1];
                    continue;
                }

                if (i == firstValid)
                {
                    result[i] = prev; // seed with first valid
                }
                else
                {
                    prev = (x * alpha) + (prev * (1 - alpha));
                    result[i] = prev;
                }
            }

            return result;
        }

        // ---- Safe helpers for min/max with IEnumerable<double> ----
        internal static double PositiveMin(IEnumerable<double> seq)
        {
            // v > 0 also rejects NaN; the IsInfinity check is what drops positive infinity.
            // DefaultIfEmpty keeps Min from throwing on an empty sequence and yields NaN instead.
            return seq.Where(v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v))
                      .DefaultIfEmpty(double.NaN)
                      .Min();
        }

        internal static double PositiveMax(IEnumerable<double> seq)
        {
            return seq.Where(v => v > 0 && !double.IsNaN(v) && !double.IsInfinity(v))
                      .DefaultIfEmpty(double.NaN)
                      .Max();
        }

        // Unused designer boilerplate retained; not required for this standalone class.
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "MiniChartForm";
        }
    }
}
