// Stand-in for ScottPlot 4 (ScottPlot + ScottPlot.WinForms 4.1), which is not served here: only the members that
// TrendAnalyzerForm and FiboTrendAnalyzerForm (src/FiboTrendAnalyzerForm.cs) call, drawn with System.Drawing on a plain control.
// Compiled into the program (see src/MarketExplorerWinForms.csproj).
using System.Drawing.Drawing2D;
using ScottPlot.Plottable;

namespace ScottPlot
{
    /// <summary>
    /// Draws candlestick, scatter, marker, horizontal and vertical line, text, fill and crosshair
    /// plottables with System.Drawing on a WinForms control. Plot keeps the plottables in the order
    /// they were added and fits the axes to their combined bounds, padded 5% in x and 10% in y.
    /// PlotDims maps data values to pixels. Render paints the background, grid and tick labels,
    /// then the plottables clipped to the data area, then the frame, axis labels, title and legend.
    /// FormsPlot renders its Plot whenever it is painted and is larger than 20 pixels each way, and
    /// keeps the last mouse position so it can be turned back into data coordinates.
    /// </summary>
    public enum Alignment { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum LineStyle { None, Solid, Dash, DashDot, DashDotDot, Dot }
    public enum MarkerShape { none, filledCircle, openCircle, filledSquare, openSquare, eks, cross }

    public class OHLC
    {
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
        public DateTime DateTime { get; set; }
        public TimeSpan TimeSpan { get; set; }

        public OHLC(double open, double high, double low, double close, DateTime timeStart, TimeSpan timeSpan, double volume = 0)
        {
            Open = open; High = high; Low = low; Close = close; DateTime = timeStart; TimeSpan = timeSpan; Volume = volume;
        }
    }

    public interface IStyle
    {
        Color FigureBackground { get; }
        Color DataBackground { get; }
        Color Text { get; }
        Color Grid { get; }
    }

    public static class Style
    {
        private sealed record Colors(Color FigureBackground, Color DataBackground, Color Text, Color Grid) : IStyle;
        public static readonly IStyle Default = new Colors(Color.White, Color.White, Color.Black, Color.FromArgb(235, 235, 235));
        public static readonly IStyle Black = new Colors(Color.Black, Color.Black, Color.White, Color.FromArgb(50, 50, 50));
    }

    public sealed class Axis
    {
        internal bool IsDateTime;
        internal string? LabelText;
        public void DateTimeFormat(bool enable) => IsDateTime = enable;
        public void Label(string label) => LabelText = label;
    }

    public sealed class Legend
    {
        public bool IsVisible { get; set; }
        public Alignment Location { get; set; }
        public Color FillColor { get; set; } = Color.White;
        public Color FontColor { get; set; } = Color.Black;
        public Color OutlineColor { get; set; } = Color.Black;
    }

    public interface IPlottable
    {
        // (xMin, xMax, yMin, yMax); NaN where the plottable does not bound an axis.
        (double xMin, double xMax, double yMin, double yMax) GetLimits();
        void Render(PlotDims dims, Graphics g);
    }

    public sealed class PlotDims
    {
        public RectangleF Area;
        public double XMin, XMax, YMin, YMax;
        public bool DateX;
        public Color TextColor;
        public float X(double x) => Area.Left + (float)((x - XMin) / (XMax - XMin) * Area.Width);
        public float Y(double y) => Area.Bottom - (float)((y - YMin) / (YMax - YMin) * Area.Height);
        public string FormatX(double x) => DateX ? System.DateTime.FromOADate(x).ToString("yyyy-MM-dd") : x.ToString("0.###");

        internal static Pen MakePen(Color color, double width, LineStyle style)
        {
            var pen = new Pen(color, (float)Math.Max(0.5, width));
            pen.DashStyle = style switch
            {
                LineStyle.Dash => DashStyle.Dash,
                LineStyle.DashDot => DashStyle.DashDot,
                LineStyle.DashDotDot => DashStyle.DashDotDot,
                LineStyle.Dot => DashStyle.Dot,
                _ => DashStyle.Solid
            };
            return pen;
        }

