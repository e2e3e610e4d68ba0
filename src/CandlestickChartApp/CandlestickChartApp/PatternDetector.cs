/*
 * Scans a list of daily candles backwards for the most recent bullish reversal pattern among those
 * the caller enables, and turns the first hit into a DetectionResult. Detect walks end positions
 * back from the last candle and tests two- and three-candle shapes, each of which requires a prior
 * downtrend of closes. Build then derives a confirmation level, plus a stop from the pattern's
 * lows and a 14-bar average true range. It also looks forward for the first bar that confirms
 * before the stop is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MarketExplorerWinForms
{
    internal static class NumEx
    {
        public static bool IsFinite(this double v) => !(double.IsNaN(v) || double.IsInfinity(v));
    }

    internal sealed class PatternDetector
    {
        private readonly List<Candle> _c;

        public PatternDetector(List<Candle> candles) => _c = candles;

        /// <summary>
        /// Returns null for fewer than 20 candles or when nothing matches. The earliest end checked
        /// is max(7, Count-31), so with 50 candles ends 49 down to 19 are tried; the floor of 7
        /// keeps Downtrend supplied with at least six closes. Checks run in a fixed order, so at
        /// the same end engulfing wins over harami cross, harami, doji star and two rabbits.
        /// </summary>
        public DetectionResult Detect(bool harami, bool haramiCross,
                                      bool dojiStar, bool engulfing,
                                      bool twoRabbits)
        {
            if (_c is null || _c.Count < 20) return null;

            int end = _c.Count - 1;

            while (end >= Math.Max(7, _c.Count - 31))
            {
                var C1 = _c[end - 1];
                var C2 = _c[end];

                // حماية من الشموع غير الصالحة أو ذات الأسعار المفقودة/غير المنطقية
                if (!IsValidCandle(C1) || !IsValidCandle(C2))
                {
                    end--;
                    continue;
                }

                if (engulfing && IsBullishEngulfing(C1, C2))
                    return Build("Bullish Engulfing", end - 1, end);

                if (haramiCross && IsBullishHaramiCross(C1, C2))
                    return Build("Bullish Harami Cross", end - 1, end);

                if (harami && IsBullishHarami(C1, C2))
                    return Build("Bullish Harami", end - 1, end);

                if (dojiStar && end >= 2 && IsBullishDojiStar(end - 2, end - 1, end))
                    return Build("Bullish Doji Star", end - 2, end);

                if (twoRabbits && end >= 2 && IsBullishTwoRabbits(end - 2, end - 1, end))
                    return Build("Bullish Two Rabbits", end - 2, end);

                end--;
            }
            return null;
        }

        /* ---------------- helpers ---------------- */
        private bool IsValidCandle(Candle c)
        {
            // Requires a positive low, finite prices, Open and Close within Low..High, and a date
            // other than MinValue.
            return c != null
                   && c.Low > 0
                   && c.High.IsFinite()
                   && c.Low.IsFinite()
                   && c.Open.IsFinite()
                   && c.Close.IsFinite()
                   && c.High >= c.Low
                   && c.Open >= c.Low && c.Open <= c.High
                   && c.Close >= c.Low && c.Close <= c.High
                   && c.Date != DateTime.MinValue;
        }

        /// <summary>
        /// Compares the sum of the last three closes with the sum of the three before. Example:
        /// closes 10, 9.8, 9.6 then 9.5, 9.4, 9.2 give 28.1 &lt; 29.4, a downtrend. Fewer than six
        /// candles never count.
        /// </summary>
        private static bool Downtrend(IEnumerable<Candle> seq)
        {
            var arr = seq.ToArray();
            if (arr.Length < 6) return false;
            double recent = arr[^1].Close + arr[^2].Close + arr[^3].Close;   // 3 أيام حديثة
            double earlier = arr[^4].Close + arr[^5].Close + arr[^6].Close;
            return recent < earlier;                   // سعر الآن أقل من قبل 3 أيام
        }
        private static bool Inside(double x1, double x2, double y)
            => y >= Math.Min(x1, x2) && y <= Math.Max(x1, x2);
        private static bool BodyInside(Candle big, Candle small)
            => Inside(big.Open, big.Close, small.Open) && Inside(big.Open, big.Close, small.Close);
        private static bool GapDown(Candle prev, Candle cur) => cur.High < prev.Low;
        private static bool IsSmallBody(Candle c, double pct = .25) => c.Range > 0 && (c.Body / c.Range) <= pct;

        /// <summary>
        /// IndexOf finds c1 by reference, since Candle does not override Equals, so the downtrend
        /// covers candles up to and including c1.
        /// </summary>
        private bool IsBullishEngulfing(Candle c1, Candle c2)
                => Downtrend(_c.Take(_c.IndexOf(c1) + 1)) &&
                   c1.IsBearish && c2.IsBullish &&
                   c2.Open <= Math.Min(c1.Open, c1.Close) &&
                   c2.Close >= Math.Max(c1.Open, c1.Close);

        private bool IsBullishHaramiCross(Candle c1, Candle c2)
                => Downtrend(_c.Take(_c.IndexOf(c1) + 1)) && c1.IsBearish &&
                   c2.IsDoji(0.10) && BodyInside(c1, c2);

        private bool IsBullishHarami(Candle c1, Candle c2)
                => Downtrend(_c.Take(_c.IndexOf(c1) + 1)) && c1.IsBearish && c2.IsBullish &&
                   IsSmallBody(c2, .25) && BodyInside(c1, c2);

        private bool IsBullishDojiStar(int i0, int i1, int i2)
        {
            Candle C1 = _c[i0], C2 = _c[i1], C3 = _c[i2];
            // Here the downtrend runs through the doji. The third candle must close above the
            // doji's high and at or above the midpoint of the first candle's body.
            bool cond = Downtrend(_c.Take(i1 + 1)) &&
                        C1.IsBearish &&
                        C2.IsDoji(.12) && GapDown(C1, C2) &&
                        C3.IsBullish && C3.Close > C2.High &&
                        C3.Close >= (C1.Open + C1.Close) / 2;
            return cond;
        }

        private bool IsBullishTwoRabbits(int i0, int i1, int i2)
        {
            Candle C1 = _c[i0], C2 = _c[i1], C3 = _c[i2];
            // The downtrend is measured only up to the candle before the two small bullish bars.
            return Downtrend(_c.Take(i0 + 1)) &&
                   C2.IsBullish && C3.IsBullish &&
                   IsSmallBody(C2, .35) && IsSmallBody(C3, .35) &&
                   C3.Close > C2.Close;   // كل ثانية أعلى من سابقتها
        }

        /// <summary>
        /// Example: the pattern's highs top out at 100 and its lows bottom at 95, with atr 2. That
        /// gives confirm = 100.1 and stop = 95 - 0.4 = 94.6. The entry price is set to the
        /// confirmation level whether or not a confirming bar is found.
        /// </summary>
        private DetectionResult Build(string name, int idx1, int idx2)
        {
            // حساب ATR مبسّط على آخر 14 شمعة (أو أقل إن لم تتوفر)
            var slice = _c.Skip(idx1).Take(idx2 - idx1 + 1).ToList();
            double atr = 0;
            // Starts at index 1 or later, because each true range uses the previous close; with
            // idx2 = 20, bars 7..20 are averaged.
            int atrStart = Math.Max(1, idx2 - 13);        // 14 شمعة
            for (int i = atrStart; i <= idx2; i++)
                atr += Math.Max(_c[i].Range,
                       Math.Max(Math.Abs(_c[i].High - _c[i - 1].Close),
                                Math.Abs(_c[i].Low - _c[i - 1].Close)));
            atr /= (idx2 - atrStart + 1);

            double confirm = slice.Max(c => c.High) * 1.001;
            double stop = slice.Min(c => c.Low) - 0.20 * atr;
            double bought = confirm;                     // افترض الدخول فور الاختراق
            DateTime entryDate = DateTime.MinValue;

            // "الآن" بتوقيت سوريا (UTC+3)، واستخدم تاريخ اليوم فقط
            var now = DateTime.UtcNow.AddHours(3).Date;

            // Walks the bars after the pattern in order. A low at or below the stop ends the
            // search first, leaving EntryDate as MinValue. Otherwise the first bar dated before
            // today that closes at or above confirm sets it.
            for (int j = idx2 + 1; j < _c.Count; j++)
            {
                var bar = _c[j];
                if (bar.Low <= stop)   // WH: وقف خسارة
                    break;

                var barDay = bar.Date.Date;
                if (barDay < now && bar.Close >= confirm)     // WD: اختراق التأكيد
                {
                    entryDate = bar.Date;
                    break;
                }
            }

            return new DetectionResult(name, confirm, stop, bought,
                                       entryDate, idx2);
        }

    }
}
