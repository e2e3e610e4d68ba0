/*
 * Holds the building blocks of a trading-plan monitor: a colour palette switched by a Dark flag,
 * plain data holders for snapshots, follow plans, price bars and a descending resistance line, and
 * two owner-drawn controls. PriceCanvas takes bars, a plan and the latest price through SetData.
 * It keeps its own zoom and hover state and repaints everything in OnPaint from a single
 * price-to-pixel mapping. TargetTrack takes a plan and price through SetValues and uses a timer to
 * ease a marker along a rail that runs from the stop to the second target. Each control reads its
 * colours from its Palette property at paint time, so changing the palette and invalidating
 * changes the control's look.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
namespace MarketExplorerWinForms
{
    // شاشة متابعة تنفيذ خطة المضارب والاستثمار.
    public partial class Speculation_Monitor : Form
    {
        /// <summary>
        /// Every colour is computed on each read from Dark, so flipping the field changes all later
        /// reads without rebuilding the object.
        /// </summary>
        sealed class MonitorPalette
        {
            // الأسطح والخطوط: في الوضع الداكن تبقى المسافة بين كل طبقة واضحة دون وهج زائد.
            public Color Background => Dark ? Color.FromArgb(22, 29, 39) : Color.FromArgb(241, 245, 250);
            public Color Surface => Dark ? Color.FromArgb(32, 42, 55) : Color.White;
            public Color Border => Dark ? Color.FromArgb(66, 83, 104) : Color.FromArgb(215, 225, 237);
            public Color Ink => Dark ? Color.FromArgb(229, 236, 246) : Color.FromArgb(27, 48, 72);
            public Color Green => Dark ? Color.FromArgb(94, 225, 172) : Color.FromArgb(0, 122, 100);
            public Color Red => Dark ? Color.FromArgb(255, 137, 158) : Color.FromArgb(155, 35, 62);
            public Color Blue => Dark ? Color.FromArgb(125, 192, 255) : Color.FromArgb(40, 99, 193);
            /// <summary>
            /// Defaults to true, so a new palette starts in the dark scheme.
            /// </summary>
            public bool Dark = true;
        }
        // لقطة واحدة من لوحة المؤشرات.
        sealed class Snapshot
        {
            /// <summary>
            /// Name and the collections start non-null, so readers can enumerate them without null
            /// checks.
            /// </summary>
            public string Name = ""; public decimal Last; public Dictionary<string, object> Values = new Dictionary<string, object>(); public List<PriceBar> History = new List<PriceBar>();
            public decimal? Open, High, Low; public PriceBar CurrentBar; public bool TechnicalCurrent; public MarketHistoricalAnalysisEngine.Result HistoricalAnalysis;
            /// <summary>
            /// Technical and Liquidity look up keys case-insensitively, and both warnings start
            /// with non-empty default messages.
            /// </summary>
            public Dictionary<string, object> Technical = new(StringComparer.OrdinalIgnoreCase); public string HistoryWarning = "", TechnicalWarning = "المؤشرات الفنية غير متاحة";
            public Dictionary<string, object> Liquidity = new(StringComparer.OrdinalIgnoreCase); public bool LiquidityCurrent; public string LiquidityWarning = "السيولة اللحظية غير متاحة";
        }
        sealed class FollowPlan
        {
            /// <summary>
            /// Upper and Lower are optional; the canvas draws the breakout and break lines only
            /// when they have values.
            /// </summary>
            public decimal Entry, Stop, Target1, Target2; public decimal? Upper, Lower; public string Basis; public DateTime Started;
            /// <summary>
            /// TargetTrack reads Stopped to paint its progress fill red.
            /// </summary>
            public bool Hit1, Hit2, Stopped;
        }
        // قيمة رسم واحدة. المصدر الحالي لا يحتوي حجماً في كل العينات؛ لذلك يظل الحقل اختيارياً.
        sealed class PriceBar
        {
            public DateTime Date; public decimal Close; public decimal? Open, High, Low; public decimal? Volume;
            /// <summary>
            /// Lifted comparisons on nullable decimals give false when any operand is null, so a
            /// bar missing Open, High or Low is never a candle. Example: Open 10, High 12, Low 9,
            /// Close 11 is a candle; with High 10.5 it is not, because High is below Close.
            /// </summary>
            public bool IsCandle => Open > 0 && Low > 0 && High >= Low && High >= Open && High >= Close && Low <= Open && Low <= Close;
            public string Marker = "";
        }
        sealed class DescendingResistance
        {
            /// <summary>
            /// BreakIndex stays -1 when no break has been recorded; Start, Second and BreakIndex
            /// index the full bar list, not the zoomed view.
            /// </summary>
            public int Start, Second; public decimal High, Slope; public int BreakIndex = -1;
            /// <summary>
            /// Straight line anchored at bar Start. Example: High 50, Slope -0.5, Start 10 gives
            /// At(14) = 50 - 2 = 48.
            /// </summary>
            public decimal At(int index) => High + Slope * (index - Start);
        }
        sealed class PriceCanvas : Control
        {
            public MonitorPalette Palette { get; set; } = new MonitorPalette();
            Color Ink => Palette.Ink;
            Color Green => Palette.Green;
            Color Red => Palette.Red;
            Color Blue => Palette.Blue;
            /// <summary>
            /// plot is cached from the last paint and reused by OnHover; separateCurrent reserves
            /// an extra slot after the bars for the latest price.
            /// </summary>
            List<PriceBar> bars = new List<PriceBar>(); FollowPlan? plan; decimal last; bool live, separateCurrent = true; RectangleF plot;
            string caption = "", subtitle = "", identity = ""; int zoomCount, hover = -1; DescendingResistance? resistance;
            readonly ToolTip tip = new ToolTip() { AutoPopDelay = 20000, InitialDelay = 100, ReshowDelay = 100 };
            /// <summary>
            /// Focusing on mouse enter lets wheel events reach the control. Wheel up shows two
            /// fewer bars and wheel down two more, clamped to between 2 and the bar count; for
            /// example, 30 visible bars become 28. Double click sets zoomCount to 0, which shows
            /// all bars.
            /// </summary>
            public PriceCanvas() { DoubleBuffered = true; BackColor = Color.White; Cursor = Cursors.Cross; SetStyle(ControlStyles.ResizeRedraw, true); MouseEnter += (_, _) => Focus(); MouseMove += OnHover; MouseLeave += (_, _) => { hover = -1; tip.Hide(this); Invalidate(); }; MouseWheel += (_, e) => { int visible = VisibleBars().Count; zoomCount = Math.Max(2, Math.Min(bars.Count, visible + (e.Delta > 0 ? -2 : 2))); hover = -1; Invalidate(); }; DoubleClick += (_, _) => { zoomCount = 0; hover = -1; Invalidate(); }; }
            public void SetData(List<PriceBar> data, FollowPlan? p, decimal current, bool isLive, string title, string note, bool hasCurrentBar)
            {
                // Identity is the title text before the fetch separator, so a title that only
                // changes after it keeps the current zoom.
                string newIdentity = title.Split(new[] { " • جلب " }, StringSplitOptions.None)[0];
                // Zoom resets when switching between live and historical mode, when the identity
                // changes, or when the historical bar count changes.
                if (live != isLive || identity != newIdentity || (!isLive && bars.Count != data.Count)) zoomCount = 0;
                // The resistance line is computed only for historical data; the current price gets
                // its own slot only when no current bar is included.
                identity = newIdentity; separateCurrent = !hasCurrentBar; bars = data; resistance = isLive ? null : FindResistance(data); plan = p; last = current; live = isLive; caption = title; subtitle = note; hover = -1; Invalidate();
            }
            /// <summary>
            /// zoomCount of 0 or less shows every bar; otherwise it shows the last zoomCount bars.
            /// </summary>
            List<PriceBar> VisibleBars() => zoomCount <= 0 ? bars : bars.Skip(Math.Max(0, bars.Count - zoomCount)).ToList();
            /// <summary>
            /// Centre of a slot. Example: Left 72, Width 300, count 10, index 0 gives 72 + 300 ×
            /// 0.5 / 10 = 87.
            /// </summary>
            float X(int index, int count) => plot.Left + plot.Width * (index + .5f) / Math.Max(1, count);
            void OnHover(object? sender, MouseEventArgs e)
            {
                // نفس تقسيم الرسم وحساب السعر: المرور الدقيق يقرأ قيمة العينة لا الخط المجمع.
                var visible = VisibleBars();
                // The slot count must match the count OnPaint uses, or hover slots drift from the
                // drawn bars.
                int count = visible.Count + (live || !separateCurrent ? 0 : 1);
                // Example: X 222, Left 72, Width 300, count 10 gives (150 / 300) × 10 = slot 5.
                // Before any paint with a plan, plot is empty and no slot is found.
                int found = plot.Width <= 0 || !plot.Contains(e.Location) ? -1 : (int)((e.X - plot.Left) / plot.Width * Math.Max(1, count));
                // Staying in the same slot returns early, so the tooltip is not re-shown and
                // nothing repaints.
                if (found == hover) return; hover = found;
                if (found >= 0 && found < visible.Count)
                {
                    var bar = visible[found];
                    string text = bar.Date.ToString(live ? "MM/dd HH:mm:ss" : "yyyy/MM/dd") + "\n" + (live ? "سعر اللقطة: " : "الإغلاق: ") + F(bar.Close);
                    if (!live && bar.IsCandle) text += $"\nافتتاح {F(bar.Open!.Value)}\nأعلى {F(bar.High!.Value)}\nأدنى {F(bar.Low!.Value)}";
                    // IndexOf maps the visible bar back to its full-list index, because BreakIndex
                    // refers to the full list.
                    if (resistance != null && bars.IndexOf(bar) == resistance.BreakIndex) text += "\nتجاوز خط الاتجاه الهابط" + (bars.IndexOf(bar) == bars.Count - 1 ? " • تحقق من اكتمال الجلسة" : "");
                    if (!string.IsNullOrEmpty(bar.Marker)) text += "\n" + bar.Marker;
                    if (!live && bar.Volume.HasValue) text += "\nالحجم " + bar.Volume.Value.ToString("N0");
                    // Keeps the tooltip's x within the control's width.
                    tip.Show(text, this, Math.Min(e.X + 12, Math.Max(0, Width - 185)), Math.Max(0, e.Y - 80), 15000);
                }
                else if (!live && separateCurrent && found == visible.Count) tip.Show("أحدث سعر من المصدر: " + F(last) + "\nوقت الصفقة غير متاح؛ ليست شمعة مكتملة.", this, Math.Max(0, e.X - 190), 65, 12000);
                else tip.Hide(this);
                // Repaints so the dotted guide follows the hovered slot.
                Invalidate();
            }
            // الرسم المتداخل متعمد هنا: الخطوط والفرشاة الزائدة تُستبدل فوراً والباقي يبقى في using المحيط.
#pragma warning disable IDE0067
            protected override void OnPaint(PaintEventArgs e)
            {
                // Below 260 by 170 only the background is painted, and plot keeps its previous
                // value.
                base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // الرسم المفصل يتوقف تحت حجم قابل للقراءة.
                if (Width < 260 || Height < 170) return;
                using Font title = new Font("Segoe UI", 11F, FontStyle.Bold), small = new Font("Segoe UI", 8.5F);
                using SolidBrush text = new SolidBrush(Ink);
                using StringFormat center = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.DirectionRightToLeft };
                g.DrawString(caption.Length == 0 ? "بانتظار بيانات السهم" : caption, title, text, new RectangleF(12, 7, Width - 24, 24), center);
                var visible = VisibleBars();
                // A single incomplete bar switches the whole view from candles to a close line.
                bool drawCandles = !live && visible.Count > 0 && visible.All(x => x.IsCandle);
                g.DrawString(subtitle + (live ? "" : drawCandles ? " • شموع" : " • خط إغلاقات"), small, text, new RectangleF(12, 33, Width - 24, 22), center);
                // Without a plan only the headings are drawn, and hover keeps using the previous
                // plot.
                if (plan == null) return;
                // The margins leave room for price axis labels on the left and level labels on the
                // right.
                plot = new RectangleF(72, 70, Width - 195, Height - 125);
                var prices = new List<decimal> { last, plan.Entry, plan.Stop, plan.Target1, plan.Target2 };
                if (plan.Upper.HasValue) prices.Add(plan.Upper.Value);
                if (plan.Lower.HasValue) prices.Add(plan.Lower.Value);
                foreach (var bar in visible) { prices.Add(bar.Close); if (drawCandles) { prices.Add(bar.Low!.Value); prices.Add(bar.High!.Value); } }
                // The scale includes the last price, every plan level and every visible close,
                // plus highs and lows when drawing candles.
                decimal min = prices.Min(), max = prices.Max(), range = max - min;
                // A flat range falls back to 2% of the last price, or at least 0.01. Padding of
                // 14% is added on each side. Example: 90 to 110 becomes 87.2 to 112.8, a range of
                // 25.6.
                if (range <= 0) range = Math.Max(last * .02m, .01m); min -= range * .14m; max += range * .14m; range = max - min;
                // Higher prices map to smaller y values, so price rises upward.
                Func<decimal, float> Y = price => plot.Bottom - (float)((price - min) / range) * plot.Height;
                // Draws five gridlines, with labels running from max at the top down to min.
                using (Pen grid = new Pen(Palette.Border)) for (int i = 0; i <= 4; i++) { float y = plot.Top + plot.Height * i / 4; g.DrawLine(grid, plot.Left, y, plot.Right, y); g.DrawString(F(max - range * i / 4), small, text, 4, y - 7); }
                var levels = new List<Tuple<decimal, string, Color>> { Tuple.Create(plan.Stop, "وقف", Red), Tuple.Create(plan.Entry, "مرجع", Ink), Tuple.Create(plan.Target1, "هدف 1", Green), Tuple.Create(plan.Target2, "هدف 2", Green) };
                if (plan.Upper.HasValue) levels.Add(Tuple.Create(plan.Upper.Value, "اختراق", Blue));
                if (plan.Lower.HasValue) levels.Add(Tuple.Create(plan.Lower.Value, "كسر", Color.DarkOrange));
                float nextLabelY = plot.Top - 18;
                // Sorting by price descending lets each label sit at least 18 px below the
                // previous one. Example: lines at y 100 and 105 get labels at 92 and then max(110,
                // 97) = 110, and a slanted connector joins each line to its label.
                foreach (var item in levels.OrderByDescending(x => x.Item1))
                {
                    float y = Y(item.Item1); nextLabelY = Math.Max(nextLabelY + 18, y - 8); using Pen pen = new Pen(Color.FromArgb(150, item.Item3), 1f) { DashStyle = DashStyle.Dash }; using SolidBrush brush = new SolidBrush(item.Item3);
                    g.DrawLine(pen, plot.Left, y, plot.Right, y); g.DrawLine(pen, plot.Right, y, plot.Right + 7, nextLabelY + 7); g.DrawString(item.Item2 + " " + F(item.Item1), small, brush, plot.Right + 8, nextLabelY);
                }
                // The extra current-price slot is counted here, so bars and the price marker share
                // one spacing.
                int drawnCount = visible.Count + (live || !separateCurrent ? 0 : 1);
                if (drawCandles)
                {
                    // The body takes 52% of a slot, clamped between 3 and 28 px.
                    float width = Math.Max(3, Math.Min(28, plot.Width / Math.Max(1, drawnCount) * .52f));
                    for (int i = 0; i < visible.Count; i++)
                    {
                        // The bar where the resistance is broken is blue; otherwise rising bars
                        // are green and falling bars red.
                        var bar = visible[i]; float x = X(i, drawnCount); var stateColor = resistance != null && bars.IndexOf(bar) == resistance.BreakIndex ? Blue : bar.Close >= bar.Open!.Value ? Green : Red;
                        using Pen wicks = new Pen(stateColor, 1.6f); using SolidBrush body = new SolidBrush(stateColor);
                        // The body is at least 2 px tall, so a bar with open equal to close still
                        // shows.
                        g.DrawLine(wicks, x, Y(bar.High!.Value), x, Y(bar.Low!.Value)); g.FillRectangle(body, x - width / 2, Math.Min(Y(bar.Open!.Value), Y(bar.Close)), width, Math.Max(2, Math.Abs(Y(bar.Open.Value) - Y(bar.Close))));
                    }
                }
                else
                {
                    using Pen line = new Pen(Blue, 2.3f); using SolidBrush dot = new SolidBrush(Blue);
                    for (int i = 0; i < visible.Count; i++)
                    {
                        float x = X(i, drawnCount), y = Y(visible[i].Close);
                        // Each close is joined to the previous one, and every sample also gets a
                        // dot.
                        if (i > 0) g.DrawLine(line, X(i - 1, drawnCount), Y(visible[i - 1].Close), x, y);
                        g.FillEllipse(dot, x - 3, y - 3, 6, 6);
                    }
                }
                if (!live && drawCandles && resistance != null)
                {
                    // offset is the number of bars hidden by zoom. The line starts at the later of
                    // its anchor and the first visible bar and runs to the last bar.
                    int offset = bars.Count - visible.Count, firstVisible = Math.Max(resistance.Start, offset), lastIndex = bars.Count - 1;
                    if (firstVisible <= lastIndex)
                    {
                        // Clipping keeps the extended line inside the plot. The state is restored
                        // so later labels are not clipped.
                        GraphicsState save = g.Save(); g.SetClip(plot);
                        // The line is green once a break exists and red while it still holds.
                        using (Pen trend = new Pen(resistance.BreakIndex >= 0 ? Green : Red, 2.4f))
                            g.DrawLine(trend, X(firstVisible - offset, drawnCount), Y(resistance.At(firstVisible)), X(lastIndex - offset, drawnCount), Y(resistance.At(lastIndex)));
                        // The ring is drawn only when the break bar is visible. The label changes
                        // when the break is on the last bar, whose session may be incomplete.
                        if (resistance.BreakIndex >= offset)
                        {
                            float x = X(resistance.BreakIndex - offset, drawnCount), targetY = Y(resistance.At(resistance.BreakIndex)); using Pen ring = new Pen(Blue, 2);
                            g.DrawEllipse(ring, x - 7, targetY - 7, 14, 14); using SolidBrush label = new SolidBrush(Blue); g.DrawString(resistance.BreakIndex == bars.Count - 1 ? "تجاوز • راقب الإغلاق" : "اختراق الاتجاه", small, label, Math.Max(plot.Left, Math.Min(plot.Right - 130, x - 50)), Math.Max(plot.Top, Y(bars[resistance.BreakIndex].High!.Value) - 24));
                        }
                        g.Restore(save);
                    }
                }
                // A marker that starts with the breakout word draws a green triangle above the
                // point, pointing down at it. Any other marker draws a red triangle below the
                // point, pointing up.
                if (live) for (int i = 0; i < visible.Count; i++) if (!string.IsNullOrEmpty(visible[i].Marker)) { float x = X(i, drawnCount), y = Y(visible[i].Close); bool up = visible[i].Marker.StartsWith("اختراق"); using SolidBrush flag = new SolidBrush(up ? Green : Red); float direction = up ? 1 : -1; g.FillPolygon(flag, new[] { new PointF(x, y - direction * 7), new PointF(x - 6, y - direction * 18), new PointF(x + 6, y - direction * 18) }); }
                if (!live && separateCurrent)
                {
                    // The latest price sits in the extra slot after the bars, marked by a dotted
                    // vertical line, a dot and its value.
                    float x = X(visible.Count, drawnCount), y = Y(last); using Pen link = new Pen(Blue, 1) { DashStyle = DashStyle.Dot }; g.DrawLine(link, x, plot.Top, x, plot.Bottom);
                    using SolidBrush accent = new SolidBrush(Blue); g.FillEllipse(accent, x - 5, y - 5, 10, 10); g.DrawString(F(last), title, accent, Math.Max(plot.Left, x - 32), Math.Max(plot.Top, y - 27));
                    // The caption says whether the price is above the breakout level, below the
                    // break level, or neither.
                    string position = plan.Upper.HasValue && last > plan.Upper.Value ? "فوق الاختراق" : plan.Lower.HasValue && last < plan.Lower.Value ? "أسفل الكسر" : "الحالي";
                    g.DrawString(position, small, text, x - 30, plot.Bottom + 7);
                }
                // The stride limits date labels to about six. Example: 20 bars give a stride of 4,
                // so labels appear at 0, 4, 8, 12 and 16.
                int stride = Math.Max(1, (int)Math.Ceiling(visible.Count / 6.0)); for (int i = 0; i < visible.Count; i += stride) g.DrawString(visible[i].Date.ToString(live ? "HH:mm" : "MM/dd"), small, text, X(i, drawnCount) - 17, plot.Bottom + 7);
                // The guide can also sit on the extra current-price slot.
                if (hover >= 0 && hover < drawnCount) { using Pen guide = new Pen(Color.FromArgb(100, Ink)) { DashStyle = DashStyle.Dot }; g.DrawLine(guide, X(hover, drawnCount), plot.Top, X(hover, drawnCount), plot.Bottom); }
                g.DrawString(visible.Count == 0 ? "لا يوجد تاريخ متاح • المعروض السعر الحالي ومستويات الخطة فقط" : "مرر المؤشر لقراءة السعر • العجلة للتكبير • دبل كلك لاستعادة العرض", small, text, new RectangleF(10, Height - 24, Width - 20, 20), center);
            }
#pragma warning restore IDE0067
            /// <summary>
            /// The tooltip is disposed together with the control.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
        }
        sealed class TargetTrack : Control
        {
            public MonitorPalette Palette { get; set; } = new MonitorPalette();
            Color Ink => Palette.Ink;
            Color Green => Palette.Green;
            Color Red => Palette.Red;
            Color Blue => Palette.Blue;
            FollowPlan? plan; decimal price; readonly Timer animation = new Timer { Interval = 30 };
            double shown, desired; bool initialized;
            /// <summary>
            /// Each tick covers 22% of the remaining gap and stops within 0.001. Example: moving
            /// from 0 toward 1 passes 0.22, then 0.39, and so on.
            /// </summary>
            public TargetTrack() { DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); animation.Tick += (_, _) => { shown += (desired - shown) * .22; if (Math.Abs(desired - shown) < .001) { shown = desired; animation.Stop(); } Invalidate(); }; }
            /// <summary>
            /// desired is the price's fraction of the way from stop to second target, clamped to
            /// 0..1. Example: stop 90, target 110, price 105 gives 0.75. A new plan object snaps
            /// straight there; the same plan animates.
            /// </summary>
            public void SetValues(FollowPlan value, decimal last) { if (!ReferenceEquals(plan, value)) initialized = false; plan = value; price = last; desired = Math.Max(0, Math.Min(1, (double)((last - plan.Stop) / (plan.Target2 - plan.Stop)))); if (!initialized) { shown = desired; initialized = true; } animation.Start(); Invalidate(); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Nothing is drawn without a plan or when narrower than 320 px.
                base.OnPaint(e); if (plan == null || Width < 320) return; Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Unlike desired, this mapping is not clamped; it places the four level dots.
                float left = 60, right = Width - 60, y = 68; Func<decimal, float> X = value => left + (float)((value - plan.Stop) / (plan.Target2 - plan.Stop)) * (right - left);
                using Font title = new Font("Segoe UI", 10F, FontStyle.Bold), small = new Font("Segoe UI", 9F); using SolidBrush text = new SolidBrush(Ink);
                using StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
                // Progress is measured from the entry toward the first target. Example: entry 100,
                // target 110, price 104 gives 40%, and it can be negative or above 100.
                decimal percent = (price - plan.Entry) / (plan.Target1 - plan.Entry) * 100; string status = $"مسار السعر   •   الحالي {F(price)}   •   التقدم نحو الهدف الأول {percent:0.0}%";
                if (price < plan.Stop) status += "   •   أسفل الوقف"; else if (price > plan.Target2) status += "   •   أعلى الهدف الثاني";
                g.DrawString(status, title, text, new RectangleF(5, 10, Width - 10, 26), center);
                using (Pen rail = new Pen(Palette.Border, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(rail, left, y, right, y);
                // The fill is red once stopped or while the price is below the entry.
                using (Pen fill = new Pen(plan.Stopped || price < plan.Entry ? Red : Green, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(fill, left, y, left + (float)shown * (right - left), y);
                decimal[] values = { plan.Stop, plan.Entry, plan.Target1, plan.Target2 }; string[] labels = { "الوقف", "المرجع", "هدف 1", "هدف 2" };
                for (int i = 0; i < values.Length; i++) { float x = X(values[i]); g.FillEllipse(Brushes.White, x - 5, y - 5, 10, 10); g.DrawString(labels[i] + "\n" + F(values[i]), small, text, new RectangleF(x - 55, y + 11, 110, 40), center); }
                // The marker follows the animated value, not the raw price, so it glides with the
                // fill.
                float marker = left + (float)shown * (right - left);
                using SolidBrush accent = new SolidBrush(Blue); g.FillPolygon(accent, new[] { new PointF(marker, y - 10), new PointF(marker - 7, y - 24), new PointF(marker + 7, y - 24) });
            }
            /// <summary>
            /// The timer is stopped before disposal, so no tick repaints a disposed control.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) { animation.Stop(); animation.Dispose(); } base.Dispose(disposing); }
        }
    }
}