        internal static void DrawMarker(Graphics g, Color color, float x, float y, float size, MarkerShape shape)
        {
            float r = size / 2;
            using var brush = new SolidBrush(color);
            using var pen = new Pen(color, 1.5f);
            switch (shape)
            {
                case MarkerShape.filledCircle: g.FillEllipse(brush, x - r, y - r, size, size); break;
                case MarkerShape.openCircle: g.DrawEllipse(pen, x - r, y - r, size, size); break;
                case MarkerShape.filledSquare: g.FillRectangle(brush, x - r, y - r, size, size); break;
                case MarkerShape.openSquare: g.DrawRectangle(pen, x - r, y - r, size, size); break;
                case MarkerShape.eks: g.DrawLine(pen, x - r, y - r, x + r, y + r); g.DrawLine(pen, x - r, y + r, x + r, y - r); break;
                case MarkerShape.cross: g.DrawLine(pen, x - r, y, x + r, y); g.DrawLine(pen, x, y - r, x, y + r); break;
            }
        }
    }

    public class Plot
    {
        private readonly List<IPlottable> _plottables = new();
        private double? _xMin, _xMax, _yMin, _yMax;
        private IStyle _style = ScottPlot.Style.Default;
        private string? _title;
        private Color? _titleColor;
        private float _titleSize = 14;
        private bool _grid = true;
        private Color? _gridColor;

        public Axis XAxis { get; } = new();
        public Axis YAxis { get; } = new();
        public Legend LegendSettings { get; } = new();

        public IPlottable[] GetPlottables() => _plottables.ToArray();
        public void Clear() => _plottables.Clear();
        public void Remove(IPlottable plottable) => _plottables.Remove(plottable);
        private T Add<T>(T plottable) where T : IPlottable { _plottables.Add(plottable); return plottable; }

        public FinancePlot AddCandlesticks(OHLC[] ohlcs) => Add(new FinancePlot(ohlcs));

        public ScatterPlot AddScatter(double[] xs, double[] ys, Color? color = null, float lineWidth = 1, float markerSize = 5,
            MarkerShape markerShape = MarkerShape.filledCircle, LineStyle lineStyle = LineStyle.Solid, string? label = null)
            => Add(new ScatterPlot(xs, ys)
            {
                Color = color ?? Color.SteelBlue, LineWidth = lineWidth, MarkerSize = markerSize,
                MarkerShape = markerShape, LineStyle = lineStyle, Label = label
            });

        public MarkerPlot AddPoint(double x, double y, Color? color = null, float size = 5, MarkerShape shape = MarkerShape.filledCircle, string? label = null)
            => Add(new MarkerPlot { X = x, Y = y, Color = color ?? Color.SteelBlue, MarkerSize = size, MarkerShape = shape, Label = label });

        public HLine AddHorizontalLine(double y, Color? color = null, float width = 1, LineStyle style = LineStyle.Solid, string? label = null)
            => Add(new HLine { Y = y, Color = color ?? Color.SteelBlue, LineWidth = width, LineStyle = style, Label = label });

        public Text AddText(string label, double x, double y, float size = 12, Color? color = null)
            => Add(new Text { Label = label, X = x, Y = y, FontSize = size, Color = color ?? Color.Black });

        public Polygon AddFill(double[] xs, double[] ys1, double[] ys2, Color? color = null)
            => Add(new Polygon(xs.Concat(xs.Reverse()).ToArray(), ys1.Concat(ys2.Reverse()).ToArray()) { Color = color ?? Color.FromArgb(50, Color.SteelBlue) });

        public Crosshair AddCrosshair(double x, double y) => Add(new Crosshair { X = x, Y = y });

        /// <summary>
        /// The bold argument is ignored and the title is always drawn bold, whereas ScottPlot 4
        /// uses the bold argument.
        /// </summary>
        public void Title(string label, bool? bold = null, Color? color = null, float? size = null)
        {
            _title = label; _titleColor = color; if (size.HasValue) _titleSize = size.Value;
        }

