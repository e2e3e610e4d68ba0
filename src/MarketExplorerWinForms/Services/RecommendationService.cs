using System.Data;

namespace MarketExplorerWinForms.Services
{
    internal static class RecommendationService
    {
        // توصيات اليوم: أعلى خمسة أسهم ارتفاعًا (أكثر من 3%) بسيولة يومية فوق مليون، تُحفظ مرة واحدة في اليوم لكل سهم.
        public static async Task UpdateRecommendationsAsync()
        {
            using var market = await MarketDataApi.ReadTableAsync("api/market/watch").ConfigureAwait(false);
            var picks = market.AsEnumerable()
                .Where(r => Convert.ToDecimal(r["سيولة يومية"]) > 1_000_000 && Convert.ToDecimal(r["التغير%"]) > 3.0m)
                .OrderByDescending(r => Convert.ToDecimal(r["التغير%"]))
                .Take(5);
            foreach (DataRow row in picks)
                RecommendationCache.StorePrice("يومية", Convert.ToString(row["📌 الرمز"])!, Convert.ToDouble(row["الإغلاق"]));
        }
    }
}
