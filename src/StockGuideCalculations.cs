/*
 * Builds a stock guide's computed content from a snapshot's analysis result. AnalyzeSignals fills
 * the snapshot's signal list from several readers and from local SMA50, 20-session-high and candle
 * checks. Gann lays prices on a square number spiral. Levels merges those Gann levels with pivot
 * and monthly Fibonacci levels. Guidance reads both the signals and that merged list to write a
 * multi-line verdict, so signals and levels must be produced before it is called.
 */
using System.Data;
namespace MarketExplorerWinForms { internal static class StockGuideCalculations {
    /// <summary>
    /// Gives the percent by which value sits above reference. For example, 105 against 100 gives 5
    /// and 95 gives -5. It returns null when either value is missing or reference is not positive,
    /// which also prevents division by zero.
    /// </summary>
    internal static decimal? Percent(decimal? value, decimal? reference) => reference is > 0 && value is not null ? 100m * (value.Value / reference.Value - 1m) : null;
    internal static void AnalyzeSignals(StockGuideSnapshot s, CancellationToken token) {
        var a = s.Analysis;
        using var quote = StockGuideBridge.QuoteRow(s.Quote, a, s.Symbol, s.Name);
        // Cancellation is checked before each reader and rethrown. Any other exception becomes a
        // Missing signal carrying its message, so one failing reader does not stop the others.
        void Add(string name, Func<StockGuideSignal> load) { token.ThrowIfCancellationRequested(); try { s.Signals.Add(load()); } catch (OperationCanceledException) { throw; } catch (Exception ex) { s.Signals.Add(StockGuideSignal.Missing(name, ex.Message)); } }
        Add("رادار مستكشف", () => ExplorerRadarForm.ReadForStockGuide(quote.Rows[0], a));
        Add("الارتداد الثلاثي", () => ReboundMonitorForm.ReadForStockGuide(quote.Rows[0], a));
        Add("الاختراق اللحظي المدعوم بالسيولة", () => StockChartUI.ReadBreakoutForStockGuide(a, token));
        Add("رادار الانطلاقة — عبور SMA50 الجديد", () => {
            var rows = a.Candles.Select(b => new EarlyLaunchRadarBacktest.Row { Date = b.Date, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume }).ToList();
            var avg = EarlyLaunchRadarBacktest.CalculateAverages(rows);
            if (avg == null) return StockGuideSignal.Missing("رادار الانطلاقة — عبور SMA50 الجديد", "يلزم 51 جلسة على الأقل.");
            // A new crossing compares the previous close with the previous average and the latest
            // close with the current average.
            var cross = EarlyLaunchRadarBacktest.IsCrossing(rows[^2].Close, avg.Value.Item1, rows[^1].Close, avg.Value.Item2);
            return new() { Source = "رادار الانطلاقة — عبور SMA50 الجديد", Tone = cross ? 1 : 0,
                State = cross ? (a.DailyFlow > 0 ? "عبور جديد + تدفق موجب" : "عبور جديد دون تدفق موجب") : "لا عبور جديد في هذه الجلسة",
                Level = avg.Value.Item2, Session = rows[^1].Date,
                Reason = "مقارنة الجلسة السابقة بالحالية بنفس دالة الرادار. لا يستعيد سجل أول رصد؛ المستوى المعروض SMA50 وليس سعر أول رصد محفوظ." };
        });
        // The last candle is excluded so that today's still-moving bar cannot raise the reference
        // high it is tested against.
        var previous = a.Candles.SkipLast(1).ToList();
        var today = a.Candles[^1];
        if (previous.Count >= 20) {
            var cap = previous.TakeLast(20).Max(b => b.High);
            s.Signals.Add(new() { Source = "قمة 20 جلسة سابقة", Level = cap, Session = today.Date,
                Tone = today.Close > cap ? 1 : 0, State = today.Close > cap ? "السعر أعلى القمة" : "لم يتجاوزها الآن",
                Reason = "القمة تستبعد شمعة اليوم المتحركة؛ لا تحدد وقت أول عبور أثناء الجلسة." });
        }
        if (previous.Count > 0) {
            var p = previous[^1];
            // Bullish engulfing means a red previous bar and a green current body covering it. For
            // example, previous 10→9 and today 8.9→10.1 matches.
            bool bull = p.Close < p.Open && today.Close > today.Open && today.Open <= p.Close && today.Close >= p.Open;
            decimal body = Math.Abs(today.Close-today.Open), range = today.High-today.Low;
            // Hammer example: open 10, close 10.2, low 9.5, high 10.3 gives body .2 and range .8
            // (ratio .25). The lower shadow is .5, at least .4, and the upper shadow is .1, at
            // most .2, so it matches.
            bool hammer = range > 0 && body > 0 && body/range <= .35m && Math.Min(today.Open,today.Close)-today.Low >= 2m*body && today.High-Math.Max(today.Open,today.Close) <= body;
            // Engulfing takes precedence in the state text when both patterns match, and either
            // pattern sets Tone 1.
            s.Signals.Add(new() { Source="قراءة شمعة الجلسة", Session=today.Date, State=bull?"ابتلاع شرائي قيد التكوين":hammer?"شمعة بمواصفات المطرقة":"لا نمط مطابق للشروط المعروضة", Tone=bull||hammer?1:0, Reason="قراءة وصفية: الابتلاع يشمل الجسم السابق؛ المطرقة تتطلب ظلًا سفليًا ضعف الجسم. تأكيد النمط يحتاج سياق الاتجاه وإغلاق الشمعة." });
        }
    }
    internal static StockGuideGann Gann(decimal price, bool automatic, decimal manualUnit, int manualSize) {
        decimal scale = manualUnit; int size = manualSize;
        // Automatic mode shrinks scale by tenths until price is at least scale, then grows it
        // while price/scale exceeds 40001. It then picks the smallest odd size from 9 to 201 whose
        // (size-1)²+1 covers price/scale. For example, price 25.5 keeps scale 1 and takes size 9,
        // since 8²+1 = 65.
        if (automatic) { scale = 1m; while (price < scale && scale > .0001m) scale /= 10m; while (price / scale > 40001m && scale < 100000000m) scale *= 10m; size = Enumerable.Range(4, 97).Select(n => n * 2 + 1).FirstOrDefault(n => price / scale <= (n - 1m) * (n - 1m) + 1m); if (size == 0) size = 201; }
        var r = new StockGuideGann { Size = size, Unit = scale }; var grid = new int[size, size]; int x = size/2, y = x, dx = 1, dy = 0, step = 1, leg = 0, legs = 0;
        // Writes 1 to size² outward from the centre in a square spiral. Turns are
        // counter-clockwise, and the leg length grows after every second turn (1,1,2,2,3,…). Each
        // cell is stored at mirrored row and column indexes.
        for (int i = 1; i <= size*size; i++) { grid[size-1-y,size-1-x] = i; x += dx; y += dy; leg++; if (leg == step) { leg = 0; legs++; (dx,dy) = (-dy,dx); if (legs % 2 == 0) step++; } }
        // Takes the centre row, the centre column and both diagonals. Each cell is added once,
        // which gives 4·size−3 levels (33 for size 9).
        var c = size/2; for (int i=0;i<size;i++) for (int j=0;j<size;j++) if (i==c || j==c || i==j || i+j==size-1) r.Levels.Add(new("جان","خط رئيسي", grid[i,j]*scale));
        foreach (var deg in new[]{120,240,360}) {
            double rad = deg % 360 * Math.PI/180, a = Math.Cos(rad), b = Math.Sin(rad), m = Math.Max(Math.Abs(a), Math.Abs(b));
            // Dividing by the larger of |cos| and |sin| makes the dominant axis move exactly step2
            // cells, so each point lands on ring step2 and stays inside the grid. At 360°, for
            // instance, it walks right along the centre row.
            for (int step2 = 1; step2 <= c; step2++) { int col=c+(int)Math.Round(step2*a/m,MidpointRounding.AwayFromZero), row=c-(int)Math.Round(step2*b/m,MidpointRounding.AwayFromZero); r.Angles.Add(new("جان",$"{deg}° | حلقة {step2}", grid[row, col]*scale)); }
        }
        return r;
    }
    internal static List<StockGuideLevel> Levels(MarketHistoricalAnalysisEngine.Result a, StockGuideGann gann) {
        var list = new List<StockGuideLevel>(gann.Levels);
        string[] names = ["S3", "S2", "S1", "المحور", "R1", "R2", "R3"];
        // Pivot indexes 0–6 map to S3 through R3. Missing or non-positive entries are skipped.
        for (int i=0;i<names.Length;i++) if (a.Pivots[i] > 0) list.Add(new("محاور الجلسة السابقة", names[i], a.Pivots[i]!.Value));
        decimal[] ratios = [0, .146m, .236m, .382m, .5m, .618m, .764m, .786m, .886m, 1m, 1.272m];
        // Labels show each ratio as a percent, for example .382 becomes 38.2% and 1.272 becomes
        // 127.2%.
        for (int i=0;i<ratios.Length;i++) if (a.FibonacciMonthly[i] > 0) list.Add(new($"فيبوناتشي {a.MonthlyRange}", $"{100m*ratios[i]:0.#}%", a.FibonacciMonthly[i]!.Value));
        return list;
    }
    internal static string Guidance(StockGuideSnapshot s, List<StockGuideLevel> levels) {
        var a = s.Analysis; decimal price = a.Candles[^1].Close;
        // Levels exactly equal to the price are neither resistance nor support.
        var resistance = levels.Where(l=>l.Price>price).OrderBy(l=>l.Price).FirstOrDefault();
        var support = levels.Where(l=>l.Price<price).OrderByDescending(l=>l.Price).FirstOrDefault();
        // Only signals whose source text contains the breakout or SMA50-crossing wording count
        // here.
        bool breakout = s.Signals.Any(x=>x.Tone==1 && (x.Source.Contains("اختراق") || x.Source.Contains("عبور SMA50")));
        // The first matching condition wins. Stale or unconfirmed sessions (date compared at
        // UTC+3) and unknown freshness override any flow reading. A warning (Tone −1) overrides a
        // breakout.
        string result = s.SessionConfirmed is false || s.Session != DateTime.UtcNow.AddHours(3).Date ? "قراءة جلسة سابقة / سعر الجلسة غير مؤكد؛ لا يُعتمد كتأكيد لحظي." : !s.IntradayFresh ? "جلسة السعر مطابقة، لكن حداثته داخل الجلسة غير مؤكدة؛ راجع وقت المصدر." : a.DailyFlow < 0 ? "تدفق يومي سالب؛ أي عبور ظاهر غير مدعوم بالسيولة اليومية." : !(a.DailyFlow > 0) ? "انتظار تدفق يومي موجب." : s.Signals.Any(x=>x.Tone==-1) ? "تدفق موجب مع تحذير من أحد المصادر؛ راجع التعارض قبل اعتماد العبور." : breakout && price > a.Ema20 && a.Macd > a.MacdSignal ? "عبور مدعوم بتدفق يومي موجب واتجاه وزخم متوافقين وفق الشروط الحالية." : "تدفق يومي موجب؛ انتظار اكتمال توافق الاختراق والاتجاه والزخم.";
        if (a.DailyFlow > 0 && (a.WeeklyFlow < 0 || a.MonthlyFlow < 0)) result += "\nالتدفق القصير موجب داخل تدفق أسبوعي أو شهري سالب؛ لم تكتمل موافقة الفترات.";
        if (a.DailyFlow < 0 && a.WeeklyFlow > 0) result += "\nتعارض: الأسبوعي موجب لكن جلسة اليوم تخصم منه.";
        // Distance example: price 100 and resistance 100.5 give 0.5%, which is below 0.75, so the
        // near-resistance note is added. Up to two distinct higher levels follow.
        if (resistance != null) { result += $"\nأقرب مقاومة حسابية: {resistance.Price:N2} ({resistance.Source})، المسافة {Percent(resistance.Price, price):N2}%."; if (Percent(resistance.Price,price) < .75m) result += " السعر قريب من مقاومة؛ المساحة قبلها محدودة."; var follow=levels.Where(l=>l.Price>resistance.Price).Select(l=>l.Price).Distinct().OrderBy(v=>v).Take(2).ToList(); result += "\nسيناريو مشروط بتجاوز المقاومة والثبات فوقها مع تدفق موجب" + (follow.Count > 0 ? ": المستويات التالية " + string.Join(" ثم ", follow.Select(v=>v.ToString("N2"))) : ": لا مستويات تالية متاحة ضمن النطاق") + "."; }
        if (support != null) result += $"\nأقرب دعم حسابي: {support.Price:N2} ({support.Source}). كسره يُضعف سيناريو التماسك؛ ليس وقفًا شخصيًا محسوبًا.";
        return result + "\nالنتيجة تجمع الشروط المتاحة ولا تمثل نسبة نجاح. سيولة الأسعار والأحجام تقديرية، وقراءة شمعة اليوم قابلة للتغير.";
    }
}}