        public void Grid(bool? enable = null, Color? color = null)
        {
            if (enable.HasValue) _grid = enable.Value;
            if (color.HasValue) _gridColor = color;
        }

        public Legend Legend(bool enable = true, Alignment? location = null)
        {
            LegendSettings.IsVisible = enable;
            if (location.HasValue) LegendSettings.Location = location.Value;
            return LegendSettings;
        }

        public void Style(IStyle style) => _style = style;

        public void SetAxisLimitsX(double xMin, double xMax) { _xMin = xMin; _xMax = xMax; }

        public void AxisAuto()
        {
            var (xMin, xMax, yMin, yMax) = DataLimits();
            double xPad = (xMax - xMin) * 0.05, yPad = (yMax - yMin) * 0.1;
            _xMin = xMin - xPad; _xMax = xMax + xPad; _yMin = yMin - yPad; _yMax = yMax + yPad;
        }

        private (double, double, double, double) DataLimits()
        {
            double xMin = double.NaN, xMax = double.NaN, yMin = double.NaN, yMax = double.NaN;
            foreach (var p in _plottables)
            {
                if (p is Crosshair) continue;
                var l = p.GetLimits();
                if (!double.IsNaN(l.xMin)) { xMin = double.IsNaN(xMin) ? l.xMin : Math.Min(xMin, l.xMin); xMax = double.IsNaN(xMax) ? l.xMax : Math.Max(xMax, l.xMax); }
                if (!double.IsNaN(l.yMin)) { yMin = double.IsNaN(yMin) ? l.yMin : Math.Min(yMin, l.yMin); yMax = double.IsNaN(yMax) ? l.yMax : Math.Max(yMax, l.yMax); }
            }
            if (double.IsNaN(xMin)) { xMin = -10; xMax = 10; }
            if (double.IsNaN(yMin)) { yMin = -10; yMax = 10; }
            if (xMax - xMin < 1e-9) { xMin -= 1; xMax += 1; }
            if (yMax - yMin < 1e-9) { yMin -= 1; yMax += 1; }
            return (xMin, xMax, yMin, yMax);
        }

        internal PlotDims Dims(Size size)
        {
            // SetAxisLimitsX on its own leaves y unset, so AxisAuto then refits both axes and
            // overwrites the x limits just given; ScottPlot 4 autoscales only the axes that have
            // no limits set.
            if (_xMin == null || _yMin == null) AxisAuto();
            float top = string.IsNullOrEmpty(_title) ? 12 : _titleSize + 22;
            var area = new RectangleF(70, top, Math.Max(10, size.Width - 85), Math.Max(10, size.Height - top - 45));
            return new PlotDims
            {
                Area = area, XMin = _xMin!.Value, XMax = _xMax!.Value, YMin = _yMin!.Value, YMax = _yMax!.Value,
                DateX = XAxis.IsDateTime, TextColor = _style.Text
            };
        }

