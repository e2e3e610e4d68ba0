/*
 * Holds the daily price bar used by the pattern detector, with read-only OHLC values and simple
 * shape measures. It also defines the record that returns a detected pattern's name, confirmation
 * and stop levels, entry price and entry date.
 */
using System;

namespace MarketExplorerWinForms
{
    /*--------------------------- Candle ---------------------------*/
    public sealed class Candle
    {
        public DateTime Date { get; }
        public double Open { get; }
        public double High { get; }
        public double Low { get; }
        public double Close { get; }

        public string Name { get; set; }      // اسم السهم
        public double Volume { get; set; }   // حجم اليوم نفسه
        /// <summary>
        /// NaN until assigned, so readers can tell an unset value from a real price.
        /// </summary>
        public double LastCloseNow { get; set; } = double.NaN;
        public double PrevCloseNow { get; set; } = double.NaN;

        public Candle(DateTime date, double open, double high, double low, double close)
        {
            Date = date; Open = open; High = high; Low = low; Close = close;
        }

        /// <summary>
        /// A bar whose Close equals its Open is neither bullish nor bearish.
        /// </summary>
        public bool IsBullish => Close > Open;
        public bool IsBearish => Close < Open;
        public double Body => Math.Abs(Close - Open);
        public double Range => High - Low;

        /// <summary>
        /// The body must be at most tol of the range, and a zero-range bar is never a doji.
        /// Example: open 10, close 10.05, high 10.5, low 10 gives 0.05/0.5 = 0.1, a doji at the
        /// default.
        /// </summary>
        public bool IsDoji(double tol = 0.1) => Range > 0 && Body / Range <= tol;
    }

    /*-------------------------- Detection -------------------------*/
    public sealed class DetectionResult
    {
        public string PatternName { get; }
        public double ConfirmAbove { get; }
        public double StopLoss { get; }
        public double BoughtAt { get; }
        public DateTime EntryDate { get; }
        public int PatternIndex { get; }      // index of last candle of pattern

        public DetectionResult(string name, double confirmAbove,
                               double stopLoss, double boughtAt,
                               DateTime entryDate, int patternIndex)
        {
            PatternName = name;
            ConfirmAbove = confirmAbove;
            StopLoss = stopLoss;
            BoughtAt = boughtAt;
            EntryDate = entryDate;
            PatternIndex = patternIndex;
        }
    }
}
