// Stand-in for the real back end: the daily candles the volume-profile scanner (VPEngine.Read) builds its
// profiles from (api/volume-profile/…), computed from dbo.DailyPrice and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class VolumeProfileRoutes
{
    public static void Map(WebApplication app)
    {
        // today's candle per stock (its latest DailyPrice row); expert = today's signed money flow ((C−L)−(H−C))/(H−L) × volume × typical price
        app.MapGet("/api/volume-profile/today", async () =>
        {
            var t = Daily(new TableAnswer().Column("ID", "String").Column("NAME", "String")).Column("expert", "Decimal");
            foreach (var l in await ReadLiveAsync())
                t.Row(l.Id, l.Name, l.Bar.Date, l.Bar.Open, l.Bar.High, l.Bar.Low, l.Bar.Close, l.Bar.Volume, Math.Round(Flow(l.Bar), 2));
            return t.ToResult();
        });

        // the closed daily candles of every stock, oldest first
        app.MapGet("/api/volume-profile/history", async () =>
        {
            var t = Daily(new TableAnswer().Column("ID", "String"));
            foreach (var (id, bars) in (await ReadHistoryAsync()).OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars) t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });
    }

    static TableAnswer Daily(TableAnswer t) => t.Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
        .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
}
