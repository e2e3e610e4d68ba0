using System.Data;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// The market-wide tools that read every stock's closed daily candles (api/chart/swing-history) and their swing points
    /// (FibonacciElliottEngine.Pivots, 3 sessions each side): a grid of the stocks where Find reads what the tool looks for,
    /// a refresh, and double-click opening the stock's visual analyser.
    /// </summary>
    internal abstract class SwingPatternForm : Form
    {
        protected const int PivotLength = 3;
        readonly DataGridView grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White
        };
        readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
        readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleRight, Text = "جاهز" };
        bool busy;

        protected SwingPatternForm(string title, params string[] found)
        {
            Text = title; Width = 1250; Height = 720; StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new Font("Tahoma", 10, FontStyle.Bold);
            foreach (var c in new[] { "الرمز", "الشركة", "الإغلاق" }.Concat(found)) grid.Columns.Add(c, c);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, RightToLeft = RightToLeft.Yes, Padding = new Padding(6) };
            bar.Controls.AddRange([refresh, new Label { Text = title + " — الشموع اليومية المغلقة", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }]);
            Controls.Add(grid); Controls.Add(bar); Controls.Add(status);
            refresh.Click += async (_, _) => await ScanAsync();
            grid.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex >= 0)
                    new StockVisualAnalysisForm(Convert.ToString(grid.Rows[e.RowIndex].Cells["الرمز"].Value)!).Show(this);
            };
            Shown += async (_, _) => await ScanAsync();
        }

        /// <summary>The cells after symbol, name and close when the stock's bars show what the tool looks for, else null.</summary>
        protected abstract object[]? Find(List<FibBar> bars, List<FibPivot> pivots);

        protected static string Date(List<FibBar> bars, FibPivot p) => bars[p.Index].Date.ToString("yyyy-MM-dd");

        async Task ScanAsync()
        {
            if (busy || IsDisposed) return;
            busy = true; refresh.Enabled = false; status.Text = "جار قراءة الشموع اليومية…";
            try
            {
                using var table = await MarketDataApi.ReadTableAsync("api/chart/swing-history");
                var stocks = table.AsEnumerable().GroupBy(r => Convert.ToString(r["ID"]) ?? "").Where(g => g.Key.Length > 0 && g.Key != "9999").ToList();
                var rows = await Task.Run(() => stocks.Select(g =>
                {
                    var bars = g.Select(r => new FibBar(Convert.ToDateTime(r["Date"]), Convert.ToDouble(r["Open"]), Convert.ToDouble(r["High"]),
                        Convert.ToDouble(r["Low"]), Convert.ToDouble(r["Close"]), Convert.ToDouble(r["Volume"]))).OrderBy(b => b.Date).ToList();
                    var cells = Find(bars, FibonacciElliottEngine.Pivots(bars, PivotLength, bars.Count, CancellationToken.None));
                    return cells == null ? null : new object[] { g.Key, Convert.ToString(g.First()["NAME"]) ?? "", Math.Round(bars[^1].Close, 2) }.Concat(cells).ToArray();
                }).Where(r => r != null).ToList());
                if (IsDisposed) return;
                grid.Rows.Clear();
                foreach (var r in rows) grid.Rows.Add(r!);
                status.Text = $"تم الفحص: {stocks.Count} سهم | النتائج: {rows.Count} | {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = "تعذر الفحص: " + ex.Message; }
            finally { busy = false; if (!IsDisposed) refresh.Enabled = true; }
        }
    }

    /// <summary>
    /// Peaks and valleys: each stock's latest confirmed swing high and swing low, the close's distance from each, and the
    /// direction of the last two of each (higher peaks and valleys rising, lower ones falling, otherwise sideways).
    /// A stock is listed once it has at least one peak and one valley.
    /// </summary>
    internal sealed class PeaksValleysForm : SwingPatternForm
    {
        public PeaksValleysForm() : base("القمم والقيعان", "آخر قمة", "تاريخ القمة", "آخر قاع", "تاريخ القاع", "البعد عن القمة %", "البعد عن القاع %", "الاتجاه") { }

        protected override object[]? Find(List<FibBar> bars, List<FibPivot> pivots)
        {
            var peaks = pivots.Where(p => p.High).ToList();
            var valleys = pivots.Where(p => !p.High).ToList();
            if (peaks.Count == 0 || valleys.Count == 0) return null;
            FibPivot peak = peaks[^1], valley = valleys[^1];
            double close = bars[^1].Close;
            string trend = peaks.Count < 2 || valleys.Count < 2 ? "—"
                : peak.Price > peaks[^2].Price && valley.Price > valleys[^2].Price ? "قمم وقيعان صاعدة"
                : peak.Price < peaks[^2].Price && valley.Price < valleys[^2].Price ? "قمم وقيعان هابطة" : "عرضي";
            return [Math.Round(peak.Price, 2), Date(bars, peak), Math.Round(valley.Price, 2), Date(bars, valley),
                Math.Round((close / peak.Price - 1) * 100, 2), Math.Round((close / valley.Price - 1) * 100, 2), trend];
        }
    }

    /// <summary>
    /// Chart patterns on the latest swing points: head and shoulders (three peaks, the middle one at least 3% above both
    /// shoulders, the shoulders within 5% of each other) and its inverse, then the double top and double bottom (two peaks or
    /// valleys within 3% of each other, the swing between them at least 5% away). The neckline is the swing(s) between;
    /// the pattern is complete once the last close has crossed it.
    /// </summary>
    internal sealed class ChartPatternDetectorForm : SwingPatternForm
    {
        public ChartPatternDetectorForm() : base("كاشف النماذج الفنية", "النموذج", "الحالة", "خط العنق", "تاريخ آخر نقطة") { }

        protected override object[]? Find(List<FibBar> bars, List<FibPivot> pivots)
        {
            // the pattern ends at the last swing point, or at the one before it when price has since swung back
            for (int end = pivots.Count; end >= Math.Max(3, pivots.Count - 1); end--)
            {
                var p = pivots.Take(end).ToList();
                (string Name, double Neck, bool Bullish)? found = null;
                if (p.Count >= 5)
                {
                    FibPivot l = p[^5], n1 = p[^4], h = p[^3], n2 = p[^2], r = p[^1];
                    bool head = l.High ? h.Price >= Math.Max(l.Price, r.Price) * 1.03 : h.Price * 1.03 <= Math.Min(l.Price, r.Price);
                    if (head && Math.Abs(l.Price / r.Price - 1) <= 0.05)
                        found = (l.High ? "رأس وكتفين" : "رأس وكتفين مقلوب", (n1.Price + n2.Price) / 2, !l.High);
                }
                if (found == null)
                {
                    FibPivot a = p[^3], m = p[^2], b = p[^1];
                    if (Math.Abs(a.Price / b.Price - 1) <= 0.03 && (a.High ? Math.Min(a.Price, b.Price) >= m.Price * 1.05 : m.Price >= Math.Max(a.Price, b.Price) * 1.05))
                        found = (a.High ? "قمة مزدوجة" : "قاع مزدوج", m.Price, !a.High);
                }
                if (found is { } f)
                {
                    double close = bars[^1].Close;
                    bool broken = f.Bullish ? close > f.Neck : close < f.Neck;
                    return [f.Name, broken ? (f.Bullish ? "مكتمل: اختراق خط العنق" : "مكتمل: كسر خط العنق") : "قيد التكوين", Math.Round(f.Neck, 2), Date(bars, p[^1])];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Harmonic radar: the last five swing points X, A, B, C, D, D within the last 10 sessions, read against the harmonic
    /// ratios (AB/XA and AD/XA per pattern, BC/AB between 0.382 and 0.886): Gartley (0.618, 0.786), Bat (0.382–0.5, 0.886),
    /// Butterfly (0.786, 1.27–1.618), Crab (0.382–0.618, 1.618). D a valley is bullish, a peak bearish.
    /// </summary>
    internal sealed class HarmonicRadarForm : SwingPatternForm
    {
        static readonly (string Name, double AbMin, double AbMax, double AdMin, double AdMax)[] Patterns =
        [
            ("جارتلي", 0.58, 0.66, 0.75, 0.82),
            ("الخفاش", 0.382, 0.5, 0.85, 0.92),
            ("الفراشة", 0.75, 0.82, 1.27, 1.618),
            ("السرطان", 0.382, 0.618, 1.55, 1.70)
        ];

        public HarmonicRadarForm() : base("رادار النماذج التوافقية", "النموذج", "الاتجاه", "X", "A", "B", "C", "D", "AB/XA", "AD/XA", "تاريخ D") { }

        protected override object[]? Find(List<FibBar> bars, List<FibPivot> pivots)
        {
            if (pivots.Count < 5 || pivots[^1].Index < bars.Count - 10) return null;
            FibPivot x = pivots[^5], a = pivots[^4], b = pivots[^3], c = pivots[^2], d = pivots[^1];
            double xa = Math.Abs(a.Price - x.Price), ab = Math.Abs(b.Price - a.Price) / xa, bc = Math.Abs(c.Price - b.Price) / Math.Abs(b.Price - a.Price),
                ad = Math.Abs(a.Price - d.Price) / xa;
            if (bc < 0.382 || bc > 0.886) return null;
            foreach (var p in Patterns)
                if (ab >= p.AbMin && ab <= p.AbMax && ad >= p.AdMin && ad <= p.AdMax)
                    return [p.Name, d.High ? "هابط" : "صاعد", Math.Round(x.Price, 2), Math.Round(a.Price, 2), Math.Round(b.Price, 2),
                        Math.Round(c.Price, 2), Math.Round(d.Price, 2), Math.Round(ab, 3), Math.Round(ad, 3), Date(bars, d)];
            return null;
        }
    }
}
