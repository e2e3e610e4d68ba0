/*
 * Finds price-and-flow swing waves in one day's timestamped samples and turns the latest bottom
 * wave into an ATR-based trade plan shown on the form. Analyze cleans and orders the samples and
 * candles, then runs one pass in time order. As bars complete it updates a Williams reading, and
 * it records each confirmed reversal as a wave. BuildPlan and LiveWilliams read only the Result it
 * returns. RenderTargets shows the plan and sounds an alert only when the plan's state text
 * changes.
 */
using System.Data;
using System.Globalization;
using System.Media;

namespace MarketExplorerWinForms;
public sealed partial class LiquidityWave15Form : Form
{
    /// <summary>
    /// Fraction of price a move or retracement must reach to count; at 100 that is 0.35.
    /// </summary>
    private static readonly decimal Move = 0.0035m;
    /// <summary>
    /// Share of the flow change since the prior pivot that flow must give back to confirm a
    /// reversal.
    /// </summary>
    private static readonly decimal FlowRetracement = 0.15m;

    /// <summary>
    /// Samples sharing a timestamp collapse to the one with the highest Id, and candles sharing a
    /// start keep the first, so each instant appears once.
    /// </summary>
    private static Result Analyze( DataTable samples, DataTable candles, string symbol, DateTime day, DateTime now, CancellationToken token )
    {
        var all = samples.AsEnumerable().Where( r => !r.IsNull( "ObservedAt" ) && !r.IsNull( "Price" ) && !r.IsNull( "Daily" ) )
            .Select( r => new Sample( Convert.ToDateTime( r["ObservedAt"], CultureInfo.InvariantCulture ), Convert.ToInt64( r["SampleId"], CultureInfo.InvariantCulture ),
                Convert.ToDecimal( r["Price"], CultureInfo.InvariantCulture ), Convert.ToDecimal( r["Daily"], CultureInfo.InvariantCulture ), ReadTradeCount( r ) ) )
            .Where( s => s.At.Date == day.Date ).OrderBy( s => s.At ).ThenBy( s => s.Id ).GroupBy( s => s.At ).Select( g => g.Last() ).ToArray();
        var bars = candles.AsEnumerable().Where( r => Convert.ToString( r["Symbol"] )?.Trim() == symbol && !r.IsNull( "CandleStart" ) && !r.IsNull( "Open" ) && !r.IsNull( "High" ) && !r.IsNull( "Low" ) && !r.IsNull( "Close" ) )
            .Select( r => new Bar( Convert.ToDateTime( r["CandleStart"], CultureInfo.InvariantCulture ), Convert.ToDecimal( r["Open"], CultureInfo.InvariantCulture ), Convert.ToDecimal( r["High"], CultureInfo.InvariantCulture ), Convert.ToDecimal( r["Low"], CultureInfo.InvariantCulture ), Convert.ToDecimal( r["Close"], CultureInfo.InvariantCulture ) ) )
            .Where( b => b.Start.Date == day.Date ).OrderBy( b => b.Start ).GroupBy( b => b.Start ).Select( g => g.First() ).ToArray();
        // state is 0 before a direction is set, then +1 while tracking a rise and -1 while
        // tracking a fall; pending holds indexes of waves still being watched for expiry.
        var waves = new List<Wave>(); var pending = new List<int>(); var barIndex = 0; var state = 0; Sample? extreme = null, previous = null;
        decimal? previousWilliams = null, latestWilliams = null;
        // Only bars whose End has passed are used, so latestWilliams never reads an unfinished
        // candle.
        void Advance( DateTime until ) { while ( barIndex < bars.Length && bars[barIndex].End <= until ) latestWilliams = Williams( bars, barIndex++ ); }
        foreach ( var s in all )
        {
            token.ThrowIfCancellationRequested();
            Advance( s.At );
            // Runs backwards so RemoveAt does not shift indexes still to be visited.
            for ( var p = pending.Count - 1; p >= 0; p-- )
            {
                var index = pending[p]; var w = waves[index];
                // A wave stays pending only while price has not gone past its extreme and no more
                // than 30 minutes have passed since it was observed.
                if ( !( w.Profit ? s.Price > w.Extreme.Price : s.Price < w.Extreme.Price ) && s.At <= w.Observed.At.AddMinutes( 30 ) ) continue;
                waves[index] = w with { Expired = true }; pending.RemoveAt( p );
            }
            if ( previous is null ) { previous = extreme = s; continue; }
            if ( state == 0 )
            {
                // A direction starts only on a step of at least Move with flow moving the same
                // way: from 100 to 100.40 with rising flow sets state to +1.
                if ( Math.Abs( s.Price - previous.Price ) < previous.Price * Move || Math.Sign( s.Price - previous.Price ) != Math.Sign( s.Flow - previous.Flow ) ) continue;
                state = Math.Sign( s.Price - previous.Price ); extreme = s; continue;
            }
            // At an equal price, the extreme still moves if flow went further in the tracked
            // direction.
            if ( state * ( s.Price - extreme.Price ) >= 0 ) { if ( state * ( s.Price - extreme.Price ) > 0 || state * ( s.Flow - extreme.Flow ) > 0 ) extreme = s; continue; }
            var retracement = state * ( extreme.Price - s.Price ); var flowRetrace = state * ( extreme.Flow - s.Flow ); var prior = Math.Abs( extreme.Flow - previous.Flow );
            // With extreme 200, previous flow 1000 and extreme flow 1400, a reversal needs price
            // back at least 0.70 and flow back at least 60.
            if ( retracement < extreme.Price * Move || flowRetrace <= 0 || flowRetrace < prior * FlowRetracement ) continue;
            // A new wave ends the watch on all older pending waves, so at most one wave is pending
            // at a time.
            foreach ( var oldIndex in pending ) waves[oldIndex] = waves[oldIndex] with { Expired = true }; pending.Clear();
            // Profit is true when an up leg ends at a top; the wave stores the pivot, the
            // confirming sample and the Williams value at that moment.
            waves.Add( new Wave( state > 0, extreme, s, null, null, false, latestWilliams ) ); pending.Add( waves.Count - 1 );
            state = -state; previous = extreme; extreme = s;
        }
        // For today this stops at now; for a past day it takes every bar up to the last tick of
        // that day.
        Advance( day == now.Date ? now : day.AddDays( 1 ).AddTicks( -1 ) );
        foreach ( var index in pending.ToArray() ) { var wave = waves[index]; if ( now > wave.Observed.At.AddMinutes( 30 ) ) waves[index] = wave with { Expired = true }; }
        // For today, unfinished candles are left out of the high and low range.
        var visible = bars.Where( b => !day.Date.Equals( now.Date ) || b.End <= now ).ToArray();
        var max = visible.Select( b => (decimal?)b.High ).Concat( all.Select( sample => (decimal?)sample.Price ) ).Max();
        var min = visible.Select( b => (decimal?)b.Low ).Concat( all.Select( sample => (decimal?)sample.Price ) ).Min();
        var result = new Result( bars, waves.ToArray(), all.TakeLast( 40 ).ToArray(), latestWilliams, max, min, all );
        return result;
    }
    /// <summary>
    /// Builds a 14-point Williams %R: 13 finished bars plus the current quarter hour's samples as
    /// the 14th. A last sample at 10:37 makes the bucket start 10:30.
    /// </summary>
    private static decimal? LiveWilliams( Result result )
    {
        if ( result.LastSample is not { } last ) return null;
        var start = last.At.Date.AddMinutes( (int)last.At.TimeOfDay.TotalMinutes / 15 * 15 );
        var bars = result.Bars.Where( b => b.End <= start ).TakeLast( 13 ).ToArray();
        var samples = result.AllReadings.Where( x => x.At >= start && x.At <= last.At ).ToArray();
        if ( bars.Length < 13 || samples.Length == 0 ) return null;
        var high = Math.Max( bars.Max( b => b.High ), samples.Max( x => x.Price ) ); var low = Math.Min( bars.Min( b => b.Low ), samples.Min( x => x.Price ) );
        // Result runs from 0 at the range high to -100 at the low; a flat range gives null.
        return high == low ? null : -100 * ( high - last.Price ) / ( high - low );
    }
    private static TradePlan? BuildPlan( Result result, Wave? chosen = null )
    {
        // By default it plans from the latest bottom wave; a top wave passed in gives no plan.
        var wave = chosen ?? result.Waves.LastOrDefault( w => !w.Profit ); if ( wave is null || wave.Profit ) return null;
        var entry = wave.Observed; var bars = result.Bars.Where( b => b.End <= entry.At ).TakeLast( 15 ).ToArray();
        if ( bars.Length < 15 ) return null;
        // Fifteen bars give fourteen true ranges, each measured against the previous bar's close,
        // because bars[i] is one bar behind b.
        var atr = bars.Skip( 1 ).Select( ( b, i ) => Math.Max( b.High - b.Low, Math.Max( Math.Abs( b.High - bars[i].Close ), Math.Abs( b.Low - bars[i].Close ) ) ) ).Average();
        if ( atr <= 0 ) return null;
        // Entry 50 with ATR 0.5 gives targets 50.5 and 51 and a stop at 49.5, floored at zero.
        var first = entry.Price + atr; var second = entry.Price + 2 * atr; var stop = Math.Max( 0, entry.Price - atr );
        var opposite = result.Waves.FirstOrDefault( w => w.Profit && w.Observed.At > entry.At );
        DateTime? hit1 = null, hit2 = null, hitStop = null;
        // Tracking stops at the first top wave seen after the entry.
        foreach ( var s in result.AllReadings.Where( x => x.At > entry.At && (opposite is null || x.At <= opposite.Observed.At) ) )
        {
            // The stop is checked first, so a sample at or below it ends tracking before any
            // target in that sample counts.
            if ( s.Price <= stop ) { hitStop = s.At; break; }
            if ( s.Price >= first && hit1 is null ) hit1 = s.At;
            if ( s.Price >= second ) { hit2 = s.At; break; }
        }
        var ended = opposite is not null || wave.Expired; var last = result.LastSample;
        // Near means price sits below the next unmet target by no more than a fifth of ATR: 0.1
        // when ATR is 0.5.
        var near = !ended && hit2 is null && hitStop is null && last is not null && ( hit1 is null ? first : second ) - last.Price <= atr * .2m && last.Price < ( hit1 is null ? first : second );
        return new( entry, atr, first, second, stop, hit1 is not null, hit2 is not null, hitStop is not null, ended, near, hit1, hit2, hitStop );
    }
    /// <summary>
    /// Order of precedence: both targets, then stop, then ended, then near, then the first target
    /// alone.
    /// </summary>
    private static string PlanState( TradePlan p ) => p.Hit2 ? "تحقق الهدفان" : p.Stopped ? p.Hit1 ? "هدف 1 ثم حماية" : "بلغ الحماية" : p.Ended ? p.Hit1 ? "هدف 1 ثم انتهت المتابعة" : "انتهت المتابعة" : p.Near ? "اقتراب من الهدف" : p.Hit1 ? "تحقق هدف 1" : "قيد المتابعة";