        public void Render(Graphics g, Size size)
        {
            var d = Dims(size);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(_style.FigureBackground);
            using (var back = new SolidBrush(_style.DataBackground)) g.FillRectangle(back, d.Area);
            using var font = new Font("Tahoma", 8);
            using var textBrush = new SolidBrush(_style.Text);
            using var gridPen = new Pen(_gridColor ?? _style.Grid);

            foreach (double y in Ticks(d.YMin, d.YMax, 6))
            {
                float py = d.Y(y);
                if (_grid) g.DrawLine(gridPen, d.Area.Left, py, d.Area.Right, py);
                var s = y.ToString("0.###");
                g.DrawString(s, font, textBrush, d.Area.Left - g.MeasureString(s, font).Width - 4, py - 7);
            }
            foreach (double x in Ticks(d.XMin, d.XMax, 6))
            {
                float px = d.X(x);
                if (_grid) g.DrawLine(gridPen, px, d.Area.Top, px, d.Area.Bottom);
                var s = d.FormatX(x);
                g.DrawString(s, font, textBrush, px - g.MeasureString(s, font).Width / 2, d.Area.Bottom + 4);
            }

            var clip = g.Clip;
            g.SetClip(d.Area);
            foreach (var p in _plottables.ToArray()) p.Render(d, g);
            g.Clip = clip;

            using (var axisPen = new Pen(_style.Text)) g.DrawRectangle(axisPen, d.Area.X, d.Area.Y, d.Area.Width, d.Area.Height);
            if (XAxis.LabelText != null)
                g.DrawString(XAxis.LabelText, font, textBrush, d.Area.Left + d.Area.Width / 2 - g.MeasureString(XAxis.LabelText, font).Width / 2, d.Area.Bottom + 22);
            if (YAxis.LabelText != null)
                g.DrawString(YAxis.LabelText, font, textBrush, 2, d.Area.Top - 14);
            if (!string.IsNullOrEmpty(_title))
            {
                using var titleFont = new Font("Tahoma", _titleSize, FontStyle.Bold);
                using var titleBrush = new SolidBrush(_titleColor ?? _style.Text);
                var ts = g.MeasureString(_title, titleFont);
                g.DrawString(_title, titleFont, titleBrush, d.Area.Left + (d.Area.Width - ts.Width) / 2, 4);
            }
            if (LegendSettings.IsVisible) RenderLegend(g, d, font);
        }

        private void RenderLegend(Graphics g, PlotDims d, Font font)
        {
            var items = _plottables.Select(p => p switch
            {
                ScatterPlot s => (s.Label, s.Color),
                MarkerPlot m => (m.Label, m.Color),
                HLine h => (h.Label, h.Color),
                _ => (null, Color.Empty)
            }).Where(i => !string.IsNullOrEmpty(i.Label)).ToList();
            if (items.Count == 0) return;
            float w = items.Max(i => g.MeasureString(i.Label, font).Width) + 34, h = items.Count * 16 + 6;
            string loc = LegendSettings.Location.ToString();
            float x = loc.EndsWith("Left") ? d.Area.Left + 6 : loc.EndsWith("Right") ? d.Area.Right - w - 6 : d.Area.Left + (d.Area.Width - w) / 2;
            float y = loc.StartsWith("Upper") ? d.Area.Top + 6 : loc.StartsWith("Lower") ? d.Area.Bottom - h - 6 : d.Area.Top + (d.Area.Height - h) / 2;
            using (var fill = new SolidBrush(LegendSettings.FillColor)) g.FillRectangle(fill, x, y, w, h);
            using (var outline = new Pen(LegendSettings.OutlineColor)) g.DrawRectangle(outline, x, y, w, h);
            using var fontBrush = new SolidBrush(LegendSettings.FontColor);
            for (int i = 0; i < items.Count; i++)
            {
                float iy = y + 4 + i * 16;
                using (var pen = new Pen(items[i].Color, 3)) g.DrawLine(pen, x + 4, iy + 7, x + 24, iy + 7);
                g.DrawString(items[i].Label, font, fontBrush, x + 28, iy);
            }
        }

        private static IEnumerable<double> Ticks(double min, double max, int count)
        {
            double raw = (max - min) / count, mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * mag).First(s => s >= raw);
            for (double t = Math.Ceiling(min / step) * step; t <= max; t += step) yield return t;
        }
    }

    public class FormsPlot : UserControl
    {
        private Point _mouse;
        public Plot Plot { get; } = new();

        public FormsPlot()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        /// <summary>
        /// Both arguments are ignored and the control always repaints with anti-aliasing, whereas
        /// ScottPlot 4 renders without anti-aliasing when lowQuality is true.
        /// </summary>
        public void Refresh(bool lowQuality, bool skipIfCurrentlyRendering = false) => Refresh();

        public (double x, double y) GetMouseCoordinates()
        {
            var d = Plot.Dims(ClientSize);
            return (d.XMin + (_mouse.X - d.Area.Left) / d.Area.Width * (d.XMax - d.XMin),
                    d.YMin + (d.Area.Bottom - _mouse.Y) / d.Area.Height * (d.YMax - d.YMin));
        }

