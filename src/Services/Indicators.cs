/*
 * Computes technical indicators from price lists or from DataRows whose HIGH, LOW, LAST and
 * OPEN_Price columns hold the candles. Each method returns either the last bar's number or a
 * display signal string. The signal methods share private helpers: EmaSeries feeds CalculateEMA
 * and Macd, and TrueRanges feeds ATR and Supertrend. The class keeps no state. Signals that
 * compare with the previous bar recompute on a copy of the lists without the last element.
 */
using System.Data;

namespace MarketExplorerWinForms.Services
{
    /// <summary>المؤشرات الفنية المشتركة: القيم تعود لآخر شمعة، والإشارات نصوص جاهزة للعرض (✅ شراء / ❌ بيع / محايد).</summary>
    public static class Indicators
    {
        // ===== قيم رقمية (آخر قيمة؛ NaN عند نقص البيانات) =====

        public static double RSI(List<double> closes, int period) => CalculateRSI(closes, period);

        /// <summary>
        /// Uses Wilder's RSI, which needs more than period closes or returns NaN. The first period
        /// changes are averaged, then each later change is smoothed as (avg*(period-1)+new)/period.
        /// With no losses it returns 100, or 50 when prices never moved.
        /// </summary>
        public static double CalculateRSI(List<double> closes, int period)
        {
            if (closes == null || period <= 0 || closes.Count <= period) return double.NaN;
            double gain = 0, loss = 0;
            for (int i = 1; i <= period; i++)
            {
                double d = closes[i] - closes[i - 1];
                if (d > 0) gain += d; else loss -= d;
            }
            gain /= period; loss /= period;
            for (int i = period + 1; i < closes.Count; i++)
            {
                double d = closes[i] - closes[i - 1];
                gain = (gain * (period - 1) + Math.Max(d, 0)) / period;
                loss = (loss * (period - 1) + Math.Max(-d, 0)) / period;
            }
            if (loss == 0) return gain == 0 ? 50 : 100;
            // Example: average gain 2 and average loss 1 give 100 - 100/3 ≈ 66.7.
            return 100 - 100 / (1 + gain / loss);
        }

        public static double CalculateEMA(List<double> values, int period)
        {
            var ema = EmaSeries(values, period);
            return ema.Count == 0 ? double.NaN : ema[^1];
        }

        public static double WilliamsR(List<double> highs, List<double> lows, List<double> closes, int period)
        {
            if (closes == null || closes.Count < period || highs.Count < period || lows.Count < period) return double.NaN;
            double hh = highs.Skip(highs.Count - period).Max(), ll = lows.Skip(lows.Count - period).Min();
            // Only the last period highs and lows count, and a flat range gives NaN. Example: high
            // 110, low 100 and close 104 give -100*6/10 = -60.
            return hh == ll ? double.NaN : -100 * (hh - closes[^1]) / (hh - ll);
        }

        public static double ATR(List<double> highs, List<double> lows, List<double> closes, int period)
        {
            // The seed is the mean of the first period true ranges, followed by Wilder smoothing.
            // True ranges start at the second bar, so period+1 bars are needed.
            var tr = TrueRanges(highs, lows, closes);
            if (tr.Count < period) return double.NaN;
            double atr = tr.Take(period).Average();
            for (int i = period; i < tr.Count; i++) atr = (atr * (period - 1) + tr[i]) / period;
            return atr;
        }

        // ===== إشارات المحلل الذكي =====

        public static string GetRSISignal(List<double> closes)
        {
            double rsi = CalculateRSI(closes, 14);
            if (double.IsNaN(rsi)) return "بيانات غير كافية";
            if (rsi < 30) return $"✅ شراء - تشبع بيعي ({rsi:N1})";
            if (rsi > 70) return $"❌ بيع - تشبع شرائي ({rsi:N1})";
            return $"محايد ({rsi:N1})";
        }

        public static string GetMACDSignal(List<double> closes)
        {
            var (macd, signal, _) = Macd(closes);
            if (double.IsNaN(macd)) return "بيانات غير كافية";
            return macd > signal ? $"✅ شراء - MACD فوق خط الإشارة ({macd:N3})" : $"❌ بيع - MACD تحت خط الإشارة ({macd:N3})";
        }