    private void RenderTargets( DateTime day, DateTime now, Result result )
    {
        var latest = result.LastSample; var plan = BuildPlan( result );
        targets.Text = "خطة المضاربة | ATR 15 دقيقة\nبانتظار موجة ارتداد وبيانات كافية";
        // The default text stays unless the day is today, the last sample is at most 90 seconds
        // old and a plan exists.
        if ( latest is null || day != now.Date || now - latest.At > TimeSpan.FromSeconds( 90 ) || plan is null ) return;
        targets.Text = $"خطة المضاربة | {plan.Entry.At:HH:mm:ss} | {PlanState( plan )}\nسعر الإشارة: {plan.Entry.Price:0.00} | ATR: {plan.Atr:0.00}\nهدف 1: {plan.First:0.00} {( plan.Hit1 ? "✓" : "" )} | هدف 2: {plan.Second:0.00} {( plan.Hit2 ? "✓" : "" )}\nحماية: {plan.Stop:0.00} | مستويات ثابتة";
        // The key joins symbol, day, entry and state, so the sound plays once per state change and
        // not on every refresh.
        var notice = $"{symbol}/{day:yyyyMMdd}/{plan.Entry.Id}/{PlanState( plan )}";
        if ( notice != lastPlanNotice && sound.Checked && !pause.Checked && ( plan.Near || plan.Hit1 || plan.Hit2 || plan.Stopped ) && !plan.Ended ) SystemSounds.Exclamation.Play();
        lastPlanNotice = notice;
    }
    /// <summary>
    /// Needs 14 bars ending at index; the range end is exclusive, so index + 1 includes the bar
    /// itself.
    /// </summary>
    private static decimal? Williams( Bar[] bars, int index ) { if ( index < 13 ) return null; var w = bars[(index - 13)..(index + 1)]; decimal high = w.Max( b => b.High ), low = w.Min( b => b.Low ); return high == low ? null : -100 * ( high - bars[index].Close ) / ( high - low ); }
    /// <summary>
    /// sections alternates title and body text; each title is set in bold aquamarine and each body
    /// in the normal font.
    /// </summary>
    private static void AddHelpTab( TabControl tabs, string title, string[] sections ) { var tab = new TabPage( title ) { BackColor = Color.FromArgb( 27, 37, 51 ) }; var box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = tab.BackColor, ForeColor = Color.WhiteSmoke, RightToLeft = RightToLeft.Yes, Font = new Font( "Segoe UI", 12F ), DetectUrls = false }; using ( var bold = new Font( box.Font, FontStyle.Bold ) ) { for ( var i = 0; i < sections.Length; i += 2 ) { box.SelectionStart = box.TextLength; box.SelectionColor = Color.MediumAquamarine; box.SelectionFont = bold; box.AppendText( sections[i] + "\n" ); box.SelectionColor = Color.WhiteSmoke; box.SelectionFont = box.Font; box.AppendText( sections[i + 1] + "\n\n" ); } box.Select( 0, 0 ); tab.Controls.Add( box ); tabs.TabPages.Add( tab ); } }

    private sealed record MarketReading( decimal? Close, decimal? High, decimal? Low, decimal? Trades );

    private sealed partial record Sample( DateTime At, long Id, decimal Price, decimal Flow, decimal? Trades = null );
}
