/*
 * Turns the latest price and flow readings into a live 15-minute warning panel and redraws the
 * chart and the signal-wave grid. RenderSignals scores the newest fresh reading against a
 * five-minute window and the last wave, then updates labels, gauges and a signals log. Render
 * rebuilds the day's bars, adding a forming bar for the current slot, then refills the grid and
 * restores the user's selection and scroll. Both methods share state with the rest of the form:
 * RenderSignals keeps signalSymbol, signalDay, lastState and lastSignalSample across calls to
 * decide when to clear and when to append log rows.
 */
#nullable disable
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;

namespace MarketExplorerWinForms;

public sealed partial class LiquidityWave15Form : Form
{
    /// <summary>
    /// Day whose signals the log holds; paired with signalSymbol so that changing either one clears
    /// the log.
    /// </summary>
    private DateTime signalDay;

    private void RenderSignals(DateTime day, DateTime now, Result result)
    {
        if (signalSymbol != symbol || signalDay != day)
        {
            // Clearing lastState also keeps the next log entry silent, because the sound at the
            // end needs a non-empty previous state.
            signals.Rows.Clear();
            lastState = ""; lastSignalSample = -1; signalSymbol = symbol; signalDay = day;
        }
        var recent = result.Recent;
        // A live reading is used only when there are at least three recent readings, the day is
        // today, the newest is at most 90 seconds old and monitoring is not paused; otherwise the
        // panel shows a waiting state.
        var last = recent.Length >= 3 && day == now.Date && now - recent[^1].At <= TimeSpan.FromSeconds(90) && !pause.Checked ? recent[^1] : null;
        if (last is null)
        {
            this.risk.Value = reboundBar.Value = 0;
            insight.Text = "بانتظار بيانات حديثة وكافية للتحليل";
            tiles[6].Text = "غير متاح";
            metrics.Text = "التحليل اللحظي غير متاح / متوقف"; explanation.Text = "بانتظار قراءات حديثة وكافية";
            alert.Text = pause.Checked ? "المراقبة متوقفة مؤقتاً" : "بانتظار قراءة لحظية حديثة وكافية";
            return;
        }
        // Five-minute window ending at the live reading; for example, with the last reading at
        // 10:07:00, the window keeps readings from 10:02:00 on.
        var w = recent.Where(x => last.At - x.At <= TimeSpan.FromMinutes(5)).ToArray();
        if (w.Length < 3)
        {
            insight.Text = "بانتظار ثلاث قراءات خلال خمس دقائق";
            tiles[6].Text = "انتظار"; this.risk.Value = reboundBar.Value = 0; alert.Text = "بانتظار قراءات كافية"; metrics.Text = "قراءات غير كافية"; explanation.Text = "بانتظار ثلاث قراءات خلال خمس دقائق";
            return;
        }
        var high = w.Max(x => x.Price); var low = w.Min(x => x.Price); var maxFlow = w.Max(x => x.Flow); var minFlow = w.Min(x => x.Flow);
        var drop = (high - last.Price) / high; var flowDrop = maxFlow - last.Flow;
        // The threshold depends on the sensitivity index: 0 gives 0.2%, 2 gives 0.5%, and anything
        // else 0.35%. With a high of 100 and a last price of 99.6 the drop is 0.4%, which counts
        // at index 0 or 1 but not at index 2.
        var minimumDrop = sensitivity.SelectedIndex == 0 ? .002M : sensitivity.SelectedIndex == 2 ? .005M : .0035M;
        var priceDrop = drop >= minimumDrop;
        // The flow must fall by at least 1 and at least 15% of the window's flow range: with a
        // maximum of 1000 and a minimum of 200 the bar is 120, so a last flow of 850 (a drop of
        // 150) qualifies.
        var flowDecline = flowDrop > 0 && flowDrop >= Math.Max(1M, (maxFlow - minFlow) * .15M);
        // The last three readings must fall within 120 seconds and have strictly decreasing flow.
        bool twoFalling = last.At - recent[^3].At <= TimeSpan.FromSeconds(120) && last.Flow < recent[^2].Flow && recent[^2].Flow < recent[^3].Flow;
        // Breakout needs four or more window readings and a last price below the lowest price of
        // every earlier window reading.
        bool breakout = w.Length >= 4 && last.Price < w.Take(w.Length - 1).Min(x => x.Price);
        var williams = LiveWilliams(result);
        bool williamsSpike = williams >= -20;
        bool priceWeak = drop < minimumDrop && last.Price <= recent[^2].Price;
        // The weights add up to 100, so the score ranges from 0 to 100, matching the gauge it
        // feeds.
        int risk = (williamsSpike ? 15 : 0) + (priceDrop ? 25 : 0) + (flowDecline ? 30 : 0) + (twoFalling ? 15 : 0) + (breakout ? 15 : 0);
        bool rebound = last.Price > recent[^2].Price && last.Flow > recent[^2].Flow && (last.Price - low) / low >= minimumDrop;
        bool bounce = last.Price >= recent[^2].Price && last.Flow > recent[^2].Flow;
        var w2 = result.Waves.LastOrDefault();
        // Confirmation uses the last wave only if it was confirmed no more than two minutes before
        // the live reading and the price has since moved past its observed price in the wave's
        // direction: below it for profit-taking, above it for a rebound.
        var confirmed = w2 is { ConfirmedAt: not null } && last.At >= w2.ConfirmedAt!.Value && last.At - w2.ConfirmedAt!.Value <= TimeSpan.FromMinutes(2) && (w2.Profit ? last.Price < w2.Observed.Price : last.Price > w2.Observed.Price);
        // Order sets priority: a confirmed wave wins, then the expected profit-taking case (which
        // needs risk of 45 or more), then the near-term watch, rebound, upward momentum, and
        // finally neutral.
        var msg = confirmed ? (w2!.Profit ? "جني أرباح مؤكد بالشروط" : "ارتداد مؤكد بالشروط") : (priceDrop && flowDecline && risk >= 45) ? "جني أرباح متوقع" : (williamsSpike && priceWeak && twoFalling && flowDecline) ? "ترقب جني أرباح قريب" : rebound ? "ارتداد متوقع" : bounce ? "زخم صاعد" : "مراقبة / تذبذب";
        var isRisk = msg.Contains("جني");
        var color = isRisk ? Color.Orange : msg.Contains("ارتداد") || bounce ? Color.MediumAquamarine : ForeColor;
        metrics.Text = $"قمة 5 دقائق: {high:0.00}  |  قاع: {low:0.00}  |  تراجع من القمة: {drop:P2}  |  تراجع السيولة: {flowDrop:N0}  |  درجة التحذير: {risk}/100";
        metrics.ForeColor = color;
        // Rebound strength uses weights 25, 30, 25 and 20, also capped at 100.
        var strength = (last.Price > recent[^2].Price ? 25 : 0) + (last.Flow > recent[^2].Flow ? 30 : 0) + ((last.Price - low) / low >= minimumDrop ? 25 : 0) + (last.Flow > recent[^2].Flow && recent[^2].Flow > recent[^3].Flow ? 20 : 0);
        metrics.Text += $" | قوة الارتداد: {strength}/100";
        this.risk.Value = risk;
        reboundBar.Value = strength;
        tiles[6].Text = msg;
        tiles[6].ForeColor = color;
        alert.Text = $"تنبيه 15 دقيقة | {msg}  |  {last.Price:0.00}  |  {last.At:HH:mm:ss}";
        alert.ForeColor = color;
        alert.BackColor = isRisk ? Color.FromArgb(65, 45, 28) : color == Color.MediumAquamarine ? Color.FromArgb(20, 61, 53) : BackColor;
        var conditionText = string.Join(" • ", new[] { williamsSpike ? "تشبع Williams لحظي (غير مؤكد)" : "", priceDrop ? "تراجع سعري" : "", flowDecline ? "تراجع السيولة" : "", twoFalling ? "قراءتان سلبيتان" : "", breakout ? "كسر القاع اللحظي" : "" }.Where(x => x.Length > 0));
        // Upward messages replace the list of weakness conditions with an improvement note.
        if (msg.Contains("ارتداد") || msg == "زخم صاعد") conditionText = "تحسن السعر والسيولة" + (rebound ? " من القاع اللحظي" : "");
        else if (conditionText.Length == 0) conditionText = "لا توجد شروط ضعف مجتمعة";
        explanation.Text = msg + " | " + conditionText + " | درجة شروط وليست احتمالاً إحصائياً";
        explanation.ForeColor = color;
        insight.ForeColor = color;
        insight.Text = $"التحليل اللحظي | {last.At:HH:mm:ss}\n{msg} | {conditionText}\nقمة 5د {high:0.00} | قاع 5د {low:0.00}\nاختراق القمة مع تحسن السيولة / كسر القاع: ضعف | الارتداد {(msg == "ارتداد مؤكد بالشروط" ? "مؤكد بالشروط" : "غير مؤكد")}";

        // A log row is added only when the reading is new and the message differs from the last
        // logged one, so repeated messages do not pile up.
        if (last.Id != lastSignalSample && msg != lastState)
        {
            // The value column shows strength for upward messages and risk for all others.
            signals.Rows.Insert(0, last.At.ToString("HH:mm:ss"), msg, last.Price.ToString("0.00"), (msg.Contains("ارتداد") || msg == "زخم صاعد" ? strength : risk).ToString(), conditionText);
            signals.Rows[0].DefaultCellStyle.ForeColor = color;
            // Keeps the log at 200 rows by removing the oldest one at the bottom.
            if (signals.Rows.Count > 200) signals.Rows.RemoveAt(signals.Rows.Count - 1);
            if (lastState.Length > 0 && sound.Checked && (msg.Contains("جني") || msg.Contains("ارتداد"))) SystemSounds.Exclamation.Play();
            lastState = msg;
        }
        // Recorded even when no row was added, so the same reading never logs twice.
        lastSignalSample = last.Id;
    }