        public static string GetMACDHistogramSignal(List<double> closes)
        {
            var (_, _, hist) = Macd(closes);
            // The previous histogram comes from all closes but the last, so at least 27 closes are
            // needed to pass the NaN check.
            var (_, _, prevHist) = Macd(closes.Take(closes.Count - 1).ToList());
            if (double.IsNaN(hist) || double.IsNaN(prevHist)) return "بيانات غير كافية";
            // Above zero and not falling reads as buy, and below zero and not rising as sell.
            // Otherwise only the direction of change is reported.
            if (hist > 0 && hist >= prevHist) return $"✅ شراء - زخم صاعد ({hist:N3})";
            if (hist < 0 && hist <= prevHist) return $"❌ بيع - زخم هابط ({hist:N3})";
            return hist > prevHist ? $"تحسن الزخم ({hist:N3})" : $"تراجع الزخم ({hist:N3})";
        }

        public static string GetSupertrendSignal(List<double> closes, List<double> highs, List<double> lows)
        {
            var (line, up) = Supertrend(closes, highs, lows, 10, 3);
            if (double.IsNaN(line)) return "بيانات غير كافية";
            return up ? $"✅ شراء - السعر فوق السوبرترند {line:N2}" : $"❌ بيع - السعر تحت السوبرترند {line:N2}";
        }

        public static string GetVWAPSignal(List<double> closes, List<double> volumes)
        {
            double vol = volumes.Sum();
            if (vol <= 0) return "لا يوجد حجم تداول";
            // Zip pairs closes with volumes up to the shorter list, while the volume total covers
            // the whole list. The last close is compared with the weighted average.
            double vwap = closes.Zip(volumes, (c, v) => c * v).Sum() / vol;
            return closes[^1] > vwap ? $"✅ شراء - السعر فوق VWAP {vwap:N2}" : $"❌ بيع - السعر تحت VWAP {vwap:N2}";
        }

        public static string GetBollingerSignal(List<DataRow> rows)
        {
            var c = Col(rows, "LAST");
            if (c.Count < 20) return "بيانات غير كافية";
            var last20 = c.Skip(c.Count - 20).ToList();
            // The deviation divides by 20 (population form) over the last 20 closes, and the bands
            // lie two deviations from the mean.
            double mid = last20.Average(), sd = Math.Sqrt(last20.Average(x => (x - mid) * (x - mid)));
            double upper = mid + 2 * sd, lower = mid - 2 * sd, price = c[^1];
            if (price <= lower) return $"✅ شراء - عند الحد السفلي {lower:N2}";
            if (price >= upper) return $"❌ بيع - عند الحد العلوي {upper:N2}";
            return $"داخل النطاق ({lower:N2} - {upper:N2})";
        }

        public static string GetCCISignal(List<DataRow> rows)
        {
            var tp = rows.Select(r => (D(r, "HIGH") + D(r, "LOW") + D(r, "LAST")) / 3).ToList();
            if (tp.Count < 20) return "بيانات غير كافية";
            var last = tp.Skip(tp.Count - 20).ToList();
            // Uses the mean absolute deviation of the last 20 typical prices; zero deviation gives
            // neutral instead of dividing by zero.
            double mean = last.Average(), dev = last.Average(x => Math.Abs(x - mean));
            if (dev == 0) return "محايد";
            // Example: typical price 2 above the mean with deviation 1 gives 2/0.015 ≈ 133, a
            // sell.
            double cci = (tp[^1] - mean) / (0.015 * dev);
            if (cci < -100) return $"✅ شراء - CCI {cci:N0}";
            if (cci > 100) return $"❌ بيع - CCI {cci:N0}";
            return $"محايد - CCI {cci:N0}";
        }

        public static string GetADXSignal(List<DataRow> rows)
        {
            var (adx, plus, minus) = Adx(Col(rows, "HIGH"), Col(rows, "LOW"), Col(rows, "LAST"), 14);
            if (double.IsNaN(adx)) return "بيانات غير كافية";
            // Below 20 only weakness is reported; otherwise +DI against -DI picks the direction.
            if (adx < 20) return $"اتجاه ضعيف - ADX {adx:N1}";
            return plus > minus ? $"✅ شراء - اتجاه صاعد قوي ADX {adx:N1}" : $"❌ بيع - اتجاه هابط قوي ADX {adx:N1}";
        }

        public static string GetWilliamsRSignal(List<DataRow> rows, int period, double currentPrice)
        {
            var h = Col(rows, "HIGH"); var l = Col(rows, "LOW");
            if (h.Count < period) return "بيانات غير كافية";
            double hh = h.Skip(h.Count - period).Max(), ll = l.Skip(l.Count - period).Min();
            if (hh == ll) return "محايد";
            // Unlike WilliamsR, the caller's currentPrice takes the place of the last close.
            double wr = -100 * (hh - currentPrice) / (hh - ll);
            if (wr <= -80) return $"✅ شراء - تشبع بيعي ({wr:N1})";
            if (wr >= -20) return $"❌ بيع - تشبع شرائي ({wr:N1})";
            return $"محايد ({wr:N1})";
        }

