/*
 * Plain data holders: a closed trade whose profit is computed from its prices, and an open
 * purchase that tracks how much of it is still held.
 */
namespace MarketExplorerWinForms;

public class TradeLogEntry
{
    public Guid TradeId { get; set; }
    public string? Symbol { get; set; }
    public int Quantity { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal SellPrice { get; set; }
    public DateTime BuyDate { get; set; }
    public DateTime SellDate { get; set; }

    /// <summary>
    /// Profit is per share times quantity, e.g. buy 10, sell 12, quantity 50 gives 100; a loss
    /// comes out negative.
    /// </summary>
    public decimal Profit => (SellPrice - BuyPrice) * Quantity;
}

public class StockTransaction
{
    public Guid TransactionId { get; set; }
    public string? Symbol { get; set; }
    public int Quantity { get; set; }
    public int RemainingQuantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public DateTime PurchaseDate { get; set; }
}
