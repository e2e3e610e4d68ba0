/*
 * Finds symbols whose latest close sits just above their daily VWAP while the weekly VWAP trend is
 * rising, and returns them as a table with the scan date. ScanVwapPicks loads every symbol's daily
 * bars in one query ordered by symbol and date, groups them per symbol, normalizes them, then runs
 * each group through the weekly and daily checks. The nested classes hold chart bars, marks,
 * loaded data, symbol choices, structure levels, breaks, swing points and a disposable history
 * cache, plus a canvas control kept in left-to-right layout.
 */
using System;
using System.Data;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using MarketExplorer;
using static MarketExplorerWinForms.SmartVwapEngine;
using static System.Linq.Enumerable;

namespace MarketExplorerWinForms;

public partial class StockChartUI : Form
{
    /// <summary>Returns eligible VWAP picks and the latest completed bar date.</summary>
    private static (DataTable Table, DateTime? AsOfDate) ScanVwapPicks()
    {
        var table = new DataTable();
        foreach (var column in new[] { "الرمز", "الشركة", "سبب الترشيح" })
            table.Columns.Add(column);
        foreach (var column in new[] { "الإغلاق", "الفيواب اليومي", "البعد %" })
            table.Columns.Add(column, typeof(double));
        using var connection = Database.GetConnection();
        using var command = new SqlCommand(
            @"SELECT h.ID, d.NAME, h.History_date AS [Date],
                h.OPEN_Price AS [Open], h.HIGH AS [High], h.LOW AS [Low], h.LAST AS [Close], h.VOLUME AS [Volume]
                FROM dbo.DailyPrice_History h JOIN dbo.DailyPrice d ON d.ID=h.ID
                WHERE d.ID <> N'9999' AND h.History_date < @tomorrow ORDER BY h.ID,h.History_date",
            connection);
        // The cutoff is the start of the day after today, taken three hours ahead of UTC; at 22:30
        // UTC that clock reads 01:30 the next day, so rows up to and including that day pass.
        command.Parameters.Add("@tomorrow", SqlDbType.Date).Value = DateTime.UtcNow.AddHours(3).Date.AddDays(1);
        command.CommandTimeout = 60;
        connection.Open();
        using var raw = new DataTable();
        using (var reader = command.ExecuteReader()) raw.Load(reader);
        var all = raw.AsEnumerable()
            .GroupBy(r => Convert.ToString(r["ID"])!.Trim())
            .Select(g => (Symbol: g.Key, Name: Convert.ToString(g.First()["NAME"])!,
                Bars: Normalize(g.CopyToDataTable(), out _)))
            .Where(x => x.Bars.Count > 0)
            .ToList();
        // A symbol with no bar on the current scan date is withheld from real-time
        // recommendations. This keeps inactive/suspended listings out of today's
        // buy-recommendation list.
        var scanDate = all.Select(x => new DateTime?(x.Bars.Last().Date.Date)).Max();

        foreach (var item in all)
        {
            var b = item.Bars; if (b.Count < 2) continue;
            SmartVwapResult SmartDaily(SmartVwapPeriod period) =>
                SmartVwapEngine.Calculate(AggregateSmartBars(b, period)
                    .Select(bar => new SmartVwapBar { Date = bar.Date, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume })
                    .ToArray(), period);
            var cd = b.Last().Date.Date;
            // Symbols whose last bar is not on the newest date across all symbols are skipped.
            if (scanDate.HasValue ? cd != scanDate.Value : true) continue;
            if (SmartDaily(SmartVwapPeriod.Weekly).CurrentTrend != SmartVwapTrend.Rising) continue;
            var now = SmartDaily(SmartVwapPeriod.Daily);
            // prev is the daily VWAP value at index b.Count-2, compared with the previous bar's
            // close below.
            var fair = now.CurrentValue; var prev = now.Values[b.Count - 2]; var row = b.Last();
            // The close must lie strictly between fair and 1% above it; with fair 10.00, closes
            // from 10.01 to 10.09 pass.
            if (!Finite(fair) || !Finite(prev) || fair <= 0 || row.Close <= fair || row.Close >= fair * 1.01) continue;
            bool recovery = b[b.Count - 2].Close <= prev;
            // A non-recovery pick needs today's low to touch or cross the VWAP and the VWAP to
            // have risen since the previous value.
            if (!recovery && (row.Low > fair || fair <= prev)) continue;
            // The last column is the percent distance above VWAP; a close of 10.05 over a fair
            // value of 10.00 gives 0.5.
            table.Rows.Add(item.Symbol, item.Name, recovery ? "استعادة الفيواب" : "ارتداد من الفيواب",
                row.Close, Math.Round(fair, 4), Math.Round(100 * (row.Close / fair - 1), 4));
        }
        // Only the default view is sorted, closest to VWAP first; the table's own row order stays
        // in scan order.
        table.DefaultView.Sort = "[البعد %] ASC";
        return (table, scanDate);
    }

    /// <summary>
    /// Friday and Saturday count as non-trading days.
    /// </summary>
    internal static bool IsWeekday(DateTime date) =>
        date.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday;

    private sealed class Bar
    {
        public DateTime Date;
        public double Open, High, Low, Close, Volume;
    }

    private sealed class Mark
    {
        public string Kind = null!;
        public DateTime A, B;
        public double P, Q;
        public bool Fired;
    }

    /// <summary>
    /// Double-buffered, opaque and fully user-painted, and it repaints on resize.
    /// </summary>
    private sealed class Canvas : Control
    {
        public Canvas()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            TabStop = true;
            RightToLeft = RightToLeft.No;
        }

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // Clearing the mirrored-layout style keeps drawing coordinates left-to-right even
                // inside a right-to-left form.
                p.ExStyle &= ~0x00400000; // no WS_EX_LAYOUTRTL
                p.ExStyle |= 0x00100000; // WS_EX_NOINHERITLAYOUT
                return p;
            }
        }
    }

    private sealed class Loaded
    {
        public DataTable Data = null!;
        public string Note = null!;
    }

    private sealed class SymbolChoice
    {
        public string Symbol = null!, Name = null!;
        public override string ToString() => Symbol + " — " + Name;
    }

    private sealed class StructureLevel
    {
        public int KnownAt;
        /// <summary>
        /// -1 means the level has no end index set.
        /// </summary>
        public int EndAt = -1;
        public double Low, High;
        public bool Support;
    }

    private sealed class StructureBreak
    {
        public int From, At, Direction;
        public double Price;
        public bool Change;
    }

    private sealed class SwingPoint
    {
        public int Pivot, Confirmation;
        public bool IsLow, IsEarly;
    }

    private sealed class SmartHistoryCacheV2 : IDisposable
    {
        public DataTable? Table;
        public DateTime LoadedAtUtc = DateTime.MinValue;
        public DateTime SessionDate = DateTime.MinValue;
        /// <summary>
        /// Disposing the table also clears the reference, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose() { Table?.Dispose(); Table = null; }
    }
}
