/*
 * Holds three decimal band series; each list starts empty, so callers can add values without null
 * checks.
 */
using System.Collections.Generic;

public class BollingerBandsResult
{
    public List<decimal> UpperBand { get; set; } = new List<decimal>();
    public List<decimal> LowerBand { get; set; } = new List<decimal>();
    public List<decimal> MiddleBand { get; set; } = new List<decimal>();
}
