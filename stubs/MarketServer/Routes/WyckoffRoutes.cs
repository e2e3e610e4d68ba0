// Stand-in for the real back end: the daily Wyckoff range scan read by WyckoffRangeForm (api/scanners/wyckoff),
// one row per stock, and with &symbol= the stock's per-session series that WyckoffRangeChart draws; computed from
// the closed candles of dbo.DailyPrice_History (today's candle is left out), up to asOf when given.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class WyckoffRoutes
{
    static readonly Dictionary<string, string> Meaning = new()
    {
        ["SC"] = "ذروة بيع بحجم مرتفع عند قاع محلي", ["BC"] = "ذروة شراء بحجم مرتفع عند قمة محلية",
        ["AR"] = "الارتداد التلقائي الذي يحدد الطرف الآخر للنطاق", ["Spring"] = "كسر كاذب للدعم ثم إغلاق داخل النطاق",
        ["UTAD"] = "اختراق كاذب للمقاومة ثم إغلاق داخل النطاق", ["SOS"] = "إغلاق فوق المقاومة: علامة قوة",
        ["SOW"] = "إغلاق تحت الدعم: علامة ضعف", ["LPS"] = "عودة إلى المقاومة المخترقة مع إغلاق فوقها",
        ["LPSY"] = "عودة إلى الدعم المكسور مع إغلاق تحته", ["SOS lost"] = "عاد الإغلاق داخل النطاق بعد الاختراق",
        ["BREAKDOWN"] = "إغلاق تحت دعم نطاق التجميع: فشل النطاق", ["BROKEN"] = "إغلاق فوق مقاومة نطاق التصريف: فشل النطاق",
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/scanners/wyckoff", async (string? entry, string? stop, decimal? reversal, int? score, DateTime? asOf, string? symbol) =>
        {
            var history = await ReadHistoryAsync();
            var names = (await ReadLiveAsync()).ToDictionary(l => l.Id, l => l.Name);
            var until = asOf?.Date ?? DateTime.UtcNow.AddHours(3).Date.AddDays(-1);
            var t = new TableAnswer().Column("Symbol", "String").Column("Name", "String").Column("Date", "DateTime").Column("Open", "Decimal")
                .Column("High", "Decimal").Column("Low", "Decimal").Column("Close", "Decimal").Column("RangeState", "String").Column("RangeActive", "Boolean")
                .Column("State", "String").Column("Phase", "String").Column("Event", "String").Column("EventMeaning", "String").Column("EventDate", "DateTime")
                .Column("ConfirmDate", "DateTime").Column("Support", "Decimal").Column("Resistance", "Decimal").Column("Target", "Decimal")
                .Column("Signal", "String").Column("SignalDate", "DateTime").Column("TradeState", "String").Column("Active", "Boolean")
                .Column("Entry", "Decimal").Column("Stop", "Decimal").Column("TP1", "Decimal").Column("TP2", "Decimal").Column("TP3", "Decimal")
                .Column("TP1Hit", "Boolean").Column("TP2Hit", "Boolean").Column("TP3Hit", "Boolean").Column("Quality", "Int32").Column("EffortSource", "String")
                .Column("DrawSupport", "Decimal").Column("DrawResistance", "Decimal").Column("DrawTarget", "Decimal").Column("DrawPhase", "String")
                .Column("DrawSide", "Int32").Column("DrawFailed", "Boolean").Column("Detection", "String").Column("TradeMark", "String");
            foreach (var (id, all) in history.Where(h => h.Key != "9999" && (symbol == null || h.Key == symbol.Trim())).OrderBy(h => h.Key, StringComparer.Ordinal))
            {
                var bars = all.Where(b => b.Date.Date <= until).ToList();
                if (bars.Count < 30) continue;
                var rows = Analyze(bars, entry ?? "LPS", stop ?? "Wick", reversal ?? 1, score ?? 60, symbol != null);
                foreach (var r in symbol == null ? rows.TakeLast(1) : rows.TakeLast(250))
                    t.Row(new object?[] { id, names.GetValueOrDefault(id, id) }.Concat(r).ToArray());
            }
            return t.ToResult();
        });
    }

    /// <summary>
    /// The range: the latest session whose volume beats `score`% of the 60 before it and that is the lowest low (selling
    /// climax SC → accumulation) or highest high (buying climax BC → distribution) of the 5 sessions each side; the
    /// automatic rally AR is the extreme after it, known once a close comes back `reversal` × ATR14 from it. Support and
    /// resistance are the climax and AR extremes. Then, in accumulation: Spring (low under support, close above), SOS
    /// (close above resistance), LPS (after SOS, low within ½ ATR of resistance and close above), SOS lost (close back
    /// under resistance), BREAKDOWN (close under support: the range failed); distribution mirrors them (UTAD, SOW, LPSY,
    /// BROKEN). Phases: A climax → AR, B range, C Spring/UTAD, D SOS/SOW, E LPS/LPSY. The signal is the first event of the
    /// entry setting (SpringLPS: an LPS after a Spring) at its close; stop at the signal candle's wick, the range's
    /// extreme since AR (Structure) or 1.5 × ATR; targets 1R, 2R, 3R; target of the range = the range height beyond it.
    /// Quality = the event's volume score. One row of values (after Symbol, Name) per session; the scan keeps the last.
    /// </summary>
    static List<object?[]> Analyze(List<Bar> b, string entry, string stopMode, decimal reversal, int score, bool series)
    {
        int n = b.Count;
        var atr = new decimal[n];
        for (int i = 1; i < n; i++)
            atr[i] = Enumerable.Range(Math.Max(1, i - 13), Math.Min(14, i)).Average(j => Math.Max(b[j].High - b[j].Low, Math.Max(Math.Abs(b[j].High - b[j - 1].Close), Math.Abs(b[j].Low - b[j - 1].Close))));
        int VolumeScore(int i) { var before = b.Skip(Math.Max(0, i - 60)).Take(Math.Min(60, i)).ToList(); return before.Count == 0 ? 0 : 100 * before.Count(x => x.Volume < b[i].Volume) / before.Count; }
        int climax = -1; bool bull = true;
        for (int i = n - 3; i >= Math.Max(20, n - 120) && climax < 0; i--)
        {
            var around = b.Skip(i - 5).Take(11).ToList();
            if (VolumeScore(i) < score) continue;
            if (b[i].Low == around.Min(x => x.Low)) { climax = i; bull = true; }
            else if (b[i].High == around.Max(x => x.High)) { climax = i; bull = false; }
        }
        int side = bull ? 1 : -1, ar = -1, known = -1;
        if (climax >= 0)
            for (int j = climax + 1; j < n && known < 0; j++)
            {
                decimal extreme = ar < 0 ? (bull ? b[climax].High : b[climax].Low) : bull ? b[ar].High : b[ar].Low;
                if (side * ((bull ? b[j].High : b[j].Low) - extreme) > 0 || ar < 0) ar = j;
                else if (side * (extreme - b[j].Close) >= reversal * atr[j]) known = j;
            }
        decimal? support = null, resistance = null, target = null;
        if (climax >= 0) { if (bull) support = b[climax].Low; else resistance = b[climax].High; }
        if (known >= 0) { if (bull) resistance = b[ar].High; else support = b[ar].Low; target = bull ? 2 * resistance - support : 2 * support - resistance; }
        var events = new string?[n]; var phases = new string[n];
        if (climax >= 0) { events[climax] = bull ? "SC" : "BC"; if (ar >= 0 && known >= 0) events[ar] = "AR"; }
        int stage = 0, failedAt = -1, signal = -1; bool sawTest = false;
        for (int i = 0; i < n; i++)
        {
            if (climax < 0 || i < climax) { phases[i] = ""; continue; }
            if (known < 0 || i <= known) { phases[i] = "A"; continue; }
            if (failedAt >= 0) { phases[i] = ""; continue; }
            decimal s = support!.Value, r = resistance!.Value, edge = bull ? r : s, inner = bull ? s : r;
            decimal close = b[i].Close, far = bull ? b[i].Low : b[i].High, near = bull ? b[i].High : b[i].Low;
            string? e = null;
            if (side * (inner - close) > 0) { e = bull ? "BREAKDOWN" : "BROKEN"; failedAt = i; }
            else if (stage < 2 && side * (inner - far) > 0) { e = bull ? "Spring" : "UTAD"; stage = 1; sawTest = true; }
            else if (stage < 2 && side * (close - edge) > 0) { e = bull ? "SOS" : "SOW"; stage = 2; }
            else if (stage >= 2 && side * (edge - close) > 0) { e = "SOS lost"; stage = sawTest ? 1 : 0; }
            else if (stage == 2 && side * (far - edge) <= atr[i] / 2) { e = bull ? "LPS" : "LPSY"; stage = 3; }
            events[i] ??= e;
            phases[i] = failedAt >= 0 ? "" : new[] { "B", "C", "D", "E" }[stage];
            bool fits = entry switch { "Spring" => e is "Spring" or "UTAD", "SOS" => e is "SOS" or "SOW", "SpringLPS" => e is "LPS" or "LPSY" && sawTest, _ => e is "LPS" or "LPSY" };
            if (signal < 0 && fits) signal = i;
        }
        decimal? entryPrice = null, stop = null; var tp = new decimal?[3]; var hit = new bool[3]; int stoppedAt = -1;
        if (signal >= 0)
        {
            entryPrice = b[signal].Close;
            stop = stopMode switch
            {
                "Structure" => bull ? b.Skip(known).Take(signal - known + 1).Min(x => x.Low) : b.Skip(known).Take(signal - known + 1).Max(x => x.High),
                "ATR" => entryPrice - side * 1.5m * atr[signal],
                _ => bull ? b[signal].Low : b[signal].High,
            };
            decimal risk = Math.Abs(entryPrice.Value - stop.Value); if (risk == 0) risk = atr[signal];
            for (int k = 0; k < 3; k++) tp[k] = entryPrice + side * (k + 1) * risk;
            for (int j = signal + 1; j < n && stoppedAt < 0 && !hit[2]; j++)
            {
                if (side * (stop.Value - (bull ? b[j].Low : b[j].High)) >= 0) { stoppedAt = j; break; }
                for (int k = 0; k < 3; k++) if (side * ((bull ? b[j].High : b[j].Low) - tp[k]!.Value) >= 0) hit[k] = true;
            }
        }
        string tradeState = signal < 0 ? "" : stoppedAt >= 0 ? "ضرب الوقف" + (hit[0] ? " بعد الهدف الأول" : "") : hit[2] ? "تحققت الأهداف الثلاثة" : hit[1] ? "تحقق الهدف الثاني" : hit[0] ? "تحقق الهدف الأول" : "صفقة نشطة";
        var rows = new List<object?[]>();
        int lastEvent = -1;
        for (int i = 0; i < n; i++)
        {
            if (events[i] != null) lastEvent = i;
            var p = phases[i]; bool failed = failedAt >= 0 && i >= failedAt, known_ = known >= 0 && i >= known;
            string code = series ? events[i] ?? "" : lastEvent >= 0 ? events[lastEvent]! : "";   // the series marks each event on its own session
            string rangeState = climax < 0 || i < climax ? "لا يوجد نطاق" : (bull ? "تجميع" : "تصريف") + " | " + (failed ? "BROKEN" : p == "A" ? "انتظار الارتداد AR" : p == "E" ? (bull ? "MARKUP" : "MARKDOWN") : "نطاق " + p);
            string state = climax < 0 || i < climax ? "لا يوجد نطاق نشط" : failed ? "فشل النطاق" : p switch
            { "A" => "انتظار الارتداد AR", "B" => "بناء النطاق", "C" => "كسر كاذب مؤكد", "D" => "اختراق مؤكد؛ انتظار LPS", _ => bull ? "LPS مؤكد" : "LPSY مؤكد" };
            bool traded = signal >= 0 && i >= signal;
            rows.Add([b[i].Date, b[i].Open, b[i].High, b[i].Low, b[i].Close, rangeState, climax >= 0 && i >= climax && !failed && p != "E",
                state, p, code, code.Length > 0 ? Meaning[code] : "", lastEvent >= 0 ? b[lastEvent].Date : null, lastEvent >= 0 && lastEvent + 1 <= i ? b[lastEvent + 1].Date : null,
                known_ ? support : null, known_ ? resistance : null, known_ ? target : null,
                traded ? (bull ? "شراء" : "إشارة هابطة") : "", traded ? b[signal].Date : null, traded ? tradeState : "", traded && stoppedAt < 0 && !hit[2],
                traded ? entryPrice : null, traded ? stop : null, traded ? tp[0] : null, traded ? tp[1] : null, traded ? tp[2] : null, traded && hit[0], traded && hit[1], traded && hit[2],
                lastEvent >= 0 ? VolumeScore(lastEvent) : 0, "حجم الجلسة اليومي",
                known_ && !failed ? support : null, known_ && !failed ? resistance : null, known_ && !failed ? target : null, p, side, failed,
                i == known ? "رُصد النطاق بعد تأكيد الارتداد" : "", i == signal ? (bull ? "▲ دخول" : "▼ دخول") : ""]);
        }
        return rows;
    }
}
