/*
 * Turns a table of dated OHLCV rows into a cleaned, date-sorted bar list, can rescale history for
 * capital reductions, and derives indicator arrays and swing and market-structure data that the
 * chart then paints. Recalculate fills every indicator array from the current bars and has to run
 * after bars change and before painting, because the draw methods index those arrays by bar
 * position. Each indicator array has the same length as bars and holds NaN where no value is
 * defined yet. Redraw clamps the visible window (start, count) and invalidates the surface. The
 * drawing helpers map bar indices and prices to pixels through X and Y, which depend on start,
 * spacing, pricePlot and minPrice/maxPrice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class StockChartUI : Form
    {
        /// <summary>
        /// Throws before reading any row if one of the six columns is absent. Each rejected row
        /// adds one to skipped. If two valid rows share the same DateTime, the later one in table
        /// order is kept, and the result is sorted by date ascending.
        /// </summary>
        private static List<Bar> Normalize(DataTable data, out int skipped)
        {
            skipped = 0;
            foreach (var c in new[] { "Date", "Open", "High", "Low", "Close", "Volume" }) if (!data.Columns.Contains(c)) throw new ArgumentException("عمود البيانات غير موجود: " + c);
            var valid = new List<Bar>();
            foreach (DataRow r in data.Rows)
            {
                DateTime d;
                // DBNull is rejected first. Any other cell is turned into an invariant string and
                // parsed back, so DateTime cells and text cells go through the same parse.
                if (r["Date"] == DBNull.Value || !DateTime.TryParse(Convert.ToString(r["Date"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) { skipped++; continue; }
                var b = new Bar { Date = d, Open = Number(r["Open"]), High = Number(r["High"]), Low = Number(r["Low"]), Close = Number(r["Close"]), Volume = Number(r["Volume"]) };
                // High and Low must enclose both Open and Close. For example, Open 10, Close 11
                // and High 10.5 is rejected because 10.5 < max(10, 11).
                if (!new[] { b.Open, b.High, b.Low, b.Close, b.Volume }.All(Finite) || b.Low <= 0 || b.Volume < 0 || b.Open <= 0 || b.Close <= 0 || b.High < Math.Max(b.Open, b.Close) || b.Low > Math.Min(b.Open, b.Close)) { skipped++; continue; }
                valid.Add(b);
            }
            // GroupBy groups on the exact DateTime, and Last takes that date's final row. OrderBy
            // then restores ascending date order.
            return valid.GroupBy(b => b.Date).Select(g => g.Last()).OrderBy(b => b.Date).ToList();
        }
        /// <summary>
        /// Reduction rows are handled in table order. Each accepted row multiplies Open, High, Low
        /// and Close of every candle before the effective date by SharesBefore/SharesAfter and
        /// leaves Volume unchanged. Two accepted reductions therefore compound on the oldest
        /// candles. Returns true if at least one row was applied.
        /// </summary>
        private static bool AdjustCapitalReductions(DataTable reductions, List<Bar> candles)
        {
            bool any = false;
            foreach (DataRow reduction in reductions.Rows)
            {
                var effectiveDate = ((DateTime)reduction["EffectiveDate"]).Date;
                var ratio = Convert.ToDouble(reduction["SharesBefore"]) / Convert.ToDouble(reduction["SharesAfter"]);
                var reference = Convert.ToDouble(reduction["ReferencePrice"]);
                // FindIndex gives -1 when every candle is before the effective date. Index 0
                // leaves no earlier candle to scale, so both cases are skipped.
                int index = candles.FindIndex(bar => bar.Date.Date >= effectiveDate);
                if (index <= 0) continue;
                var previous = candles[index - 1];
                var current = candles[index];
                // Both the last candle before the date and the first one on or after it must lie
                // within 7 days of it, so a reduction that falls in a longer data gap is ignored.
                if ((effectiveDate - previous.Date.Date).TotalDays > 7 || (current.Date.Date - effectiveDate).TotalDays > 7) continue;
                // Example: SharesBefore 1000 and SharesAfter 500 give ratio 2. A previous close of
                // 5 with reference 10 gives impliedRatio 1.0, and a current open of 9.5 gives
                // priceRatio 0.95, so both pass.
                var impliedRatio = previous.Close * ratio / reference;
                var priceRatio = current.Open / reference;

                // Apply only reductions that can be seen in prices.
                if (impliedRatio < 0.75 || impliedRatio > 1.25 || priceRatio < 0.75 || priceRatio > 1.25) continue;
                // The loop stops before index, so the first candle on or after the effective date
                // keeps its prices.
                for (int pastIndex = 0; pastIndex < index; pastIndex++)
                {
                    var bar = candles[pastIndex];
                    bar.Open *= ratio;
                    bar.High *= ratio;
                    bar.Low *= ratio;
                    bar.Close *= ratio;
                }
                any = true;
            }
            return any;
        }
        /// <summary>
        /// NaN marks "no value yet" in every indicator array, and the painting code tests values
        /// with Finite before using them.
        /// </summary>
        private static double[] Empty(int length) { return Enumerable.Repeat(double.NaN, length).ToArray(); }
        /// <summary>
        /// Seeds with the plain mean of the first `period` consecutive finite inputs, then smooths
        /// with weight 2/(period+1). A non-finite input resets the seed, so output stays NaN until
        /// `period` fresh finite values arrive. Example with period 3 and inputs 1, 2, 3, 4: r[2] =
        /// 2 and r[3] = 2 + (4 − 2)·0.5 = 3.
        /// </summary>
        private static double[] Ema(double[] source, int period)
        {
            double[] r = Empty(source.Length); double sum = 0, value = double.NaN; int good = 0;
            for (int i = 0; i < source.Length; i++)
            {
                if (!Finite(source[i])) { good = 0; sum = 0; value = double.NaN; continue; }
                if (!Finite(value)) { sum += source[i]; good++; if (good < period) continue; value = sum / period; } else value += (source[i] - value) * 2.0 / (period + 1);
                r[i] = value;
            }
            return r;
        }
        private void Recalculate()
        {
            // obv starts as zeros rather than NaN, so OBV is defined from the first bar, with
            // obv[0] = 0.
            int n = bars.Count; double[] close = bars.Select(b => b.Close).ToArray(); ema20 = Ema(close, 20); ema50 = Ema(close, 50); ema200 = Ema(close, 200); CalculateStochastic(); rsi = Empty(n); bbTop = Empty(n); bbMid = Empty(n); bbBottom = Empty(n); obv = new double[n]; macd = Empty(n); double au = 0, ad = 0; double[] fast, slow;
            // OBV adds the bar's volume when the close rises, subtracts it when the close falls,
            // and carries the previous value when closes are equal.
            for (int i = 1; i < n; i++) { double v = close[i] - close[i - 1]; obv[i] = obv[i - 1] + Math.Sign(v) * bars[i].Volume;
                // RSI sums the first 14 gains and losses and averages them at i == 14. After that
                // it uses Wilder smoothing, (previous·13 + new)/14, and values start at index 14.
                // With no losses it gives 100, or 50 if there were also no gains. Example: au 1
                // and ad 0.5 give 100 − 100/3 ≈ 66.67.
                if (i <= 14) { au += Math.Max(0, v); ad += Math.Max(0, -v); } if (i == 14) { au /= 14; ad /= 14; } else if (i > 14) { au = (au * 13 + Math.Max(0, v)) / 14; ad = (ad * 13 + Math.Max(0, -v)) / 14; } if (i >= 14) rsi[i] = ad == 0 ? (au == 0 ? 50 : 100) : 100 - (100 / (1 + au / ad)); }
            // MACD is EMA12 minus EMA26, so it is NaN until index 25. The signal line's 9-value
            // seed then starts on that first finite MACD and is first defined at index 33.
            fast = Ema(close, 12); slow = Ema(close, 26); for (int i = 0; i < n; i++) macd[i] = fast[i] - slow[i]; signal = Ema(macd, 9); histogram = Empty(n);
            // The histogram is set for every bar before the Bollinger check. The bands use a
            // 20-close window, a population standard deviation (dividing by 20) and ±2 deviations,
            // and start at index 19.
            for (int i = 0; i < n; i++) { histogram[i] = macd[i] - signal[i]; if (i < 19) continue; double m = 0; for (int j = i - 19; j <= i; j++) m += close[j]; m /= 20; double v = 0; for (int j = i - 19; j <= i; j++) v += Math.Pow(close[j] - m, 2); double sd = Math.Sqrt(v / 20); bbMid[i] = m; bbTop[i] = m + 2 * sd; bbBottom[i] = m - 2 * sd; }
            CalculateTrend(); CalculateAnchoredVwap(); CalculateSwings(); RefreshSmartVwap();
        }
        /// <summary>
        /// The lists are cleared unconditionally, so turning off advanced mode or lacking the
        /// sensitivity control leaves no swings or structure. Selection 1 needs 1 confirming bar,
        /// selection 2 needs 3, and any other selection needs 2. Any timeframe other than 1440
        /// minutes is treated as intraday.
        /// </summary>
        private void CalculateSwings()
        {
            swingPoints.Clear(); structureLevels.Clear(); structureBreaks.Clear();
            if (!advancedMode || swingSensitivity == null) return;
            var right = swingSensitivity.SelectedIndex == 1 ? 1 : swingSensitivity.SelectedIndex == 2 ? 3 : 2;
            swingPoints.AddRange(FindSwings(bars, right, timeframeMinutes != 1440));
            CalculateStructure();
        }
        /// <summary>
        /// A pivot is a low if its Low is strictly below every other bar's Low from two bars before
        /// it through `right` bars after it. A pivot is a high in the same way with High. A pivot
        /// that is both or neither is dropped. The clock is UTC plus three hours and is compared
        /// directly with bar dates.
        /// </summary>
        private static List<SwingPoint> FindSwings(List<Bar> bars, int right, bool intraday = false)
        {
            var points = new List<SwingPoint>();
            DateTime today = DateTime.UtcNow.AddHours(3).Date;
            DateTime now = DateTime.UtcNow.AddHours(3);
            // Intraday, only the final bar counts as current, and only while its start plus its
            // interval has not passed. The interval is the gap to the previous bar, with a minimum
            // of 15 minutes. Example: a last bar at 10:00 after one at 9:30 stays current until
            // 10:30. On daily data, any bar dated today or later counts as current.
            Func<int, bool> inCurrentSession = idx => intraday ? idx == bars.Count - 1 && bars[idx].Date.AddMinutes(bars.Count > 1 ? Math.Max(15, (bars[idx].Date - bars[idx - 1].Date).TotalMinutes) : 15) > now : bars[idx].Date.Date >= today;
            int fractalClearance = 2;
            // Starts at 2 so two bars exist on the left, and stops where a confirmation bar still
            // exists on the right.
            for (int pivot = fractalClearance; pivot + right < bars.Count; pivot++)
            {
                int confirmation = pivot + right;
                if (inCurrentSession(confirmation)) continue;

                bool isLow = true, isHigh = true;
                for (int j = pivot - fractalClearance; j <= confirmation; j++)
                {
                    if (j == pivot) continue;
                    isLow &= bars[pivot].Low < bars[j].Low;
                    isHigh &= bars[pivot].High > bars[j].High;
                }
                if (isLow == isHigh) continue;
                points.Add(new SwingPoint { Pivot = pivot, Confirmation = confirmation, IsLow = isLow });
            }

            // Provisional guide: look back from the final candle for a pivot that is not yet confirmed; the latest one wins.
            int last = bars.Count - 1;
            for (int pivot = last; pivot >= Math.Max(fractalClearance, last - right); pivot--)
            {
                if (pivot + right < bars.Count && !inCurrentSession(pivot + right)) continue;
                bool isLow = true, isHigh = true;
                for (int j = pivot - fractalClearance; j <= last; j++)
                {
                    if (j == pivot) continue;
                    isLow &= bars[pivot].Low < bars[j].Low;
                    isHigh &= bars[pivot].High > bars[j].High;
                }
                if (isLow == isHigh) continue;
                var current = bars[last];
                bool sameSide = isLow
                    ? current.Close > current.Open && current.Close > (current.High + current.Low) / 2
                    : current.Close < current.Open && current.Close < (current.High + current.Low) / 2;
                if (!sameSide) continue;
                points.Add(new SwingPoint { Pivot = pivot, Confirmation = last, IsLow = isLow, IsEarly = true });
                break;
            }
            return points;
        }
        /// <summary>
        /// Walks the bars in order and tracks the newest unbroken support and resistance. At each
        /// bar it first checks for a break against the current levels, then closes any open levels
        /// the close has crossed, and only then adds levels confirmed at this bar, so a level
        /// cannot break on its own confirmation bar. The walk stops at the current daily session or
        /// at a still-forming final intraday bar.
        /// </summary>
        private void CalculateStructure()
        {
            var confirmations = swingPoints.Where(p => !p.IsEarly).OrderBy(p => p.Confirmation).ToList();
            StructureLevel support = null, resistance = null;
            int trend = 0, next = 0;
            DateTime cutoff = DateTime.UtcNow.AddHours(3);
            for (int i = 0; i < bars.Count; i++)
            {
                if (timeframeMinutes == 1440 && bars[i].Date.Date >= cutoff.Date) break;
                if (timeframeMinutes != 1440 && i == bars.Count - 1 && bars[i].Date.AddMinutes(timeframeMinutes) > cutoff) break;
                double close = bars[i].Close;
                // Resistance is tested first. Example: after an upward break trend is 1, so a
                // later close under support.Low records direction −1 with Change true.
                var broken = resistance != null && close > resistance.High ? resistance : support != null && close < support.Low ? support : null;
                if (broken != null)
                {
                    int direction = broken.Support ? -1 : 1;
                    structureBreaks.Add(new StructureBreak { From = broken.KnownAt, At = i, Price = broken.Support ? broken.Low : broken.High, Direction = direction, Change = trend != 0 && trend != direction });
                    trend = direction;
                    if (broken.Support) support = null; else resistance = null;
                }
                // EndAt < 0 means the level is still open. Once set, it is excluded by the filter,
                // so it is never overwritten.
                foreach (var level in structureLevels.Where(l => l.EndAt < 0 && (l.Support ? close < l.Low : close > l.High))) level.EndAt = i;
                // The confirmations are sorted, so this cursor consumes every swing confirmed at
                // bar i. A support zone runs from the pivot Low up to its lower body edge, and a
                // resistance zone from the upper body edge up to its High.
                while (next < confirmations.Count && confirmations[next].Confirmation == i)
                {
                    var point = confirmations[next++]; var bar = bars[point.Pivot];
                    var level = new StructureLevel { KnownAt = i, Support = point.IsLow, Low = point.IsLow ? bar.Low : Math.Max(bar.Open, bar.Close), High = point.IsLow ? Math.Min(bar.Open, bar.Close) : bar.High };
                    structureLevels.Add(level); if (point.IsLow) support = level; else resistance = level;
                }
            }
        }
        private void DrawStructureZones(Graphics g)
        {
            // Shows at most the six newest levels that were known before the window ends and had
            // not ended before it starts.
            foreach (var level in structureLevels.Where(l => l.KnownAt < end && (l.EndAt < 0 || l.EndAt >= start)).OrderByDescending(l => l.KnownAt).Take(6))
            {
                float left = Math.Max(pricePlot.Left, X(level.KnownAt));
                // A level that ended inside the window stops at its ending bar. Otherwise it
                // extends to the plot's right edge.
                float right = level.EndAt >= 0 && level.EndAt < end ? X(level.EndAt) : pricePlot.Right;
                if (right <= left) continue;
                var color = level.Support ? blue : down;
                float top = Y(level.High), bottom = Y(level.Low);
                Fill(g, Color.FromArgb(35, color), left, top, right - left, Math.Max(2, bottom - top));
                Stroke(g, color, left, level.Support ? bottom : top, right, level.Support ? bottom : top, 1, true);
            }
        }
        /// <summary>
        /// Each break is drawn as a dashed line from the bar where the level became known to the
        /// breaking bar at the level's price. Labels are dropped within 110 px of the previous
        /// label and clamped inside the plot.
        /// </summary>
        private void DrawStructureBreaks(Graphics g)
        {
            float lastLabel = -1000;
            foreach (var item in structureBreaks.Where(b => b.At >= start && b.At < end))
            {
                float x = X(item.At), y = Y(item.Price);
                var color = item.Direction > 0 ? up : down;
                Stroke(g, color, Math.Max(pricePlot.Left, X(item.From)), y, x, y, 1.5f, true);
                Fill(g, color, x - 2, y - 2, 4, 4);
                if (x - lastLabel < 110) continue;
                string text = (item.Change ? "تغير البنية " : "كسر البنية ") + (item.Direction > 0 ? "↑" : "↓");
                float width = g.MeasureString(text, chartFont).Width;
                float textX = Math.Max(pricePlot.Left, Math.Min(pricePlot.Right - width, x - width / 2));
                float textY = Math.Max(pricePlot.Top, Math.Min(pricePlot.Bottom - 18, y - 19));
                TextAt(g, text, color, textX, textY);
                lastLabel = x;
            }
        }
        /// <summary>
        /// Draws outline candles for rising bars and filled candles for falling bars, plus EMA20
        /// segments colored by slope. It assumes at least one visible bar, because Min and Max over
        /// an empty range throw. The trend text uses the hovered bar if it is visible, otherwise
        /// the last visible bar.
        /// </summary>
        private void PaintSwingPane(Graphics g, RectangleF rect)
        {
            int index = hovered >= start && hovered < end ? hovered : end - 1;
            string trend = !Finite(ema20[index]) ? "بيانات غير كافية" : index > 0 && Finite(ema20[index - 1]) && bars[index].Close > ema20[index] && ema20[index] > ema20[index - 1] ? "صاعد" : index > 0 && Finite(ema20[index - 1]) && bars[index].Close < ema20[index] && ema20[index] < ema20[index - 1] ? "هابط" : "مختلط";
            TextAt(g, "مؤشر مستكشف السوق | الاتجاه: " + trend + " | المتوسط الأسي 20 | الأصفر: مرشح متغير", ink, rect.Left + 3, rect.Top - 19, true);
            double low = bars.Skip(start).Take(end - start).Min(b => b.Low), high = bars.Skip(start).Take(end - start).Max(b => b.High);
            foreach (var v in ema20.Skip(start).Take(end - start).Where(Finite)) { low = Math.Min(low, v); high = Math.Max(high, v); }
            // Pads the range by 15% of its span, with at least 0.01, and stores it in fields so
            // other code can map this pane's prices.
            double pad = Math.Max(.01, (high - low) * .15); low -= pad; high += pad;
            swingPricePlot = rect; swingMinPrice = low; swingMaxPrice = high;
            Func<double, float> yy = v => rect.Bottom - (float)((v - low) / (high - low) * rect.Height);
            Stroke(g, grid, rect.Left, rect.Top, rect.Right, rect.Top);
            TextAt(g, F(high), ink, rect.Right + 7, rect.Top); TextAt(g, F(low), ink, rect.Right + 7, rect.Bottom - 15);
            var state = g.Save(); g.SetClip(rect);
            float body = Math.Max(1, Math.Min(12f, spacing * .6f));
            for (int i = start; i < end; i++)
            {
                var b = bars[i]; float x = X(i), oy = yy(b.Open), cy = yy(b.Close);
                float top = Math.Min(oy, cy), height = Math.Max(1, Math.Abs(oy - cy));
                Stroke(g, ink, x, yy(b.High), x, yy(b.Low));
                if (b.Close >= b.Open) using (var p = new Pen(ink)) g.DrawRectangle(p, x - body / 2, top, body, height); else Fill(g, ink, x - body / 2, top, body, height);
                if (i > start && Finite(ema20[i - 1]) && Finite(ema20[i])) Stroke(g, ema20[i] >= ema20[i - 1] ? up : down, X(i - 1), yy(ema20[i - 1]), x, yy(ema20[i]), 2);
            }
            if (swingBox.Checked)
                foreach (var sp in swingPoints.Where(p => p.Confirmation >= start && p.Confirmation < end))
                {
                    // Markers sit 7 px below the confirmation bar's Low for lows and 7 px above
                    // its High for highs. Early points are amber circles, and confirmed ones are
                    // crosses.
                    int i = sp.Confirmation; float x = X(i); float y = yy(sp.IsLow ? bars[i].Low : bars[i].High) + (sp.IsLow ? 7 : -7);
                    var color = sp.IsEarly ? amber : sp.IsLow ? up : down;
                    if (sp.IsEarly) using (var pen = new Pen(color, 2)) g.DrawEllipse(pen, x - 4, y - 4, 8, 8); else { Stroke(g, color, x - 4, y - 4, x + 4, y + 4, 2); Stroke(g, color, x - 4, y + 4, x + 4, y - 4, 2); }
                }
            g.Restore(state);
        }
        /// <summary>
        /// Triangles sit at the confirmation bar, but the label prints the pivot bar's price.
        /// Confirmed labels closer than 110 px to the previous label of the same kind are skipped.
        /// Early labels are always drawn and still update the spacing reference.
        /// </summary>
        private void DrawSwings(Graphics g)
        {
            float lastLowLabel = -1000, lastHighLabel = -1000;
            foreach (var point in swingPoints)
            {
                int i = point.Confirmation; if (i < start || i >= end) continue;
                float x = X(i), y = Y(point.IsLow ? bars[i].Low : bars[i].High);
                var color = point.IsEarly ? amber : point.IsLow ? up : down;
                float direction = point.IsLow ? 1 : -1;
                var points = new[] { new PointF(x, y + direction * 4), new PointF(x - 5, y + direction * 12), new PointF(x + 5, y + direction * 12) };
                // Provisional guide markers stay open; confirmed fractals stay filled.
                if (point.IsEarly) using (var pen = new Pen(color, 2)) g.DrawPolygon(pen, points); else using (var brush = new SolidBrush(color)) g.FillPolygon(brush, points);
                float last = point.IsLow ? lastLowLabel : lastHighLabel;
                if (!point.IsEarly && x - last < 110) continue;
                string label = (point.IsEarly ? (point.IsLow ? "قاع محتمل " : "قمة محتملة ") : point.IsLow ? "تأكيد قاع " : "تأكيد قمة ") + F(point.IsLow ? bars[point.Pivot].Low : bars[point.Pivot].High);
                var size = g.MeasureString(label, chartFont);
                float labelX = Math.Max(pricePlot.Left, Math.Min(pricePlot.Right - size.Width, x - size.Width / 2));
                float labelY = Math.Max(pricePlot.Top, Math.Min(pricePlot.Bottom - size.Height, point.IsLow ? y + 14 : y - 14 - size.Height));
                Fill(g, Color.FromArgb(225, chartBackground), labelX, labelY, size.Width, size.Height);
                TextAt(g, label, color, labelX, labelY);
                if (point.IsLow) lastLowLabel = x; else lastHighLabel = x;
            }
        }
        /// <summary>
        /// Cumulates typical price (H+L+C)/3 times volume from the bar nearest the anchor date, or
        /// from bar 0. Bars before the anchor, and bars while cumulative volume is still zero, stay
        /// NaN. Example: H 12, L 8, C 10 with volume 100 gives 10.
        /// </summary>
        private void CalculateAnchoredVwap()
        {
            avwap = Empty(bars.Count);
            if (bars.Count == 0) return;
            int first = vwapAnchor.HasValue ? IndexAtDate(vwapAnchor.Value) : 0;
            double pv = 0, volume = 0;
            for (int i = first; i < bars.Count; i++) { pv += (bars[i].High + bars[i].Low + bars[i].Close) / 3 * bars[i].Volume; volume += bars[i].Volume; if (volume > 0) avwap[i] = pv / volume; }
        }
        /// <summary>
        /// The supertrend uses ATR10, which is the mean of the first ten true ranges at i = 9 and
        /// then (atr·9 + tr)/10, with bands at the midpoint ±3·ATR. The upper band only moves down
        /// and the lower band only moves up, unless the previous close crossed the band. The
        /// plotted value is the lower band in an uptrend and the upper band otherwise, and it is
        /// NaN before index 9.
        /// </summary>
        private void CalculateTrend()
        {
            int n = bars.Count; supertrend = Empty(n); sar = Empty(n); double atr = 0; double upper = 0, lower = 0; bool trend = false;
            for (int i = 0; i < n; i++)
            {
                Bar b = bars[i]; double tr = b.High - b.Low; if (i > 0) tr = Math.Max(tr, Math.Max(Math.Abs(b.High - bars[i - 1].Close), Math.Abs(b.Low - bars[i - 1].Close)));
                if (i < 10) atr += tr; if (i < 9) continue; if (i == 9) atr /= 10; else atr = (atr * 9 + tr) / 10;
                double basic = (b.High + b.Low) / 2, up = basic + 3 * atr, low = basic - 3 * atr;
                if (i == 9) { upper = up; lower = low; trend = b.Close >= basic; } else { upper = up < upper || bars[i - 1].Close > upper ? up : upper; lower = low > lower || bars[i - 1].Close < lower ? low : lower; if (trend && b.Close < lower) trend = false; else if (!trend && b.Close > upper) trend = true; }
                supertrend[i] = trend ? lower : upper;
            }
            if (n < 2) return;
            // The parabolic SAR starts at bar 1, with its direction taken from the first two
            // closes. The acceleration rises by 0.02 on each new extreme, up to 0.2. A reversal
            // resets the level to the prior extreme and the acceleration to 0.02. sar[0] stays
            // NaN.
            bool uptrend = bars[1].Close >= bars[0].Close; double ep = uptrend ? Math.Max(bars[0].High, bars[1].High) : Math.Min(bars[0].Low, bars[1].Low); double level = uptrend ? Math.Min(bars[0].Low, bars[1].Low) : Math.Max(bars[0].High, bars[1].High); const double step = .02; double af = step; sar[1] = level;
            for (int i = 2; i < n; i++)
            {
                level += af * (ep - level);
                // The SAR may not move inside the previous two bars' range.
                level = uptrend ? Math.Min(level, Math.Min(bars[i - 1].Low, bars[i - 2].Low)) : Math.Max(level, Math.Max(bars[i - 1].High, bars[i - 2].High));
                if ((uptrend && bars[i].Low < level) || (!uptrend && bars[i].High > level)) { uptrend = !uptrend; level = ep; ep = uptrend ? bars[i].High : bars[i].Low; af = step; }
                else if ((uptrend && bars[i].High > ep) || (!uptrend && bars[i].Low < ep)) { ep = uptrend ? bars[i].High : bars[i].Low; af = Math.Min(.2, af + step); }
                sar[i] = level;
            }
        }
        private void Redraw()
        {
            if (surface == null || closed) return;
            count = Math.Max(1, count);
            // Example: with 100 bars, count 30 and start 90, start becomes 70, so the window
            // always fits.
            start = Math.Max(0, Math.Min(start, Math.Max(0, bars.Count - Math.Min(count, bars.Count))));
            hovered = -1;
            if (scroll != null)
            {
                // syncingScroll is true only while these scrollbar properties are assigned.
                syncingScroll = true; scroll.Minimum = 0; scroll.Maximum = Math.Max(0, bars.Count - 1); scroll.LargeChange = Math.Max(1, Math.Min(count, bars.Count)); scroll.SmallChange = 1;
                // A WinForms scrollbar can reach at most Maximum − LargeChange + 1, so Value is
                // capped there.
                scroll.Value = Math.Min(start, Math.Max(0, scroll.Maximum - scroll.LargeChange + 1)); scroll.Enabled = bars.Count > count; syncingScroll = false;
            }
            UpdateQuote();
            surface.Invalidate();
        }
        private void GoLatest() { start = Math.Max(0, bars.Count - count); Redraw(); }
        /// <summary>
        /// Keeps the bar at fraction `ratio` of the window in place. Example: start 200, count 100,
        /// ratio 0.5 and factor 0.5 give anchor 250, count 50 and start 225. Count stays between
        /// min(10, bars) and the bar count, and Redraw clamps start.
        /// </summary>
        private void Zoom(double factor, double ratio)
        {
            if (bars.Count == 0) return; int previous = Math.Min(count, bars.Count); double anchor = start + previous * ratio;
            count = Math.Max(Math.Min(10, bars.Count), Math.Min(bars.Count, (int)Math.Round(previous * factor))); start = (int)Math.Round(anchor - count * ratio); followBox.Checked = false; pending = null; Redraw();
        }
        /// <summary>
        /// A binary search finds the first bar not earlier than the target, using only the date
        /// part on daily data. It then steps back one bar if the previous bar is strictly closer. A
        /// target past the last bar returns the last index.
        /// </summary>
        private int IndexAtDate(DateTime date)
        {
            if (bars.Count == 0) return 0;
            int low = 0, high = bars.Count - 1;
            while (low < high) { int mid = (low + high) / 2; if (bars[mid].Date < (timeframeMinutes == 1440 ? date.Date : date)) low = mid + 1; else high = mid; }
            if (low > 0 && Math.Abs((bars[low - 1].Date - (timeframeMinutes == 1440 ? date.Date : date)).Ticks) < Math.Abs((bars[low].Date - (timeframeMinutes == 1440 ? date.Date : date)).Ticks)) low--;
            return low;
        }
        /// <summary>
        /// The inverse of X. The result is clamped to the visible range [start, end − 1], and
        /// spacing is guarded against zero.
        /// </summary>
        private int HitIndex(float x) { float raw = (x - pricePlot.Left) / Math.Max(.0001f, spacing) - PlotLeftPaddingSlots; return Math.Max(start, Math.Min(end - 1, start + (int)Math.Floor(raw))); }
        /// <summary>
        /// Returns the center of the bar's slot after PlotLeftPaddingSlots empty slots, so the bar
        /// at start sits at Left + (padding + 0.5)·spacing.
        /// </summary>
        private float X(int index) { return pricePlot.Left + (PlotLeftPaddingSlots + (index - start) + .5f) * spacing; }
        private float Y(double value)
        {
            // Linear map with maxPrice at the top of the plot and minPrice at the bottom. PriceAt
            // inverts it.
            return pricePlot.Bottom - (float)((value - minPrice) / (maxPrice - minPrice) * pricePlot.Height);
        }
        private double PriceAt(float y)
        {
            return maxPrice - (y - pricePlot.Top) / pricePlot.Height * (maxPrice - minPrice);
        }
        private void TextAt(Graphics g, string text, Color color, float x, float y, bool bold = false)
        {
            using (var brush = new SolidBrush(color)) g.DrawString(text, bold ? chartBold : chartFont, brush, x, y);
        }
        private void Stroke(Graphics g, Color color, float x1, float y1, float x2, float y2, float width = 1, bool dash = false)
        {
            using (var pen = new Pen(color, width)) { if (dash) pen.DashStyle = DashStyle.Dash; g.DrawLine(pen, x1, y1, x2, y2); }
        }
        private void Fill(Graphics g, Color color, float x, float y, float w, float h)
        {
            // Width and height are floored at 0.5 px so that very thin shapes still render.
            using (var brush = new SolidBrush(color)) g.FillRectangle(brush, x, y, Math.Max(.5f, w), Math.Max(.5f, h));
        }
        /// <summary>
        /// NaN and infinity show as a dash instead of a number.
        /// </summary>
        private string F(double value) { return Finite(value) ? value.ToString("0.00") : "—"; }
        private string Compact(double value)
        {
            // Thresholds use the absolute value, so negative numbers also get a suffix. Example:
            // 1,234,567 gives "1.23M" and −2500 gives "-2.5K".
            double a = Math.Abs(value);
            if (a >= 1000000000) return (value / 1000000000).ToString("0.##") + "B";
            if (a >= 1000000) return (value / 1000000).ToString("0.##") + "M";
            if (a >= 1000) return (value / 1000).ToString("0.##") + "K"; return value.ToString("0.##");
        }
    }
}
