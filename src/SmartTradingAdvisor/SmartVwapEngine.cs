/*
 * Computes a rolling volume-weighted average price over the last 20 accepted daily bars, with
 * bands one volume-weighted standard deviation wide and a trend label per bar. Calculate walks the
 * bars once and keeps running sums backed by a queue. It writes each result at the same index as
 * its input bar, so rejected bars stay NaN and Unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MarketExplorerWinForms
{
    public enum SmartVwapPeriod { Daily, Weekly, Monthly, Yearly }

    public enum SmartVwapTrend { Rising, Falling, Sideways, Unavailable }

    public sealed class SmartVwapBar
    {
        public DateTime Date { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
    }

    public sealed class SmartVwapResult
    {
        public double[] Values { get; set; } = Array.Empty<double>();
        public double[] Upper { get; set; } = Array.Empty<double>();
        public double[] Lower { get; set; } = Array.Empty<double>();
        public SmartVwapTrend[] Trends { get; set; } = Array.Empty<SmartVwapTrend>();
        public SmartVwapTrend CurrentTrend { get; set; } = SmartVwapTrend.Unavailable;
        public double CurrentValue { get; set; } = double.NaN;
        public int CurrentPeriodSamples { get; set; }
    }

    public static class SmartVwapEngine
    {
        /// <summary>
        /// A trend needs the VWAP to move more than 0.06% from the previous valid value and the
        /// close to sit more than 0.10% from VWAP, both in the same direction. For example, VWAP
        /// 10.00→10.01 (0.1%) with a close of 10.03 (about 0.2% above) gives Rising.
        /// </summary>
        private const double SlopeThresholdPercent = 0.06;
        private const double PriceThresholdPercent = 0.10;

        /// <summary>
        /// Returns 20 for every period, so the period passed to Calculate does not change the
        /// window.
        /// </summary>
        public static int Window(SmartVwapPeriod period) => 20;

        private static bool IsValid(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        public static SmartVwapResult Calculate(IReadOnlyList<SmartVwapBar> source, SmartVwapPeriod period)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var count = source.Count;
            double[] values = Enumerable.Repeat(double.NaN, count).ToArray();
            var trends = Enumerable.Repeat(SmartVwapTrend.Unavailable, count).ToArray();

            var window = Window(period);
            var upper = (double[])values.Clone();
            var lower = (double[])values.Clone();
            var queue = new Queue<(double PV, double Volume)>();
            double sumPV = 0, sumV = 0;
            int samples = 0;
            var last = DateTime.MinValue;

            for (var i = 0; i < count; i++)
            {
                var bar = source[i];
                // Rejects bars with non-positive or non-finite volume or prices, or a high below
                // the low or close. It also rejects any date not later than the last accepted one,
                // so duplicate and out-of-order days are dropped rather than summed.
                if (bar.Volume <= 0 || !IsValid(bar.Volume) || !IsValid(bar.High) || !IsValid(bar.Low) || !IsValid(bar.Close) || bar.Low <= 0 || bar.High < Math.Max(bar.Low, bar.Close) || bar.Close <= 0 || bar.Date.Date <= last) continue;
                last = bar.Date.Date;

                var typical = (bar.High + bar.Low + bar.Close) / 3;
                var pv = typical * bar.Volume;
                queue.Enqueue((pv, bar.Volume));
                sumPV += pv;
                sumV += bar.Volume;
                samples++;
                // Once more than 20 bars are queued, the oldest bar leaves the running sums, which
                // keeps the window at 20.
                if (queue.Count > window)
                {
                    var removed = queue.Dequeue();
                    sumPV -= removed.PV;
                    sumV -= removed.Volume;
                }
                if (sumV <= 0) continue;
                values[i] = sumPV / sumV;

                // The variance of each bar's typical price around the VWAP, weighted by volume.
                // Typical 10 with volume 100 and typical 12 with volume 300 give a VWAP of
                // 4600/400 = 11.5, a variance of (225 + 75)/400 = 0.75 and bands of ±0.866.
                var variance = queue.Sum(x => x.Volume * Math.Pow(x.PV / x.Volume - values[i], 2)) / sumV;
                var deviation = Math.Sqrt(variance);
                upper[i] = values[i] + deviation;
                lower[i] = values[i] - deviation;

                // A trend needs at least two accepted bars; the backward scan finds the nearest
                // earlier bar that got a VWAP.
                if (i == 0 || samples < 2) continue;
                var previous = i - 1;
                while (previous >= 0 && !IsValid(values[previous])) previous--;
                if (previous < 0 || values[previous] <= 0) continue;

                var slope = 100.0 * (values[i] - values[previous]) / values[previous];
                var priceVsVwap = 100.0 * (bar.Close - values[i]) / values[i];
                if (slope > SlopeThresholdPercent && priceVsVwap > PriceThresholdPercent) trends[i] = SmartVwapTrend.Rising;
                else if (slope < -SlopeThresholdPercent && priceVsVwap < -PriceThresholdPercent) trends[i] = SmartVwapTrend.Falling;
                else trends[i] = SmartVwapTrend.Sideways;
            }

            // CurrentValue and CurrentTrend come from the final index, so they are NaN and
            // Unavailable when the last bar was rejected; CurrentPeriodSamples is the queue size,
            // at most 20.
            return new SmartVwapResult
            {
                Values = values,
                Upper = upper,
                Lower = lower,
                Trends = trends,
                CurrentValue = count > 0 ? values[count - 1] : double.NaN,
                CurrentTrend = count > 0 ? trends[count - 1] : SmartVwapTrend.Unavailable,
                CurrentPeriodSamples = queue.Count
            };
        }
    }
}
