/*
 * Reads and changes a user's favourite stocks through remote API calls, each available in a
 * blocking and an async form. Every operation first passes the user id to
 * PersonalDataApi.VerifyUser. Reads fetch a table and map each row into a FavoriteStock; adds and
 * removes send one request each. The duplicate check re-downloads the whole list.
 */
using MarketExplorerWinForms.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

public static class FavoriteStockService
{
    /// <summary>
    /// Blocks the caller until the async read finishes; inside it, ConfigureAwait(false) keeps the
    /// continuation off the caller's context.
    /// </summary>
    public static List<FavoriteStock> GetFavorites(Guid userId)
        => GetFavoritesAsync(userId).GetAwaiter().GetResult();

    public static async Task<List<FavoriteStock>> GetFavoritesAsync(Guid userId)
    {
        PersonalDataApi.VerifyUser(userId);

        using DataTable table = await MarketDataApi.ReadTableAsync("api/favorites").ConfigureAwait(false);
        var list = new List<FavoriteStock>();

        // Convert.ToString turns a DBNull cell into an empty string, so every field ends up
        // non-null. A column absent from the table makes the row indexer throw.
        foreach (DataRow r in table.Rows)
        {
            list.Add(new FavoriteStock
            {
                Symbol = Convert.ToString(r["Symbol"]) ?? string.Empty,
                Name = Convert.ToString(r["Name"]) ?? string.Empty,
                DailyLiquidity = Convert.ToString(r["DailyLiquidity"]) ?? string.Empty,
                WeeklyLiquidity = Convert.ToString(r["WeeklyLiquidity"]) ?? string.Empty,
                MonthlyLiquidity = Convert.ToString(r["MonthlyLiquidity"]) ?? string.Empty,
                LiquidityStrength = Convert.ToString(r["LiquidityStrength"]) ?? string.Empty,
                StopLoss = Convert.ToString(r["StopLoss"]) ?? string.Empty,
                Advice = Convert.ToString(r["Advice"]) ?? string.Empty,
                ArrowCase = Convert.ToString(r["ArrowCase"]) ?? string.Empty,
                StrongResistance = Convert.ToString(r["StrongResistance"]) ?? string.Empty,
                MACD = Convert.ToString(r["MACD"]) ?? string.Empty,
                RSI = Convert.ToString(r["RSI"]) ?? string.Empty,
                SuperTrend = Convert.ToString(r["SuperTrend"]) ?? string.Empty,
                VWAP = Convert.ToString(r["VWAP"]) ?? string.Empty,
                WilliamsR = Convert.ToString(r["WilliamsR"]) ?? string.Empty,
            });
        }
        return list;
    }

    public static bool IsAlreadyFavorite(Guid userId, string symbol)
        => IsAlreadyFavoriteAsync(userId, symbol).GetAwaiter().GetResult();

    public static async Task<bool> IsAlreadyFavoriteAsync(Guid userId, string symbol)
    {
        // Each call downloads the full list again. The symbol match is exact and case-sensitive,
        // so "abc" does not match "ABC".
        var favs = await GetFavoritesAsync(userId).ConfigureAwait(false);
        return favs.Any(f => f.Symbol == symbol);
    }

    public static void AddFavorite(Guid userId, string symbol, string name)
        => AddFavoriteAsync(userId, symbol, name).GetAwaiter().GetResult();

    /// <summary>
    /// This is not an async method, so an exception from VerifyUser is thrown at the call rather
    /// than stored in the returned task. No duplicate check is made here.
    /// </summary>
    public static Task AddFavoriteAsync(Guid userId, string symbol, string name)
    {
        PersonalDataApi.VerifyUser(userId);
        return PersonalDataApi.SendAsync(HttpMethod.Post, "api/favorites",
            new { Symbol = symbol, Name = name });
    }

    public static void RemoveFavorite(Guid userId, string symbol)
        => RemoveFavoriteAsync(userId, symbol).GetAwaiter().GetResult();

    public static Task RemoveFavoriteAsync(Guid userId, string symbol)
    {
        PersonalDataApi.VerifyUser(userId);
        // A blank symbol is rejected before any request is sent, and the exception is thrown
        // directly to the caller.
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("رمز السهم مطلوب.");
        // Escaping keeps the symbol as one path segment; for example, "A B" becomes "A%20B".
        return PersonalDataApi.SendAsync(HttpMethod.Delete,
            "api/favorites/" + Uri.EscapeDataString(symbol));
    }
}

// الموديل
public class FavoriteStock
{
    /// <summary>
    /// Every value is kept as text; empty defaults mean a new instance holds no nulls.
    /// </summary>
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public string DailyLiquidity { get; set; } = "";
    public string WeeklyLiquidity { get; set; } = "";
    public string MonthlyLiquidity { get; set; } = "";
    public string LiquidityStrength { get; set; } = "";
    public string StopLoss { get; set; } = "";
    public string Advice { get; set; } = "";
    public string ArrowCase { get; set; } = "";
    public string StrongResistance { get; set; } = "";
    public string MACD { get; set; } = "";
    public string RSI { get; set; } = "";
    public string SuperTrend { get; set; } = "";
    public string VWAP { get; set; } = "";
    public string WilliamsR { get; set; } = "";
}
