// Stand-in for the real back end: the early-launch radar's crossings (api/radars/early-launch/results),
// computed from dbo.DailyPrice_History and the live dbo.DailyPrice rows.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class EarlyLaunchRoutes
{
    const int Average = 50;

    public static void Map(WebApplication app)
    {
        // Stocks whose close crossed above their SMA50 in the session (previous close ≤ previous SMA50, close > SMA50; the live row is the
        // session's candle when it is of that day). سعر بداية العبور = the session's close, تاريخ بداية العبور = the session,
        // الوقف = the lowest LOW of the session and the 4 before it, الهدف n = entry + n × (entry − stop).
        app.MapGet("/api/radars/early-launch/results", async (DateTime? session) =>
        {
            var day = (session ?? DateTime.Today).Date;
            var history = await ReadHistoryAsync();
            var live = (await ReadLiveAsync()).ToDictionary(l => l.Id);
            var t = new TableAnswer().Column("الرمز", "String").Column("الاسم", "String").Column("سعر بداية العبور", "Decimal").Column("تاريخ بداية العبور", "DateTime")
                .Column("الوقف", "Decimal").Column("الهدف 1", "Decimal").Column("الهدف 2", "Decimal").Column("الهدف 3", "Decimal");
            foreach (var id in history.Keys.Union(live.Keys).Where(k => k != "9999").OrderBy(k => k, StringComparer.Ordinal))
            {
                var bars = history.GetValueOrDefault(id, new List<Bar>()).Where(b => b.Date.Date <= day).ToList();
                if (live.TryGetValue(id, out var l) && l.Bar.Date.Date == day) { bars.RemoveAll(b => b.Date.Date == day); bars.Add(l.Bar); }
                int n = bars.Count;
                if (n < Average + 1 || bars[^1].Date.Date != day) continue;
                decimal sma = bars.Skip(n - Average).Average(b => b.Close), previous = bars.Skip(n - 1 - Average).Take(Average).Average(b => b.Close);
                if (!(bars[n - 2].Close <= previous && bars[^1].Close > sma)) continue;
                decimal entry = bars[^1].Close, stop = bars.TakeLast(5).Min(b => b.Low), risk = entry - stop;
                if (risk <= 0) continue;
                t.Row(id, live.TryGetValue(id, out var named) ? named.Name : "", entry, day, stop, entry + risk, entry + 2 * risk, entry + 3 * risk);
            }
            return t.ToResult();
        });
    }
}