        public static string GetStochasticSignal(List<DataRow> rows)
        {
            var h = Col(rows, "HIGH"); var l = Col(rows, "LOW"); var c = Col(rows, "LAST");
            // %K is computed for the last three bars, each over the 14 bars ending there. The
            // earliest window starts at Count-16, hence at least 16 closes.
            if (c.Count < 16) return "بيانات غير كافية";
            var k = new List<double>();
            for (int i = c.Count - 3; i < c.Count; i++)
            {
                double hh = h.Skip(i - 13).Take(14).Max(), ll = l.Skip(i - 13).Take(14).Min();
                k.Add(hh == ll ? 50 : 100 * (c[i] - ll) / (hh - ll));
            }
            // %D is the plain mean of those three %K values, so buy means %K below 20 and above
            // its own 3-bar mean.
            double d = k.Average();
            if (k[^1] < 20 && k[^1] > d) return $"✅ شراء - %K {k[^1]:N1} فوق %D {d:N1}";
            if (k[^1] > 80 && k[^1] < d) return $"❌ بيع - %K {k[^1]:N1} تحت %D {d:N1}";
            return $"محايد - %K {k[^1]:N1}";
        }

        public static string DetectCandlestickPatterns(List<DataRow> rows)
        {
            if (rows.Count < 2) return "بيانات غير كافية";
            DataRow p = rows[^2], t = rows[^1];
            double po = D(p, "OPEN_Price"), pc = D(p, "LAST"), o = D(t, "OPEN_Price"), c = D(t, "LAST"), h = D(t, "HIGH"), l = D(t, "LOW");
            double body = Math.Abs(c - o), range = h - l;
            // Checks run in order and the first match wins: engulfing, doji (body at most 10% of
            // range), hammer, then shooting star. A tiny body with a long lower shadow therefore
            // reports doji.
            if (pc < po && c > o && o <= pc && c >= po) return "✅ ابتلاع شرائي";
            if (pc > po && c < o && o >= pc && c <= po) return "❌ ابتلاع بيعي";
            if (range > 0 && body <= range * 0.1) return "دوجي - تردد";
            if (range > 0 && Math.Min(o, c) - l >= 2 * body && h - Math.Max(o, c) <= body) return "✅ مطرقة";
            if (range > 0 && h - Math.Max(o, c) >= 2 * body && Math.Min(o, c) - l <= body) return "❌ شهاب";
            return "لا يوجد نمط واضح";
        }

        public static string DetectTrend(List<DataRow> rows)
        {
            var c = Col(rows, "LAST");
            if (c.Count < 20) return "بيانات غير كافية";
            // With fewer than 50 closes, sma50 averages all of them.
            double sma20 = c.Skip(c.Count - 20).Average(), sma50 = c.Skip(Math.Max(0, c.Count - 50)).Average();
            if (c[^1] > sma20 && sma20 > sma50) return "✅ صاعد";
            if (c[^1] < sma20 && sma20 < sma50) return "❌ هابط";
            return "عرضي";
        }

        public static string GetOverallSignal(List<DataRow> rows, double currentPrice)
        {
            var c = Col(rows, "LAST");
            if (c.Count < 26) return "بيانات غير كافية";
            double rsi = CalculateRSI(c, 14), sma20 = c.Skip(c.Count - 20).Average();
            var (macd, signal, _) = Macd(c);
            var (_, up) = Supertrend(c, Col(rows, "HIGH"), Col(rows, "LOW"), 10, 3);
            // The score runs from -4 to +4, and RSI adds 0 between 30 and 70. Example: price above
            // sma20 (+1), MACD above signal (+1), Supertrend down (-1) and RSI 45 (0) give +1,
            // which is neutral.
            int score = (currentPrice > sma20 ? 1 : -1) + (macd > signal ? 1 : -1) + (up ? 1 : -1) + (rsi < 30 ? 1 : rsi > 70 ? -1 : 0);
            if (score >= 2) return $"✅ شراء ({score:+0;-0}/4)";
            if (score <= -2) return $"❌ بيع ({score:+0;-0}/4)";
            return $"محايد ({score:+0;-0}/4)";
        }

