/*
 * Fills the speculation monitor's labels, its right-aligned analysis RichTextBox, the progress
 * track and the chart from the current snapshot and plan. RenderMonitor writes the header labels,
 * then appends colored paragraphs through AddAnalysis: price position, plan levels, indicator
 * readings, historical indicators, and finally the scored assessment from
 * RenderFinalTechnicalAssessment. After that it refreshes the track, the chart and the status
 * line. UpdateChart and UpdateStatus can also run on their own and read the same monitor fields:
 * snapshot, plan, symbol, fetch time, live samples and the last error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class Speculation_Monitor : Form
    {
        /// <summary>
        /// Requires monitorSnapshot and monitorPlan to be set; the null-forgiving reads give no
        /// fallback. The analysis box is rebuilt from scratch on every call, so the order of
        /// AddAnalysis calls is the on-screen paragraph order.
        /// </summary>
        private void RenderMonitor()
        {
            // RSI and Williams %R thresholds for the descriptive labels. Williams %R runs on a
            // negative scale, so -20 is the upper band and -80 the lower.
            const int overbought = 70;
            const int oversold = 30;
            const int neutralHigh = 50;
            const int bullishWilliams = -20;
            const int bearishWilliams = -80;
            var snapshot = monitorSnapshot!;
            var plan = monitorPlan!;
            this.monitorTitle.Text = "مستكشف السوق   /   " + snapshot.Name + "  •  " + monitorSymbol;
            this.monitorPrice.Text = "السعر الحالي\n" + F(snapshot.Last);
            // Price turns green at or above the plan's entry reference and red below it,
            // independent of the session change.
            this.monitorPrice.ForeColor = snapshot.Last >= plan.Entry ? this.Green : this.Red;
            // Percent change from the open is only computed when an open above zero exists. For
            // example, open 50 and last 51 give +2.00%.
            var changePercent = snapshot.Open.HasValue && (decimal)snapshot.Open > 0 ? (snapshot.Last - snapshot.Open.Value) / snapshot.Open.Value * 100m : (decimal?)null;
            this.monitorChange.Text = "التغير من الافتتاح\n" + (changePercent.HasValue ? ((decimal)changePercent).ToString("+0.00;-0.00;0.00") + "%" : "غير متاح");
            // The lifted comparison is false when changePercent is null, so an unavailable change
            // is shown in green.
            this.monitorChange.ForeColor = changePercent < 0 ? this.Red : this.Green;
            this.monitorRange.Text = "أدنى / أعلى الجلسة\n" + Optional(snapshot.Low) + "  /  " + Optional(snapshot.High);
            // Priority is stop first, then second target, then first target. A stopped plan
            // reports as stopped even if targets were hit earlier.
            var planState = plan.Stopped ? "الخطة توقفت عند الوقف" : plan.Hit2 ? "رصد الهدف الثاني" : plan.Hit1 ? "رصد الهدف الأول" : "متابعة السعر";
            this.monitorState.Text = "حالة الخطة\n" + planState;
            this.monitorState.ForeColor = plan.Stopped ? this.Red : this.Green;
            this.monitorAnalysis.Clear();
            AddAnalysis("قراءة السعر الآن", this.Ink);
            // The upper breakout level is tested before the lower one. The fallback message
            // depends only on whether Upper exists, so a plan with only Lower still gets the
            // "levels available" wording.
            if (plan.Upper.HasValue && snapshot.Last > plan.Upper.Value) AddAnalysis("السعر فوق مستوى الاختراق " + F(plan.Upper.Value) + "؛ العبور اللحظي لا يؤكد الإغلاق فوقه.", Green);
            else if (plan.Lower.HasValue && snapshot.Last < plan.Lower.Value) AddAnalysis("السعر أسفل مستوى الكسر " + F(plan.Lower.Value) + "؛ ضغط سلبي على النطاق.", Red);
            else AddAnalysis(plan.Upper.HasValue ? "السعر داخل النطاق أو على حدوده؛ راقب الاختراق أو الكسر." : "لا تتوافر مستويات تاريخية صالحة؛ يمكنك إدخالها من تعديل الخطة.", this.Ink);
            AddAnalysis(plan.Basis + "\nالمستويات ثابتة منذ " + plan.Started.ToString("MM/dd HH:mm"), Blue);
            AddAnalysis("المرجع " + F(plan.Entry) + "  |  الوقف " + F(plan.Stop) + "\nالهدف الأول " + F(plan.Target1) + "  |  الثاني " + F(plan.Target2), Ink);
            if (plan.Stopped) AddAnalysis("تم رصد الوقف. لا يعيد ارتداد السعر تنشيط الخطة؛ ابدأ خطة جديدة من زر التعديل.", Red);
            if (snapshot.Last <= plan.Stop && !plan.Stopped) AddAnalysis("السعر حاليا عند الوقف أو أسفله؛ لم يرصد عبور من أعلى خلال هذه الخطة.", Red);
            if (snapshot.Last >= plan.Target1 && !plan.Hit1) AddAnalysis("السعر حاليا عند الهدف الأول أو فوقه؛ لم يرصد عبور من أسفل خلال هذه الخطة.", Green);
            // Distance to the first target is relative to the live price. For example, Target1 102
            // and Last 100 give (1.02 - 1) × 100 = +2.00%.
            AddAnalysis("المسافة الحالية للهدف الأول: " + ((plan.Target1 / snapshot.Last - 1m) * 100m).ToString("+0.00;-0.00;0.00") + "%", Blue);
            AddAnalysis("إشارة : " + Field(snapshot.Values, "Advice"), this.Ink);
            // The indicator block is shown only when the snapshot carries at least one technical
            // value. Any single indicator can still be missing and then reads as unavailable.
            if (snapshot.Technical.Count > 0)
            {
                var technical = snapshot.Technical;
                var rsi14 = Number(technical, "RSI14");
                var macd = Number(technical, "MACD");
                var macdSignal = Number(technical, "MACDSignal");
                var stochasticK = Number(technical, "StochK");
                var stochasticD = Number(technical, "StochD");
                var ema20 = Number(technical, "EMA20");
                var ema50 = Number(technical, "EMA50");
                var ema200 = Number(technical, "EMA200");
                var superTrend = Number(technical, "SuperTrend");
                var superTrendBullish = ReadDirection(technical, "SuperTrendBullish");
                // When MACD is above the signal, the sign of MACD picks rising momentum versus
                // improvement below zero. When it is below, the sign picks falling momentum versus
                // weakening. Equal values read as a tie.
                string macdState = macd.HasValue && macdSignal.HasValue ? (macd > macdSignal ? macd > 0 ? "زخم صاعد" : "تحسن تحت الصفر" : macd < macdSignal ? macd < 0 ? "زخم هابط" : "ضعف الزخم" : "تعادل") : "غير متاح";
                // Buckets are checked top-down. For example, 72 is overbought, 25 oversold, 55
                // leans positive and 40 leans negative.
                string rsiState = !rsi14.HasValue ? "غير متاح" : rsi14 >= overbought ? "تشبع شرائي" : rsi14 <= oversold ? "تشبع بيعي" : rsi14 >= neutralHigh ? "ميل إيجابي" : "ميل سلبي";
                string stochasticState = stochasticK.HasValue && stochasticD.HasValue ? (stochasticK > stochasticD ? "ميل إيجابي (K فوق D)" : stochasticK < stochasticD ? "ميل سلبي (K تحت D)" : "تعادل") : "غير متاح";
                string superTrendState = superTrendBullish == null ? "غير متاح" : (superTrendBullish.Value ? "اتجاه صاعد" : "اتجاه هابط");
                AddAnalysis("المؤشرات الفنية | القراءة والتفسير\n"
                    + "القوة النسبية RSI (14): " + Optional(rsi14) + " | " + rsiState + "\n"
                    + "الماكد MACD: " + Optional(macd) + " | خط الإشارة: " + Optional(macdSignal) + " | " + macdState + "\n"
                    + "استوكاستك K/D: " + Optional(stochasticK) + " / " + Optional(stochasticD) + " | " + stochasticState + "\n"
                    + "المتوسط الأسي 20: " + Optional(ema20) + " | " + PriceVsIndicator(ema20, snapshot) + "\n"
                    + "المتوسط الأسي 50: " + Optional(ema50) + " | " + PriceVsIndicator(ema50, snapshot) + "\n"
                    + "المتوسط الأسي 200: " + Optional(ema200) + " | " + PriceVsIndicator(ema200, snapshot) + "\n"
                    + "الاتجاه الفائق SuperTrend: " + Optional(superTrend) + " | " + superTrendState + "\n"
                    + "الحالة الفنية: " + (snapshot.TechnicalCurrent ? "مطابق للسعر والجلسة" : "غير مؤكد للجلسة والسعر"), Blue);
                // The warning text from the snapshot is appended after the fixed alert so the
                // source of the mismatch is visible.
                if (!snapshot.TechnicalCurrent) AddAnalysis("تنبيه: المؤشرات محفوظة لكنها غير مؤكدة للجلسة الحالية. " + snapshot.TechnicalWarning, Red);
            }
            else AddAnalysis("المؤشرات الفنية | لا توجد قيم محفوظة", Red);
            if (snapshot.HistoricalAnalysis != null)
            {
                var analysis = snapshot.HistoricalAnalysis;
                AddAnalysis("السيولة التقديرية |\n"
                    + "التدفق اليومي: " + Optional(analysis.DailyFlow) + " ر.س\n"
                    + "التدفق الأسبوعي: " + Optional(analysis.WeeklyFlow) + " ر.س\n"
                    + "التدفق الشهري: " + Optional(analysis.MonthlyFlow) + " ر.س\n"
                    + "مخطط السيولة: " + Optional(analysis.FlowPercent) + "%\n"
                    + "هذه قيم Chaikin التقديرية من الشموع وليست صافي تداولات فعلي.", Blue);
                // The lower band is tested first. For example, -85 is labeled oversold, -10
                // overbought and -50 neutral.
                string williamsState = !analysis.WilliamsR.HasValue ? "غير متاح" : analysis.WilliamsR <= bearishWilliams ? "تشبع بيعي" : analysis.WilliamsR >= bullishWilliams ? "تشبع شرائي" : "منطقة محايدة";
                string sarState = analysis.ParabolicSar.HasValue ? (snapshot.Last > analysis.ParabolicSar ? "السعر فوقه: ميل إيجابي" : snapshot.Last < analysis.ParabolicSar ? "السعر تحته: ميل سلبي" : "السعر عنده") : "غير متاح";
                // OBV is a cumulative total, so a single value gets no directional label here.
                string obvState = analysis.Obv.HasValue ? "قيمة تراكمية؛ يلزم مقارنة بفترة سابقة لتحديد الاتجاه" : "غير متاح";
                string vwapState = analysis.VwapProxy.HasValue ? (snapshot.Last > analysis.VwapProxy ? "السعر فوقه: ميل إيجابي" : snapshot.Last < analysis.VwapProxy ? "السعر تحته: ميل سلبي" : "السعر عنده") : "غير متاح";
                AddAnalysis("مؤشرات تاريخية إضافية | القراءة والتفسير\n"
                    + "ويليامز Williams %R: " + Optional(analysis.WilliamsR) + " | " + williamsState + "\n"
                    + "بارابوليك سار Parabolic SAR: " + Optional(analysis.ParabolicSar) + " | " + sarState + "\n"
                    + "الحجم التراكمي OBV: " + Optional(analysis.Obv) + " | " + obvState + "\n"
                    + "متوسط السعر المرجح بالحجم VWAP (تقريبي تاريخي): " + Optional(analysis.VwapProxy) + " | " + vwapState, Blue);
            }
            else AddAnalysis("تعذر حساب السيولة والمؤشرات التاريخية.", Red);
            // The scored assessment is placed after both indicator sections and before the history
            // warning and footer.
            this.RenderFinalTechnicalAssessment(snapshot);
            if (!string.IsNullOrEmpty(snapshot.HistoryWarning)) AddAnalysis(snapshot.HistoryWarning, Red);
            // The percentages in this footer are literal text; nothing in this method derives
            // them.
            AddAnalysis("وقت جلبها ليس وقت آخر صفقة. الأهداف الافتراضية +2% و+3% والوقف -1.5% من المرجع، قابلة للتعديل وليست توقعا سعريا.", Ink);
            // Appending leaves the caret at the end, so it is moved back to the start to show the
            // first paragraph.
            this.monitorAnalysis.SelectionStart = 0;
            this.monitorAnalysis.ScrollToCaret();
            this.monitorTrack.SetValues(plan, snapshot.Last);
            this.UpdateChart();
            this.UpdateStatus();
        }
        /// <summary>
        /// Counts each usable indicator as one positive or negative vote through the local
        /// Evaluate. It reports a bullish-agreement percentage only when at least five votes exist,
        /// and only for a snapshot whose technicals are marked current.
        /// </summary>
        private void RenderFinalTechnicalAssessment(Snapshot s)
        {
            const int crowdedHigh = 100;
            const int overboughtThreshold = 70;
            const int oversoldThreshold = 30;
            const int neutralHigh = 50;
            if (!s.TechnicalCurrent)
            {
                AddAnalysis("التقييم الفني النهائي | غير مؤكد\n"
                    + "لا يمكن إصدار تقييم موثوق لأن المؤشرات لا تطابق جلسة السعر أو بياناته.", Red);
                return;
            }
            int positive = 0;
            int negative = 0;
            int evaluated = 0;
            var reasons = new List<string>();
            // Evaluate captures the counters and reasons list, so every vote also adds exactly one
            // reason.
            void Evaluate(bool value, string positiveReason, string negativeReason)
            {
                evaluated++;
                if (value) { positive++; reasons.Add(positiveReason); }
                else { negative++; reasons.Add(negativeReason); }
            }
            var technical = s.Technical;
            var rsi14 = Number(technical, "RSI14");
            // A null RSI fails both lifted comparisons and is skipped. Overbought or oversold RSI
            // adds a reason without a vote, so the reason list can be longer than the vote count.
            if (rsi14 >= 0 && rsi14 <= crowdedHigh)
            {
                if (rsi14 >= overboughtThreshold) reasons.Add("القوة النسبية في تشبع شرائي؛ لا تعد إشارة شراء إضافية");
                else if (rsi14 <= oversoldThreshold) reasons.Add("القوة النسبية في تشبع بيعي؛ لا تؤكد الارتداد وحدها");
                else Evaluate(rsi14 >= neutralHigh, "القوة النسبية فوق 50", "القوة النسبية دون 50");
            }
            var macd = Number(technical, "MACD");
            var macdSignal = Number(technical, "MACDSignal");
            // Equal MACD and signal values are left out rather than counted as negative; the same
            // applies to stochastic K/D and to price equal to an average.
            if (macd != null && macdSignal != null && macd != macdSignal) Evaluate(macd > macdSignal, "الماكد أعلى من خط الإشارة", "الماكد أدنى من خط الإشارة");
            var stochasticK = Number(technical, "StochK");
            var stochasticD = Number(technical, "StochD");
            if (stochasticK != null && stochasticD != null && stochasticK != stochasticD) Evaluate(stochasticK > stochasticD, "استوكاستك K أعلى من D", "استوكاستك K أدنى من D");
            foreach (var period in new[] { 20, 50, 200 })
            {
                var ema = Number(technical, "EMA" + period);
                // EMA values of zero or below are ignored. With all three present, up to three
                // votes come from this loop.
                if (ema != null && ema > 0 && s.Last != ema) Evaluate(s.Last > ema, "السعر فوق متوسط " + period, "السعر دون متوسط " + period);
            }
            var superTrendBullish = ReadDirection(technical, "SuperTrendBullish");
            if (superTrendBullish != null) Evaluate(superTrendBullish.Value, "الاتجاه الفائق صاعد", "الاتجاه الفائق هابط");
            var analysis = s.HistoricalAnalysis;
            if (analysis != null)
            {
                // A daily flow of exactly zero casts no vote. The VWAP and SAR checks below need a
                // positive level different from the last price.
                if (analysis.DailyFlow != null && analysis.DailyFlow != 0) Evaluate(analysis.DailyFlow > 0, "التدفق اليومي التقديري موجب", "التدفق اليومي التقديري سالب");
                if (analysis.VwapProxy != null && analysis.VwapProxy > 0 && s.Last != analysis.VwapProxy) Evaluate(s.Last > analysis.VwapProxy, "السعر فوق VWAP التاريخي التقريبي", "السعر دون VWAP التاريخي التقريبي");
                if (analysis.ParabolicSar != null && analysis.ParabolicSar > 0 && s.Last != analysis.ParabolicSar) Evaluate(s.Last > analysis.ParabolicSar, "السعر فوق Parabolic SAR", "السعر دون Parabolic SAR");
            }
            // At most ten votes are possible: RSI, MACD, stochastic, three EMAs, SuperTrend, daily
            // flow, VWAP and SAR.
            if (evaluated < 5)
            {
                AddAnalysis("التقييم الفني النهائي | بيانات غير كافية\n"
                    + "تتوفر " + evaluated + " قراءات قابلة للتقييم فقط؛ يلزم خمس قراءات على الأقل.", Red);
                return;
            }
            // For example, 4 positive out of 6 votes gives 66.7, which falls in the
            // cautious-positive band and is colored green.
            decimal score = 100m * positive / evaluated;
            // Bands are 70 and above, 55 to under 70, above 45, above 30, and 30 or below. The
            // guidance uses only the top two cutoffs, so everything under 55 shares one message.
            string rating = score >= 70 ? "إيجابي" : score >= 55 ? "إيجابي بحذر" : score > 45 ? "مختلط / محايد" : score > 30 ? "مختلط يميل للسلبية" : "سلبي";
            string guidance = score >= 70 ? "توجد إشارات داعمة، لكن يلزم تأكيد الاختراق وإدارة المخاطر."
                : score >= 55 ? "راقب تأكيد الاتجاه والسيولة قبل اتخاذ قرار."
                : "الأفضل انتظار تحسن الاتجاه وتأكيده، وعدم الاعتماد على إشارة الشراء وحدها.";
            var sourceAdvice = Field(s.Values, "Advice");
            // The source advice is flagged only when its text contains the buy word and the score
            // is under 55.
            string sourceAdviceWarning = sourceAdvice.Contains("شراء") && score < 55 ? "\nتنبيه: توصية المصدر بالشراء لا تتفق مع غالبية المؤشرات المقيمة." : "";
            // Only the first six reasons are listed, in evaluation order, so an RSI extremes note
            // always comes first when present. The color is green from 55, blue above 30 and red
            // otherwise.
            AddAnalysis("التقييم الفني النهائي | " + rating + "\n"
                + "القراءات الإيجابية: " + positive + " / " + evaluated + " | السلبية: " + negative + " / " + evaluated + " | درجة توافق تقديرية: " + score.ToString("0.0") + "%\n"
                + "أسباب التقييم: " + string.Join("؛ ", reasons.Take(6)) + "\n"
                + "المتابعة المقترحة: " + guidance + sourceAdviceWarning + "\n"
                + "هذه درجة توافق قواعد فنية، وليست احتمال صعود أو توصية تداول آلية.", score >= 55 ? Green : score > 30 ? Blue : Red);
        }
        /// <summary>
        /// Adds a blank line after each block as a paragraph gap; the selection covers only the
        /// text, so the gap keeps default formatting.
        /// </summary>
        private void AddAnalysis(string text, Color color)
        {
            // النص يضاف أولا ثم يلون مداه: تلوين موضع فارغ في نهاية النص يتعطل في RichTextBox على Mono.
            int start = this.monitorAnalysis.TextLength;
            this.monitorAnalysis.AppendText(text + "\n\n");
            this.monitorAnalysis.Select(start, text.Length);
            this.monitorAnalysis.SelectionColor = color;
            this.monitorAnalysis.SelectionAlignment = HorizontalAlignment.Right;
            // Both indents are in pixels, giving the right-aligned text a small margin on each
            // side.
            this.monitorAnalysis.SelectionIndent = 6;
            this.monitorAnalysis.SelectionRightIndent = 6;
        }

        /// <summary>
        /// Returns early when the status label is absent. A non-empty last error overrides the
        /// normal line and is shown in red.
        /// </summary>
        private void UpdateStatus()
        {
            if (this.monitorStatus == null) return;
            this.monitorStatus.ForeColor = string.IsNullOrEmpty(this.monitorLastError) ? this.Ink : this.Red;
            // A default fetch time means no successful fetch yet, and a dash is shown instead of a
            // date.
            this.monitorStatus.Text = !string.IsNullOrEmpty(this.monitorLastError) ? "آخر تحديث فشل؛ البيانات المعروضة سابقة. " + this.monitorLastError
                : (monitorAuto.Checked ? "المتابعة التلقائية مفعلة" : "المتابعة التلقائية متوقفة") + "  |  آخر جلب ناجح: " + (monitorFetched == default ? "—" : monitorFetched.ToString("yyyy/MM/dd HH:mm:ss")) + "  |  التحديث يتبع بيانات المصدر • الخطط محفوظة أثناء فتح النافذة";
        }

        /// <summary>
        /// The period selector's index picks 5, 10, 20 or 60 sessions; an index of -1 (no
        /// selection) is clamped to the first entry.
        /// </summary>
        private void UpdateChart()
        {
            if (monitorSnapshot == null) return;
            var periodLength = new[] { 5, 10, 20, 60 }[Math.Max(0, monitorPeriod.SelectedIndex)];
            var history = monitorSnapshot.History.ToList();
            if (monitorSnapshot.CurrentBar != null)
            {
                // Any history bar on the same calendar date as the current bar is replaced by it,
                // then the list is re-sorted by date so the newest session stays last.
                history.RemoveAll(x => x.Date.Date == monitorSnapshot.CurrentBar.Date.Date);
                history.Add(monitorSnapshot.CurrentBar);
                history = history.OrderBy(x => x.Date).ToList();
            }
            // Live mode draws the per-symbol samples collected while the monitor is open and
            // ignores the period length. Otherwise the last N sessions are taken, or all of them
            // when fewer exist; for example, 3 bars with length 20 shows all 3.
            var visible = monitorLive.Checked ? monitorSamples[monitorSymbol].ToList() : history.Skip(Math.Max(0, history.Count - periodLength)).ToList();
            monitorChart.SetData(visible, monitorPlan, monitorSnapshot.Last, monitorLive.Checked, monitorSnapshot.Name + " • " + monitorSymbol + " • جلب " + monitorFetched.ToString("HH:mm:ss"), monitorLive.Checked ? "لقطات منذ فتح المتابعة • وقت الجلب المحلي" : "آخر " + visible.Count + " جلسات • " + (monitorSnapshot.CurrentBar != null ? "شمعة المصدر " + monitorSnapshot.CurrentBar.Date.ToString("yyyy/MM/dd") : "أحدث سعر منفصل"), monitorSnapshot.CurrentBar != null);
        }
    }
}
