// Stand-in for the real back end: the smart trading advisor (api.market-service.example/api/advisor/…,
// engine tables through api.market-data.example) and the admin's daily recommendation cache,
// computed from dbo.DailyPrice / dbo.DailyPrice_History and stored in dbo.AdvisorFollow / dbo.RecommendationCache.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class AdvisorRoutes
{
    sealed record FollowRequest(int StockId, string? StockName, string? TradingMode, decimal EntryLow, decimal EntryHigh, decimal StopLoss,
        decimal Target1, decimal Target2, decimal CurrentPrice, int Confidence, string? Reason, string? LastAdvice);
    sealed record HistoryRequest(List<int>? Ids, int Bars);
    sealed record CacheRequest(string? Symbol, decimal BuyPrice);

    // Statuses of a followed pick; the last three close it.
    const string Waiting = "بانتظار الدخول", Active = "مفعلة", Target1Hit = "تحقق الهدف الأول",
        Target2Hit = "تحقق الهدف الثاني", Stopped = "ضرب الوقف", Cancelled = "ملغاة";
    const string OpenStatuses = "N'" + Waiting + "', N'" + Active + "', N'" + Target1Hit + "'";

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/advisor/engine-today", async () =>
        {
            var history = await ReadHistoryAsync();
            var t = new TableAnswer()
                .Column("ID", "String").Column("NAME", "String").Column("Advice", "String").Column("Arrow_case", "String")
                .Column("expert", "Decimal").Column("trgg2", "Decimal").Column("zon4yster", "Decimal").Column("afdalsham", "Decimal")
                .Column("WhaleEntry", "Int32").Column("EntryIndicator", "Int32").Column("BottomLiquidity", "Int32").Column("HighBreakout", "Int32")
                .Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("LAST", "Decimal").Column("Volume", "Int64");
            foreach (var stock in await ReadLiveAsync())
            {
                var b = stock.Bar;
                var prior = history.TryGetValue(stock.Id, out var h) ? h.Where(x => x.Date.Date < b.Date.Date).ToList() : new List<Bar>();
                var bars = prior.Append(b).ToList();
                var last5 = prior.TakeLast(5).ToList();
                var last22 = prior.TakeLast(22).ToList();
                decimal? prevClose = prior.Count > 0 ? prior[^1].Close : null;
                decimal? avgVolume5 = last5.Count > 0 ? (decimal)last5.Average(x => x.Volume) : null;
                decimal? avgValue22 = last22.Count > 0 ? last22.Average(x => x.Close * x.Volume) : null;
                decimal flow = Flow(b);
                // Advice: LAST above the 5 prior sessions' high → شراء فوري; below their low → بيع; else انتظار
                string advice = last5.Count > 0 && b.Close > last5.Max(x => x.High) ? "شراء فوري" : last5.Count > 0 && b.Close < last5.Min(x => x.Low) ? "بيع" : "انتظار";
                // Arrow_case: LAST against the previous close
                string arrow = prevClose is null || b.Close == prevClose ? "ثابت" : b.Close > prevClose ? "صاعد" : "هابط";
                t.Row(stock.Id, stock.Name, advice, arrow,
                    Math.Round(flow, 2),                                                        // expert = today's signed money flow (daily liquidity)
                    Math.Round(bars.TakeLast(5).Sum(Flow), 2),                                  // trgg2 = money flow of the last 5 sessions (weekly)
                    Math.Round(bars.TakeLast(22).Sum(Flow), 2),                                 // zon4yster = money flow of the last 22 sessions (monthly)
                    Math.Round(b.Volume > avgVolume5 ? flow : 0, 2),                            // afdalsham = today's flow when volume beats the 5-session average, else 0
                    avgValue22 is not null && b.Close * b.Volume > 2 * avgValue22 && flow > 0 ? 1 : 0,   // WhaleEntry: traded value above twice its 22-session average, buying flow
                    b.Close > prevClose && b.Volume > avgVolume5 ? 1 : 0,                                // EntryIndicator: up close on above-average volume
                    last22.Count > 0 && flow > 0 && b.Close <= last22.Min(x => x.Low) * 1.05m ? 1 : 0,   // BottomLiquidity: buying flow within 5% of the 22-session low
                    last22.Count > 0 && b.Close > last22.Max(x => x.High) ? 1 : 0,                       // HighBreakout: LAST above the 22-session high
                    b.Open, b.High, b.Low, b.Close, b.Volume);
            }
            return t.ToResult();
        });

        // Closed daily candles per stock (the last 250 sessions).
        app.MapGet("/api/advisor/engine-history", async () => Candles(await ReadHistoryAsync(), _ => true, 250).ToResult());

        // The last `bars` closed candles of the asked stocks.
        app.MapPost("/api/advisor/history", async (HistoryRequest request) =>
        {
            var ids = (request.Ids ?? new List<int>()).Select(i => i.ToString()).ToHashSet();
            return Candles(await ReadHistoryAsync(), ids.Contains, Math.Max(1, request.Bars)).ToResult();
        });

        // success: the follow table answers for this account.
        app.MapGet("/api/advisor/ready", async (HttpContext context) =>
        {
            await Db.QueryAsync("SELECT COUNT(*) AS N FROM dbo.AdvisorFollow WHERE UserId = @user", ("@user", Sessions.User(context).UserId));
            return Results.Ok(new { success = true });
        });

        // Stores a followed pick for this account, waiting for its entry zone.
        app.MapPost("/api/advisor/follows", async (HttpContext context, FollowRequest x) =>
        {
            if (x.StockId <= 0 || string.IsNullOrWhiteSpace(x.StockName) || string.IsNullOrWhiteSpace(x.TradingMode))
                return Results.Json(new { title = "بيانات الفرصة ناقصة." }, statusCode: StatusCodes.Status400BadRequest);
            var now = DateTime.Now;
            var rows = await Db.QueryAsync(
                @"INSERT INTO dbo.AdvisorFollow (UserId, StockId, StockName, TradingMode, EntryLow, EntryHigh, EntryPrice, StopLoss, Target1, Target2,
                      CurrentPrice, Confidence, Status, Reason, LastAdvice, CreatedAt, ActivatedAt, UpdatedAt)
                  VALUES (@user, @stock, @name, @mode, @low, @high, NULL, @stop, @t1, @t2, @price, @confidence, @status, @reason, @advice, @now, NULL, @now);
                  SELECT CAST(SCOPE_IDENTITY() AS BIGINT) AS Id;",
                ("@user", Sessions.User(context).UserId), ("@stock", x.StockId), ("@name", x.StockName), ("@mode", x.TradingMode),
                ("@low", x.EntryLow), ("@high", x.EntryHigh), ("@stop", x.StopLoss), ("@t1", x.Target1), ("@t2", x.Target2),
                ("@price", x.CurrentPrice), ("@confidence", x.Confidence), ("@status", Waiting), ("@reason", x.Reason), ("@advice", x.LastAdvice), ("@now", now));
            return Results.Ok(new { id = Db.Long(rows[0]["Id"]) });
        });

        // This account's follows, newest first; open ones only unless includeClosed.
        app.MapGet("/api/advisor/follows", async (HttpContext context, bool? includeClosed) =>
        {
            var rows = await Db.QueryAsync(
                @"SELECT Id, StockId, StockName, TradingMode, EntryLow, EntryHigh, EntryPrice, StopLoss, Target1, Target2, CurrentPrice,
                         Confidence, Status, Reason, LastAdvice, CreatedAt, ActivatedAt, UpdatedAt
                  FROM dbo.AdvisorFollow WHERE UserId = @user" + (includeClosed == true ? "" : " AND Status IN (" + OpenStatuses + ")") +
                " ORDER BY CreatedAt DESC, Id DESC", ("@user", Sessions.User(context).UserId));
            var t = new TableAnswer()
                .Column("Id", "Int64").Column("StockId", "Int32").Column("StockName", "String").Column("TradingMode", "String")
                .Column("EntryLow", "Decimal").Column("EntryHigh", "Decimal").Column("EntryPrice", "Decimal").Column("StopLoss", "Decimal")
                .Column("Target1", "Decimal").Column("Target2", "Decimal").Column("CurrentPrice", "Decimal").Column("Confidence", "Int32")
                .Column("Status", "String").Column("Reason", "String").Column("LastAdvice", "String")
                .Column("CreatedAt", "DateTime").Column("ActivatedAt", "DateTime").Column("UpdatedAt", "DateTime");
            foreach (var r in rows)
                t.Row(Db.Long(r["Id"]), Convert.ToInt32(r["StockId"]), r["StockName"], r["TradingMode"], Db.Dec(r["EntryLow"]), Db.Dec(r["EntryHigh"]),
                    Db.Dec(r["EntryPrice"]), Db.Dec(r["StopLoss"]), Db.Dec(r["Target1"]), Db.Dec(r["Target2"]), Db.Dec(r["CurrentPrice"]),
                    Convert.ToInt32(r["Confidence"]), r["Status"], r["Reason"], r["LastAdvice"], Db.Date(r["CreatedAt"]), Db.Date(r["ActivatedAt"]), Db.Date(r["UpdatedAt"]));
            return t.ToResult();
        });

        // Moves this account's open follows on with each stock's latest LAST:
        // waiting → مفعلة once LAST is inside the entry zone (entry price = LAST), ملغاة if LAST falls to the stop first;
        // entered → ضرب الوقف at or under the stop, تحقق الهدف الثاني at or over target 2, تحقق الهدف الأول at or over target 1.
        app.MapPost("/api/advisor/update-statuses", async (HttpContext context) =>
        {
            var live = (await ReadLiveAsync()).ToDictionary(l => l.Id);
            var follows = await Db.QueryAsync("SELECT Id, StockId, EntryLow, EntryHigh, StopLoss, Target1, Target2, Status FROM dbo.AdvisorFollow WHERE UserId = @user AND Status IN (" + OpenStatuses + ")",
                ("@user", Sessions.User(context).UserId));
            var now = DateTime.Now;
            foreach (var f in follows)
            {
                if (!live.TryGetValue(Convert.ToString(f["StockId"])!, out var stock)) continue;
                decimal last = stock.Bar.Close;
                string status = Convert.ToString(f["Status"])!;
                bool entered = status != Waiting;
                if (!entered && last >= Db.Dec(f["EntryLow"]) && last <= Db.Dec(f["EntryHigh"])) { status = Active; entered = true; }
                else if (!entered && last <= Db.Dec(f["StopLoss"])) status = Cancelled;
                if (entered)
                    status = last <= Db.Dec(f["StopLoss"]) ? Stopped : last >= Db.Dec(f["Target2"]) ? Target2Hit : last >= Db.Dec(f["Target1"]) ? Target1Hit : status;
                await Db.ExecuteAsync(
                    @"UPDATE dbo.AdvisorFollow SET CurrentPrice = @last, UpdatedAt = @now, Status = @status,
                          EntryPrice = CASE WHEN EntryPrice IS NULL AND @entered = 1 THEN @last ELSE EntryPrice END,
                          ActivatedAt = CASE WHEN ActivatedAt IS NULL AND @entered = 1 THEN @now ELSE ActivatedAt END
                      WHERE Id = @id",
                    ("@last", last), ("@now", now), ("@status", status), ("@entered", entered ? 1 : 0), ("@id", Db.Long(f["Id"])));
            }
            return Results.Ok(new { success = true });
        });

        // Admin only: stores the day's recommendation of a stock (type يومية) once per day, at the price sent.
        app.MapPost("/api/admin/recommendations/cache", async (HttpContext context, CacheRequest request) =>
        {
            if (Sessions.User(context).UserAcc != 3)
                return Results.Json(new { message = "العملية متاحة للمدير فقط." }, statusCode: StatusCodes.Status403Forbidden);
            if (string.IsNullOrWhiteSpace(request.Symbol) || request.BuyPrice <= 0)
                return Results.Json(new { title = "الرمز أو السعر غير صالح." }, statusCode: StatusCodes.Status400BadRequest);
            int stored = await Db.ExecuteAsync(
                @"IF NOT EXISTS (SELECT 1 FROM RecommendationCache WHERE StockName = @StockName AND Type = @Type AND CAST(CreatedAt AS DATE) = CAST(@Now AS DATE))
                  BEGIN
                      INSERT INTO RecommendationCache (Type, StockName, Price, CreatedAt) VALUES (@Type, @StockName, @Price, @Now)
                  END",
                ("@Type", "يومية"), ("@StockName", request.Symbol.Trim()), ("@Price", request.BuyPrice), ("@Now", DateTime.Now));
            return Results.Ok(new { success = true, stored = stored > 0 });
        });
    }

    /// <summary>ID, History_date, OPEN_Price, HIGH, LOW, LAST, Volume: the last <paramref name="bars"/> closed candles of the chosen stocks.</summary>
    static TableAnswer Candles(Dictionary<string, List<Bar>> history, Func<string, bool> take, int bars)
    {
        var t = new TableAnswer().Column("ID", "String").Column("History_date", "DateTime").Column("OPEN_Price", "Decimal")
            .Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("LAST", "Decimal").Column("Volume", "Int64");
        foreach (var (id, candles) in history.Where(h => take(h.Key)).OrderBy(h => h.Key, StringComparer.Ordinal))
            foreach (var b in candles.TakeLast(bars))
                t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
        return t;
    }

    /// <summary>Signed money flow of a candle: close location ((C−L)−(H−C))/(H−L) × VOLUME × typical price.</summary>
    static decimal Flow(Bar b) => b.High == b.Low ? 0 : ((b.Close - b.Low) - (b.High - b.Close)) / (b.High - b.Low) * b.Volume * ((b.High + b.Low + b.Close) / 3m);
}