        public static string GetPriceChangeAlert(List<DataRow> rows)
        {
            if (rows.Count < 2) return "بيانات غير كافية";
            double prev = D(rows[^2], "LAST"), last = D(rows[^1], "LAST");
            if (prev <= 0) return "بيانات غير كافية";
            // Example: a move from 100 to 106 gives +6.00%, reported as a sharp rise.
            double change = 100 * (last / prev - 1);
            if (change >= 5) return $"🚀 ارتفاع حاد {change:+0.00;-0.00}%";
            if (change <= -5) return $"⚠️ هبوط حاد {change:+0.00;-0.00}%";
            return $"{change:+0.00;-0.00}%";
        }

        public static (string value, string signal) GetAdvancedMACD(List<double> closes)
        {
            var (macd, signal, hist) = Macd(closes);
            if (double.IsNaN(macd)) return ("", "بيانات غير كافية");
            var (pm, ps, _) = Macd(closes.Take(closes.Count - 1).ToList());
            string value = $"{macd:N3} / {signal:N3} / {hist:N3}";
            // A cross is new when the previous bar's MACD sat on the other side of its signal
            // line, or on it.
            if (pm <= ps && macd > signal) return (value, "✅ شراء - تقاطع صاعد جديد");
            if (pm >= ps && macd < signal) return (value, "❌ بيع - تقاطع هابط جديد");
            return (value, macd > signal ? (macd > 0 ? "إيجابي فوق الصفر" : "إيجابي تحت الصفر") : (macd < 0 ? "سلبي تحت الصفر" : "سلبي فوق الصفر"));
        }

        public static (string value, string signal) GetAdvancedSupertrend(List<double> closes, List<double> highs, List<double> lows)
        {
            var (line, up) = Supertrend(closes, highs, lows, 10, 3);
            var (_, prevUp) = Supertrend(closes.Take(closes.Count - 1).ToList(), highs.Take(highs.Count - 1).ToList(), lows.Take(lows.Count - 1).ToList(), 10, 3);
            if (double.IsNaN(line)) return ("", "بيانات غير كافية");
            string value = line.ToString("N2");
            if (up && !prevUp) return (value, "✅ شراء - انعكاس صاعد");
            if (!up && prevUp) return (value, "❌ بيع - انعكاس هابط");
            // The distance is a percentage between the Supertrend line and the last close,
            // measured in the trend's direction.
            return (value, up ? $"صاعد - المسافة {100 * (closes[^1] / line - 1):N2}%" : $"هابط - المسافة {100 * (line / closes[^1] - 1):N2}%");
        }

        public static Dictionary<string, double> CalculateFibonacciLevels(List<DataRow> rows)
        {
            // Levels run down from the highest high. Example: high 110 and low 100 give key
            // "61.8%" at 110-10*0.618 = 103.82. An empty row list makes Max throw.
            double high = Col(rows, "HIGH").Max(), low = Col(rows, "LOW").Min();
            return new[] { 0, 0.236, 0.382, 0.5, 0.618, 0.786, 1 }
                .ToDictionary(r => $"{r * 100:0.#}%", r => high - (high - low) * r);
        }

        public static Dictionary<string, double> CalculatePivotPoints(List<DataRow> rows)
        {
            var r = rows[^1];
            // Classic pivots from the last row only. Example: high 12, low 10 and close 11 give P
            // 11, R1 12, S1 10, R2 13 and S2 9.
            double h = D(r, "HIGH"), l = D(r, "LOW"), c = D(r, "LAST"), p = (h + l + c) / 3;
            return new Dictionary<string, double>
            {
                ["R2"] = p + (h - l), ["R1"] = 2 * p - l, ["P"] = p, ["S1"] = 2 * p - h, ["S2"] = p - (h - l)
            };
        }

        public static Dictionary<string, double> CalculatePriceChannel(List<DataRow> rows, int period)
        {
            var last = rows.Skip(Math.Max(0, rows.Count - period)).ToList();
            return new Dictionary<string, double> { ["Upper"] = Col(last, "HIGH").Max(), ["Lower"] = Col(last, "LOW").Min() };
        }

        // ===== حسابات داخلية =====

        private static double D(DataRow r, string column) => Convert.ToDouble(r[column]);

        private static List<double> Col(List<DataRow> rows, string column) => rows.Select(r => D(r, column)).ToList();

        private static List<double> EmaSeries(List<double> values, int period)
        {
            var result = new List<double>();
            if (values == null || period <= 0 || values.Count < period) return result;
            // The seed is the average of the first period values, and k = 2/(period+1), for
            // example 0.2 for period 9. The result holds Count-period+1 values, the first aligned
            // with input index period-1.
            double k = 2.0 / (period + 1), ema = values.Take(period).Average();
            result.Add(ema);
            for (int i = period; i < values.Count; i++) result.Add(ema = values[i] * k + ema * (1 - k));
            return result;
        }

