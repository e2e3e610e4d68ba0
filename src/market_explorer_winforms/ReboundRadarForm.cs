/*
 * Scans the market for price rebounds off support and shows the hits in a grid, with three charts
 * for whichever stock is selected. Each stock's daily bars come from a market-data API and go
 * through three rebound tests: a Keltner channel, a VWAP anchored at a swing low, and Fibonacci
 * retracement levels. A full scan loads history per symbol, runs Analyze, syncs first-target state
 * with a server endpoint, caches the Analysis by symbol and rebuilds the grid. Later refreshes
 * only splice the newest session bar into cached history and re-run the same analysis. Two UI
 * timers drive those refreshes, and the _busy, _refreshingSelectedStock and _autoScanning flags
 * stop them overlapping, since every path writes the shared cache and result list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.Windows.Forms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public class ReboundRadarForm : Form
    {
        /// <summary>
        /// Live-session readings carried by the newest bar: daily liquidity, the advice text and
        /// the MACD signal. Its three checks are display information; the Summary labels them as
        /// not being conditions. RadarResult's rebound count ignores them, and VisibleResults uses
        /// their count only as a sort tiebreak. Without a live snapshot every check is false, so a
        /// default instance shows as unavailable everywhere it is read.
        /// </summary>
        private sealed class ReboundConfirmation
        {
            public bool HasLiveSnapshot;
            public double DailyLiquidity = double.NaN;
            public string Advice = "";
            public string MacdSignal = "";
            public bool LiquidityPositive => HasLiveSnapshot && Finite(DailyLiquidity) && DailyLiquidity > 0;
            /// <summary>
            /// Both sides pass through NormalizeSignal, so spacing, diacritics, tatweel and alef,
            /// yeh or teh marbuta variants in the server's advice or MACD text do not stop a match.
            /// </summary>
            public bool ImmediateBuy => HasLiveSnapshot && SignalEquals(Advice, "شراء فوري");
            public bool MacdStrong => HasLiveSnapshot && SignalEquals(MacdSignal, "إشارة قوية");
            public int MatchCount => (LiquidityPositive ? 1 : 0) + (ImmediateBuy ? 1 : 0) + (MacdStrong ? 1 : 0);
            public bool Complete => LiquidityPositive && ImmediateBuy && MacdStrong;
            /// <summary>
            /// Lists each failed check and separates "value missing" from "value present but
            /// wrong". A finite liquidity of -3 gives the "not positive" text, while NaN gives the
            /// "unavailable" text. A missing snapshot short-circuits to a single message.
            /// </summary>
            public string MissingText
            {
                get
                {
                    if (!HasLiveSnapshot) return "قراءات الجلسة الحالية غير متاحة";
                    var missing = new List<string>();
                    if (!LiquidityPositive) missing.Add(Finite(DailyLiquidity) ? "السيولة اليومية غير موجبة" : "السيولة اليومية غير متاحة");
                    if (!ImmediateBuy) missing.Add(string.IsNullOrWhiteSpace(Advice) ? "النصيحة غير متاحة" : "النصيحة ليست شراء فوري");
                    if (!MacdStrong) missing.Add(string.IsNullOrWhiteSpace(MacdSignal) ? "إشارة الماكد غير متاحة" : "الماكد ليس إشارة قوية");
                    return string.Join("، ", missing);
                }
            }
            /// <summary>
            /// Multi-line text used as the tooltip of the grid's target-status cell and of the last
            /// candle on the charts. When the checks are incomplete it appends the MissingText list
            /// instead of the completion mark.
            /// </summary>
            public string Summary =>
                $"السيولة اليومية: {(HasLiveSnapshot && Finite(DailyLiquidity) ? DailyLiquidity.ToString("N2") : "غير متاحة")}\n" +
                $"النصيحة: {(HasLiveSnapshot && !string.IsNullOrWhiteSpace(Advice) ? Advice : "غير متاحة")}\n" +
                $"MACD: {(HasLiveSnapshot && !string.IsNullOrWhiteSpace(MacdSignal) ? MacdSignal : "غير متاح")}\n" +
                $"معلومات إضافية (ليست شروطًا): {MatchCount}/3" + (Complete ? " | مكتملة" : "\nالمتبقي: " + MissingText);
        }

        /// <summary>
        /// One row of the stock list returned by ReadMarketStocks. Symbol is the key used for the
        /// cache, the result list and every server call.
        /// </summary>
        private sealed class StockInfo
        {
            public string Symbol = "";
            public string Name = "";
            public double Last;
        }

        /// <summary>
        /// Flattened per-symbol row shown in the grid. CreateRadarResult builds it from an
        /// Analysis, and it lives both in _results and as the grid row's Tag. It is replaced rather
        /// than edited whenever the analysis changes.
        /// </summary>
        private sealed class RadarResult
        {
            public string Symbol = "";
            public string Name = "";
            public double Close;
            public bool Keltner;
            public bool Vwap;
            public bool Fibonacci;
            public ReboundConfirmation Confirmation = new ReboundConfirmation();
            public bool HasActiveTarget;
            public bool TargetAchieved;
            public string NextTargetText = "—";
            public double NearestSupport = double.NaN;
            public double SupportDistancePercent = double.NaN;
            public string SupportSource = "";
            public DateTime? FirstSeenAt;
            /// <summary>
            /// True when price sits at most 0.5% above the nearest support. For example, a close of
            /// 10.04 over a support of 10.00 gives a distance of 0.4%, which counts as near. The
            /// distance stays NaN when no support lies at or below the price.
            /// </summary>
            public bool NearSupport => Finite(SupportDistancePercent) && SupportDistancePercent <= 0.5;
            public bool StrongRebound => MatchCount > 0;
            /// <summary>
            /// Priority for the grid's status column: an achieved first target wins, then any
            /// passed rebound test, otherwise the stock is only being watched near support.
            /// </summary>
            public string ConfirmationText => TargetAchieved ? "تحقق الهدف الأول" : StrongRebound ? "ارتداد سعري" : "مراقبة الدعم";
            public int MatchCount => (Keltner ? 1 : 0) + (Vwap ? 1 : 0) + (Fibonacci ? 1 : 0);
            public string Condition => $"{MatchCount}/3";
            public string Reason
            {
                get
                {
                    var parts = new List<string>();
                    if (Keltner) parts.Add("كيلتنر");
                    if (Vwap) parts.Add("VWAP");
                    if (Fibonacci) parts.Add("فيبوناتشي");
                    return string.Join(" + ", parts);
                }
            }
        }

        /// <summary>
        /// First-target state for one rebound method, filled from the server response in
        /// UpdateTargetsAsync. Achieved is taken as the server sends it. Entry, Price and
        /// HighAtConfirmation become NaN when the server sends null.
        /// </summary>
        private sealed class ReboundTarget
        {
            public DateTime Session;
            public double Entry;       // إغلاق جلسة تأكيد المنطقة
            public double Price;       // السعر + 2.5%
            public double HighAtConfirmation;
            public bool Achieved;
        }

        /// <summary>
        /// Output of Analyze for one ordered bar list. Ema, Atr, KUpper, KLower and Vwap line up
        /// index-for-index with Bars. They stay empty when there are fewer than 30 bars. Index
        /// fields hold -1 when no anchor, swing or touch was found.
        /// </summary>
        private sealed class Analysis
        {
            public List<Bar> Bars = new List<Bar>();
            public ReboundConfirmation Confirmation = new ReboundConfirmation();
            public ReboundTarget KeltnerTarget, VwapTarget, FibTarget;
            public double[] Ema = Array.Empty<double>();
            public double[] Atr = Array.Empty<double>();
            public double[] KUpper = Array.Empty<double>();
            public double[] KLower = Array.Empty<double>();
            public double[] Vwap = Array.Empty<double>();
            public int VwapAnchorIndex = -1;
            public int FibLowIndex = -1;
            public int FibHighIndex = -1;
            public double FibLow;
            public double FibHigh;
            public double Fib382;
            public double Fib500;
            public double Fib618;
            public int KeltnerTouch = -1;
            public int VwapTouch = -1;
            public int FibTouch = -1;
            public bool KeltnerMatch;
            public bool VwapMatch;
            public bool FibonacciMatch;
            public string FibPercent = "";
            public double FibSupport;
            public int MatchCount => (KeltnerMatch ? 1 : 0) + (VwapMatch ? 1 : 0) + (FibonacciMatch ? 1 : 0);
            /// <summary>
            /// A target counts as active only while its method still matches on the newest bar and
            /// the target is not yet achieved. TargetAchieved, below, is true for any achieved
            /// target, whether or not its method still matches.
            /// </summary>
            public bool HasActiveTarget => (KeltnerMatch && KeltnerTarget != null && !KeltnerTarget.Achieved) ||
                                           (VwapMatch && VwapTarget != null && !VwapTarget.Achieved) ||
                                           (FibonacciMatch && FibTarget != null && !FibTarget.Achieved);
            public bool TargetAchieved => (KeltnerTarget?.Achieved == true) ||
                                          (VwapTarget?.Achieved == true) ||
                                          (FibTarget?.Achieved == true);
            public bool StrongRebound => MatchCount > 0;
            public double NearestSupport = double.NaN;
            public double SupportDistancePercent = double.NaN;
            public string SupportSource = "";
            /// <summary>
            /// Checked in order: an achieved target first, then near support without a rebound,
            /// then no rebound at all, then a completed rebound. This text feeds the confirmation
            /// panel, the status bar and the last-candle tooltip.
            /// </summary>
            public string Decision =>
                TargetAchieved ? "تحقق الهدف الأول | متابعة المقاومة التالية" :
                Finite(SupportDistancePercent) && SupportDistancePercent <= 0.5 && !StrongRebound ? "قريب من الدعم | للمراقبة" :
                MatchCount == 0 ? "لا يوجد ارتداد سعري مكتمل" :
                StrongRebound ? "ارتداد سعري مكتمل" : "مراقبة الدعم";
            public string BollingerText = "";
            public string KeltnerText = "";
            public string VwapText = "";
            public string FibonacciText = "فيبو: لا تتوفر موجة صالحة للحساب";
        }

        /// <summary>
        /// One daily candle. Confirmation is set only on bars built from current-session reads, and
        /// Analyze copies the last bar's Confirmation into the Analysis.
        /// </summary>
        private sealed class Bar
        {
            public DateTime Date;
            public double Open;
            public double High;
            public double Low;
            public double Close;
            public double Volume;
            public ReboundConfirmation Confirmation;
        }

        /// <summary>
        /// Paints one chart for the shared Analysis. "KELTNER" and "VWAP" select those views, and
        /// any other ChartType is drawn and hit-tested as the Fibonacci view. The same Analysis
        /// instance may be shown by all three panels and by the expanded window at once.
        /// </summary>
        private sealed class RadarChart : Control
        {
            public Analysis Data;
            public string ChartType = "";
            public bool Dark = true;
            private readonly ToolTip _candleTip = new ToolTip
            {
                InitialDelay = 150,
                ReshowDelay = 50,
                AutoPopDelay = 20000,
                ShowAlways = true,
                UseAnimation = false,
                UseFading = false
            };
            private string _hoverText = "";

            public RadarChart()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                         ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                BackColor = Color.White;
            }

            /// <summary>
            /// Maps the pointer's X position to a bar in the visible window of up to 90 bars. With
            /// a 500 px plot and 90 visible bars, a pointer 250 px into the plot gives index 45,
            /// which is bar Count-90+45. Touch, signal, target and confirmation notes are then
            /// appended to the OHLC text.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                var analysis = Data;
                var plot = GetChartPlot(ClientRectangle);
                if (analysis == null || analysis.Bars.Count < 10 || !plot.Contains(e.Location))
                {
                    ClearCandleTip();
                    return;
                }

                int visible = Math.Min(90, analysis.Bars.Count);
                int index = (int)((e.X - plot.Left) / plot.Width * visible);
                int abs = analysis.Bars.Count - visible + Math.Clamp(index, 0, visible - 1);
                var bar = analysis.Bars[abs];
                string text = $"التاريخ: {bar.Date:yyyy/MM/dd}\n" +
                              $"الافتتاح: {bar.Open:N2}\nالأعلى: {bar.High:N2}\n" +
                              $"الأدنى: {bar.Low:N2}\nالإغلاق: {bar.Close:N2}\nحجم التداول: {bar.Volume:N0}";
                bool isSignal = ChartType == "KELTNER" ? analysis.KeltnerMatch :
                                ChartType == "VWAP" ? analysis.VwapMatch : analysis.FibonacciMatch;
                int matchIndex = ChartType == "KELTNER" ? analysis.KeltnerTouch :
                                 ChartType == "VWAP" ? analysis.VwapTouch : analysis.FibTouch;
                if (isSignal && abs == matchIndex)
                    text += "\nشمعة لمس مستوى الدعم (السهم الذهبي)";
                // Only the newest bar carries the current decision and the live-session summary,
                // matching the gold frame that DrawChart draws around that candle.
                if (isSignal && abs == analysis.Bars.Count - 1)
                    text += "\nشمعة الارتداد السعري الحالية (الإطار الذهبي)\n" + analysis.Decision;
                var target = ChartType == "KELTNER" ? analysis.KeltnerTarget :
                         ChartType == "VWAP" ? analysis.VwapTarget : analysis.FibTarget;
                if (target != null)
                    text += $"\nسعر التأكيد: {target.Entry:N2}\n" +
                            $"هدف الارتداد 2.5%: {target.Price:N2}\n" +
                            (target.Achieved ? "تحقق الهدف الأول" : "الهدف قيد المتابعة");
                if (target?.Achieved == true)
                {
                    // A second level is offered only after the first target is achieved.
                    // NextResistance returns NaN otherwise, or when no confirmed swing high lies
                    // above the price.
                    double next = NextResistance(analysis, target);
                    text += Finite(next)
                        ? $"\nالمقاومة التالية / هدف ثانٍ: {next:N2}"
                        : "\nلا توجد مقاومة تالية مؤكدة بالبيانات";
                }
                if (abs == analysis.Bars.Count - 1)
                    text += "\n" + analysis.Confirmation.Summary;
                // Re-setting identical tooltip text on every pixel of movement would restart the
                // tooltip, so the update is skipped when nothing changed.
                if (_hoverText == text) return;
                _hoverText = text;
                _candleTip.SetToolTip(this, text);
            }

            /// <summary>
            /// Does nothing when no tooltip is showing, so repeated leave and out-of-plot events
            /// stay cheap.
            /// </summary>
            private void ClearCandleTip()
            {
                if (_hoverText.Length == 0) return;
                _hoverText = "";
                _candleTip.Hide(this);
                _candleTip.SetToolTip(this, "");
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                ClearCandleTip();
                base.OnMouseLeave(e);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _candleTip.Dispose();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Uses the same 10-bar minimum as OnMouseMove, so the placeholder prompt and the
            /// disabled hover agree.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var back = Dark ? Color.FromArgb(27, 37, 49) : Color.White;
                var ink = Dark ? Color.FromArgb(225, 233, 242) : Color.FromArgb(40, 52, 68);
                e.Graphics.Clear(back);
                if (Data == null || Data.Bars.Count < 10)
                {
                    using var font = new Font("Tahoma", 11F, FontStyle.Bold);
                    using var brush = new SolidBrush(ink);
                    string text = "اختر سهمًا من الجدول لعرض التحليل";
                    var size = e.Graphics.MeasureString(text, font);
                    e.Graphics.DrawString(text, font, brush, (Width - size.Width) / 2, (Height - size.Height) / 2);
                    return;
                }
                DrawChart(e.Graphics, ClientRectangle, Data, ChartType, Dark);
            }
        }
        /// <summary>
        /// Draws its own text inside the padding, word-wrapped and right-to-left, so multi-line
        /// Arabic reports wrap inside the card. NoPrefix keeps an ampersand in the text from being
        /// treated as a mnemonic.
        /// </summary>
        private sealed class ReportLabel : Label
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                var area = new Rectangle(Padding.Left, Padding.Top,
                    Math.Max(1, ClientSize.Width - Padding.Horizontal), Math.Max(1, ClientSize.Height - Padding.Vertical));
                TextRenderer.DrawText(e.Graphics, Text, Font, area, ForeColor,
                    TextFormatFlags.WordBreak | TextFormatFlags.Right | TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft);
            }
        }
        /// <summary>
        /// The theme colours are recomputed from _dark on every read, so flipping _dark and calling
        /// ApplyTheme is enough to recolour the form.
        /// </summary>
        private Color BackgroundColor => _dark ? Color.FromArgb(18, 25, 34) : Color.FromArgb(238, 243, 248);
        private Color CardColor => _dark ? Color.FromArgb(27, 37, 49) : Color.White;
        private Color InkColor => _dark ? Color.FromArgb(230, 237, 245) : Color.FromArgb(35, 49, 65);
        private Color MutedColor => _dark ? Color.FromArgb(155, 169, 185) : Color.FromArgb(100, 112, 128);
        /// <summary>
        /// Maps a symbol to the session date of its newest bar and the local clock time it was
        /// first added to the results in that session. UpdateRadarResult resets the entry when the
        /// session date changes, which drives the "first seen" column.
        /// </summary>
        private readonly Dictionary<string, (DateTime Session, DateTime SeenAt)> _firstSupportSeen =
            new Dictionary<string, (DateTime Session, DateTime SeenAt)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last target-sync error message. It is cleared when a full scan starts and
        /// appended to the scan's final status, because the per-stock loop swallows the exception
        /// itself.
        /// </summary>
        private string _targetDatabaseError = "";
        /// <summary>
        /// Posts the symbol to the rebound-targets endpoint and expects a "targets" array of
        /// exactly three entries, in Keltner, VWAP, Fibonacci order. A null entry leaves that
        /// method's target null. The bar count is the only local input read, so it fetches stored
        /// state rather than computing it. Any failure is recorded and rethrown wrapped, so callers
        /// skip caching that analysis.
        /// </summary>
        private async Task UpdateTargetsAsync(string symbol, Analysis a, string name)
        {
            if (a.Bars.Count == 0) return;
            try
            {
                var reply = await SmartAdvisorApi.SendAsync<JsonElement>(HttpMethod.Post, "api/radars/rebound/targets", new { symbol }, CancellationToken.None);
                var targets = reply.GetProperty("targets");
                // A reply with a different length would misassign the three slots, so it is
                // rejected outright.
                if (targets.GetArrayLength() != 3)
                    throw new InvalidOperationException("نتائج حفظ الأهداف غير مكتملة");
                var loaded = new ReboundTarget?[3];
                for (int i = 0; i < 3; i++)
                {
                    var item = targets[i];
                    if (item.ValueKind == JsonValueKind.Null) continue;
                    loaded[i] = new ReboundTarget
                    {
                        Session = item.GetProperty("session").GetDateTime().Date,
                        Entry = item.GetProperty("entry").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("entry").GetDouble(),
                        Price = item.GetProperty("price").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("price").GetDouble(),
                        HighAtConfirmation = item.GetProperty("highAtConfirmation").ValueKind == JsonValueKind.Null ? double.NaN : item.GetProperty("highAtConfirmation").GetDouble(),
                        Achieved = item.GetProperty("achieved").GetBoolean()
                    };
                }
                a.KeltnerTarget = loaded[0];
                a.VwapTarget = loaded[1];
                a.FibTarget = loaded[2];
            }
            catch (Exception ex)
            {
                _targetDatabaseError = ex.Message;
                throw new InvalidOperationException("تعذر حفظ أو استعادة أهداف الرادار: " + ex.Message, ex);
            }
        }

        private bool _dark = true;
        private readonly Color _accent = Color.FromArgb(72, 78, 86);
        private readonly Color _green = Color.FromArgb(32, 150, 105);
        private readonly Color _red = Color.FromArgb(205, 75, 82);
        private readonly Color _amber = Color.FromArgb(218, 153, 53);
        private readonly Color _purple = Color.FromArgb(135, 91, 190);
        private DataGridView grid = null!;
        private RadarChart chartKeltner = null!;
        private RadarChart chartVwap = null!;
        private RadarChart chartFib = null!;
        private Label lblTitle = null!;
        private Label lblStatus = null!;
        private Label lblReading = null!;
        private Label lblSelected = null!;
        private Label lblSummary = null!;
        private Label lblStrength = null!;
        private Label lblDailyLiquidity = null!;
        private Label lblAdvice = null!;
        private Label lblMacd = null!;
        private Button btnScan = null!;
        private Button btnRefresh = null!;
        private ComboBox cmbFilter = null!;
        private ComboBox cmbTheme = null!;
        /// <summary>
        /// _results holds every symbol that passed UpdateRadarResult's keep rule; the grid shows a
        /// filtered view of it. _cache holds the last Analysis per symbol. _sessionAlerts holds
        /// "symbol:yyyyMMdd:kind" keys, so an alert fires at most once per symbol, session and
        /// kind. All three compare symbols case-insensitively.
        /// </summary>
        private readonly List<RadarResult> _results = new List<RadarResult>();
        private readonly Dictionary<string, Analysis> _cache = new Dictionary<string, Analysis>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _sessionAlerts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _busy covers a full scan or a market-wide refresh, and _refreshingSelectedStock covers a
        /// single-stock refresh. Each entry point checks these flags and returns instead of
        /// waiting, so an overlapping timer tick or click is dropped.
        /// </summary>
        private bool _busy;
        private bool _closed;
        private bool _refreshingSelectedStock;
        private bool _autoScanning;
        private string _selectedSymbol = "";
        private string _selectedName = "";
        /// <summary>
        /// The selected stock's session bar refreshes every 10 seconds, and the whole market's
        /// session bars every 5 minutes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _chartRefreshTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        private readonly System.Windows.Forms.Timer _marketScanTimer = new System.Windows.Forms.Timer { Interval = 300000 };
        private System.ComponentModel.IContainer components = null;

        public ReboundRadarForm()
        {
            Text = "مستكشف السوق | رادار الارتدادات";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1200, 760);
            Font = new Font("Tahoma", 9F, FontStyle.Bold);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BuildInterface();
            ApplyTheme();
            _chartRefreshTimer.Tick += async (_, __) => await RefreshSelectedStockCurrentCandleAsync();
            // Ticks arrive on the UI thread while an earlier async refresh may still be pending.
            // _autoScanning stops a second timer-driven market refresh from starting, and the
            // finally block releases it even when the refresh throws.
            _marketScanTimer.Tick += async (_, __) =>
            {
                if (_closed || _busy || _autoScanning) return;
                try
                {
                    _autoScanning = true;
                    await RefreshMarketCurrentCandlesAsync();
                }
                finally
                {
                    _autoScanning = false;
                }
            };
            // Timers start before the first scan, but their handlers return while _busy is set or
            // the cache is empty, so they stay idle until the scan finishes.
            Shown += async (_, __) =>
            {
                _chartRefreshTimer.Start();
                _marketScanTimer.Start();
                await ScanMarketAsync();
            };
            // _closed is checked after each await in the async paths, so work finishing after
            // close does not touch disposed controls.
            FormClosed += (_, __) =>
            {
                _closed = true;
                _chartRefreshTimer.Stop();
                _marketScanTimer.Stop();
                _chartRefreshTimer.Dispose();
                _marketScanTimer.Dispose();
            };
        }

        /// <summary>
        /// Builds the layout: a title row, a toolbar, then a 58/42 split with charts and reading
        /// cards on one side and the grid with its summary on the other. The grid and charts must
        /// exist before the constructor calls ApplyTheme, which reads them directly.
        /// </summary>
        private void BuildInterface()
        {
            Controls.Clear();
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(7) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lblTitle = new Label { Dock = DockStyle.Fill, Text = "📡 مستكشف السوق | رادار الارتدادات", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = _accent, Font = new Font("Tahoma", 15F, FontStyle.Bold) };
            root.Controls.Add(lblTitle, 0, 0);
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(4) };
            btnScan = MakeButton("🔍 فحص السوق");
            // A full scan runs only while nothing is cached; after that the button only refreshes
            // current-session candles for cached symbols.
            btnScan.Click += async (_, __) =>
            {
                if (_cache.Count == 0) await ScanMarketAsync();
                else await RefreshMarketCurrentCandlesAsync();
            };
            btnRefresh = MakeButton("⟳ تحديث شمعة اليوم");
            btnRefresh.Click += async (_, __) =>
            {
                if (!string.IsNullOrWhiteSpace(_selectedSymbol)) await RefreshSelectedStockCurrentCandleAsync();
            };
            cmbFilter = new ComboBox { Width = 185, Height = 32, DropDownStyle = ComboBoxStyle.DropDownList };
            // The item order matters: VisibleResults reads SelectedIndex 0 to 4 to choose the
            // minimum match count or the near-support mode.
            cmbFilter.Items.AddRange(new object[] { "الارتدادات والأهداف المحققة", "الكل - ارتداد واحد+", "ارتدادان فأكثر", "الارتدادات الثلاثة", "قريب من الدعم (حتى 0.5%)" });
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SelectedIndexChanged += (_, __) => BindResults();
            cmbTheme = new ComboBox { Width = 130, Height = 32, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbTheme.Items.AddRange(new object[] { "الثيم: غامق", "الثيم: فاتح" });
            cmbTheme.SelectedIndex = 0;
            cmbTheme.SelectedIndexChanged += (_, __) =>
            {
                _dark = cmbTheme.SelectedIndex == 0;
                ApplyTheme();
            };
            lblSelected = new Label { AutoSize = false, Width = 330, Height = 32, TextAlign = ContentAlignment.MiddleCenter, Text = "لم يتم اختيار سهم" };
            toolbar.Controls.Add(btnScan); toolbar.Controls.Add(btnRefresh); toolbar.Controls.Add(cmbFilter); toolbar.Controls.Add(cmbTheme); toolbar.Controls.Add(lblSelected);
            root.Controls.Add(toolbar, 0, 1);
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 0, 5, 0) };
            // ارتفاع متساوٍ وواضح لجميع اللوحات، مع ترتيب النسب من اليمين: كيلتنر ثم VWAP ثم فيبوناتشي
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            charts.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); charts.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            chartKeltner = new RadarChart { Dock = DockStyle.Fill, ChartType = "KELTNER", Margin = new Padding(3) };
            chartVwap = new RadarChart { Dock = DockStyle.Fill, ChartType = "VWAP", Margin = new Padding(3) };
            chartFib = new RadarChart { Dock = DockStyle.Fill, ChartType = "FIB", Margin = new Padding(3) };
            chartKeltner.DoubleClick += (_, __) => ShowExpandedChart(chartKeltner, "قنوات كيلتنر");
            chartVwap.DoubleClick += (_, __) => ShowExpandedChart(chartVwap, "VWAP المرتكز");
            chartFib.DoubleClick += (_, __) => ShowExpandedChart(chartFib, "مستويات فيبوناتشي");
            // The Keltner card takes the whole top row by spanning both columns, and VWAP and
            // Fibonacci share the bottom row.
            charts.Controls.Add(MakeChartCard("① قنوات كيلتنر", chartKeltner), 0, 0); charts.SetColumnSpan(charts.GetControlFromPosition(0, 0), 2);
            charts.Controls.Add(MakeChartCard("② VWAP المرتكز", chartVwap), 0, 1);
            charts.Controls.Add(MakeChartCard("③ مستويات فيبوناتشي", chartFib), 1, 1);

            var leftStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            leftStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            leftStack.Controls.Add(charts, 0, 0);
            main.Controls.Add(leftStack, 0, 0);
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(3) };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            var candleArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(3, 4, 3, 0) };
            candleArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64)); candleArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            candleArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftStack.Controls.Add(candleArea, 0, 1);
            var confirmations = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(5), Margin = new Padding(3, 0, 3, 0), Tag = "radar-footer-card" };
            confirmations.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 4; i++) confirmations.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            lblStrength = MakeConfirmationLabel("اختر سهمًا لعرض التأكيدات");
            lblDailyLiquidity = MakeConfirmationLabel("السيولة اليومية: —");
            lblAdvice = MakeConfirmationLabel("النصيحة: —");
            lblMacd = MakeConfirmationLabel("MACD: —");
            confirmations.Controls.Add(lblStrength, 0, 0);
            confirmations.Controls.Add(lblDailyLiquidity, 0, 1);
            confirmations.Controls.Add(lblAdvice, 0, 2);
            confirmations.Controls.Add(lblMacd, 0, 3);
            candleArea.Controls.Add(confirmations, 1, 0);
            grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false, EnableHeadersVisualStyles = false, BorderStyle = BorderStyle.None, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, ScrollBars = ScrollBars.Both };
            AddGridColumn("Symbol", "الرقم", 58); AddGridColumn("Name", "الشركة", 100); AddGridColumn("Close", "السعر", 62);
            AddGridColumn("Condition", "ارتداد", 52); AddGridColumn("Confirmation", "حالة الهدف", 110); AddGridColumn("NextTarget", "المقاومة / هدف ثانٍ", 140); AddGridColumn("Support", "الدعم / البعد", 125); AddGridColumn("FirstSeen", "أول رصد", 80);
            grid.DefaultCellStyle.Font = new Font("Tahoma", 8F, FontStyle.Regular);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersHeight = 44;
            grid.RowTemplate.Height = 36;
            grid.Columns["Name"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.Columns["Name"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            var radarMenu = new ContextMenuStrip();
            radarMenu.Items.Add(new ToolStripMenuItem("🧠 المحلل الذكي", null, (_, __) => OpenRadarSmartAnalyzer()));
            radarMenu.Items.Add(new ToolStripMenuItem("📈 مراقب المضاربة", null, (_, __) => OpenRadarSpeculationMonitor()));
            grid.ContextMenuStrip = radarMenu;
            // A right-click selects the row under the pointer and makes it current, so the
            // context-menu commands read that row through TryGetRadarSelectedStock.
            grid.CellMouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                grid.ClearSelection();
                int column = e.ColumnIndex >= 0 ? e.ColumnIndex : 0;
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[column];
                grid.Rows[e.RowIndex].Selected = true;
            };
            grid.CellClick += async (_, e) =>
            {
                if (e.RowIndex < 0) return;
                var row = grid.Rows[e.RowIndex];
                string symbol = Convert.ToString(row.Cells["Symbol"].Value)?.Trim() ?? "";
                string name = Convert.ToString(row.Cells["Name"].Value)?.Trim() ?? "";
                if (symbol.Length == 0) return;
                await LoadSelectedStockAsync(symbol, name);
            };
            // Row colour follows RadarResult: an achieved target gets the plain card colour, a
            // passed rebound a green tint, and a row only near support an amber tint, with
            // separate shades per theme.
            grid.CellFormatting += (_, e) =>
            {
                if (e.RowIndex < 0) return;
                var row = grid.Rows[e.RowIndex];
                if (!(row.Tag is RadarResult result)) return;
                row.DefaultCellStyle.ForeColor = InkColor;
                row.DefaultCellStyle.BackColor = result.TargetAchieved
                    ? CardColor
                    : result.StrongRebound
                        ? (_dark ? Color.FromArgb(28, 78, 62) : Color.FromArgb(220, 247, 230))
                        : (_dark ? Color.FromArgb(77, 67, 35) : Color.FromArgb(255, 246, 207));
            };
            lblSummary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter, Padding = new Padding(5, 4, 5, 8), Font = new Font("Tahoma", 9F, FontStyle.Bold), Tag = "radar-footer-card", Text = "بانتظار فحص السوق..." };
            right.Controls.Add(grid, 0, 0);
            right.Controls.Add(lblSummary, 0, 1);
            main.Controls.Add(right, 1, 0);
            root.Controls.Add(main, 0, 2);
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(5), AutoEllipsis = true, Text = "جاهز" };
            lblReading = new ReportLabel { Dock = DockStyle.Fill, Font = new Font("Tahoma", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(7, 5, 7, 5), Margin = new Padding(3, 0, 3, 0), Tag = "radar-footer-card", Text = "اختر سهمًا لقراءة مستويات الدعم وشموع الإشارة" };
            candleArea.Controls.Add(lblReading, 0, 0);
            leftStack.Controls.Add(lblStatus, 0, 2);
            Controls.Add(root);
        }

        private Label MakeConfirmationLabel(string text) => new Label
        {
            Dock = DockStyle.Fill,
            Text = text,
            Font = new Font("Tahoma", 9.25F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
            Padding = new Padding(4, 0, 4, 0),
            Margin = new Padding(0)
        };

        /// <summary>
        /// A null analysis falls back to an empty confirmation, so every line reads as unavailable.
        /// Liquidity turns red only when a live, finite value is negative; missing or zero values
        /// stay amber.
        /// </summary>
        private void UpdateConfirmationPanel(Analysis analysis)
        {
            var c = analysis?.Confirmation ?? new ReboundConfirmation();
            lblStrength.Text = analysis != null ? (analysis.Decision ?? "") : "اختر سهمًا لعرض التأكيدات";
            lblStrength.ForeColor = analysis?.StrongRebound == true ? _green : analysis?.TargetAchieved == true ? MutedColor : _amber;
            lblDailyLiquidity.Text = "السيولة اليومية: " + ((c.HasLiveSnapshot && Finite(c.DailyLiquidity)) ? c.DailyLiquidity.ToString("N2") : "غير متاحة") + (c.LiquidityPositive ? " ✓" : " —");
            lblDailyLiquidity.ForeColor = c.LiquidityPositive ? _green : c.HasLiveSnapshot && Finite(c.DailyLiquidity) && c.DailyLiquidity < 0 ? _red : _amber;
            lblAdvice.Text = "النصيحة: " + (c.HasLiveSnapshot && !string.IsNullOrWhiteSpace(c.Advice) ? c.Advice : "غير متاحة") + (c.ImmediateBuy ? " ✓" : " —");
            lblAdvice.ForeColor = c.ImmediateBuy ? _green : _amber;
            lblMacd.Text = "MACD: " + (c.HasLiveSnapshot && !string.IsNullOrWhiteSpace(c.MacdSignal) ? c.MacdSignal : "غير متاح") + (c.MacdStrong ? " ✓" : " —");
            lblMacd.ForeColor = c.MacdStrong ? _green : _amber;
        }

        /// <summary>
        /// Copies the analysis into a grid row. Confirmation is the same object as the analysis's,
        /// not a copy. Close is NaN when there are no bars.
        /// </summary>
        private static RadarResult CreateRadarResult(string symbol, string name, Analysis a)
        {
            return new RadarResult
            {
                Symbol = symbol,
                Name = name,
                Close = a.Bars.Count > 0 ? a.Bars.Last().Close : double.NaN,
                Keltner = a.KeltnerMatch,
                Vwap = a.VwapMatch,
                Fibonacci = a.FibonacciMatch,
                Confirmation = a.Confirmation,
                HasActiveTarget = a.HasActiveTarget,
                TargetAchieved = a.TargetAchieved,
                NextTargetText = NextResistanceSummary(a),
                NearestSupport = a.NearestSupport,
                SupportDistancePercent = a.SupportDistancePercent,
                SupportSource = a.SupportSource
            };
        }

        /// <summary>
        /// Drops a symbol from _results when it has no passed test, no measurable support distance,
        /// and no active or achieved target. Otherwise it replaces or appends the row. Because
        /// FindNearestSupport needs a live snapshot, a stock with no rebound, no target state and
        /// no live read drops out.
        /// </summary>
        private void UpdateRadarResult(string symbol, string name, Analysis a)
        {
            int pos = _results.FindIndex(x => string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
            if (a.MatchCount == 0 && !Finite(a.SupportDistancePercent) && !a.TargetAchieved && !a.HasActiveTarget)
            {
                if (pos >= 0) _results.RemoveAt(pos);
                return;
            }
            var result = CreateRadarResult(symbol, name, a);
            if (a.Bars.Count > 0)
            {
                var session = a.Bars[^1].Date.Date;
                // A new session date for the symbol restarts the first-seen clock, so the column
                // shows when the stock first qualified today rather than on an earlier day.
                if (!_firstSupportSeen.TryGetValue(symbol, out var seen) || seen.Session != session)
                    _firstSupportSeen[symbol] = seen = (session, DateTime.Now);
                result.FirstSeenAt = seen.SeenAt;
            }
            if (pos >= 0) _results[pos] = result; else _results.Add(result);
        }

        /// <summary>
        /// Filter 4 lists near-support rows sorted by distance, closest first. Filters 1 to 3
        /// require at least 1, 2 or 3 passed tests, and filter 0 also lets through rows whose
        /// target is achieved. Rows with a rebound come first, then by test count, then by
        /// confirmation count, then by symbol.
        /// </summary>
        private List<RadarResult> VisibleResults()
        {
            int filter = cmbFilter?.SelectedIndex ?? 0;
            int minMatches = filter == 2 ? 2 : filter == 3 ? 3 : 1;
            if (filter == 4)
                return _results.Where(x => x.NearSupport).OrderBy(x => x.SupportDistancePercent).ThenByDescending(x => x.Confirmation.MatchCount).ToList();
            return _results.Where(x => x.MatchCount >= minMatches || (filter == 0 && x.TargetAchieved))
                           .OrderByDescending(x => x.StrongRebound)
                           .ThenByDescending(x => x.MatchCount)
                           .ThenByDescending(x => x.Confirmation.MatchCount)
                           .ThenBy(x => x.Symbol)
                           .ToList();
        }

        /// <summary>
        /// Empties the selection and the charts when the current filter leaves nothing to show. The
        /// message points the user to a broader filter.
        /// </summary>
        private void ClearSelectedAnalysis()
        {
            _selectedSymbol = "";
            _selectedName = "";
            lblSelected.Text = "لم يتم اختيار سهم";
            chartKeltner.Data = chartVwap.Data = chartFib.Data = null;
            lblReading.Text = "لا توجد نتائج لهذا الاختيار؛ اختر عرض الكل لمراجعة الارتدادات.";
            UpdateConfirmationPanel(null);
            chartKeltner.Invalidate();
            chartVwap.Invalidate();
            chartFib.Invalidate();
        }

        private Control MakeChartCard(string title, RadarChart chart)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(3) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var label = new Label { Dock = DockStyle.Fill, Text = title, TextAlign = ContentAlignment.MiddleCenter, BackColor = _accent, ForeColor = Color.White, Font = new Font("Tahoma", 10F, FontStyle.Bold) };
            panel.Controls.Add(label, 0, 0); panel.Controls.Add(chart, 0, 1);
            return panel;
        }

        private Button MakeButton(string text)
        {
            var b = new Button { Text = text, Width = 135, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = _accent, ForeColor = Color.White, Margin = new Padding(3) };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private void AddGridColumn(string name, string header, int width)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                DataPropertyName = name,
                HeaderText = header,
                Width = width,
                MinimumWidth = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        /// <summary>
        /// Reads the grid's current row rather than _selectedSymbol, so the context menu acts on
        /// the right-clicked row even before it has been loaded.
        /// </summary>
        private bool TryGetRadarSelectedStock(out string symbol, out string name)
        {
            symbol = ""; name = "";
            if (grid.CurrentRow == null || grid.CurrentRow.IsNewRow) return false;
            symbol = Convert.ToString(grid.CurrentRow.Cells["Symbol"].Value)?.Trim() ?? "";
            name = Convert.ToString(grid.CurrentRow.Cells["Name"].Value)?.Trim() ?? "";
            return !string.IsNullOrWhiteSpace(symbol);
        }

        private void OpenRadarSmartAnalyzer()
        {
            if (!TryGetRadarSelectedStock(out var symbol, out _))
            { MessageBox.Show(this, "يرجى تحديد سهم أولاً.", "رادار الارتدادات", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var form = new StockVisualAnalysisForm(symbol);
            form.Show(this);
        }

        private void OpenRadarSpeculationMonitor()
        {
            if (!TryGetRadarSelectedStock(out var symbol, out _))
            { MessageBox.Show(this, "يرجى تحديد سهم أولاً.", "رادار الارتدادات", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var form = new Speculation_Monitor(symbol) { StartPosition = FormStartPosition.CenterScreen };
            form.Show();
        }

        /// <summary>
        /// Opens a modal, maximized copy of one chart that shares the same Analysis and theme.
        /// KeyPreview lets Esc reach the form, and a double-click on the chart also closes it.
        /// </summary>
        private void ShowExpandedChart(RadarChart source, string title)
        {
            if (source.Data == null) return;
            using var form = new Form
            {
                Text = $"مستكشف السوق | {title} | {_selectedSymbol} - {_selectedName}",
                WindowState = FormWindowState.Maximized,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = BackgroundColor,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                KeyPreview = true
            };
            var chart = new RadarChart
            {
                Dock = DockStyle.Fill,
                Data = source.Data,
                ChartType = source.ChartType,
                Dark = _dark
            };
            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Text = $"{title}   |   {_selectedSymbol} - {_selectedName}   |   دبل كلك أو ESC للعودة",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = _accent,
                ForeColor = Color.White,
                Font = new Font("Tahoma", 12F, FontStyle.Bold)
            };
            chart.DoubleClick += (_, __) => form.Close();
            form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };
            form.Controls.Add(chart);
            form.Controls.Add(header);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Recolours the whole control tree, then the charts and grid, which ApplyThemeRecursive
        /// skips or styles separately. It rebuilds the confirmation panel from the Keltner chart's
        /// data, since all three charts share one Analysis.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = BackgroundColor;
            ForeColor = InkColor;
            ApplyThemeRecursive(this);
            chartKeltner.Dark = chartVwap.Dark = chartFib.Dark = _dark;
            chartKeltner.Invalidate(); chartVwap.Invalidate(); chartFib.Invalidate();
            grid.BackgroundColor = CardColor;
            grid.GridColor = _dark ? Color.FromArgb(55, 69, 84) : Color.FromArgb(220, 228, 236);
            grid.DefaultCellStyle.BackColor = CardColor; grid.DefaultCellStyle.ForeColor = InkColor; grid.DefaultCellStyle.SelectionBackColor = _dark ? Color.FromArgb(50, 82, 115) : Color.FromArgb(211, 230, 247); grid.DefaultCellStyle.SelectionForeColor = InkColor;
            grid.ColumnHeadersDefaultCellStyle.BackColor = _dark ? Color.FromArgb(35, 61, 87) : Color.FromArgb(220, 231, 241); grid.ColumnHeadersDefaultCellStyle.ForeColor = InkColor;
            UpdateConfirmationPanel(chartKeltner.Data);
            grid.Invalidate();
        }

        /// <summary>
        /// Leaves the title, buttons and charts alone because they keep their own colours. Cards
        /// tagged "radar-footer-card" and their direct children, text boxes, combo boxes and grids
        /// get the card colour; everything else gets the page background.
        /// </summary>
        private void ApplyThemeRecursive(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c != lblTitle && c is not Button && c is not RadarChart)
                {
                    c.BackColor = Equals(c.Tag, "radar-footer-card") || Equals(c.Parent?.Tag, "radar-footer-card") || c is TextBox or ComboBox or DataGridView ? CardColor : BackgroundColor;
                    c.ForeColor = InkColor;
                }
                if (c.HasChildren) ApplyThemeRecursive(c);
            }
        }

        /// <summary>
        /// Full scan: reads the stock list off the UI thread, then for each symbol loads history,
        /// analyzes it, syncs targets, caches the result and updates _results. A failure for one
        /// symbol is swallowed so the scan continues. Afterwards the grid is rebuilt and the
        /// previously selected symbol is reloaded if it is still visible, otherwise the first
        /// visible row.
        /// </summary>
        private async Task ScanMarketAsync()
        {
            if (_closed || _busy || _refreshingSelectedStock) return;
            _targetDatabaseError = "";
            string previousSymbol = _selectedSymbol;
            try
            {
                _busy = true;
                btnScan.Enabled = false;
                lblStatus.Text = "جاري قراءة قائمة الأسهم...";
                var stocks = await Task.Run(ReadMarketStocks);
                if (_closed) return;
                int current = 0;
                foreach (var stock in stocks)
                {
                    if (_closed) return;
                    current++;
                    lblStatus.Text = $"جاري الفحص {current:N0} / {stocks.Count:N0} | {stock.Symbol} - {stock.Name}";
                    try
                    {
                        var bars = await Task.Run(() => ReadStockHistory(stock.Symbol));
                        if (_closed) return;
                        // Stocks with fewer than 40 bars are skipped before analysis; Analyze
                        // itself needs 30 bars before it computes any indicator.
                        if (bars.Count < 40) continue;
                        var analysis = Analyze(bars);
                        // Target sync runs before caching. If it throws, the symbol is neither
                        // cached nor listed for this scan.
                        await UpdateTargetsAsync(stock.Symbol, analysis, stock.Name);
                        _cache[stock.Symbol] = analysis;
                        UpdateRadarResult(stock.Symbol, stock.Name, analysis);
                    }
                    catch { }
                }
                BindResults();
                lblStatus.Text = $"اكتمل الفحص | " +
                                 $"تم فحص {stocks.Count:N0} سهم | " +
                                 $"الارتدادات السعرية: {_results.Count(x => x.StrongRebound):N0}";
                if (!string.IsNullOrEmpty(_targetDatabaseError))
                    lblStatus.Text += " | تعذر حفظ بعض الفرص: " + _targetDatabaseError;
                var visible = VisibleResults();
                if (visible.Count > 0)
                {
                    var first = visible.FirstOrDefault(x => string.Equals(x.Symbol, previousSymbol, StringComparison.OrdinalIgnoreCase)) ?? visible[0];
                    await LoadSelectedStockAsync(first.Symbol, first.Name);
                }
                else ClearSelectedAnalysis();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "تعذر فحص السوق";
                MessageBox.Show(this, ex.Message, "رادار الارتدادات", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _busy = false;
                if (!_closed) btnScan.Enabled = true;
            }
        }

        /// <summary>
        /// Blocks on the API call and is run through Task.Run, so the wait does not hold the UI
        /// thread.
        /// </summary>
        private List<StockInfo> ReadMarketStocks()
        {
            var list = new List<StockInfo>();
            using var data = MarketDataApi.ReadTableAsync("api/radars/rebound/stocks").GetAwaiter().GetResult();
            using var reader = data.CreateDataReader();
            while (reader.Read()) list.Add(new StockInfo
            {
                Symbol = Convert.ToString(reader["ID"])?.Trim() ?? "",
                Name = Convert.ToString(reader["NAME"])?.Trim() ?? "",
                Last = Number(reader["LAST"])
            });
            return list;
        }

        /// <summary>
        /// Updates the grid in place instead of rebinding. It drops rows no longer visible, then
        /// moves or inserts rows into filter order, and writes only changed cell values. The
        /// current row, the top scrolled row and the horizontal offset are captured first and
        /// restored afterwards, so timer refreshes do not jump the view.
        /// </summary>
        private void BindResults()
        {
            if (grid == null || _closed) return;
            string selected = (grid.CurrentRow?.Tag as RadarResult)?.Symbol ?? _selectedSymbol;
            string topSymbol = grid.FirstDisplayedScrollingRowIndex >= 0 && grid.Rows.Count > 0
                && grid.Rows[grid.FirstDisplayedScrollingRowIndex].Tag is RadarResult top
                    ? top.Symbol : "";
            int horizontal = grid.HorizontalScrollingOffset;
            var visible = VisibleResults();
            grid.SuspendLayout();
            try
            {
                var keep = new HashSet<string>(visible.Select(x => x.Symbol), StringComparer.OrdinalIgnoreCase);
                for (int i = grid.Rows.Count - 1; i >= 0; i--)
                    if (grid.Rows[i].Tag is not RadarResult row || !keep.Contains(row.Symbol))
                        grid.Rows.RemoveAt(i);
                for (int targetIndex = 0; targetIndex < visible.Count; targetIndex++)
                {
                    var r = visible[targetIndex];
                    int currentIndex = -1;
                    // Positions before targetIndex are already final, so the search for the
                    // symbol's existing row starts at targetIndex. A miss inserts a blank row
                    // there for the value writes below.
                    for (int i = targetIndex; i < grid.Rows.Count; i++)
                    {
                        if (grid.Rows[i].Tag is RadarResult row && string.Equals(row.Symbol, r.Symbol, StringComparison.OrdinalIgnoreCase))
                        {
                            currentIndex = i;
                            break;
                        }
                    }
                    if (currentIndex < 0)
                        grid.Rows.Insert(targetIndex, 1);
                    else if (currentIndex != targetIndex)
                    {
                        var row = grid.Rows[currentIndex];
                        grid.Rows.RemoveAt(currentIndex);
                        grid.Rows.Insert(targetIndex, row);
                    }
                    var gr = grid.Rows[targetIndex];
                    SetGridValue(gr, "Symbol", r.Symbol); SetGridValue(gr, "Name", r.Name); SetGridValue(gr, "Close", r.Close.ToString("N2"));
                    SetGridValue(gr, "Condition", r.Condition); SetGridValue(gr, "Confirmation", r.ConfirmationText);
                    SetGridValue(gr, "NextTarget", r.NextTargetText);
                    gr.Cells["NextTarget"].ToolTipText = "أقرب قمة تاريخية مؤكدة فوق السعر والهدف المحقق؛ مستوى متابعة يتحدث مع السعر.";
                    SetGridValue(gr, "Support", Finite(r.SupportDistancePercent) ? $"{r.NearestSupport:N2} (+{r.SupportDistancePercent:N2}%)" : "—");
                    SetGridValue(gr, "FirstSeen", r.FirstSeenAt?.ToString("HH:mm:ss") ?? "—");
                    gr.Cells["Support"].ToolTipText = Finite(r.SupportDistancePercent)
                        ? $"{r.SupportSource} | السعر {r.Close:N2} | دعم {r.NearestSupport:N2} | البعد {r.SupportDistancePercent:N2}%"
                        : "لا يوجد مستوى دعم صالح تحت السعر الحالي";
                    gr.Tag = r; gr.Cells["Confirmation"].ToolTipText = r.Confirmation.Summary;
                    if (_cache.TryGetValue(r.Symbol, out var a))
                        gr.Cells["Condition"].ToolTipText = a.FibonacciText + "\n" + a.KeltnerText + "\n" + a.VwapText + "\n" + a.BollingerText;
                }
                int restore = visible.FindIndex(x => string.Equals(x.Symbol, selected, StringComparison.OrdinalIgnoreCase));
                if (restore >= 0)
                {
                    grid.CurrentCell = grid.Rows[restore].Cells["Name"];
                    grid.Rows[restore].Selected = true;
                }
                else
                {
                    grid.ClearSelection();
                    grid.CurrentCell = null;
                }
                int topRestore = visible.FindIndex(x => string.Equals(x.Symbol, topSymbol, StringComparison.OrdinalIgnoreCase));
                if (topRestore >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = topRestore;
                grid.HorizontalScrollingOffset = horizontal;
            }
            finally
            {
                grid.ResumeLayout();
            }
            // These counts cover all of _results, not only the rows the current filter shows.
            int c = _results.Count(x => x.MatchCount == 1), d = _results.Count(x => x.MatchCount == 2), t = _results.Count(x => x.MatchCount == 3);
            lblSummary.Text = $"المعروض: {visible.Count} | ارتداد: {_results.Count(x => x.StrongRebound)}\n" +
                              $"انتظار: {_results.Count(x => !x.StrongRebound && !x.TargetAchieved)} | حقق الهدف: {_results.Count(x => x.TargetAchieved)}\n" +
                              $"1/3: {c}   |   2/3: {d}   |   3/3: {t}";
        }

        /// <summary>
        /// Skips the write when the text is unchanged, avoiding a cell repaint and value-change
        /// work for every cell on each refresh.
        /// </summary>
        private static void SetGridValue(DataGridViewRow row, string column, string value)
        {
            if (!string.Equals(Convert.ToString(row.Cells[column].Value), value, StringComparison.Ordinal))
                row.Cells[column].Value = value;
        }

        /// <summary>
        /// Loads the selected stock from the cache, or from history when force is set or nothing is
        /// cached. It then refreshes the row, grid, charts and panels. If the user selects another
        /// stock during the await, the stale result is dropped before anything is shown.
        /// </summary>
        private async Task LoadSelectedStockAsync(string symbol, string name, bool force = false)
        {
            try
            {
                _selectedSymbol = symbol; _selectedName = name;
                lblSelected.Text = symbol + " | " + name;
                lblStatus.Text = "جاري تحليل " + symbol + "...";
                Analysis analysis;
                if (!force && _cache.TryGetValue(symbol, out var cached)) analysis = cached;
                else
                {
                    var bars = await Task.Run(() => ReadStockHistory(symbol));
                    if (_closed || !string.Equals(symbol, _selectedSymbol, StringComparison.OrdinalIgnoreCase)) return;
                    analysis = Analyze(bars);
                    await UpdateTargetsAsync(symbol, analysis, name);
                    _cache[symbol] = analysis;
                }
                if (_closed || !string.Equals(symbol, _selectedSymbol, StringComparison.OrdinalIgnoreCase)) return;
                UpdateRadarResult(symbol, name, analysis);
                BindResults();
                chartKeltner.Data = chartVwap.Data = chartFib.Data = analysis;
                lblReading.Text = BuildReading(analysis);
                UpdateConfirmationPanel(analysis);
                chartKeltner.Invalidate(); chartVwap.Invalidate(); chartFib.Invalidate();
                lblStatus.Text = BuildSelectedSummary(analysis);
            }
            catch (Exception ex) { lblStatus.Text = "تعذر تحميل السهم: " + ex.Message; }
        }

        /// <summary>
        /// Timer-driven refresh of the selected stock's current session bar. It needs cached
        /// history, and otherwise waits for a full scan. It splices the live bar into the cached
        /// bars, re-analyzes, syncs targets, and raises a support or target alert with a sound when
        /// one is newly reached.
        /// </summary>
        private async Task RefreshSelectedStockCurrentCandleAsync()
        {
            if (_closed || _busy || _refreshingSelectedStock || string.IsNullOrWhiteSpace(_selectedSymbol)) return;
            string symbol = _selectedSymbol, name = _selectedName;
            try
            {
                _refreshingSelectedStock = true;
                if (!_cache.TryGetValue(symbol, out var cached) || cached.Bars.Count == 0)
                {
                    lblStatus.Text = symbol + " | بانتظار الفحص الكامل لتحميل التاريخ...";
                    return;
                }
                lblStatus.Text = "تحديث شمعة الجلسة فقط | " + symbol + "...";
                var liveBar = await Task.Run(() => ReadCurrentSessionBar(symbol));
                if (_closed || !string.Equals(symbol, _selectedSymbol, StringComparison.OrdinalIgnoreCase)) return;
                // When the live read fails, the confirmation is reset in place on both the
                // analysis and its last bar. The grid row and panel then show "unavailable"
                // instead of readings from an earlier session.
                if (liveBar == null)
                {
                    // لا نحافظ على تأكيدات قديمة عند رفض قراءات تنفيذ اليوم.
                    cached.Confirmation = new ReboundConfirmation();
                    cached.Bars.Last().Confirmation = null;
                    UpdateRadarResult(symbol, name, cached);
                    BindResults();
                    chartKeltner.Data = chartVwap.Data = chartFib.Data = cached;
                    UpdateConfirmationPanel(cached);
                    chartKeltner.Invalidate(); chartVwap.Invalidate(); chartFib.Invalidate();
                    lblStatus.Text = symbol + " | تعذر تجديد قراءات الجلسة؛ تأكيد القوة معلّق";
                    return;
                }
                // A live bar older than the cached last bar, or identical to it including its
                // confirmation fields, leaves everything as it is.
                if (liveBar.Date.Date < cached.Bars.Last().Date.Date || SameCurrentBar(cached.Bars.Last(), liveBar)) return;
                bool priorTargetAchieved = cached.KeltnerTarget?.Achieved == true || cached.VwapTarget?.Achieved == true || cached.FibTarget?.Achieved == true;
                bool priorSupportNear = Finite(cached.SupportDistancePercent) && cached.SupportDistancePercent <= .5;
                // Removes any bar for the live bar's date before adding it, so a session updated
                // during the day replaces its earlier version instead of duplicating it.
                var bars = cached.Bars.Where(x => x.Date.Date != liveBar.Date.Date).ToList();
                bars.Add(liveBar);
                bars = bars.OrderBy(x => x.Date).ToList();
                var analysis = Analyze(bars);
                await UpdateTargetsAsync(symbol, analysis, name);
                if (_closed || !string.Equals(symbol, _selectedSymbol, StringComparison.OrdinalIgnoreCase)) return;
                bool targetNow = analysis.KeltnerTarget?.Achieved == true || analysis.VwapTarget?.Achieved == true || analysis.FibTarget?.Achieved == true;
                // Support counts as reached when price is within 0.5% of it, or when the live
                // bar's range straddles it. It counts as already touched if it was near before, or
                // if today's earlier cached bar straddled the same level. Only the transition from
                // untouched to reached raises an alert.
                bool supportNow = Finite(analysis.NearestSupport) && (analysis.SupportDistancePercent <= .5 || (liveBar.Low <= analysis.NearestSupport && liveBar.High >= analysis.NearestSupport));
                bool supportWasTouched = priorSupportNear || (cached.Bars.Last().Date.Date == liveBar.Date.Date && Finite(analysis.NearestSupport) && cached.Bars.Last().Low <= analysis.NearestSupport && cached.Bars.Last().High >= analysis.NearestSupport);
                string alert = "";
                if (supportNow && !supportWasTouched && _sessionAlerts.Add(symbol + ":" + liveBar.Date.ToString("yyyyMMdd") + ":دعم"))
                    alert = $"تنبيه ملامسة الدعم {analysis.NearestSupport:N2}";
                // If both alerts fire in the same refresh, the target message replaces the support
                // message in the status text.
                if (targetNow && !priorTargetAchieved && _sessionAlerts.Add(symbol + ":" + liveBar.Date.ToString("yyyyMMdd") + ":هدف"))
                    alert = "تنبيه ملامسة هدف الارتداد";
                _cache[symbol] = analysis;
                UpdateRadarResult(symbol, name, analysis);
                BindResults();
                chartKeltner.Data = chartVwap.Data = chartFib.Data = analysis;
                lblReading.Text = BuildReading(analysis);
                UpdateConfirmationPanel(analysis);
                chartKeltner.Invalidate(); chartVwap.Invalidate(); chartFib.Invalidate();
                lblSelected.Text = symbol + " | " + name;
                lblStatus.Text = (alert.Length > 0 ? alert + " | " : "") + BuildSelectedSummary(analysis) + " | تحديث شمعة الجلسة";
                if (alert.Length > 0) SystemSounds.Asterisk.Play();
            }
            catch (Exception ex) { lblStatus.Text = "تعذر تحديث شمعة الجلسة لـ " + symbol + ": " + ex.Message; }
            finally { _refreshingSelectedStock = false; }
        }

        /// <summary>
        /// Finds the lowest confirmed swing high above max(last close, target price) by more than
        /// 0.005. A bar qualifies when its high is at least the two highs on each side and strictly
        /// above at least one immediate neighbour; the last three bars are not scanned. With a
        /// floor of 10.25 and swing highs at 10.80 and 11.50, the result is 10.80.
        /// </summary>
        private static double NextResistance(Analysis a, ReboundTarget target)
        {
            if (target == null || !target.Achieved || a.Bars.Count < 6) return double.NaN;
            double floor = Math.Max(a.Bars[^1].Close, target.Price);
            double best = double.NaN;
            for (int i = 2; i < a.Bars.Count - 3; i++)
            {
                double high = a.Bars[i].High;
                if (!Finite(high) || high <= floor + .005) continue;
                if (high >= a.Bars[i - 1].High && high >= a.Bars[i - 2].High &&
                    high >= a.Bars[i + 1].High && high >= a.Bars[i + 2].High &&
                    (high > a.Bars[i - 1].High || high > a.Bars[i + 1].High))
                    best = Finite(best) ? Math.Min(best, high) : high;
            }
            return best;
        }

        /// <summary>
        /// Takes the lowest next resistance among the achieved targets. It shows a "no confirmed
        /// resistance" text when a target is achieved but no level was found, and a dash when
        /// nothing is achieved.
        /// </summary>
        private static string NextResistanceSummary(Analysis a)
        {
            var values = new[] { a.KeltnerTarget, a.VwapTarget, a.FibTarget }
                .Where(t => t?.Achieved == true).Select(t => NextResistance(a, t)).Where(Finite).ToArray();
            return values.Length == 0 ? (a.TargetAchieved ? "لا توجد مقاومة مؤكدة بالبيانات" : "—") : values.Min().ToString("N2");
        }

        /// <summary>
        /// Builds the multi-line reading card: the price and session, the target state, the
        /// near-support line (0.5% threshold), the first line of each method's text with its touch
        /// date, and the Bollinger note.
        /// </summary>
        private static string BuildReading(Analysis a)
        {
            if (a.Bars.Count == 0) return "لا تتوفر بيانات سعرية صالحة";
            var last = a.Bars.Last();
            string state = a.TargetAchieved ? "✓ تحقق الهدف الأول | المقاومة التالية / هدف ثانٍ: " + NextResistanceSummary(a) + "\n" : "";
            string support = Finite(a.SupportDistancePercent) && a.SupportDistancePercent <= .5
                ? $"قريب من دعم {a.SupportSource}: {a.NearestSupport:N2} | البعد +{a.SupportDistancePercent:N2}% | مراقبة قبل تأكيد الدخول\n"
                : "لا يوجد دعم قريب ضمن 0.5% من السعر الحالي\n";
            return $"السعر الحالي: {last.Close:N2} | جلسة {last.Date:yyyy/MM/dd}\n" +
                   state + support +
                   Line("كيلتنر", a.KeltnerText, a.KeltnerTouch, a) + "\n" +
                   Line("VWAP", a.VwapText, a.VwapTouch, a) + "\n" +
                   Line("فيبو", a.FibonacciText, a.FibTouch, a) + "\n" +
                   a.BollingerText;
        }

        /// <summary>
        /// Keeps only the first line of a method's text and appends the touch date when the index
        /// falls inside Bars.
        /// </summary>
        private static string Line(string name, string text, int touch, Analysis a)
        {
            string line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name + ": غير متاح";
            if (touch >= 0 && touch < a.Bars.Count) line += $" | لمس {a.Bars[touch].Date:yyyy/MM/dd}";
            return line;
        }

        private string BuildSelectedSummary(Analysis a)
        {
            return $"{_selectedSymbol} - {_selectedName} | {a.Decision} | ارتدادات {a.MatchCount}/3 | معلومات إضافية {a.Confirmation.MatchCount}/3 (للعرض) | " +
                   $"كيلتنر: {(a.KeltnerMatch ? "✓" : "—")} | " +
                   $"VWAP: {(a.VwapMatch ? "✓" : "—")} | " +
                   $"فيبوناتشي: {(a.FibonacciMatch ? "✓" : "—")}";
        }

        /// <summary>
        /// Reads stored daily history and drops rows with non-finite or non-positive prices or a
        /// high below the low. Missing or negative volume becomes 0. Today's live bar then replaces
        /// any stored bar for the same date. The final grouping keeps one bar per date, the later
        /// of any duplicates, in date order.
        /// </summary>
        private List<Bar> ReadStockHistory(string symbol)
        {
            var bars = new List<Bar>();
            using var data = MarketDataApi.ReadTableAsync("api/radars/rebound/history?symbol=" + Uri.EscapeDataString(symbol)).GetAwaiter().GetResult();
            using (var reader = data.CreateDataReader())
            {
                while (reader.Read())
                {
                    double open = Number(reader["OPEN_Price"]), high = Number(reader["HIGH"]), low = Number(reader["LOW"]), close = Number(reader["LAST"]), volume = Number(reader["VOLUME"]);
                    if (!Finite(open) || !Finite(high) || !Finite(low) || !Finite(close)) continue;
                    if (open <= 0 || high <= 0 || low <= 0 || close <= 0 || high < low) continue;
                    bars.Add(new Bar
                    {
                        Date = Convert.ToDateTime(reader["History_date"]).Date,
                        Open = open,
                        High = high,
                        Low = low,
                        Close = close,
                        Volume = Finite(volume) ? Math.Max(0, volume) : 0
                    });
                }
                bars = bars.OrderBy(x => x.Date).ToList();
            }
            var todayBar = ReadCurrentSessionBar(symbol);
            if (todayBar != null)
            {
                bars.RemoveAll(x => x.Date.Date == todayBar.Date.Date);
                bars.Add(todayBar);
            }
            return bars.OrderBy(x => x.Date).GroupBy(x => x.Date.Date).Select(g => g.Last()).OrderBy(x => x.Date).ToList();
        }

        /// <summary>
        /// Reads one live row for the symbol. It returns null for no row, an unparseable trade
        /// date, invalid prices, or any exception, and callers treat null as "no live reading".
        /// </summary>
        private Bar ReadCurrentSessionBar(string symbol)
        {
            try
            {
                using var data = MarketDataApi.ReadTableAsync("api/radars/rebound/current?symbol=" + Uri.EscapeDataString(symbol)).GetAwaiter().GetResult();
                using var reader = data.CreateDataReader();
                if (!reader.Read()) return null;
                object dateCell = reader["go1m_1"];
                bool dateIsFresh = DateTime.TryParse(Convert.ToString(dateCell), out var tradedDate);
                if (!dateIsFresh) return null;
                var sessionDate = tradedDate.Date;
                double open = Number(reader["OPEN_Price"]), high = Number(reader["HIGH"]), low = Number(reader["LOW"]), close = Number(reader["LAST"]), volume = Number(reader["VOLUME"]);
                bool validOhlc = Finite(open) && Finite(high) && Finite(low) &&
                                 Finite(close) && open > 0 && high > 0 && low > 0 && close > 0 && high >= low;
                if (!validOhlc) return null;
                return new Bar
                {
                    Date = sessionDate.Date,
                    Open = open,
                    High = high,
                    Low = low,
                    Close = close,
                    Volume = Finite(volume) ? Math.Max(0, volume) : 0,
                    Confirmation = new ReboundConfirmation
                    {
                        HasLiveSnapshot = dateIsFresh,
                        DailyLiquidity = Number(reader["expert"]),
                        Advice = Convert.ToString(reader["Advice"])?.Trim() ?? "",
                        MacdSignal = Convert.ToString(reader["zon6yster"])?.Trim() ?? ""
                    }
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the live rows for the whole market and keeps only symbols already in _cache, using
        /// the same validation as the single-symbol read. Every bar it returns is marked as a live
        /// snapshot.
        /// </summary>
        private Dictionary<string, Bar> ReadCurrentMarketBars()
        {
            var bars = new Dictionary<string, Bar>(StringComparer.OrdinalIgnoreCase);
            using var data = MarketDataApi.ReadTableAsync("api/radars/rebound/market").GetAwaiter().GetResult();
            using var reader = data.CreateDataReader();
            while (reader.Read())
            {
                string sym = Convert.ToString(reader["ID"])?.Trim() ?? "";
                if (sym.Length == 0 || !_cache.ContainsKey(sym)) continue;
                object dateCell = reader["go1m_1"];
                if (!DateTime.TryParse(Convert.ToString(dateCell), out var marketDate)) continue;
                var sessionDate = marketDate.Date;
                double open = Number(reader["OPEN_Price"]), high = Number(reader["HIGH"]),
                       low = Number(reader["LOW"]), close = Number(reader["LAST"]), volume = Number(reader["VOLUME"]);
                if (!Finite(open) || !Finite(high) || !Finite(low) || !Finite(close) ||
                    open <= 0 || high <= 0 || low <= 0 || close <= 0 || high < low) continue;
                bars[sym] = new Bar
                {
                    Date = sessionDate.Date, Open = open, High = high, Low = low, Close = close,
                    Volume = Finite(volume) ? Math.Max(0, volume) : 0,
                    Confirmation = new ReboundConfirmation
                    {
                        HasLiveSnapshot = true,
                        DailyLiquidity = Number(reader["expert"]),
                        Advice = Convert.ToString(reader["Advice"])?.Trim() ?? "",
                        MacdSignal = Convert.ToString(reader["zon6yster"])?.Trim() ?? ""
                    }
                };
            }
            return bars;
        }

        /// <summary>
        /// Compares with exact equality, including the three confirmation fields. Two bars with no
        /// confirmation compare equal on those fields through the null-conditional access.
        /// </summary>
        private static bool SameCurrentBar(Bar oldBar, Bar newBar) =>
            oldBar.Date.Date == newBar.Date.Date &&
            oldBar.Open == newBar.Open && oldBar.High == newBar.High && oldBar.Low == newBar.Low &&
            oldBar.Close == newBar.Close && oldBar.Volume == newBar.Volume &&
            oldBar.Confirmation?.DailyLiquidity == newBar.Confirmation?.DailyLiquidity &&
            oldBar.Confirmation?.Advice == newBar.Confirmation?.Advice &&
            oldBar.Confirmation?.MacdSignal == newBar.Confirmation?.MacdSignal;

        /// <summary>
        /// Market-wide version of the single-stock refresh. For each cached symbol whose live bar
        /// changed, it splices, re-analyzes, syncs targets and updates its result, and collects new
        /// support and target alerts. The grid is rebuilt once at the end when anything changed,
        /// and the charts update only for the selected symbol.
        /// </summary>
        private async Task RefreshMarketCurrentCandlesAsync()
        {
            if (_closed || _busy || _refreshingSelectedStock || _cache.Count == 0) return;
            _busy = true;
            btnScan.Enabled = false;
            try
            {
                var current = await Task.Run(ReadCurrentMarketBars);
                if (_closed) return;
                int changed = 0, alerts = 0;
                string lastAlert = "";
                foreach (var pair in current)
                {
                    if (!_cache.TryGetValue(pair.Key, out var old) || old.Bars.Count == 0) continue;
                    var live = pair.Value;
                    if (live.Date.Date < old.Bars.Last().Date.Date || SameCurrentBar(old.Bars.Last(), live)) continue;
                    var bars = old.Bars.Where(b => b.Date.Date != live.Date.Date).ToList();
                    bars.Add(live);
                    bars.Sort((a, b) => a.Date.CompareTo(b.Date));
                    var updated = Analyze(bars);
                    bool priorTargetAchieved = old.KeltnerTarget?.Achieved == true || old.VwapTarget?.Achieved == true || old.FibTarget?.Achieved == true;
                    // A symbol with no grid row yet uses its own code as the display name.
                    await UpdateTargetsAsync(pair.Key, updated, _results.FirstOrDefault(x => x.Symbol == pair.Key)?.Name ?? pair.Key);
                    _cache[pair.Key] = updated;
                    var name = _results.FirstOrDefault(x => x.Symbol == pair.Key)?.Name ?? pair.Key;
                    UpdateRadarResult(pair.Key, name, updated);
                    changed++;
                    // Unlike the single-stock path, the "already touched" test here applies only
                    // when the cached last bar is from the same session as the live bar.
                    bool supportValid = Finite(updated.NearestSupport) && updated.NearestSupport > 0;
                    bool supportNow = supportValid && (updated.SupportDistancePercent <= .5 ||
                        (live.Low <= updated.NearestSupport && live.High >= updated.NearestSupport));
                    bool supportBefore = supportValid && old.Bars.Count > 0 &&
                        old.Bars[^1].Date.Date == live.Date.Date &&
                        ((Finite(old.SupportDistancePercent) && old.SupportDistancePercent <= .5) ||
                         (old.Bars[^1].Low <= updated.NearestSupport &&
                          old.Bars[^1].High >= updated.NearestSupport));
                    bool touchedSupport = supportNow && !supportBefore;
                    bool targetNow = updated.KeltnerTarget?.Achieved == true || updated.VwapTarget?.Achieved == true || updated.FibTarget?.Achieved == true;
                    bool touchedTarget = !priorTargetAchieved && targetNow;
                    // Each non-empty kind is checked against _sessionAlerts, so a support alert
                    // and a target alert can both count for one symbol in the same pass.
                    foreach (string kind in new[] { touchedSupport ? "دعم" : "", touchedTarget ? "هدف" : "" })
                    {
                        if (kind.Length == 0) continue;
                        string key = pair.Key + ":" + live.Date.ToString("yyyyMMdd") + ":" + kind;
                        if (!_sessionAlerts.Add(key)) continue;
                        alerts++;
                        lastAlert = pair.Key + " | " + (kind == "دعم"
                            ? $"اقترب من الدعم {updated.NearestSupport:N2}"
                            : "لامس هدف الارتداد");
                    }
                    if (pair.Key == _selectedSymbol)
                    {
                        chartKeltner.Data = chartVwap.Data = chartFib.Data = updated;
                        lblReading.Text = BuildReading(updated);
                        UpdateConfirmationPanel(updated);
                        chartKeltner.Invalidate(); chartVwap.Invalidate(); chartFib.Invalidate();
                    }
                    old = null;
                }
                if (changed > 0) BindResults();
                lblStatus.Text = alerts > 0
                    ? $"تنبيه ({alerts}): {lastAlert} | تحديث {changed} سهم"
                    : $"تحديث شمعة الجلسة: {changed} سهم تغيّر | {DateTime.Now:HH:mm:ss}";
                if (alerts > 0) SystemSounds.Asterisk.Play();
            }
            catch (Exception ex) { lblStatus.Text = "تعذر تحديث شموع الجلسة: " + ex.Message; }
            finally { _busy = false; if (!_closed) btnScan.Enabled = true; }
        }

        /// <summary>
        /// Runs the indicators in a fixed order. FindNearestSupport must come last because it reads
        /// the EMA, lower band, VWAP and Fibonacci levels set by the first three. With fewer than
        /// 30 bars only Bars and Confirmation are set.
        /// </summary>
        private static Analysis Analyze(List<Bar> bars)
        {
            var a = new Analysis
            {
                Bars = bars,
                Confirmation = bars.LastOrDefault()?.Confirmation ?? new ReboundConfirmation()
            };
            if (bars.Count < 30) return a;
            CalculateKeltner(a); CalculateAnchoredVwap(a); CalculateFibonacci(a); FindNearestSupport(a);
            return a;
        }

        /// <summary>
        /// Builds a 20-period EMA (alpha 2/21) seeded with the first close, and a smoothed ATR
        /// seeded with the mean of the first 20 true ranges. The bands sit 2 ATR either side of the
        /// EMA. For example, a previous ATR of 1.0 and a true range of 2.0 give (19 + 2) / 20 =
        /// 1.05. Index 0 of both bands stays 0, and DrawSeries skips non-positive values.
        /// </summary>
        private static void CalculateKeltner(Analysis a)
        {
            int n = a.Bars.Count;
            a.Ema = new double[n]; a.Atr = new double[n]; a.KUpper = new double[n]; a.KLower = new double[n];
            double alpha = 2.0 / 21.0;
            a.Ema[0] = a.Bars[0].Close;
            var tr = new double[n]; tr[0] = a.Bars[0].High - a.Bars[0].Low;
            for (int i = 1; i < n; i++)
            {
                a.Ema[i] = alpha * a.Bars[i].Close + (1 - alpha) * a.Ema[i - 1];
                double high = a.Bars[i].High - a.Bars[i].Low;
                double hc = Math.Abs(a.Bars[i].High - a.Bars[i - 1].Close);
                double lc = Math.Abs(a.Bars[i].Low - a.Bars[i - 1].Close);
                tr[i] = Math.Max(high, Math.Max(hc, lc));
            }
            double firstAtr = tr.Take(Math.Min(20, n)).Average();
            a.Atr[0] = firstAtr;
            for (int i = 1; i < n; i++)
            {
                a.Atr[i] = (a.Atr[i - 1] * 19.0 + tr[i]) / 20.0;
                a.KUpper[i] = a.Ema[i] + 2.0 * a.Atr[i];
                a.KLower[i] = a.Ema[i] - 2.0 * a.Atr[i];
            }

            int last = n - 1;
            var lastBar = a.Bars[last];
            // The tolerance is the larger of the last ATR and 0.2% of the close. A close of 50
            // with an ATR of 0.8 gives 0.8, so the close may sit up to 0.12 below the lower band
            // and still count as holding.
            double tolerance = Math.Max(a.Atr[last], lastBar.Close * .002);
            bool bullishAverage = last >= 5 && a.Ema[last] > a.Ema[last - 5];
            bool touch = false;
            // Only the last six bars are tested, starting no earlier than bar 20 so the ATR has
            // warmed up. A later touching bar overwrites KeltnerTouch, so it ends on the most
            // recent touch.
            int first = Math.Max(20, last - 5);
            for (int i = first; i <= last; i++)
            {
                bool emaTouch = a.Bars[i].Low <= a.Ema[i] + a.Atr[i] * .2 && a.Bars[i].High >= a.Ema[i] - a.Atr[i] * .2;
                bool lowerTouch = a.Bars[i].Low <= a.KLower[i] + a.Atr[i] * .25;
                if (emaTouch || lowerTouch) { touch = true; a.KeltnerTouch = i; }
            }
            bool lowerHold = lastBar.Close >= a.KLower[last] - tolerance * .15;
            bool confirmed = lastBar.Close > lastBar.Open || (last > 0 && lastBar.Close > a.Bars[last - 1].Close);
            // A Keltner match needs the EMA rising over five bars, a recent touch of the EMA zone
            // or the lower band, a close holding near the lower band, and a bullish last candle
            // (close above its open or above the previous close).
            a.KeltnerMatch = bullishAverage && touch && lowerHold && confirmed;
            a.KeltnerText = a.KeltnerMatch
                ? $"ارتداد متوافق مع كيلتنر | الوسط {a.Ema[last]:N2} | الحد السفلي {a.KLower[last]:N2}\nلمس {a.Bars[a.KeltnerTouch].Date:yyyy/MM/dd} | تأكيد {lastBar.Date:yyyy/MM/dd}"
                : $"كيلتنر: تأكيد غير مكتمل | الوسط {a.Ema[last]:N2} | الحد السفلي {a.KLower[last]:N2}";

            // A 20-close Bollinger lower band using the population standard deviation. It only
            // produces descriptive text and does not affect any match.
            var recentCloses = a.Bars.Skip(Math.Max(0, n - 20)).Select(x => x.Close).ToArray();
            double mean = recentCloses.Average();
            double sigma = Math.Sqrt(recentCloses.Average(x => (x - mean) * (x - mean)));
            double lowerBand = mean - 2.0 * sigma;
            bool bandTouch = (lastBar.Low <= lowerBand + tolerance * .2 && lastBar.High >= lowerBand - tolerance * .2);
            a.BollingerText = $"بولنجر (20، 2): الحد السفلي {lowerBand:N2} | " +
                              (bandTouch && confirmed && lastBar.Close >= lowerBand ? "لمس مع تأكيد سعري اليوم" :
                               bandTouch ? "لمس اليوم دون تأكيد مكتمل" :
                               lastBar.Close < lowerBand ? "السعر أسفل الحد" : "لا يوجد لمس اليوم");
        }

        /// <summary>
        /// Anchors VWAP at the most recent swing low, or 60 bars back when none is found, and
        /// accumulates typical price times volume from there. Zero-volume bars add nothing but
        /// carry the running value, and values stay NaN until volume first appears. Two bars with
        /// typical prices 10 and 11 and volumes 100 and 300 give 4300 / 400 = 10.75.
        /// </summary>
        private static void CalculateAnchoredVwap(Analysis a)
        {
            int n = a.Bars.Count;
            a.Vwap = Enumerable.Repeat(double.NaN, n).ToArray();
            int anchor = FindRecentSwingLow(a.Bars);
            if (anchor < 0) anchor = Math.Max(0, n - 60);
            a.VwapAnchorIndex = anchor;
            double pv = 0, volume = 0;
            for (int i = anchor; i < n; i++)
            {
                double vol = Math.Max(0, a.Bars[i].Volume);
                double typical = (a.Bars[i].High + a.Bars[i].Low + a.Bars[i].Close) / 3.0;
                if (vol > 0)
                {
                    pv += typical * vol;
                    volume += vol;
                }
                a.Vwap[i] = volume > 0 ? (pv / volume) : double.NaN;
            }
            int last = n - 1;
            if (!Finite(a.Vwap[last]))
            {
                a.VwapMatch = false;
                a.VwapText = "حجم التداول غير كافٍ لحساب VWAP";
                return;
            }
            var bar = a.Bars[last];
            // The tolerance is the larger of 1.2% of the close and 35% of the 14-bar average
            // range. A close of 50 with an average range of 2 gives max(0.6, 0.7) = 0.7.
            double tolerance = Math.Max(bar.Close * .012, AverageRange(a.Bars, 14) * .35);
            bool touch = false;
            int start = Math.Max(anchor + 1, last - 5);
            for (int i = start; i <= last; i++)
                if (Finite(a.Vwap[i]) && a.Bars[i].Low <= a.Vwap[i] + tolerance && a.Bars[i].High >= a.Vwap[i] - tolerance)
                { touch = true; a.VwapTouch = i; }
            bool holds = bar.Close >= a.Vwap[last] - tolerance * .2;
            bool confirmed = bar.Close > bar.Open || (last > 0 && bar.Close > a.Bars[last - 1].Close);
            a.VwapMatch = touch && holds && confirmed;
            a.VwapText = a.VwapMatch
                ? $"ارتداد VWAP | الدعم {a.Vwap[last]:N2} | السعر {bar.Close:N2}\nلمس {a.Bars[a.VwapTouch].Date:yyyy/MM/dd} | تأكيد {bar.Date:yyyy/MM/dd}"
                : $"VWAP: تأكيد غير مكتمل | المستوى {a.Vwap[last]:N2}";
        }

        /// <summary>
        /// Takes the most recent swing high and the lowest low in up to 90 bars before it, and
        /// retraces 38.2%, 50% and 61.8% down from the high. With a high of 12 and a low of 8, the
        /// levels are 10.472, 10.0 and 9.528. A touch in the last six bars after the high, a
        /// bullish last candle and a close near the 61.8% level make a match.
        /// </summary>
        private static void CalculateFibonacci(Analysis a)
        {
            int n = a.Bars.Count; int high = FindRecentSwingHigh(a.Bars);
            // A -1 result (no swing high) is rejected here along with swings too close to the
            // start to leave room for a low before them.
            if (high <= 5) return;
            int scanStart = Math.Max(0, high - 90), low = scanStart; double min = double.MaxValue;
            for (int i = scanStart; i < high; i++) if (a.Bars[i].Low < min) { min = a.Bars[i].Low; low = i; }
            double maxHigh = a.Bars[high].High;
            if (min <= 0 || maxHigh <= min) return;
            double height = maxHigh - min;
            a.FibLowIndex = low; a.FibHighIndex = high; a.FibLow = min; a.FibHigh = maxHigh;
            a.Fib382 = maxHigh - height * .382; a.Fib500 = maxHigh - height * .5; a.Fib618 = maxHigh - height * .618;
            var bar = a.Bars[n - 1];
            double tolerance = Math.Max(bar.Close * .012, AverageRange(a.Bars, 14) * .35);
            double[] levels = { a.Fib382, a.Fib500, a.Fib618 };
            bool touched = false;
            // For each bar, the first level hit in 38.2, 50, 61.8 order wins, and a later touching
            // bar overwrites the earlier one. FibTouch and FibPercent therefore describe the
            // newest touch.
            for (int i = Math.Max(high + 1, n - 6); i < n; i++)
                foreach (double level in levels)
                    if (a.Bars[i].Low <= level + tolerance && a.Bars[i].High >= level - tolerance)
                    { touched = true; a.FibTouch = i; a.FibSupport = level; a.FibPercent = level == a.Fib382 ? "38.2%" : level == a.Fib500 ? "50%" : "61.8%"; break; }
            bool confirmed = bar.Close > bar.Open || (n > 1 && bar.Close > a.Bars[n - 2].Close);
            bool holds = bar.Close >= a.Fib618 - tolerance * .3;
            a.FibonacciMatch = high < n - 1 && touched && confirmed && holds;
            a.FibonacciText = a.FibonacciMatch
                ? $"ارتداد فيبو {a.FibPercent} عند {a.FibSupport:N2} | السعر {bar.Close:N2}\nلمس {a.Bars[a.FibTouch].Date:yyyy/MM/dd} | تأكيد {bar.Date:yyyy/MM/dd}"
                : touched
                    ? $"اقتراب فيبو {a.FibPercent} عند {a.FibSupport:N2} | التأكيد غير مكتمل"
                    : "فيبو: لا يوجد لمس حديث لمستويات التصحيح";
        }

        /// <summary>
        /// Picks the highest candidate level at or below the last close from the EMA, the lower
        /// Keltner band, VWAP and the Fibonacci levels. The distance is a percentage of the
        /// support. With a price of 10.2 and levels of 10.5, 10.0 and 9.0, the 10.0 level wins with
        /// a distance of 2%. Nothing is set without a live snapshot.
        /// </summary>
        private static void FindNearestSupport(Analysis a)
        {
            if (a.Bars.Count == 0 || !a.Confirmation.HasLiveSnapshot) return;
            double price = a.Bars.Last().Close;
            if (!Finite(price) || price <= 0) return;
            int last = a.Bars.Count - 1;
            var levels = new List<(double Price, string Name)>();
            if (a.Ema.Length > last) levels.Add((a.Ema[last], "وسط كيلتنر"));
            if (a.KLower.Length > last) levels.Add((a.KLower[last], "الحد السفلي لكيلتنر"));
            if (a.Vwap.Length > last) levels.Add((a.Vwap[last], "VWAP"));
            if (a.FibHighIndex >= 0 && a.FibHighIndex < last)
            {
                levels.Add((a.Fib382, "فيبوناتشي 38.2%"));
                levels.Add((a.Fib500, "فيبوناتشي 50%"));
                levels.Add((a.Fib618, "فيبوناتشي 61.8%"));
            }
            var nearest = levels.Where(x => Finite(x.Price) && x.Price > 0 && x.Price <= price)
                                .OrderByDescending(x => x.Price).FirstOrDefault();
            // When no level qualifies, FirstOrDefault yields a zero price, which is caught here so
            // the NaN defaults remain.
            if (nearest.Price <= 0) return;
            a.NearestSupport = nearest.Price;
            a.SupportSource = nearest.Name;
            a.SupportDistancePercent = (price - nearest.Price) / nearest.Price * 100.0;
        }

        /// <summary>
        /// Searches newest first, from five bars before the end back at most 100 bars, for a bar
        /// whose low is strictly below the three lows on each side. If none is found, it falls back
        /// to the lowest low in the last 80 bars excluding the final three.
        /// </summary>
        private static int FindRecentSwingLow(List<Bar> bars)
        {
            for (int i = bars.Count - 3 - 2; i >= Math.Max(3, bars.Count - 100); i--)
            {
                bool ok = true;
                for (int j = i - 3; j <= i + 3 && ok; j++)
                    if (j != i && bars[j].Low <= bars[i].Low) ok = false;
                if (ok) return i;
            }
            int fallbackFirst = Math.Max(0, bars.Count - 80), result = -1; double min = double.MaxValue;
            for (int i = fallbackFirst; i < bars.Count - 3; i++) if (bars[i].Low < min) { min = bars[i].Low; result = i; }
            return result;
        }

        /// <summary>
        /// The mirror of the swing-low search using highs, with no fallback. It returns -1 when no
        /// bar is strictly above its three neighbours on each side.
        /// </summary>
        private static int FindRecentSwingHigh(List<Bar> bars)
        {
            for (int i = bars.Count - 3 - 2; i >= Math.Max(3, bars.Count - 100); i--)
            {
                bool ok = true;
                for (int j = i - 3; j <= i + 3 && ok; j++) if (j != i && bars[j].High >= bars[i].High) ok = false;
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Mean high-low range over the last period bars, or fewer when the history is shorter. It
        /// returns 0 for an empty list.
        /// </summary>
        private static double AverageRange(List<Bar> bars, int period)
        {
            if (bars.Count == 0) return 0;
            return bars.Skip(Math.Max(0, bars.Count - period)).Average(x => x.High - x.Low);
        }

        /// <summary>
        /// Shared by painting and hit-testing so the hover index matches the drawn candles: 55 px
        /// left and 42 px top margins, with minimum sizes of 100 by 40.
        /// </summary>
        private static RectangleF GetChartPlot(Rectangle client) =>
            new RectangleF(55, 42, Math.Max(100, client.Width - 72), Math.Max(40, client.Height - 72));

        /// <summary>
        /// Draws up to the last 90 bars. The price range is widened to fit the Keltner bands, the
        /// Fibonacci swing, the target price and the next resistance, so none are clipped. It then
        /// layers candles, the type-specific lines and badge, the touch marker, the target and
        /// second-target lines, and the price axis labels.
        /// </summary>
        private static void DrawChart(Graphics g, Rectangle client, Analysis a, string type, bool dark)
        {
            var ink = dark ? Color.FromArgb(220, 229, 239) : Color.FromArgb(45, 57, 72);
            var grid = dark ? Color.FromArgb(53, 66, 80) : Color.FromArgb(224, 230, 237);
            var green = Color.FromArgb(38, 166, 91); var red = Color.FromArgb(210, 65, 70);
            var plot = GetChartPlot(client);
            int visible = Math.Min(90, a.Bars.Count), start = a.Bars.Count - visible;
            var view = a.Bars.Skip(start).ToList();
            double min = view.Min(x => x.Low), max = view.Max(x => x.High);
            if (type == "KELTNER")
                for (int i = start; i < a.Bars.Count; i++)
                    if (i < a.KLower.Length) { min = Math.Min(min, a.KLower[i]); max = Math.Max(max, a.KUpper[i]); }
            if (type == "FIB" && a.FibHigh > a.FibLow) { min = Math.Min(min, a.Fib618); max = Math.Max(max, a.FibHigh); }
            var target = type == "KELTNER" ? a.KeltnerTarget : type == "VWAP" ? a.VwapTarget : a.FibTarget;
            if (target != null) max = Math.Max(max, target.Price);
            double nextResistance = NextResistance(a, target);
            if (Finite(nextResistance)) max = Math.Max(max, nextResistance);
            // Padding is the larger of 8% of the range and 0.5% of the top. A range of 10 to 12
            // gives max(0.16, 0.06) = 0.16, so the axis runs from 9.84 to 12.16.
            double pad = Math.Max((max - min) * .08, max * .005); min -= pad; max += pad;
            using (var pen = new Pen(grid, 1)) for (int i = 0; i <= 4; i++) { float y = plot.Top + plot.Height * i / 4f; g.DrawLine(pen, plot.Left, y, plot.Right, y); }
            float xw = plot.Width / visible, candle = Math.Max(2, xw * .55F);
            Func<int, float> xAt = i => plot.Left + ((i - start) + .5F) * plot.Width / visible;
            // The Y axis is inverted so higher prices sit nearer the top. A flat range maps
            // everything to the bottom edge instead of dividing by zero.
            Func<double, float> yAt = p => max <= min ? plot.Bottom : plot.Bottom - (float)((p - min) / (max - min) * plot.Height);
            for (int i = start; i < a.Bars.Count; i++)
            {
                var bar = a.Bars[i]; float x = xAt(i); Color color = bar.Close >= bar.Open ? green : red;
                using (var pen = new Pen(color, 1.2F)) using (var brush = new SolidBrush(color))
                {
                    g.DrawLine(pen, x, yAt(bar.High), x, yAt(bar.Low));
                    float top = Math.Min(yAt(bar.Open), yAt(bar.Close)), bottom = Math.Max(yAt(bar.Open), yAt(bar.Close)), height = Math.Max(2, bottom - top);
                    g.FillRectangle(brush, x - candle / 2, top, candle, height);
                }
            }
            if (type == "KELTNER")
            {
                DrawSeries(g, a.Ema, start, a.Bars.Count - 1, xAt, yAt, Color.FromArgb(240, 177, 60), 1.7F);
                DrawSeries(g, a.KUpper, start, a.Bars.Count - 1, xAt, yAt, Color.FromArgb(78, 140, 245), 1.3F);
                DrawSeries(g, a.KLower, start, a.Bars.Count - 1, xAt, yAt, Color.FromArgb(78, 140, 245), 1.3F);
                DrawSignalBadge(g, plot, a.KeltnerMatch, true, a.KeltnerTarget?.Achieved == true, a.KeltnerText, ink);
            }
            if (type == "VWAP")
            {
                DrawSeries(g, a.Vwap, Math.Max(start, a.VwapAnchorIndex), a.Bars.Count - 1, xAt, yAt, Color.FromArgb(219, 147, 48), 2);
                if (a.VwapAnchorIndex >= start && a.VwapAnchorIndex < a.Bars.Count)
                {
                    float ax = xAt(a.VwapAnchorIndex);
                    using (var pen = new Pen(Color.FromArgb(145, 98, 205), 1.3F) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawLine(pen, ax, plot.Top, ax, plot.Bottom);
                        using (var f = new Font("Tahoma", 8F, FontStyle.Bold)) using (var b = new SolidBrush(ink)) g.DrawString("⚓ Anchor", f, b, ax + 3, plot.Top + 5);
                    }
                }
                DrawSignalBadge(g, plot, a.VwapMatch, true, a.VwapTarget?.Achieved == true, a.VwapText, ink);
            }
            if (type == "FIB")
            {
                DrawFibLine(g, plot, yAt, a.Fib382, "38.2%", Color.FromArgb(67, 150, 235), ink);
                DrawFibLine(g, plot, yAt, a.Fib500, "50.0%", Color.FromArgb(176, 105, 205), ink);
                DrawFibLine(g, plot, yAt, a.Fib618, "61.8%", Color.FromArgb(224, 144, 58), ink);
                DrawSignalBadge(g, plot, a.FibonacciMatch, true, a.FibTarget?.Achieved == true, a.FibonacciText, ink);
            }
            bool match = type == "KELTNER" ? a.KeltnerMatch : type == "VWAP" ? a.VwapMatch : a.FibonacciMatch;
            int matchIndex = type == "KELTNER" ? a.KeltnerTouch : type == "VWAP" ? a.VwapTouch : a.FibTouch;
            // A gold arrow marks the touch bar under its low, and a frame is drawn around the
            // newest candle, the bar whose close confirms the rebound.
            if (match && matchIndex >= start && matchIndex < a.Bars.Count)
            {
                float x = xAt(matchIndex), y = yAt(a.Bars[matchIndex].Low);
                using (var b = new SolidBrush(Color.Gold)) g.FillPolygon(b, new[] { new PointF(x, y + 3), new PointF(x - 6, y + 14), new PointF(x + 6, y + 14) });
                using (var pen = new Pen(dark ? Color.Gold : Color.DarkOrange, 2))
                {
                    int last = a.Bars.Count - 1;
                    float top = yAt(a.Bars[last].High), bottom = yAt(a.Bars[last].Low);
                    g.DrawRectangle(pen, xAt(last) - candle / 2 - 3, top - 3, candle + 6, Math.Max(6, bottom - top + 6));
                }
            }
            // A dashed target line, green once achieved, labelled with the target and confirmation
            // prices. The label box is clamped to the plot top so a high target stays readable.
            if (target != null)
            {
                float y = yAt(target.Price);
                Color lineColor = target.Achieved ? Color.FromArgb(38, 166, 91) : (dark ? Color.Gold : Color.DarkOrange);
                using (var pen = new Pen(lineColor, 1.5F) { DashStyle = DashStyle.Dash })
                {
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    using (var font = new Font("Tahoma", 9F, FontStyle.Bold))
                    using (var brush = new SolidBrush(lineColor))
                    using (var format = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Far })
                    {
                        string label = $"{(target.Achieved ? "✓ تحقق الهدف الأول" : "هدف الارتداد 2.5%")} : {target.Price:N2} | التأكيد {target.Entry:N2}";
                        g.DrawString(label, font, brush, new RectangleF(plot.Left + 5, Math.Max(plot.Top, y - 22), plot.Width - 10, 22), format);
                    }
                }
            }
            // After the first target, a second line marks the next resistance. When none is found,
            // only a note is written near the plot top.
            if (target?.Achieved == true)
            {
                string label = Finite(nextResistance) ? $"المقاومة التالية / هدف ثانٍ: {nextResistance:N2}" : "الهدف الأول تحقق | لا توجد مقاومة تالية مؤكدة بالبيانات";
                using (var pen = new Pen(Color.MediumPurple, 1.6F) { DashStyle = DashStyle.DashDot })
                using (var brush = new SolidBrush(dark ? Color.Plum : Color.Purple))
                using (var font = new Font("Tahoma", 8.5F, FontStyle.Bold))
                {
                    float y = Finite(nextResistance) ? yAt(nextResistance) : plot.Top + 24;
                    if (Finite(nextResistance)) g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    using var format = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Near };
                    g.DrawString(label, font, brush, new RectangleF(plot.Left + 5, Math.Max(plot.Top, y - 20), plot.Width - 10, 22), format);
                }
            }
            // Five evenly spaced price labels line up with the five grid lines drawn earlier.
            using var labelFont = new Font("Tahoma", 7.5F); using var labelBrush = new SolidBrush(ink);
            for (int i = 0; i <= 4; i++)
            {
                double price = max - (max - min) * i / 4.0;
                float y = plot.Top + plot.Height * i / 4f;
                g.DrawString(price.ToString("N2"), labelFont, labelBrush, 2, y - 7);
            }
        }

        /// <summary>
        /// Connects consecutive valid points only. A NaN or non-positive value breaks the line,
        /// which hides the NaN head of VWAP and the zero first entries of the Keltner bands.
        /// </summary>
        private static void DrawSeries(Graphics g, double[] values, int start, int end, Func<int, float> x, Func<double, float> y, Color color, float width)
        {
            if (values.Length == 0) return;
            using var pen = new Pen(color, width);
            PointF? previous = null;
            for (int i = start; i <= end && i < values.Length; i++)
            {
                if (!Finite(values[i]) || values[i] <= 0)
                {
                    previous = null;
                    continue;
                }
                var point = new PointF(x(i), y(values[i]));
                if (previous.HasValue) g.DrawLine(pen, previous.Value, point);
                previous = point;
            }
        }

        /// <summary>
        /// Skips missing or non-positive levels, which covers the zero defaults left when
        /// CalculateFibonacci found no valid swing.
        /// </summary>
        private static void DrawFibLine(Graphics g, RectangleF plot, Func<double, float> y, double value, string label, Color color, Color ink)
        {
            if (!Finite(value) || value <= 0) return;
            float yy = y(value);
            using (var pen = new Pen(color, 1.4F) { DashStyle = DashStyle.Dash }) g.DrawLine(pen, plot.Left, yy, plot.Right, yy);
            using var font = new Font("Tahoma", 8F, FontStyle.Bold); using var b = new SolidBrush(ink);
            g.DrawString(label + "  " + value.ToString("N2"), font, b, plot.Left + 5, yy - 17);
        }

        /// <summary>
        /// The badge text is the method text's first line, cut at the first '|', behind a status
        /// prefix. The colour is green for a match without an achieved target and grey otherwise.
        /// </summary>
        private static void DrawSignalBadge(Graphics g, RectangleF plot, bool matched, bool confirmed, bool targetAchieved, string text, Color ink)
        {
            var color = matched && confirmed && !targetAchieved ? Color.FromArgb(45, 145, 96) :
                        matched && !targetAchieved ? Color.FromArgb(142, 104, 39) : Color.FromArgb(90, 100, 112);
            var badge = new RectangleF(plot.Left + 4, 5, Math.Max(40, Math.Min(360, plot.Width - 8)), 28);
            using var b = new SolidBrush(color);
            g.FillRoundedRectangle(b, badge, 7);
            using var font = new Font("Tahoma", 8.5F, FontStyle.Bold); using var bf = new SolidBrush(Color.White);
            using var fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord };
            string display = text.Contains("\n") ? text.Substring(0, text.IndexOf('\n')) : text;
            int bar = display.IndexOf('|');
            if (bar >= 0) display = display.Substring(0, bar).Trim();
            string prefix = targetAchieved ? "✓ تحقق الهدف الأول | " : matched && confirmed ? "✓ ارتداد سعري | " : matched ? "ارتداد سعري | " : "— ";
            g.DrawString(prefix + display, font, bf, new RectangleF(badge.Left + 8, badge.Top + 3, badge.Width - 16, badge.Height - 6), fmt);
        }

        private static bool SignalEquals(string actual, string expected)
        {
            return string.Equals(NormalizeSignal(actual), NormalizeSignal(expected), StringComparison.Ordinal);
        }

        /// <summary>
        /// Normalizes with NFKC, then drops tatweel, combining marks and format characters. Alef
        /// variants become bare alef, alef maqsura becomes yeh, and teh marbuta becomes heh. Each
        /// run of other non-letter, non-digit characters collapses to one space before trimming, so
        /// a trailing "!" or a doubled space does not change the result.
        /// </summary>
        private static string NormalizeSignal(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var sb = new StringBuilder();
            string normalized = value.Normalize(NormalizationForm.FormKC);
            for (int i = 0; i < normalized.Length; i++)
            {
                char ch = normalized[i];
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (ch == '\u0640' || category == UnicodeCategory.NonSpacingMark ||
                    category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.Format)
                    continue;
                ch = ch switch { 'آ' or 'أ' or 'إ' or 'ٱ' => 'ا', 'ى' => 'ي', 'ة' => 'ه', _ => ch };
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Null, DBNull or a value that cannot be converted all become NaN, which the Finite checks
        /// downstream then reject.
        /// </summary>
        private static double Number(object value)
        {
            if (value == null || value == DBNull.Value) return double.NaN;
            try { return Convert.ToDouble(value); } catch { return double.NaN; }
        }
        /// <summary>
        /// Finite rejects both NaN and infinities; most price and indicator validity checks in this
        /// form rely on it.
        /// </summary>
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Text = "ReboundRadarForm";
        }

        #endregion
    }
}
