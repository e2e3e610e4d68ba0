/*
 * Plain container for three lists of doubles and one range value; nothing here fills or checks
 * them.
 */
using System.Collections.Generic;

public class MACDData
{
    public List<double> MACDLine { get; set; }
    public List<double> SignalLine { get; set; }
    public List<double> Histogram { get; set; }
    public double MaxMACDRange { get; set; }
}
