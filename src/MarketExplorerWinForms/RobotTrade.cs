/*
 * Record of one robot trade; the entry date defaults to the local creation time and the status
 * defaults to a fixed Arabic text.
 */
using System;

public class RobotTrade
{
    public string Symbol { get; set; }
    public string StockName { get; set; }
    public double EntryPrice { get; set; }
    public DateTime EntryDate { get; set; } = DateTime.Now;
    public string Status { get; set; } = "جارية";
}
