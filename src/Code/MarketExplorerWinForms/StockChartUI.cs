/*
 * Classifies listed stocks against daily, weekly and monthly smart VWAP readings, scores a
 * support-backed breakout for the stock guide, and hosts a picks window in the chart form. The
 * scan joins a live snapshot with a swing history table, which is kept in a shared cache object
 * and reloaded by session date and age. It checks every candle before any VWAP is computed. The
 * breakout reader replays the analysis engine over growing candle prefixes to rebuild EMA20 and
 * SuperTrend histories. The picks window runs a scan on a background task and opens the chart for
 * a row that is double-clicked.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

public partial class StockChartUI : Form
{
    private static async Task<DataTable> ScanSmartVwapPicksV2Async(System.Threading.CancellationToken token, SmartHistoryCacheV2 cache)
    {
        // Text columns, then double columns, then text columns again. Each rejected stock leaves
        // its numeric cells DBNull, so the grid shows them empty.
        DataTable output = new();
        foreach (string column in new[] { "الرمز", "الشركة", "التصنيف", "التفصيل", "جلسة البيانات", "نوع القراءة" })
            output.Columns.Add(column);
        foreach (string column in new[] { "السعر", "الفيواب اليومي", "الفيواب الأسبوعي", "الفيواب الشهري", "البعد اليومي %", "السيولة اليومية" })
            output.Columns.Add(column, typeof(double));
        foreach (string column in new[] { "اتجاه اليومي", "اتجاه الأسبوعي", "اتجاه الشهري", "تغطية يومي/أسبوعي/شهري", "عمر العبور بالجلسات" })
            output.Columns.Add(column);

        token.ThrowIfCancellationRequested();
        using DataTable live = await Services.MarketDataApi.ReadTableAsync("api/scanners/smart-vwap/live", token).ConfigureAwait(false);
        RequireSmartColumnsV2(live, "ID", "NAME", "Date", "Open", "High", "Low", "Close", "Volume", "expert");
        token.ThrowIfCancellationRequested();

        // Today is the calendar date at a fixed UTC+3 offset, not the machine's local date.
        DateTime today = DateTime.UtcNow.AddHours(3).Date;
        // The market session is the latest parseable live date that is not after today. If no date
        // qualifies it falls back to DateTime.MinValue, and then no row can match it at the
        // session check further down.
        DateTime marketSession = live.AsEnumerable()
            .Select(r => DateTime.TryParse(Convert.ToString(r["Date"]), out DateTime d) ? d.Date : DateTime.MinValue)
            .Where(d => d <= today).DefaultIfEmpty(DateTime.MinValue).Max();

         // History is reloaded when the cache is empty, when the session has moved, or when the
         // cache is at least five minutes old.
         if (cache.Table == null || cache.SessionDate != marketSession || DateTime.UtcNow - cache.LoadedAtUtc >= TimeSpan.FromMinutes(5))
         {
             DataTable fresh = await Services.MarketDataApi.ReadTableAsync("api/chart/swing-history", token).ConfigureAwait(false);
             // The new table is validated before it touches the cache. On any failure it is
             // disposed and the old cache stays as it was.
             try
             {
                 RequireSmartColumnsV2(fresh, "ID", "Date", "Open", "High", "Low", "Close", "Volume");
                 token.ThrowIfCancellationRequested();
             }
             catch
             {
                 fresh.Dispose();
                 throw;
             }
             // The previous table is disposed only after the cache points at the new one, so the
             // cache never holds a disposed table.
             DataTable previous = cache.Table;
             cache.Table = fresh;
             cache.SessionDate = marketSession;
             cache.LoadedAtUtc = DateTime.UtcNow;
             previous?.Dispose();
         }
         DataTable history = cache.Table!;

        // History rows are keyed by trimmed ID, and live rows are grouped on that same trimmed ID,
        // so stray spaces still match.
        ILookup<string, DataRow> lookup = history.AsEnumerable().ToLookup(r => Convert.ToString(r["ID"]).Trim());
        IEnumerable<IGrouping<string, DataRow>> stocks = live.AsEnumerable()
            .Where(r => Convert.ToString(r["ID"]).Trim() != "9999")
            .GroupBy(r => Convert.ToString(r["ID"]).Trim());
        foreach (IGrouping<string, DataRow> stock in stocks)
        {
            token.ThrowIfCancellationRequested();
            DataRow row = stock.First();
            DataRow target = output.NewRow();
            target["الرمز"] = stock.Key;
            target["الشركة"] = Convert.ToString(row["NAME"]);
            target["التصنيف"] = "غير مرشح";
            // The row is added before any check, so each live symbol appears in the output. A
            // rejected one keeps the not-a-candidate label, and its detail cell holds the reason.
            output.Rows.Add(target);
            // A symbol listed more than once in the live snapshot is rejected rather than choosing
            // between its rows.
            if (stock.Count() != 1)
            {
                target["التفصيل"] = "رمز مكرر في الأسعار الحالية";
                continue;
            }
            // The live row must parse, must not be dated after today, and must fall on the common
            // market session.
            if (!DateTime.TryParse(Convert.ToString(row["Date"]), out DateTime session) || session.Date > today || session.Date != marketSession)
            {
                target["التفصيل"] = "جلسة قديمة أو غير صالحة";
                continue;
            }
            session = session.Date;
            target["جلسة البيانات"] = session.ToString("yyyy-MM-dd");
            using DataTable data = history.Clone();
            List<DataRow> old = lookup[stock.Key].ToList();
            // Missing dates or two archive rows on one day would make the session match ambiguous,
            // so both are rejected.
            if (old.Any(r => r.IsNull("Date")) || old.GroupBy(r => Convert.ToDateTime(r["Date"]).Date).Any(g => g.Count() > 1))
            {
                target["التفصيل"] = "تاريخ مفقود أو جلسة تاريخية مكررة";
                continue;
            }
            if (old.Any(r => Convert.ToDateTime(r["Date"]).Date > session))
            {
                target["التفصيل"] = "الأرشيف أحدث من الأسعار الحالية";
                continue;
            }
            foreach (DataRow oldRow in old) data.ImportRow(oldRow);
            // If the archive already holds this session, the live OHLCV must equal it exactly. If
            // it does not, the live row is appended as the still-forming bar.
            bool archived = old.Any(r => Convert.ToDateTime(r["Date"]).Date == session);
            if (archived)
            {
                DataRow archive = old.Single(r => Convert.ToDateTime(r["Date"]).Date == session);
                // An unparseable value on either side also counts as a mismatch.
                bool mismatch = new[] { "Open", "High", "Low", "Close", "Volume" }.Any(c => !TrySmartNumberV2(row[c], out double a) || !TrySmartNumberV2(archive[c], out double b) || a != b);
                if (mismatch) { target["التفصيل"] = "تعارض الأسعار الحالية مع أرشيف الجلسة"; continue; }
            }
            else
            {
                DataRow added = data.NewRow();
                added["ID"] = row["ID"];
                added["Date"] = session;
                foreach (string c in new[] { "Open", "High", "Low", "Close", "Volume" }) added[c] = row[c];
                data.Rows.Add(added);
            }
            // Every bar must be numeric with Low > 0, Low ≤ High, Open and Close inside [Low,
            // High], and Volume > 0. For example Low 10, High 12, Close 12.5 fails the whole
            // stock.
            bool bad = data.AsEnumerable().Any(r => !TrySmartNumberV2(r["Low"], out double low) || !TrySmartNumberV2(r["High"], out double high) || !TrySmartNumberV2(r["Close"], out double close) || !TrySmartNumberV2(r["Open"], out double open) || !TrySmartNumberV2(r["Volume"], out double volume) || low <= 0 || high < low || close < low || close > high || open < low || open > high || volume <= 0);
            if (bad) { target["التفصيل"] = "شموع غير صالحة في التاريخ؛ تحتاج مراجعة"; continue; }
            List<Bar> bars = Normalize(data, out int skipped).OrderBy(b => b.Date).ToList();
            // Any bar skipped by Normalize, or fewer than two bars, rejects the stock.
            if (skipped > 0 || bars.Count < 2) { target["التفصيل"] = "بيانات غير كافية أو مستبعدة"; continue; }
            // The order daily, weekly, monthly must match the names array below and the index 0
            // used for the daily result.
            SmartVwapResult[] results = new[] { SmartVwapPeriod.Daily, SmartVwapPeriod.Weekly, SmartVwapPeriod.Monthly }
                .Select(p => SmartVwapEngine.Calculate(AggregateSmartBars(bars, p).Select(b => new SmartVwapBar { Date = b.Date, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume }).ToList(), p)).ToArray();
            SmartVwapResult dResult = results[0];
            int n = bars.Count;
            double price = bars[n - 1].Close;
            target["السعر"] = price;
            string[] names = { "اليومي", "الأسبوعي", "الشهري" };
            for (int k = 0; k < 3; k++)
            {
                // Only finite VWAP values are written, so an unavailable one stays DBNull. The
                // trend text is written either way.
                if (double.IsFinite(results[k].CurrentValue)) target["الفيواب " + names[k]] = results[k].CurrentValue;
                target["اتجاه " + names[k]] = SmartTrendTextV2(results[k].CurrentTrend);
            }
            target["تغطية يومي/أسبوعي/شهري"] = string.Join(" / ", results.Select(r => r.CurrentPeriodSamples));
            target["نوع القراءة"] = archived ? "جلسة مؤرشفة" : "لحظي قيد التكوين";
            // Written as !(x > 0), this also rejects NaN.
            if (!(dResult.CurrentValue > 0)) { target["التفصيل"] = "الفيواب اليومي غير متاح"; continue; }
            // Percent above the daily VWAP. Price 101 against VWAP 100 gives 1.0.
            double distance = 100.0 * (price / dResult.CurrentValue - 1.0);
            target["البعد اليومي %"] = distance;
            bool liquidityKnown = TrySmartNumberV2(row["expert"], out double liquidity);
            if (liquidityKnown) target["السيولة اليومية"] = liquidity;
            int age = -1;
            // Only the last two bars are tested, and dResult.Values is indexed in step with bars.
            // A cross means the prior close is at or below the VWAP and the current close is above
            // it. With n = 50 the loop tries i = 49 (age 0), then i = 48 (age 1). Age stays -1 if
            // neither crosses.
            for (int i = n - 1; i >= Math.Max(1, n - 2); i--)
                if (double.IsFinite(dResult.Values[i - 1]) && bars[i - 1].Close <= dResult.Values[i - 1] && bars[i].Close > dResult.Values[i]) { age = n - 1 - i; break; }
            if (age >= 0) target["عمر العبور بالجلسات"] = age.ToString();
            // Near means strictly above the daily VWAP by at most 1%.
            bool near = distance > 0 && distance <= 1.0, liquid = liquidityKnown && liquidity > 0;
            bool complete = results.All(r => r.CurrentPeriodSamples >= 20);
            bool agree = results.All(r => r.CurrentTrend == SmartVwapTrend.Rising && price > r.CurrentValue);
            bool early = dResult.CurrentPeriodSamples >= 20 && age >= 0;
            // Full three-period agreement wins over the early daily breakout. Near and liquid are
            // required for both.
            if (near && liquid && agree && complete)
            {
                target["التصنيف"] = "توافق الفواصل الثلاثة";
                target["التفصيل"] = "توافق صاعد وتغطية مكتملة؛ قريب من اليومي وسيولة موجبة";
            }
            else if (near && liquid && early)
            {
                target["التصنيف"] = "اختراق يومي مبكر";
                target["التفصيل"] = "عبور خلال آخر جلستين؛ اتجاهات الفواصل موضحة ولا يشترط توافقها";
            }
            else
            {
                // Only the failed conditions are listed, in a fixed order, joined with the Arabic
                // semicolon.
                List<string> reasons = new();
                if (!near) reasons.Add(distance <= 0 ? "السعر ليس فوق اليومي" : "البعد أكثر من 1%");
                if (!liquid) reasons.Add(liquidityKnown ? "السيولة غير موجبة" : "السيولة غير متاحة");
                if (!early) reasons.Add("لا عبور يومي حديث بتغطية 20 شمعة");
                if (!agree) reasons.Add("لا توافق صاعد للثلاثة");
                if (!complete) reasons.Add("تغطية الفواصل غير مكتملة");
                target["التفصيل"] = string.Join("؛ ", reasons);
            }
        }
        return output;
    }

    private static void RequireSmartColumnsV2(DataTable table, params string[] columns)
    {
        string[] missing = columns.Where(c => !table.Columns.Contains(c)).ToArray();
        // The message lists every missing column at once, not only the first one found.
        if (missing.Length != 0) throw new InvalidOperationException("استجابة خدمة الفيواب تفتقد الأعمدة: " + string.Join(", ", missing));
    }
    /// <summary>
    /// Parses with the invariant culture and allows thousands separators, so "1,250.5" reads as
    /// 1250.5. NaN and infinities are refused.
    /// </summary>
    private static bool TrySmartNumberV2(object value, out double number) => double.TryParse(Convert.ToString(value), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    /// <summary>
    /// Any trend other than rising, falling or sideways maps to the unavailable label.
    /// </summary>
    private static string SmartTrendTextV2(SmartVwapTrend trend) => trend == SmartVwapTrend.Rising ? "صاعد" : trend == SmartVwapTrend.Falling ? "هابط" : trend == SmartVwapTrend.Sideways ? "عرضي" : "غير متاح";

    public static StockGuideSignal ReadBreakoutForStockGuide(MarketHistoricalAnalysisEngine.Result analysis,
        System.Threading.CancellationToken token)
    {
        // The default is neutral with incomplete conditions. Early exits either return this with a
        // reason or return a Missing signal when the inputs cannot be judged.
        StockGuideSignal signal = new StockGuideSignal
        {
            Source = "الاختراق اللحظي المدعوم بالسيولة",
            Tone = 0,
            State = "الشروط غير مكتملة"
        };
        // At least 21 candles are needed before anything else is evaluated.
        if (analysis.Candles.Count < 21)
            return StockGuideSignal.Missing(signal.Source, "يلزم 21 جلسة على الأقل.");

        signal.Session = analysis.Candles[analysis.Candles.Count - 1].Date;
        if (analysis.DailyFlow == null || analysis.DailyFlow.Value <= 0)
        {
            signal.Reason = "السيولة اليومية ليست موجبة.";
            return signal;
        }
        // The candles are rebuilt as a decimal table so the chart's own Normalize is used. If it
        // skips any candle or returns a different count, the chart and engine would disagree, so
        // the result is Missing.
        using (DataTable chartInput = new DataTable())
        {
            chartInput.Columns.Add("Date", typeof(DateTime));
            foreach (string column in new[] { "Open", "High", "Low", "Close", "Volume" })
                chartInput.Columns.Add(column, typeof(decimal));
            foreach (MarketHistoricalAnalysisEngine.Candle c in analysis.Candles)
                chartInput.Rows.Add(c.Date, c.Open, c.High, c.Low, c.Close, c.Volume);

            int skipped;
            List<Bar> bars = Normalize(chartInput, out skipped);
            if (skipped != 0 || bars.Count != analysis.Candles.Count)
                return StockGuideSignal.Missing(signal.Source, "شموع الشارت لا تطابق شموع المحرك.");

            // Takes the non-early swing low whose confirmation bar is latest.
            SwingPoint? lowPoint = FindSwings(bars, 1, false)
                .Where(p => p.IsLow && !p.IsEarly)
                .OrderByDescending(p => p.Confirmation)
                .FirstOrDefault();
            if (lowPoint == null)
            {
                signal.Reason = "لا قاع مؤكد مطابق لشروط الشارت.";
                return signal;
            }
            // Any later low under the pivot low cancels the pattern and sets a negative tone.
            if (bars.Skip(lowPoint.Confirmation + 1).Any(b => b.Low < bars[lowPoint.Pivot].Low))
            {
                signal.State = "إلغاء النموذج";
                signal.Tone = -1;
                signal.Reason = "كُسر القاع المعتمد بعد تأكيده.";
                return signal;
            }
            // The trigger is the highest high from pivot to confirmation, inclusive. Pivot 10 and
            // confirmation 12 scan bars 10, 11 and 12.
            double triggerLevel = bars.Skip(lowPoint.Pivot)
                .Take(lowPoint.Confirmation - lowPoint.Pivot + 1)
                .Max(b => b.High);
            signal.Level = (decimal)triggerLevel;
            if (bars[bars.Count - 1].Close <= triggerLevel)
            {
                signal.Reason = "السعر لم يتجاوز خط الاختراق.";
                return signal;
            }
            // Missing indicators on the latest analysis make the signal Missing, not merely
            // incomplete.
            if (!analysis.Ema20.HasValue || !analysis.SuperTrend.HasValue ||
                !analysis.StochK.HasValue || !analysis.StochD.HasValue || analysis.SuperTrendBullish == null)
                return StockGuideSignal.Missing(signal.Source, "بعض المؤشرات اللازمة غير متاحة.");

            double[] emaHistory = Empty(bars.Count);
            double[] superTrendHistory = Empty(bars.Count);
            // Each earlier index recomputes the engine on the candle prefix ending there, which
            // means n−1 extra Calculate calls. The last index reuses the given analysis.
            // Cancellation is checked on each step because this loop is the costly part.
            for (int i = 0; i < bars.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                MarketHistoricalAnalysisEngine.Result part = i == bars.Count - 1 ? analysis :
                    MarketHistoricalAnalysisEngine.Calculate(analysis.Candles.Take(i + 1), null);
                if (part.Ema20.HasValue) emaHistory[i] = (double)part.Ema20.Value;
                if (part.SuperTrend.HasValue) superTrendHistory[i] = (double)part.SuperTrend.Value;
            }
            int ready = bars.Count - 1;
            // Requires a bullish SuperTrend, K above D, and a close above both EMA20 and
            // SuperTrend. EMA20 must also be higher than on the prior bar, whose value has to be
            // finite.
            if (!analysis.SuperTrendBullish.Value || analysis.StochK <= analysis.StochD ||
                analysis.Candles[analysis.Candles.Count - 1].Close <= analysis.Ema20 ||
                analysis.Candles[analysis.Candles.Count - 1].Close <= analysis.SuperTrend || !Finite(emaHistory[ready - 1]) || emaHistory[ready] <= emaHistory[ready - 1])
            {
                signal.Reason = "العبور موجود لكن شروط EMA20 / SuperTrend / Stochastic غير مكتملة.";
                return signal;
            }
            int emaCross = -1, superTrendCross = -1;
            // A close at or below a line resets its cross to -1. An upward cross records its
            // index. After the loop, a value of -1 or more means the latest cross with no close
            // back under the line since then.
            for (int i = 1; i <= ready; i++)
            {
                if (Finite(superTrendHistory[i]) && bars[i].Close <= superTrendHistory[i]) superTrendCross = -1;
                else if (Finite(superTrendHistory[i - 1]) && bars[i - 1].Close <= superTrendHistory[i - 1] && bars[i].Close > superTrendHistory[i]) superTrendCross = i;
                if (Finite(emaHistory[i]) && bars[i].Close <= emaHistory[i]) emaCross = -1;
                else if (Finite(emaHistory[i - 1]) && bars[i - 1].Close <= emaHistory[i - 1] && bars[i].Close > emaHistory[i]) emaCross = i;
            }
            if (emaCross < 0 || superTrendCross < 0)
            {
                signal.Reason = "لم يثبت عبور صاعد نشط لكل من EMA20 وSuperTrend.";
                return signal;
            }

            // Bars after the confirmation are kept only if dated before today at UTC+3, so today's
            // bar cannot count as a closed confirmation.
            List<Bar> confirmed = bars.Skip(lowPoint.Confirmation + 1)
                .Where(b => b.Date.Date < DateTime.UtcNow.AddHours(3).Date).ToList();
            // The confirmed state requires the last such closed bar to be above the trigger.
            // Otherwise the breakout rests only on the current bar.
            bool closedAbove = confirmed.Count > 0 && confirmed[confirmed.Count - 1].Close > triggerLevel;
            signal.Tone = 1;
            signal.State = closedAbove ? "اختراق مؤكد بإغلاق سابق" : "اختراق لحظي — غير مؤكد بالإغلاق";
            signal.Reason = "عبور قمة القاع المؤكد + سيولة يومية موجبة + EMA20 صاعد + SuperTrend صاعد + K أعلى D.";
            return signal;
        }
    }

    private void OpenVwapPicks()
    {
        // Only one picks window is kept open through picksWindow. A second call brings the
        // existing window to the front.
        if (picksWindow != null && !picksWindow.IsDisposed) { picksWindow.Activate(); return; }
        Form window = new Form { Text = "ترشيحات الفيواب من الإغلاقات المؤرشفة", Width = 960, Height = 530, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, BackColor = chartBackground };
        picksWindow = window;
        DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, BackgroundColor = chartBackground, DefaultCellStyle = new DataGridViewCellStyle { BackColor = chartBackground, ForeColor = Color.White } };
        Button refresh = new() { Text = "تحديث الترشيحات", AutoSize = true };
        Label status = new() { AutoSize = true, ForeColor = Color.White, Margin = new Padding(8) };
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, Height = 40 };
        top.Controls.Add(refresh); top.Controls.Add(status);
        window.Controls.Add(grid); window.Controls.Add(top);

        // The scan runs on the thread pool. Every control update after the await first checks that
        // the window has not been closed, and the button is re-enabled even after a failure.
        async void Refresh(object? s, EventArgs e)
        {
            refresh.Enabled = false; status.Text = "جارٍ فحص الإغلاقات...";
            try
            {
                (DataTable table, DateTime? session) = await Task.Run(ScanVwapPicks);
                if (window.IsDisposed) return;
                grid.DataSource = table.DefaultView;
                // A null session means there was nothing archived to scan. Otherwise the status
                // shows the session and the number of rows.
                status.Text = session == null ? "لا توجد جلسات مؤرشفة" : $"جلسة {session:yyyy-MM-dd}   |   عدد الترشيحات {table.Rows.Count}";
            }
            catch (Exception ex) { if (!window.IsDisposed) status.Text = "تعذر الفحص: " + ex.Message; }
            finally { if (!window.IsDisposed) refresh.Enabled = true; }
        }
        refresh.Click += Refresh;
        // Header clicks have row index -1 and are ignored. The grid must expose the company and
        // symbol columns by these names.
        grid.CellDoubleClick += (s, e) =>
        {
            if (e.RowIndex < 0) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            // Smart VWAP is switched on at the first period entry before the chart loads, and then
            // the window closes.
            smartVwapBox.Checked = true; smartVwapPeriodBox.SelectedIndex = 0;
            LoadChartForSymbol(Convert.ToString(row.Cells["الشركة"].Value), Convert.ToString(row.Cells["الرمز"].Value), null);
            window.Close();
        };
        // The first scan starts when the window is shown, through the same handler as the button.
        window.Shown += (s, e) => refresh.PerformClick();
        window.Show(this);
    }
}
