// Stand-in for the real back end: the user's saved stocks (api/favorites), the stock list of the add
// dialog (api/select-stock/symbols) and the smart portfolio (api/smart-portfolio/{state, command, quotes}).
// The smart portfolio stores each command in dbo.SmartPortfolioCommand and answers the state by replaying them.
using System.Security.Cryptography;

namespace MarketServer.Routes;

internal static class PortfolioRoutes
{
    internal sealed record FavoriteRequest(string? Symbol, string? Name);
    internal sealed record Command(Guid Id, Guid OperationId, string? Revision, string? Action, string? Symbol, int Quantity, decimal Price, decimal Capital, DateTime Date);
    internal sealed class Lot { public Guid TransactionId { get; set; } public string Symbol { get; set; } = ""; public int Quantity { get; set; } public int RemainingQuantity { get; set; } public decimal PurchasePrice { get; set; } public DateTime PurchaseDate { get; set; } }
    internal sealed class Sale { public Guid TradeId { get; set; } public string Symbol { get; set; } = ""; public int Quantity { get; set; } public decimal BuyPrice { get; set; } public decimal SellPrice { get; set; } public DateTime BuyDate { get; set; } public DateTime SellDate { get; set; } }
    internal sealed class State { public string Revision { get; set; } = "0"; public decimal? Capital { get; set; } public List<Lot> Positions { get; } = new(); public List<Sale> Sales { get; } = new(); }

