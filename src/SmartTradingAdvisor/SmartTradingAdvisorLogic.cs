/*
 * Wraps the advisor endpoints of a remote HTTP service: a readiness check, adding a followed
 * candidate, listing follows, and asking the server to update statuses. Writes go through
 * SmartAdvisorApi.SendAsync with anonymous-object bodies. Listing reads a DataTable through
 * MarketDataApi.ReadTableAsync and maps each row to an AdvisorRecommendation. The class keeps no
 * fields, so instances share nothing.
 */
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
        /// <summary>
        /// Posts the candidate and returns the Id from the reply. The trading mode is sent as one
        /// of two fixed labels: the first for Intraday, the second for every other mode value.
        /// </summary>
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
        /// <summary>
        /// Returns one recommendation per row, in the table's row order, and an empty table yields
        /// an empty list. includeClosed is sent as a literal true or false query value.
        /// </summary>
        public async Task<List<AdvisorRecommendation>> LoadAsync(bool includeClosed, CancellationToken token)
        {
            using var table = await Services.MarketDataApi.ReadTableAsync("api/advisor/follows?includeClosed=" + (includeClosed ? "true" : "false"), token).ConfigureAwait(false);
            var result = new List<AdvisorRecommendation>();
            foreach (DataRow r in table.Rows) result.Add(Map(r));
            return result;
        }
        /// <summary>
        /// Sends an empty body; the reply is read as a ReadyReply and discarded.
        /// </summary>
        public async Task UpdateStatusesAsync(CancellationToken token) =>
            await SmartAdvisorApi.SendAsync<SmartAdvisorApi.ReadyReply>(System.Net.Http.HttpMethod.Post, "api/advisor/update-statuses", new { }, token).ConfigureAwait(false);
        /// <summary>
        /// A DBNull in Id, StockId, Confidence, CreatedAt or UpdatedAt makes Convert throw. Only
        /// ActivatedAt is turned into null.
        /// </summary>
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
        /// <summary>
        /// Maps DBNull to 0, so an absent price such as a null EntryPrice reads the same as a real
        /// zero.
        /// </summary>
        private static double D(object x) => x == DBNull.Value ? 0 : Convert.ToDouble(x);
    }
}
