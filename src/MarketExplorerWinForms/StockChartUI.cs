/*
 * Draws the chart surface and turns mouse input on it into panning, hover tracking and
 * drawing-tool placement. PaintChart builds the layout on every paint: a price plot, then a stack
 * of optional indicator panes. It works out the visible price range, draws bars, overlays, saved
 * marks and the time axis, and finally the crosshair and details box. It stores the plot
 * rectangles in pricePlot and panes and the per-bar width in spacing. The mouse handlers read
 * pricePlot and spacing from the last paint, change start, hovered, pending or marks, and then ask
 * for a repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms;

public partial class StockChartUI : Form
        {
            /// <summary>
            /// Works in a fixed order: reset layout state, size the price plot and panes, derive
            /// the price range, draw inside a clip on the price plot, then draw legend, lower
            /// panes, time axis and hover details outside it.
            /// </summary>
            private void PaintChart(Graphics g)
            {
                // panes and pricePlot are cleared first, so an early return leaves pricePlot
                // empty. MouseMoveChart then ignores the mouse, and MouseDownChart's Contains test
                // fails.
                g.Clear(chartBackground); g.SmoothingMode = SmoothingMode.HighQuality; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; panes.Clear(); pricePlot = RectangleF.Empty; swingPricePlot = RectangleF.Empty;
                // Below 200 by 180 pixels, or with no bars, only a message is written and no
                // layout is built.
                if (bars.Count == 0 || surface.Width < 200 || surface.Height < 180) { TextAt(g, bars.Count == 0 ? "لا توجد بيانات للعرض" : "كبر مساحة النافذة لعرض الرسم", ink, 25, 35, true); return; }
                // end is clamped to the bar count. If start has moved past the data or count is
                // not positive, nothing is drawn and pricePlot stays empty.
                end = Math.Min(bars.Count, start + count); if (end <= start) return;
                var lowerPanels = new List<string>();
                if (advancedMode && swingPaneBox.Checked) lowerPanels.Add("مؤشر مستكشف السوق");
                if (stochasticBox.Checked) lowerPanels.Add("Stochastic");
                if (rsiBox.Checked) lowerPanels.Add("RSI");
                if (macdBox.Checked) lowerPanels.Add("MACD");
                if (volumeBox.Checked) lowerPanels.Add("الحجم");
                if (obvBox.Checked) lowerPanels.Add("OBV");
                // 28 pixels at the top hold the legend; the remaining 26 of the 54 reserved pixels
                // sit under the panes for the time labels.
                float top = 28, available = surface.Height - 54;
                bool enlargeSwing = advancedMode && swingPaneBox.Checked && enlargeSwingBox.Checked;
                // Example: a surface 600 high gives 546 available. Two panes in normal mode get
                // min(105, 546*0.4/2 = 109.2) = 105 each, leaving 336 for prices. An enlarged
                // swing pane layout instead splits 62% of the height, 169.26 each.
                float paneHeight = lowerPanels.Count == 0 ? 0 : enlargeSwing ? available * 0.62f / lowerPanels.Count : Math.Min(advancedMode ? 170 : 105, available * 0.4f / lowerPanels.Count);
                // 118 pixels on the right are left for price labels. Padding slots keep the first
                // and last bars off the plot edges, and spacing is the pixel width of one slot.
                pricePlot = new RectangleF(18, top, surface.Width - 118, available - lowerPanels.Count * paneHeight); panes.Add(pricePlot); float plotSlots = Math.Max(1, end - start + PlotLeftPaddingSlots + PlotRightPaddingSlots); spacing = pricePlot.Width / plotSlots;
                // visible cannot be empty here because end > start was checked above.
                var visible = bars.Skip(start).Take(end - start).ToList(); minPrice = visible.Min(b => b.Low); maxPrice = visible.Max(b => b.High);
                var lines = new List<(double[] Values, Color Color, string Name)>();
                if (ema20Box.Checked) lines.Add((ema20, blue, "EMA20")); if (ema50Box.Checked) lines.Add((ema50, amber, "EMA50")); if (ema200Box.Checked) lines.Add((ema200, Color.MediumPurple, "EMA200"));
                if (bandsBox.Checked) { lines.Add((bbTop, Color.SteelBlue, "Bollinger")); lines.Add((bbMid, Color.SlateGray, "")); lines.Add((bbBottom, Color.SteelBlue, "")); }
                if (vwapBox.Checked) lines.Add((avwap, darkTheme ? Color.Orchid : Color.DarkMagenta, "AVWAP")); if (superBox.Checked) lines.Add((supertrend, darkTheme ? Color.Turquoise : Color.Teal, "Supertrend")); if (sarBox.Checked) lines.Add((sar, Color.DeepPink, "SAR"));
                // Overlay values widen the range so EMAs, bands and the other lines are not
                // clipped. Non-finite warm-up values are skipped.
                foreach (var line in lines) for (int i = start; i < end; i++) if (Finite(line.Values[i])) { minPrice = Math.Min(minPrice, line.Values[i]); maxPrice = Math.Max(maxPrice, line.Values[i]); }
                // Takes up to 20 bars before the last visible one. With end 100 this skips 79 and
                // takes indices 79 to 98. With end 15 it takes only 14 bars, so the support and
                // resistance lines are not drawn.
                var previous = bars.Skip(Math.Max(0, end - 21)).Take(Math.Min(20, end - 1)).ToList();
                double previousLow = previous.Count > 0 ? previous.Min(b => b.Low) : double.NaN, previousHigh = previous.Count > 0 ? previous.Max(b => b.High) : double.NaN;
                if (srBox.Checked && previous.Count == 20) { minPrice = Math.Min(minPrice, previousLow); maxPrice = Math.Max(maxPrice, previousHigh); }
                // The range is passed by ref so this call can widen it further for its own lines.
                ExtendSmartVwapPriceRange(ref minPrice, ref maxPrice, start, end);
                // Example: a range of 100 to 110 gives max(0.8, max(0.01, 0.22)) = 0.8 of padding,
                // so the axis runs from 99.2 to 110.8. The minimum padding keeps a flat series
                // from collapsing to zero height.
                double padding = Math.Max((maxPrice - minPrice) * 0.08, Math.Max(0.01, maxPrice * 0.002)); minPrice -= padding; maxPrice += padding;
                // Six grid lines at fifths of the plot height, labelled from maxPrice at the top
                // down to minPrice.
                for (int i = 0; i <= 5; i++) { float yy = pricePlot.Top + i * pricePlot.Height / 5; Stroke(g, grid, pricePlot.Left, yy, pricePlot.Right, yy, 1, false); TextAt(g, F(maxPrice - i * (maxPrice - minPrice) / 5), ink, pricePlot.Right + 7, yy - 8, false); }
                // Everything drawn up to the Restore is clipped to the price plot, so lines that
                // leave the price range are cut at its edges.
                var state = g.Save(); g.SetClip(pricePlot);
                if (advancedMode && structureBox.Checked) DrawStructureZones(g);
                // The focus band is one slot wide but never narrower than 3 pixels.
                if (focusDate.HasValue) { int idx = IndexAtDate(focusDate.Value); Fill(g, Color.FromArgb(40, blue), X(idx) - spacing / 2, pricePlot.Top, Math.Max(3, spacing), pricePlot.Height); }
                // Bodies take 64% of a slot, clamped to 1 to 17 pixels. For example, a spacing of
                // 10 gives 6.4.
                float candleWidth = Math.Max(1, Math.Min(17, spacing * .64f));
                for (int i = start; i < end; i++)
                {
                    var b = bars[i]; float x = X(i); var color = b.Close >= b.Open ? up : down;
                    // Index 0 draws candles and index 2 draws OHLC ticks. Other indices draw
                    // close-to-close segments from the second visible bar on, and index 3 also
                    // fills the area down to the plot bottom. A single visible bar is shown as a
                    // dot. Candle bodies are at least 1.4 pixels high so open equals close still
                    // shows.
                    if (chartType.SelectedIndex == 0 || chartType.SelectedIndex == 2) { Stroke(g, color, x, Y(b.High), x, Y(b.Low), 1.2f, false); if (chartType.SelectedIndex == 2) { Stroke(g, color, x - candleWidth / 2, Y(b.Open), x, Y(b.Open), 1, false); Stroke(g, color, x, Y(b.Close), x + candleWidth / 2, Y(b.Close), 1, false); } else { float yy = Math.Min(Y(b.Open), Y(b.Close)), h = Math.Abs(Y(b.Open) - Y(b.Close)); Fill(g, color, x - candleWidth / 2, yy, candleWidth, Math.Max(1.4f, h)); } }
                    else if (i > start) { float px = X(i - 1), py = Y(bars[i - 1].Close), cy = Y(b.Close); if (chartType.SelectedIndex == 3) using (var fill = new SolidBrush(Color.FromArgb(26, blue))) g.FillPolygon(fill, new[]{new PointF(px,py), new PointF(x,cy), new PointF(x,pricePlot.Bottom), new PointF(px,pricePlot.Bottom)}); Stroke(g, blue, px, py, x, cy, 1.7f, false); }
                    else if (end - start == 1) Fill(g, blue, x - 2, Y(b.Close) - 2, 4, 4);
                }
                // SAR is drawn as dots at each finite value. Every other overlay is drawn as a
                // connected line in the price range.
                foreach (var line in lines) if (line.Name == "SAR") { using var sarBrush = new SolidBrush(line.Color); for (int i = start; i < end; i++) if (Finite(line.Values[i])) g.FillEllipse(sarBrush, X(i) - 2, Y(line.Values[i]) - 2, 4, 4); } else PlotSeries(g, line.Values, pricePlot, minPrice, maxPrice, line.Color, 2.8f);
                DrawSmartVwap(g);
                if (srBox.Checked && previous.Count == 20) { Horizontal(g, previousLow, up, "أدنى 20 جلسة سابقة"); Horizontal(g, previousHigh, down, "أعلى 20 جلسة سابقة"); }
                if (advancedMode && structureBox.Checked) DrawStructureBreaks(g);
                if (advancedMode && swingBox.Checked && !swingPaneBox.Checked) DrawSwings(g);
                foreach (var m in marks) DrawMark(g, m); if (pending != null) DrawMark(g, pending);
                // The dashed last-price line appears only when the view reaches the newest bar.
                var last = bars.Last(); if (end == bars.Count) { Stroke(g, blue, pricePlot.Left, Y(last.Close), pricePlot.Right, Y(last.Close), 1, true); }
                g.Restore(state);
                // Drawn after the clip is restored so the price tag sits in the right-hand gutter
                // outside the plot.
                if (end == bars.Count) { Fill(g, blue, pricePlot.Right + 2, Y(last.Close) - 10, 91, 21); TextAt(g, F(last.Close), Color.White, pricePlot.Right + 6, Y(last.Close) - 8, true); }
                float legendX = 20f;
                foreach (var item in lines.Where(o => o.Name.Length > 0))
                {
                    // A line with no value at the last visible bar shows how many more bars it
                    // needs. Example: EMA200 with 150 bars gives 50, while lines without a period
                    // clamp 1 minus the bar count to 0.
                    string label = item.Name + " " + (Finite(item.Values[end - 1]) ? F(item.Values[end - 1]) : "(يلزم " + Math.Max(0, (item.Name == "EMA200" ? 200 : item.Name == "EMA50" ? 50 : item.Name == "EMA20" ? 20 : 1) - bars.Count) + " شمعة)");
                    float width = g.MeasureString(label, chartBold).Width + 16;
                    // Legend entries that would overrun the plot width are dropped, together with
                    // all later ones.
                    if (legendX + width > pricePlot.Right) break;
                    TextAt(g, label, item.Color, legendX, 9, true);
                    legendX += width;
                }
                DrawSmartVwapLegend(g, legendX);
                // Each pane starts 23 pixels below the previous slot to leave room for its
                // headline above it. Its height is paneHeight minus 29, with a minimum of 8.
                // Adding it to panes lets the grid and crosshair span it.
                for (int i = 0; i < lowerPanels.Count; i++) { var rect = new RectangleF(pricePlot.Left, pricePlot.Bottom + i * paneHeight + 23, pricePlot.Width, Math.Max(8, paneHeight - 29)); panes.Add(rect); PaintPane(g, rect, lowerPanels[i]); }
                // Labels are spaced about 110 pixels apart for daily bars and 78 otherwise.
                // Example: 100 daily bars on an 800-pixel plot gives ceil(100 / 7.27) = 14, so
                // every 14th bar is labelled. Labels are clamped inside the plot width.
                float axisY = panes.Last().Bottom, labelWidth = timeframeMinutes == 1440 ? 62 : 44; int stride = Math.Max(1, (int)Math.Ceiling((end - start) / Math.Max(1, pricePlot.Width / (timeframeMinutes == 1440 ? 110 : 78)))); for (int i = start; i < end; i += stride) { float x = X(i); foreach (var rect in panes) Stroke(g, Color.FromArgb(100, grid), x, rect.Top, x, rect.Bottom, 1, false); var label = timeframeMinutes == 1440 ? bars[i].Date.ToString("yy-MM-dd") : bars[i].Date.ToString("HH:mm"); TextAt(g, label, ink, Math.Max(pricePlot.Left, Math.Min(pricePlot.Right - labelWidth, x - labelWidth / 2)), axisY + 5, false); }
                // Crosshair and details box.
                if (hovered >= start && hovered < end)
                {
                    float x = X(hovered);
                    foreach (var rect in panes) Stroke(g, Color.SlateGray, x, rect.Top, x, rect.Bottom, 1, true);
                    // swingPricePlot is reset at the start of each paint, so only the price plot
                    // can be active unless this paint sets it again.
                    var activePane = pricePlot.Contains(cursorPoint) ? pricePlot : swingPricePlot.Contains(cursorPoint) ? swingPricePlot : RectangleF.Empty;
                    if (!activePane.IsEmpty)
                    {
                        // The swing pane price reverses the linear mapping using its own stored
                        // min and max.
                        double price = activePane == pricePlot ? PriceAt(cursorPoint.Y) : swingMaxPrice - (cursorPoint.Y - swingPricePlot.Top) * (swingMaxPrice - swingMinPrice) / swingPricePlot.Height;
                        Stroke(g, Color.SlateGray, activePane.Left, cursorPoint.Y, activePane.Right, cursorPoint.Y, 1, true);
                        // Keeps the 22-pixel price tag inside the pane even when the cursor is
                        // near its top or bottom.
                        float labelTop = Math.Max(activePane.Top, Math.Min(activePane.Bottom - 22, cursorPoint.Y - 11));
                        Fill(g, blue, activePane.Right + 2, labelTop, 94, 22);
                        TextAt(g, F(price), Color.Black, activePane.Right + 6, labelTop + 2, true);
                    }
                    // The date tag is 90 pixels wide, centred on the bar and kept inside the plot
                    // width.
                    float axisX = Math.Max(pricePlot.Left, Math.Min(pricePlot.Right - 90, x - 45));
                    Fill(g, chartBackground, axisX, axisY + 3, 90, 22);
                    TextAt(g, CandleDate(bars[hovered].Date), ink, axisX + 4, axisY + 5, false);
                    // The first bar has no earlier close, so its change is NaN.
                    var b = bars[hovered]; double change = hovered > 0 ? (b.Close / bars[hovered - 1].Close - 1) * 100 : double.NaN;
                    string first = "إغلاق " + F(b.Close) + "  |  افتتاح " + F(b.Open), second = "أعلى " + F(b.High) + "  |  أدنى " + F(b.Low), third = CandleDate(b.Date) + "  |  الحجم " + Compact(b.Volume) + "  |  التغير " + F(change) + "%";
                    float width = Math.Min(surface.ClientSize.Width - 8, Math.Max(g.MeasureString(first, chartBold).Width, Math.Max(g.MeasureString(second, chartFont).Width, g.MeasureString(third, chartFont).Width)) + 18);
                    // The box sits 18 pixels right of and below the cursor. It flips to the left
                    // or above when it would overflow, then is clamped to a 4-pixel margin.
                    float lineH = Math.Max(chartBold.GetHeight(g), chartFont.GetHeight(g)) + 5, height = lineH * 3 + 10; float bx = cursorPoint.X + 18, by = cursorPoint.Y + 18; if (bx + width > surface.ClientSize.Width - 4) bx = cursorPoint.X - width - 18; if (by + height > surface.ClientSize.Height - 4) by = cursorPoint.Y - height - 18; bx = Math.Max(4, Math.Min(surface.ClientSize.Width - width - 4, bx)); by = Math.Max(4, Math.Min(surface.ClientSize.Height - height - 4, by));
                    Fill(g, Color.FromArgb(245, chartBackground), bx, by, width, height); Stroke(g, blue, bx, by, bx + width, by, 1, false); Stroke(g, blue, bx, by + height, bx + width, by + height, 1, false); Stroke(g, blue, bx, by, bx, by + height, 1, false); Stroke(g, blue, bx + width, by, bx + width, by + height, 1, false);
                    TextAt(g, first, ink, bx + 7, by + 5, true); TextAt(g, second, ink, bx + 7, by + 5 + lineH, false); TextAt(g, third, ink, bx + 7, by + 5 + lineH * 2, false);
                }
            }
            /// <summary>
            /// Maps each value linearly from low to high onto the rectangle height. The X positions
            /// come from the same bar slots as the price plot.
            /// </summary>
            private void PlotSeries(Graphics g, double[] values, RectangleF rect, double low, double high, Color color, float lineWidth = 2f)
            {
                // high <= low is rejected because it would divide by zero or turn the scale upside
                // down.
                if (values == null || high <= low) return;
                // Each segment needs both ends finite, so NaN values leave gaps instead of lines
                // to zero. The loop starts at 1 or later so i - 1 is always a valid index.
                for (int i = Math.Max(start + 1, 1); i < end; i++)
                    if (Finite(values[i - 1]) && Finite(values[i])) Stroke(g, color, X(i - 1), rect.Bottom - (float)((values[i - 1] - low) / (high - low) * rect.Height), X(i), rect.Bottom - (float)((values[i] - low) / (high - low) * rect.Height), lineWidth, false);
            }
            /// <summary>
            /// Draws one lower pane. The swing entry is handed to PaintSwingPane; the others pick a
            /// series, scale it, label it and plot it, all clipped to rect.
            /// </summary>
            private void PaintPane(Graphics g, RectangleF rect, string kind)
            {
                if (kind == "مؤشر مستكشف السوق") { PaintSwingPane(g, rect); return; }
                // Any kind not matched here falls through to the bars' volumes.
                double[] values = kind == "Stochastic" ? stochasticK : kind == "RSI" ? rsi : kind == "MACD" ? macd : kind == "OBV" ? obv : bars.Select(b => b.Volume).ToArray();
                // For MACD the signal and histogram values join the range so all three fit in the
                // pane.
                var visible = values.Skip(start).Take(end - start).Where(Finite).ToList(); if (kind == "MACD") visible.AddRange(signal.Skip(start).Take(end - start).Concat(histogram.Skip(start).Take(end - start)).Where(Finite));
                if (visible.Count == 0 && kind != "الحجم")
                {
                    // These counts are only used to word the message. A pane with too few bars
                    // shows the shortfall; otherwise it reports that no valid values exist.
                    int requiredBars = kind == "MACD" ? 34 : kind == "Stochastic" ? 18 : kind == "RSI" ? 15 : 1;
                    string message = bars.Count < requiredBars ? kind + " | البيانات غير كافية: " + bars.Count + " من " + requiredBars + " شمعة" : kind + " | لا توجد قيم صالحة للعرض";
                    Stroke(g, grid, rect.Left, rect.Top, rect.Right, rect.Top, 1, false); TextAt(g, message, amber, rect.Left + 6, rect.Top + 8, true);
                    return;
                }
                // RSI and Stochastic use a fixed 0 to 100 scale. Volume runs from 0 to 12% above
                // its maximum. Other series get 10% padding, and MACD first includes zero so the
                // baseline shows. Example: MACD from -0.5 to 2 pads by 0.25 to give -0.75 to 2.25.
                double low = visible.Count > 0 ? visible.Min() : 0; double high = visible.Count > 0 ? visible.Max() : 1; if (kind == "RSI" || kind == "Stochastic") { low = 0; high = 100; } else if (kind == "الحجم") { low = 0; high = Math.Max(1, high) * 1.12; } else { if (kind == "MACD") { low = Math.Min(0, low); high = Math.Max(0, high); } double pad = Math.Max(.0001, (high - low) * .1); low -= pad; high += pad; }
                // The headline shows the hovered bar when it is in view, otherwise the last
                // visible bar.
                Stroke(g, grid, rect.Left, rect.Top, rect.Right, rect.Top, 1, false); int latest = hovered >= start && hovered < end ? hovered : end - 1; string headline = kind + "  " + (kind == "الحجم" || kind == "OBV" ? Compact(values[latest]) : F(values[latest])); if (kind == "MACD") headline += "  | Signal " + F(signal[latest]) + "  | Hist " + F(histogram[latest]); if (kind == "Stochastic") headline = "Stochastic (14,3,3)  %K " + F(stochasticK[latest]) + "  | %D " + F(stochasticD[latest]) + "  | 20 / 80"; if (kind == "RSI") headline += "  | 30 / 70"; TextAt(g, headline, ink, rect.Left + 3, rect.Top - 18, true);
                // The same linear mapping PlotSeries uses, so bars, levels and lines line up.
                Func<double, float> yOf = v => rect.Bottom - (float)((v - low) / (high - low) * rect.Height);
                if (kind == "Stochastic") foreach (var level in new[] { 20d, 50d, 80d }) { Stroke(g, grid, rect.Left, yOf(level), rect.Right, yOf(level), 1, true); TextAt(g, level.ToString(), ink, rect.Right + 7, yOf(level) - 8, false); }
                else if (kind == "RSI") { Fill(g, Color.FromArgb(16, up), rect.Left, yOf(70), rect.Width, yOf(30) - yOf(70)); foreach (var level in new[] { 30d, 50d, 70d }) { Stroke(g, grid, rect.Left, yOf(level), rect.Right, yOf(level), 1, true); TextAt(g, level.ToString(), ink, rect.Right + 7, yOf(level) - 8, false); } }
                else { TextAt(g, Compact(high), ink, rect.Right + 7, rect.Top, false); TextAt(g, Compact(low), ink, rect.Right + 7, rect.Bottom - 15, false); }
                // Bars and lines stay inside the pane; the headline and axis labels above were
                // drawn before the clip.
                var state = g.Save(); g.SetClip(rect);
                if (kind == "الحجم" || kind == "MACD")
                {
                    double[] barValues = kind == "الحجم" ? values : histogram;
                    // Volume bars take the candle's colour and histogram bars the sign's colour.
                    // Each bar is 60% of a slot wide and grows from the zero line.
                    for (int i = start; i < end; i++) { if (!Finite(barValues[i])) continue; float y = yOf(barValues[i]), baseline = yOf(0); Color barColor = kind == "الحجم" ? (bars[i].Close >= bars[i].Open ? up : down) : (barValues[i] >= 0 ? up : down); Fill(g, Color.FromArgb(170, barColor), X(i) - spacing * .3f, Math.Min(y, baseline), Math.Max(1, spacing * .6f), Math.Abs(y - baseline)); }
                }
                // Volume is drawn only as bars; every other kind also gets its main line.
                if (kind != "الحجم") PlotSeries(g, values, rect, low, high, kind == "OBV" ? (darkTheme ? Color.MediumPurple : Color.DarkViolet) : blue);
                if (kind == "Stochastic") PlotSeries(g, stochasticD, rect, low, high, amber);
                if (kind == "MACD")
                {
                    PlotSeries(g, signal, rect, low, high, amber);
                }
                // Only the volume pane gets here with no finite values, since other kinds returned
                // earlier.
                g.Restore(state); if (visible.Count == 0) TextAt(g, "البيانات لا تكفي لحساب المؤشر", ink, rect.Left + 10, rect.Top + 5, false);
            }
            /// <summary>
            /// Draws a dashed full-width line at a price on the price plot, with a label only while
            /// the line is inside the plot.
            /// </summary>
            private void Horizontal(Graphics g, double price, Color color, string text)
            {
                // The label is kept at least at the plot top so a level near the top stays
                // readable.
                if (!Finite(price)) return; float y = Y(price); Stroke(g, color, pricePlot.Left, y, pricePlot.Right, y, 2, true); if (y >= pricePlot.Top && y <= pricePlot.Bottom) TextAt(g, text + "  " + F(price), color, pricePlot.Left + 6, Math.Max(pricePlot.Top, y - 17), true);
            }
            /// <summary>
            /// Bar positions come from the mark's dates, not from indices, so marks stay on their
            /// candles when the view scrolls.
            /// </summary>
            private void DrawMark(Graphics g, Mark m)
            {
                // P and A are the first click and Q and B the second; level and alert marks use P
                // only.
                float x1 = X(IndexAtDate(m.A)), x2 = X(IndexAtDate(m.B)), y1 = Y(m.P), y2 = Y(m.Q);
                if (m.Kind == LevelTool || m.Kind == AlertTool)
                {
                    Horizontal(g, m.P, m.Fired ? Color.Gray : amber, m.Kind == AlertTool ? (m.Fired ? "تنبيه تحقق" : "تنبيه مسلح") : "مستوى");
                }
                else if (m.Kind == FibTool)
                {
                    Stroke(g, Color.MediumPurple, x1, y1, x2, y2, 2.8f, false);
                    // Draws one dashed level per ratio, from the left-most anchor to the right
                    // edge.
                    foreach (var ratio in new[] { 0d, .236, .382, .5, .618, .786, 1d })
                    {
                        // Ratio 0 lands on the second point and 1 on the first. Example: P 100 and
                        // Q 120 at 0.618 give 120 - 20*0.618 = 107.64.
                        double value = m.Q + (m.P - m.Q) * ratio; float y = Y(value);
                        Stroke(g, Color.MediumPurple, Math.Min(x1, x2), y, pricePlot.Right, y, 2.2f, true);
                        TextAt(g, (ratio * 100).ToString("0.#") + "%  " + F(value), Color.MediumPurple, Math.Max(pricePlot.Left + 4, Math.Min(x1, x2) + 4), y - 18, true);
                    }
                }
                else
                {
                    Stroke(g, blue, x1, y1, x2, y2, 2.8f, false); Fill(g, blue, x1 - 3, y1 - 3, 6, 6); Fill(g, blue, x2 - 3, y2 - 3, 6, 6);
                    if (m.Kind == MeasureTool)
                    {
                        // Example: P 100 and Q 110 show +10.00% and a difference of +10.00, plus
                        // the bar count between the dates. P equal to 0 shows a dash instead of
                        // dividing.
                        string text = (m.P == 0 ? "—" : ((m.Q / m.P - 1) * 100).ToString("+0.00;-0.00;0.00") + "%") + " | فرق " + (m.Q - m.P).ToString("+0.00;-0.00;0.00") + " | " + Math.Abs(IndexAtDate(m.B) - IndexAtDate(m.A)) + (timeframeMinutes == 1440 ? " جلسة" : " شمعة");
                        // The label box starts at the second point and is clamped inside the price
                        // plot.
                        SizeF textSize = g.MeasureString(text, chartBold); float bx = Math.Max(pricePlot.Left, Math.Min(pricePlot.Right - textSize.Width - 8, x2)), by = Math.Max(pricePlot.Top, Math.Min(pricePlot.Bottom - 23, y2 - 24));
                        Fill(g, Color.FromArgb(240, paper), bx, by, textSize.Width + 8, 22); TextAt(g, text, blue, bx + 3, by + 2, true);
                    }
                }
            }
            /// <summary>
            /// A right click cancels a pending two-point tool and returns to pan. A left click
            /// inside the price plot starts a pan or places a point for the active tool.
            /// </summary>
            private void MouseDownChart(object sender, MouseEventArgs e)
            {
                surface.Focus();
                if (e.Button == MouseButtons.Right) { pending = null; SelectTool(PanTool); Redraw(); return; }
                // Clicks outside the price plot, including clicks on the lower panes, are ignored.
                if (e.Button != MouseButtons.Left || bars.Count == 0 || !pricePlot.Contains(e.Location)) return;
                string tool = activeTool;
                // The origin pixel and starting index are saved so MouseMoveChart can work out the
                // scroll from the total drag. Capture keeps moves coming while the cursor is
                // outside the surface. Follow mode is switched off so the view is not pulled back.
                if (tool == PanTool) { panning = true; panOrigin = e.X; panStart = start; surface.Capture = true; followBox.Checked = false; return; }
                // A point that maps to a price of zero or below is ignored.
                int index = HitIndex(e.X); double price = PriceAt(e.Y); if (price <= 0) return;
                // The anchor is stored per symbol before the AVWAP is recalculated and shown.
                if (tool == VwapTool) { vwapAnchor = bars[index].Date; vwapAnchors[currentSymbol] = vwapAnchor.Value; CalculateAnchoredVwap(); vwapBox.Checked = true; SelectTool(PanTool); ShowStatus("بداية AVWAP: " + CandleDate(vwapAnchor.Value)); Redraw(); return; }
                // Level and alert need one click. Other tools need two clicks: the first creates
                // pending, and the second completes it and saves it to marks.
                if (tool == LevelTool || tool == AlertTool) { marks.Add(new Mark { Kind = tool, A = bars[index].Date, B = bars[index].Date, P = price, Q = price }); SelectTool(PanTool); ShowStatus(tool == AlertTool ? "تم تسليح تنبيه عند " + F(price) + "؛ يفحص عبور السعر بين تحديثين أثناء فتح النافذة" : "تم تثبيت المستوى عند " + F(price)); }
                else if (pending == null) { pending = new Mark { Kind = tool, A = bars[index].Date, B = bars[index].Date, P = price, Q = price }; ShowStatus("اختر النقطة الثانية؛ Esc للإلغاء"); }
                else { pending.B = bars[index].Date; pending.Q = price; marks.Add(pending); pending = null; SelectTool(PanTool); ShowStatus("تم حفظ الأداة على تاريخ الشمعة وسعرها"); }
                surface.Invalidate();
            }
            private void MouseMoveChart(object sender, MouseEventArgs e)
            {
                if (bars.Count == 0 || pricePlot.IsEmpty) return; cursorPoint = e.Location;
                // Example: dragging 50 pixels right with a spacing of 10 moves start 5 bars
                // earlier. The 0.1 floor avoids dividing by zero spacing.
                if (panning) { start = panStart - (int)Math.Round((e.X - panOrigin) / Math.Max(.1f, spacing)); Redraw(); return; }
                // hovered is -1 outside the plot's horizontal span, which turns off the crosshair
                // in PaintChart.
                hovered = e.X >= pricePlot.Left && e.X <= pricePlot.Right ? HitIndex(e.X) : -1;
                // The pending second point follows the cursor for a live preview. Its price is
                // floored at 0.0001.
                if (pending != null && pricePlot.Contains(e.Location)) { pending.B = bars[HitIndex(e.X)].Date; pending.Q = Math.Max(.0001, PriceAt(e.Y)); }
                // Update paints at once instead of waiting, so the crosshair keeps up with the
                // mouse.
                UpdateQuote(); surface.Invalidate(); surface.Update();
            }
        }
