using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public sealed class SmartTradingAdvisorRepository
    {
        public async Task EnsureCreatedAsync(CancellationToken token) =>
            await SmartAdvisorApi.SendAsync<SmartAdvisorApi.ReadyReply>(System.Net.Http.HttpMethod.Get, "api/advisor/ready", null, token).ConfigureAwait(false);
        public async Task<long> AddAsync(AdvisorCandidate x, CancellationToken token)
        {
            var result = await SmartAdvisorApi.SendAsync<SmartAdvisorApi.AddReply>(
                System.Net.Http.HttpMethod.Post,
                "api/advisor/follows",
                new
                {
                    stockId = x.StockId,
                    stockName = x.Name,
                    tradingMode = x.Mode == AdvisorTradingMode.Intraday ? "مضارب لحظي" : "مضارب يومي",
                    entryLow = x.EntryLow,
                    entryHigh = x.EntryHigh,
                    stopLoss = x.StopLoss,
                    target1 = x.Target1,
                    target2 = x.Target2,
                    currentPrice = x.CurrentPrice,
                    confidence = x.Confidence,
                    reason = x.Reason,
                    lastAdvice = x.Advice
                },
                token).ConfigureAwait(false);
            return result.Id;
        }
        public async Task<List<AdvisorRecommendation>> LoadAsync(bool includeClosed, CancellationToken token)
        {
            using var table = await Services.MarketDataApi.ReadTableAsync("api/advisor/follows?includeClosed=" + (includeClosed ? "true" : "false"), token).ConfigureAwait(false);
            var result = new List<AdvisorRecommendation>();
            foreach (DataRow r in table.Rows) result.Add(Map(r));
            return result;
        }
        public async Task UpdateStatusesAsync(CancellationToken token) =>
            await SmartAdvisorApi.SendAsync<SmartAdvisorApi.ReadyReply>(System.Net.Http.HttpMethod.Post, "api/advisor/update-statuses", new { }, token).ConfigureAwait(false);
        private static AdvisorRecommendation Map(DataRow r) => new()
        {
            Id = Convert.ToInt64(r["Id"]),
            StockId = Convert.ToInt32(r["StockId"]),
            Name = Convert.ToString(r["StockName"])!,
            Mode = Convert.ToString(r["TradingMode"])!,
            EntryLow = D(r["EntryLow"]),
            EntryHigh = D(r["EntryHigh"]),
            EntryPrice = D(r["EntryPrice"]),
            StopLoss = D(r["StopLoss"]),
            Target1 = D(r["Target1"]),
            Target2 = D(r["Target2"]),
            CurrentPrice = D(r["CurrentPrice"]),
            Confidence = Convert.ToInt32(r["Confidence"]),
            Status = Convert.ToString(r["Status"])!,
            Reason = Convert.ToString(r["Reason"])!,
            LastAdvice = Convert.ToString(r["LastAdvice"])!,
            CreatedAt = Convert.ToDateTime(r["CreatedAt"]),
            ActivatedAt = r["ActivatedAt"] == DBNull.Value ? null : Convert.ToDateTime(r["ActivatedAt"]),
            UpdatedAt = Convert.ToDateTime(r["UpdatedAt"])
        };
        private static double D(object x) => x == DBNull.Value ? 0 : Convert.ToDouble(x);
    }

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
        private const double SlopeThresholdPercent = 0.06;
        private const double PriceThresholdPercent = 0.10;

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
                if (bar.Volume <= 0 || !IsValid(bar.Volume) || !IsValid(bar.High) || !IsValid(bar.Low) || !IsValid(bar.Close) || bar.Low <= 0 || bar.High < Math.Max(bar.Low, bar.Close) || bar.Close <= 0 || bar.Date.Date <= last) continue;
                last = bar.Date.Date;

                var typical = (bar.High + bar.Low + bar.Close) / 3;
                var pv = typical * bar.Volume;
                queue.Enqueue((pv, bar.Volume));
                sumPV += pv;
                sumV += bar.Volume;
                samples++;
                if (queue.Count > window)
                {
                    var removed = queue.Dequeue();
                    sumPV -= removed.PV;
                    sumV -= removed.Volume;
                }
                if (sumV <= 0) continue;
                values[i] = sumPV / sumV;

                var variance = queue.Sum(x => x.Volume * Math.Pow(x.PV / x.Volume - values[i], 2)) / sumV;
                var deviation = Math.Sqrt(variance);
                upper[i] = values[i] + deviation;
                lower[i] = values[i] - deviation;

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