    private void Render(DateTime day, Result result)
    {
        // Selection and scroll are captured before the grid is cleared so they can be restored
        // afterwards.
        var selected = grid.CurrentRow?.Tag as Wave;
        var scroll = grid.FirstDisplayedScrollingRowIndex;
        var bars = result.Bars.Where(b => b.Start.Date == day).ToList();
        var sample = result.LastSample;
        DateTime? forming = null;
        if (sample is not null)
        {
            // Rounds down to the 15-minute slot: at 10:37:20, TotalMinutes is 637.33, which
            // truncates to 637, and 637 / 15 * 15 gives 630, so the slot starts at 10:30.
            var start = sample.At.Date.AddMinutes((int)sample.At.TimeOfDay.TotalMinutes / 15 * 15);
            var readings = result.AllReadings.Where(x => x.At >= start && x.At < start.AddMinutes(15)).ToArray();
            // The forming bar is added only when no finished bar exists for the slot; forming
            // tells the plot which bar is still open.
            if (readings.Length > 0 && !bars.Any(b => b.Start == start))
            {
                bars.Add(new Bar(start, readings[0].Price, readings.Max(x => x.Price), readings.Min(x => x.Price), readings[^1].Price)); forming = start;
            }
        }
        plot.ShowData(bars.OrderBy(b => b.Start).ToArray(), result.Waves, sample, forming, BuildPlan(result, null)); grid.Rows.Clear();
        // Plans come only from rebound waves and are keyed by the entry Id, so a grid row can find
        // its plan through its wave's Observed.Id.
        var plans = result.Waves.Where(w => !w.Profit).Select(w => PlanPin(w)).Where(p => p is not null)!.ToDictionary(p => p.Entry.Id);
        var latestPlans = plans.Values.ToArray();
        // A plan counts as closed once it has ended, been stopped or reached the second target;
        // the rest are reported as active.
        var closedPlans = latestPlans.Count(p => p.Ended || p.Stopped || p.Hit2);
        performance.Text = $"إحصائيات خطط الرصد | {latestPlans.Length} خطة | هدف 1: {latestPlans.Count(p => p.Hit1)} | هدف 2: {latestPlans.Count(p => p.Hit2)} | حماية: {latestPlans.Count(p => p.Stopped)} | انتهت بلا هدف: {latestPlans.Count(p => p.Ended && !p.Hit1 && !p.Stopped)} | نشطة: {latestPlans.Length - closedPlans}";
        // Iterating in reverse puts the last wave in Waves at the top row.
        foreach (var wave in result.Waves.AsEnumerable().Reverse())
        {
            var confirmed = wave.ConfirmedAt is not null;
            var label = (wave.Profit ? "جني أرباح" : "ارتداد") + (confirmed ? " · مؤكد" : wave.Expired ? " · انتهت المتابعة" : " · أولي");
            // The flow change is signed: 1500 shows as +1,500, -300 as -300, and zero as 0.
            var added = grid.Rows.Add(label, wave.Observed.At.ToString("HH:mm:ss"), wave.ConfirmedAt?.ToString("HH:mm") ?? "—", wave.Extreme.Price.ToString("0.00"), wave.Observed.Price.ToString("0.00"), (wave.Observed.Flow - wave.Extreme.Flow).ToString("+#,##0;-#,##0;0"), wave.Williams?.ToString("0.0") ?? "—", plans.TryGetValue(wave.Observed.Id, out var p) ? PlanState(p) : "—");
            var row = grid.Rows[added]; row.Tag = wave;
            var after = result.AllReadings.Where(x => WindowAt(x) >= wave.Observed.At && WindowAt(x) <= wave.Observed.At.AddMinutes(15)).ToArray();
            var tip = "Williams آخر إغلاق عند الرصد: " + (wave.ObservedWilliams?.ToString("0.0") ?? "—") + "\nWilliams التأكيد: " + (wave.Williams?.ToString("0.0") ?? "—");
            if (after.Length > 0) tip += $"\nالأعلى أثناء المتابعة: {after.Max(x => x.Price):0.00} | الأدنى: {after.Min(x => x.Price):0.00}\nمدة المتابعة: {(after[^1].At - wave.Observed.At).TotalMinutes:0.0} دقيقة";
            if (p is not null) row.Cells[7].Style.ForeColor = p.Stopped ? Color.Salmon : p.Hit1 ? Color.MediumAquamarine : Color.LightSteelBlue;
            if (p is not null) tip += $"\nخطة ثابتة: {p.Entry.Price:0.00} | هدف 1 {p.First:0.00} | هدف 2 {p.Second:0.00} | حماية {p.Stop:0.00}\nالنتيجة: {PlanState(p)}";
            foreach (DataGridViewCell c in row.Cells) c.ToolTipText = tip;
            row.Cells[0].Style.ForeColor = wave.Profit ? Color.Orange : Color.MediumAquamarine;
            // Matching on observed time and direction, not on object identity, lets the selection
            // survive the rebuild.
            if (selected?.Observed.At == wave.Observed.At && selected.Profit == wave.Profit && wave.Observed.At.Date == day) grid.CurrentCell = row.Cells[0];
        }
        // Clamped so that a shorter grid never receives an out-of-range scroll index.
        if (scroll >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(scroll, grid.Rows.Count - 1);
        var currentTime = result.LastSample?.At.ToString("HH:mm:ss") ?? "—";
        var currentWilliams = result.Williams?.ToString("0.0") ?? "—";
        status.Text = $"{stockName} ({symbol})  |  جلسة {day:dd/MM/yyyy}  |  آخر عينة {currentTime}  |  Williams %R {currentWilliams}  |  الإشارات {result.Waves.Length}";
    }
}