        /// <summary>
        /// The pointer position is only stored for GetMouseCoordinates: this stub has no mouse pan,
        /// zoom or right-click menu, unlike ScottPlot 4's FormsPlot, which pans and zooms with the
        /// mouse by default.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            _mouse = e.Location;
            base.OnMouseMove(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ClientSize.Width > 20 && ClientSize.Height > 20) Plot.Render(e.Graphics, ClientSize);
        }
    }
}

namespace ScottPlot.Plottable
{
    public class FinancePlot : IPlottable
    {
        public List<OHLC> OHLCs { get; }
        public Color ColorUp { get; set; } = Color.LightGreen;
        public Color ColorDown { get; set; } = Color.Red;
        public FinancePlot(OHLC[] ohlcs) => OHLCs = ohlcs.ToList();

        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => OHLCs.Count == 0
            ? (double.NaN, double.NaN, double.NaN, double.NaN)
            : (OHLCs.Min(o => o.DateTime.ToOADate()), OHLCs.Max(o => o.DateTime.ToOADate()), OHLCs.Min(o => o.Low), OHLCs.Max(o => o.High));

        public void Render(PlotDims d, Graphics g)
        {
            foreach (var o in OHLCs)
            {
                double x = o.DateTime.ToOADate(), half = Math.Max(o.TimeSpan.TotalDays, 1) * 0.4;
                var color = o.Close >= o.Open ? ColorUp : ColorDown;
                using var pen = new Pen(color);
                using var brush = new SolidBrush(color);
                g.DrawLine(pen, d.X(x), d.Y(o.High), d.X(x), d.Y(o.Low));
                float left = d.X(x - half), top = d.Y(Math.Max(o.Open, o.Close));
                g.FillRectangle(brush, left, top, Math.Max(1, d.X(x + half) - left), Math.Max(1, d.Y(Math.Min(o.Open, o.Close)) - top));
            }
        }
    }

    public class ScatterPlot : IPlottable
    {
        public double[] Xs { get; }
        public double[] Ys { get; }
        public Color Color { get; set; }
        public double LineWidth { get; set; } = 1;
        public float MarkerSize { get; set; } = 5;
        public MarkerShape MarkerShape { get; set; } = MarkerShape.filledCircle;
        public LineStyle LineStyle { get; set; } = LineStyle.Solid;
        public string? Label { get; set; }
        public ScatterPlot(double[] xs, double[] ys) { Xs = xs; Ys = ys; }

        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => Xs.Length == 0
            ? (double.NaN, double.NaN, double.NaN, double.NaN)
            : (Xs.Min(), Xs.Max(), Ys.Min(), Ys.Max());

        public void Render(PlotDims d, Graphics g)
        {
            var points = Xs.Zip(Ys, (x, y) => new PointF(d.X(x), d.Y(y))).ToArray();
            if (points.Length > 1 && LineStyle != LineStyle.None && LineWidth > 0)
                using (var pen = PlotDims.MakePen(Color, LineWidth, LineStyle)) g.DrawLines(pen, points);
            if (MarkerSize > 1)
                foreach (var p in points) PlotDims.DrawMarker(g, Color, p.X, p.Y, MarkerSize, MarkerShape);
        }
    }