        private static (double macd, double signal, double hist) Macd(List<double> closes)
        {
            var fast = EmaSeries(closes, 12); var slow = EmaSeries(closes, 26);
            if (slow.Count == 0) return (double.NaN, double.NaN, double.NaN);
            // The fast series starts at close index 11 and the slow one at 25, so fast[i + 14]
            // lines up with slow[i] on the same close.
            var line = slow.Select((s, i) => fast[i + 14] - s).ToList();
            var sig = EmaSeries(line, 9);
            // Fewer than 9 MACD values give no signal EMA, so the mean of the line is used
            // instead.
            double signal = sig.Count > 0 ? sig[^1] : line.Average();
            return (line[^1], signal, line[^1] - signal);
        }

        private static List<double> TrueRanges(List<double> highs, List<double> lows, List<double> closes)
        {
            var tr = new List<double>();
            // tr[k] belongs to bar k+1, since the first bar has no previous close.
            for (int i = 1; i < closes.Count; i++)
                tr.Add(Math.Max(highs[i] - lows[i], Math.Max(Math.Abs(highs[i] - closes[i - 1]), Math.Abs(lows[i] - closes[i - 1]))));
            return tr;
        }

        private static (double line, bool up) Supertrend(List<double> closes, List<double> highs, List<double> lows, int period, double multiplier)
        {
            var tr = TrueRanges(highs, lows, closes);
            if (tr.Count < period) return (double.NaN, false);
            double atr = tr.Take(period).Average(), upperBand = 0, lowerBand = 0;
            bool up = true;
            for (int i = period; i < closes.Count; i++)
            {
                // tr[i-1] is bar i's true range, so each step's ATR includes the current bar; the
                // first step keeps the seed over bars 1..period.
                if (i > period) atr = (atr * (period - 1) + tr[i - 1]) / period;
                double mid = (highs[i] + lows[i]) / 2, upper = mid + multiplier * atr, lower = mid - multiplier * atr;
                if (i > period)
                {
                    // Bands only tighten. A new upper band is taken when it is lower or when the
                    // previous close broke above the old band, and the lower band mirrors this.
                    upper = upper < upperBand || closes[i - 1] > upperBand ? upper : upperBand;
                    lower = lower > lowerBand || closes[i - 1] < lowerBand ? lower : lowerBand;
                }
                if (up && closes[i] < lower) up = false;
                else if (!up && closes[i] > upper) up = true;
                upperBand = upper; lowerBand = lower;
            }
            // Returns the lower band as support in an up trend and the upper band otherwise.
            return (up ? lowerBand : upperBand, up);
        }

        private static (double adx, double plus, double minus) Adx(List<double> h, List<double> l, List<double> c, int period)
        {
            if (c.Count < 2 * period + 1) return (double.NaN, 0, 0);
            double trS = 0, pS = 0, mS = 0, adx = 0, plus = 0, minus = 0;
            var dx = new List<double>();
            for (int i = 1; i < c.Count; i++)
            {
                double tr = Math.Max(h[i] - l[i], Math.Max(Math.Abs(h[i] - c[i - 1]), Math.Abs(l[i] - c[i - 1])));
                double upMove = h[i] - h[i - 1], downMove = l[i - 1] - l[i];
                double pdm = upMove > downMove && upMove > 0 ? upMove : 0, mdm = downMove > upMove && downMove > 0 ? downMove : 0;
                // The first period bars are summed. From bar period+1 on, each sum is
                // Wilder-smoothed as sum - sum/period + new.
                if (i <= period) { trS += tr; pS += pdm; mS += mdm; if (i < period) continue; }
                else { trS = trS - trS / period + tr; pS = pS - pS / period + pdm; mS = mS - mS / period + mdm; }
                plus = trS == 0 ? 0 : 100 * pS / trS; minus = trS == 0 ? 0 : 100 * mS / trS;
                dx.Add(plus + minus == 0 ? 0 : 100 * Math.Abs(plus - minus) / (plus + minus));
                // ADX starts as the mean of the first period DX values and is then Wilder-smoothed
                // with each new DX.
                if (dx.Count == period) adx = dx.Average();
                else if (dx.Count > period) adx = (adx * (period - 1) + dx[^1]) / period;
            }
            return dx.Count < period ? (double.NaN, plus, minus) : (adx, plus, minus);
        }
    }
}
