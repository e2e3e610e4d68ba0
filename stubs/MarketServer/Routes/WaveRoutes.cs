// Stand-in for the real back end: the live price rows of the Fibonacci–Elliott filter
// (api.market-data.example/api/market/prices), read from dbo.DailyPrice.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class WaveRoutes
{
    public static void Map(WebApplication app)
    {
        // the latest dbo.DailyPrice row of every stock, as {rows:[{ID, go1m_1, OPEN_Price, HIGH, LOW, LAST}]} (rows are objects here)
        app.MapGet("/api/market/prices", async () => Results.Json(new
        {
            rows = (await ReadLiveAsync()).Select(l => new { ID = l.Id, go1m_1 = l.Bar.Date, OPEN_Price = l.Bar.Open, HIGH = l.Bar.High, LOW = l.Bar.Low, LAST = l.Bar.Close }),
        }, new System.Text.Json.JsonSerializerOptions()));   // names as written (the web default would camel-case them)
    }
}