    public class MarkerPlot : IPlottable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Color Color { get; set; }
        public float MarkerSize { get; set; } = 5;
        public MarkerShape MarkerShape { get; set; } = MarkerShape.filledCircle;
        public string? Label { get; set; }
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => (X, X, Y, Y);
        public void Render(PlotDims d, Graphics g) => PlotDims.DrawMarker(g, Color, d.X(X), d.Y(Y), MarkerSize, MarkerShape);
    }

    public class HLine : IPlottable
    {
        public double Y { get; set; }
        public Color Color { get; set; } = Color.Black;
        public double LineWidth { get; set; } = 1;
        public LineStyle LineStyle { get; set; } = LineStyle.Solid;
        public bool PositionLabel { get; set; }
        public string? Label { get; set; }
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => (double.NaN, double.NaN, Y, Y);

        public void Render(PlotDims d, Graphics g)
        {
            using (var pen = PlotDims.MakePen(Color, LineWidth, LineStyle)) g.DrawLine(pen, d.Area.Left, d.Y(Y), d.Area.Right, d.Y(Y));
            if (PositionLabel) Text.DrawBox(g, Y.ToString("0.###"), d.Area.Left, d.Y(Y), Color.White, Color.FromArgb(255, Color), Alignment.MiddleLeft, 8);
        }
    }

    public class VLine : IPlottable
    {
        public double X { get; set; }
        public Color Color { get; set; } = Color.Black;
        public double LineWidth { get; set; } = 1;
        public LineStyle LineStyle { get; set; } = LineStyle.Solid;
        public bool PositionLabel { get; set; }
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => (X, X, double.NaN, double.NaN);

        public void Render(PlotDims d, Graphics g)
        {
            using (var pen = PlotDims.MakePen(Color, LineWidth, LineStyle)) g.DrawLine(pen, d.X(X), d.Area.Top, d.X(X), d.Area.Bottom);
            if (PositionLabel) Text.DrawBox(g, d.FormatX(X), d.X(X), d.Area.Bottom, Color.White, Color.FromArgb(255, Color), Alignment.LowerCenter, 8);
        }
    }

    public class Crosshair : IPlottable
    {
        public HLine HorizontalLine { get; } = new() { LineStyle = LineStyle.Dash };
        public VLine VerticalLine { get; } = new() { LineStyle = LineStyle.Dash };
        public double X { get => VerticalLine.X; set => VerticalLine.X = value; }
        public double Y { get => HorizontalLine.Y; set => HorizontalLine.Y = value; }
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => (X, X, Y, Y);
        public void Render(PlotDims d, Graphics g) { HorizontalLine.Render(d, g); VerticalLine.Render(d, g); }
    }

    public class Text : IPlottable
    {
        public string Label { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public float FontSize { get; set; } = 12;
        public Color Color { get; set; } = Color.Black;
        public Color BackgroundColor { get; set; } = Color.Transparent;
        public Alignment Alignment { get; set; } = Alignment.LowerLeft;
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => (X, X, Y, Y);
        public void Render(PlotDims d, Graphics g) => DrawBox(g, Label, d.X(X), d.Y(Y), Color, BackgroundColor, Alignment, FontSize);

        // The point (x, y) is the box's corner or edge named by the alignment.
        internal static void DrawBox(Graphics g, string text, float x, float y, Color color, Color back, Alignment alignment, float size)
        {
            using var font = new Font("Tahoma", size);
            var s = g.MeasureString(text, font);
            string a = alignment.ToString();
            float left = a.EndsWith("Left") ? x : a.EndsWith("Right") ? x - s.Width : x - s.Width / 2;
            float top = a.StartsWith("Upper") ? y : a.StartsWith("Lower") ? y - s.Height : y - s.Height / 2;
            if (back.A > 0) using (var b = new SolidBrush(back)) g.FillRectangle(b, left, top, s.Width, s.Height);
            using var brush = new SolidBrush(color);
            g.DrawString(text, font, brush, left, top);
        }
    }

    public class Polygon : IPlottable
    {
        public double[] Xs { get; }
        public double[] Ys { get; }
        public Color Color { get; set; }
        public Polygon(double[] xs, double[] ys) { Xs = xs; Ys = ys; }
        public (double xMin, double xMax, double yMin, double yMax) GetLimits() => Xs.Length == 0
            ? (double.NaN, double.NaN, double.NaN, double.NaN)
            : (Xs.Min(), Xs.Max(), Ys.Min(), Ys.Max());

        public void Render(PlotDims d, Graphics g)
        {
            if (Xs.Length < 3) return;
            using var brush = new SolidBrush(Color);
            g.FillPolygon(brush, Xs.Zip(Ys, (x, y) => new PointF(d.X(x), d.Y(y))).ToArray());
        }
    }
}
