/*
 * A flat row of stock fields, some with Arabic identifiers and some with English ones. No code
 * here fills any of them or keeps any of them in step.
 */
using System.Collections.Generic;

namespace MarketExplorerWinForms.Models;

public class StockData
{
    public string رمز { get; set; }
    public string اسم_السهم { get; set; }
    public double إغلاق { get; set; }
    public double الاعلى { get; set; }
    public double MA20 { get; set; }
    public double MA50 { get; set; }
    public double VWAP { get; set; }
    public double صافي_السيولة { get; set; }
    public double التغير_نسبة { get; set; }
    public double الدعم_الاسبوعي { get; set; }
    public string Advice { get; set; }
    public string ArrowCase { get; set; }
    public string MACD { get; set; }
    public string MACD_Yesterday { get; set; }
    public string Trend { get; set; }
    public string WeeklyClose { get; set; }
    /// <summary>
    /// No default is set, so this stays null until assigned. Code that reads it should check for
    /// null.
    /// </summary>
    public List<string> IndicatorSignals { get; set; }
    public double ExpertLiquidity { get; set; }
    public double WeeklyLiquidity { get; set; }
    public double WeeklyLiquidityZone { get; set; }

    /// <summary>
    /// These three are separate properties from رمز, اسم_السهم and إغلاق. Setting one set does not
    /// change the other.
    /// </summary>
    public string Symbol { get; set; }
    public string Name { get; set; }
    public double LastPrice { get; set; }
}

internal class StockIndicatorAnalysis
{
}
