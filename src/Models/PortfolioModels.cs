/*
 * Plain data holders for portfolio lots, closed trades and named presets. Only TradeLogEntry
 * computes anything: its profit.
 */
using System;

namespace MarketExplorerWinForms.Models;

public class StockTransaction
{
    public string Symbol { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Starts at the default 0, not at Quantity. Whoever creates the lot must set it.
    /// </summary>
    public int RemainingQuantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public DateTime PurchaseDate { get; set; }
}

public class TradeLogEntry
{
    public string Symbol { get; set; }
    public int Quantity { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal SellPrice { get; set; }
    public DateTime BuyDate { get; set; }
    public DateTime SellDate { get; set; }

    /// <summary>
    /// Gross result, with no fees. Buying 100 at 10.50 and selling at 12.00 gives 150.00. A sale
    /// below the buy price gives a negative value.
    /// </summary>
    public decimal Profit => (SellPrice - BuyPrice) * Quantity;
}

public class PresetItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