    public static void Map(WebApplication app)
    {
        // The stocks the add dialog offers: the latest live row per ID.
        app.MapGet("/api/select-stock/symbols", async () =>
        {
            var table = new TableAnswer().Column("ID", "String").Column("NAME", "String");
            foreach (var stock in await MarketRoutes.ReadLiveAsync()) table.Row(stock.Id, stock.Name);
            return table.ToResult();
        });

        // The user's saved stocks, each with the market watch readings of its symbol (blank when it has no live row).
        app.MapGet("/api/favorites", async (HttpContext context) =>
        {
            var rows = await Db.QueryAsync("SELECT Symbol, Name FROM dbo.UserPortfolio WHERE UserId = @user ORDER BY AddedAt",
                ("@user", Sessions.User(context).UserId));
            var watch = MarketRoutes.Watch(await MarketRoutes.ReadLiveAsync(), await MarketRoutes.ReadHistoryAsync());
            var readings = new (string Column, string Source)[]
            {
                ("DailyLiquidity", "سيولة يومية"), ("WeeklyLiquidity", "سيولة أسبوعية"), ("MonthlyLiquidity", "سيولة شهرية"),
                ("LiquidityStrength", "مخطط السيولة%"), ("StopLoss", "ايقاف الخسارة"), ("Advice", "النصيحة"), ("ArrowCase", "حالة السهم"),
                ("StrongResistance", "مقاومة قوية"), ("MACD", "MACD"), ("RSI", "RSI"), ("SuperTrend", "الاتجاه"), ("VWAP", "VWAP"), ("WilliamsR", "Williams %R"),
            };
            var table = new TableAnswer().Column("Symbol", "String").Column("Name", "String");
            foreach (var r in readings) table.Column(r.Column, "String");
            foreach (var row in rows)
            {
                string symbol = Convert.ToString(row["Symbol"])!;
                var live = watch.rows.FirstOrDefault(w => Convert.ToString(w[0]) == symbol);
                table.Row(new object?[] { symbol, Convert.ToString(row["Name"]) ?? "" }
                    .Concat(readings.Select(r => live is null ? "" : Convert.ToString(live[watch.columns.FindIndex(c => c.Name == r.Source)], System.Globalization.CultureInfo.InvariantCulture) ?? ""))
                    .ToArray());
            }
            return table.ToResult();
        });

        app.MapPost("/api/favorites", async (HttpContext context, FavoriteRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Symbol)) return Results.Json(new { message = "رمز السهم مطلوب." }, statusCode: 400);
            var user = Sessions.User(context).UserId;
            if ((await Db.QueryAsync("SELECT Symbol FROM dbo.UserPortfolio WHERE UserId = @user AND Symbol = @symbol", ("@user", user), ("@symbol", request.Symbol.Trim()))).Count == 0)
                await Db.ExecuteAsync("INSERT INTO dbo.UserPortfolio (UserId, Symbol, Name, AddedAt) VALUES (@user, @symbol, @name, @now)",
                    ("@user", user), ("@symbol", request.Symbol.Trim()), ("@name", request.Name), ("@now", DateTime.Now));
            return Results.Ok(new { success = true });
        });

        app.MapDelete("/api/favorites/{symbol}", async (HttpContext context, string symbol) =>
        {
            int removed = await Db.ExecuteAsync("DELETE FROM dbo.UserPortfolio WHERE UserId = @user AND Symbol = @symbol",
                ("@user", Sessions.User(context).UserId), ("@symbol", symbol));
            return removed == 0 ? Results.Json(new { message = "السهم غير موجود في محفظتك." }, statusCode: 404) : Results.Ok(new { success = true });
        });

        // Latest live row per ID with its best bid and offer; BookIncomplete when any of the four is missing.
        app.MapGet("/api/smart-portfolio/quotes", async () =>
        {
            var rows = await Db.QueryAsync("SELECT ID, NAME, LAST, BID_PRICE, BID_QTY, OFFER_PRICE, OFFER_QTY, go1m_1 FROM dbo.DailyPrice");
            var table = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("LAST", "Decimal")
                .Column("BID_PRICE", "Decimal").Column("BID_QTY", "Int64").Column("OFFER_PRICE", "Decimal").Column("OFFER_QTY", "Int64").Column("BookIncomplete", "Boolean");
            foreach (var r in rows.GroupBy(r => Convert.ToString(r["ID"])!.Trim()).Select(g => g.OrderBy(r => Db.Date(r["go1m_1"])).Last()).OrderBy(r => Convert.ToString(r["ID"]), StringComparer.Ordinal))
                table.Row(Convert.ToString(r["ID"])!.Trim(), Convert.ToString(r["NAME"]) ?? "", Db.Dec(r["LAST"]), Db.Dec(r["BID_PRICE"]), Db.Long(r["BID_QTY"]),
                    Db.Dec(r["OFFER_PRICE"]), Db.Long(r["OFFER_QTY"]), new[] { "BID_PRICE", "BID_QTY", "OFFER_PRICE", "OFFER_QTY" }.Any(c => r[c] is null));
            return table.ToResult();
        });

        app.MapGet("/api/smart-portfolio/state", async (HttpContext context) => { return Results.Ok(await ReplayAsync(Sessions.User(context).UserId)); });

        // A command already stored (same OperationId) is answered as replayed; one made against another revision
        // is refused (409); one the replayed state cannot take is refused (400); otherwise it is stored.
        app.MapPost("/api/smart-portfolio/command", async (HttpContext context, Command command) =>
        {
            var user = Sessions.User(context).UserId;
            if ((await Db.QueryAsync("SELECT Seq FROM dbo.SmartPortfolioCommand WHERE OperationId = @op AND UserId = @user", ("@op", command.OperationId), ("@user", user))).Count > 0)
                return Results.Ok(new { success = true, replayed = true });
            var state = await ReplayAsync(user);
            if (command.Revision != state.Revision)
                return Results.Json(new { message = "تغيرت المحفظة منذ آخر تحديث؛ حدّث ثم أعد المحاولة." }, statusCode: 409);
            string? error = Apply(state, command);
            if (error != null) return Results.Json(new { message = error }, statusCode: 400);
            await Db.ExecuteAsync(@"INSERT INTO dbo.SmartPortfolioCommand (OperationId, UserId, [Action], TargetId, Symbol, Quantity, Price, Capital, [Date], CreatedAt)
                VALUES (@op, @user, @action, @target, @symbol, @qty, @price, @capital, @date, @now)",
                ("@op", command.OperationId), ("@user", user), ("@action", command.Action), ("@target", command.Id == Guid.Empty ? null : command.Id),
                ("@symbol", command.Symbol), ("@qty", command.Quantity), ("@price", command.Price), ("@capital", command.Capital), ("@date", command.Date), ("@now", DateTime.Now));
            return Results.Ok(new { success = true, replayed = false });
        });
    }

    /// <summary>The state after the user's stored commands in order; Revision is their count.</summary>
    static async Task<State> ReplayAsync(Guid user)
    {
        var rows = await Db.QueryAsync("SELECT OperationId, [Action], TargetId, Symbol, Quantity, Price, Capital, [Date] FROM dbo.SmartPortfolioCommand WHERE UserId = @user ORDER BY Seq", ("@user", user));
        var state = new State();
        foreach (var r in rows)
            Apply(state, new Command(r["TargetId"] is null ? Guid.Empty : Db.Id(r["TargetId"]), Db.Id(r["OperationId"]), null, Convert.ToString(r["Action"]),
                Convert.ToString(r["Symbol"]), Convert.ToInt32(r["Quantity"]), Db.Dec(r["Price"])!.Value, Db.Dec(r["Capital"])!.Value, Db.Date(r["Date"])!.Value));
        state.Revision = rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return state;
    }

    /// <summary>Applies one command; answers the reason it cannot apply, or null.</summary>
    static string? Apply(State state, Command c)
    {
        string symbol = (c.Symbol ?? "").Trim();
        Lot? lot = state.Positions.FirstOrDefault(p => p.TransactionId == c.Id);
        switch (c.Action)
        {
            case "capital":
                if (c.Capital < 0) return "رأس المال لا يكون سالبًا.";
                state.Capital = c.Capital;
                return null;
            case "buy":
                if (symbol.Length == 0 || c.Quantity < 1 || c.Price <= 0) return "السهم والكمية والسعر مطلوبة.";
                state.Positions.Add(new Lot { TransactionId = c.OperationId, Symbol = symbol, Quantity = c.Quantity, RemainingQuantity = c.Quantity, PurchasePrice = c.Price, PurchaseDate = c.Date });
                return null;
            case "sell":
                // first in, first out: the oldest lots of the symbol give their shares first
                var lots = state.Positions.Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase) && p.RemainingQuantity > 0)
                    .OrderBy(p => p.PurchaseDate).ThenBy(p => p.TransactionId).ToList();
                if (c.Quantity < 1 || c.Price <= 0 || lots.Sum(p => (long)p.RemainingQuantity) < c.Quantity) return "الكمية المطلوبة أكبر من الكمية المتاحة للبيع.";
                int remaining = c.Quantity;
                foreach (var from in lots.TakeWhile(_ => remaining > 0))
                {
                    int used = Math.Min(remaining, from.RemainingQuantity);
                    from.RemainingQuantity -= used;
                    remaining -= used;
                    state.Sales.Add(new Sale { TradeId = SaleId(c.OperationId, from.TransactionId), Symbol = from.Symbol, Quantity = used, BuyPrice = from.PurchasePrice, SellPrice = c.Price, BuyDate = from.PurchaseDate, SellDate = c.Date });
                }
                return null;
            case "edit-lot":
                if (lot is null) return "دفعة الشراء غير موجودة.";
                if (lot.Quantity != lot.RemainingQuantity) return "لا يمكن تعديل دفعة بيع منها جزء.";
                if (c.Quantity < 1 || c.Price <= 0) return "الكمية والسعر يجب أن يكونا أكبر من صفر.";
                lot.Quantity = lot.RemainingQuantity = c.Quantity;
                lot.PurchasePrice = c.Price;
                return null;
            case "delete-lot":
                if (lot is null) return "دفعة الشراء غير موجودة.";
                if (lot.Quantity != lot.RemainingQuantity) return "لا يمكن حذف دفعة بيع منها جزء.";
                state.Positions.Remove(lot);
                return null;
            case "delete-sale":
                return state.Sales.RemoveAll(s => s.TradeId == c.Id) == 0 ? "سجل البيع غير موجود." : null;
            default:
                return "عملية غير معروفة.";
        }
    }

    /// <summary>The id of the sale row that a sell command takes from one lot (the same on every replay).</summary>
    static Guid SaleId(Guid operation, Guid lot)
    {
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(operation.ToByteArray().Concat(lot.ToByteArray()).ToArray()));
    }
}
