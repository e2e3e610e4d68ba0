/*
 * Runs WeinsteinStageAnalyzer over each stock's stored daily bars and turns each result into one
 * grid row. ScanAsync builds the table and the per-symbol analyses inside Task.Run, then replaces
 * the analyses dictionary. OpenStock reads that dictionary to open a stock's pattern form. The
 * analyzer options and alert choices live in fields. The settings dialog replaces them and then
 * calls the base class's RefreshResultsAsync.
 */
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>مرحلة وينشتاين لكل سهم من الشموع اليومية المخزنة؛ النقر المزدوج يفتح نموذج السهم، وزر الإعدادات يفتح إعدادات المنهجية والتنبيهات.</summary>
public sealed class WeinsteinStageForm : DailyScanForm
{
    /// <summary>
    /// Maps each symbol, compared ordinally, to its analysis from the last completed scan.
    /// </summary>
    private readonly Dictionary<string, WeinsteinStageAnalyzer.Analysis> analyses = new(StringComparer.Ordinal);
    private WeinsteinStageAnalyzer.Options options = new();
    private WeinsteinAlertOptions alerts = new();

    public WeinsteinStageForm() : base("WeinsteinStageForm", "مراحل وينشتاين | شموع يومية مغلقة")
    {
        var settings = new Button { Text = "⚙️ الإعدادات", AutoSize = true };
        // A cancelled dialog changes nothing. OK replaces both settings objects and rescans.
        settings.Click += async (_, _) =>
        {
            using var form = new WeinsteinSettingsForm(options, alerts);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            options = form.SelectedOptions; alerts = form.SelectedAlerts;
            await RefreshResultsAsync();
        };
        toolbar.Controls.Add(settings);
    }

    /// <summary>
    /// Any event kind not listed falls through to the last text.
    /// </summary>
    private static string EventText(WeinsteinStageAnalyzer.EventKind kind) => kind switch
    {
        WeinsteinStageAnalyzer.EventKind.TrendShift => "تحول الاتجاه",
        WeinsteinStageAnalyzer.EventKind.BaseFound => "اكتشاف التأسيس",
        WeinsteinStageAnalyzer.EventKind.Breakout => "اختراق",
        WeinsteinStageAnalyzer.EventKind.Retest => "إعادة اختبار",
        WeinsteinStageAnalyzer.EventKind.Buy => "شراء 3/3",
        WeinsteinStageAnalyzer.EventKind.Failed => "فشل النموذج",
        _ => "انتهاء المهلة"
    };

    protected override async Task<DataTable> ScanAsync()
    {
        var stocks = await ReadDailyBarsAsync();
        // These are snapshots of the current objects, so a settings change made while Task.Run is
        // working does not reach this scan.
        var settings = options; var alertOptions = alerts;
        var results = await Task.Run(() =>
        {
            var found = new Dictionary<string, WeinsteinStageAnalyzer.Analysis>(StringComparer.Ordinal);
            var table = new DataTable();
            foreach (var (name, type) in new[] { ("الرمز", typeof(string)), ("السهم", typeof(string)), ("المرحلة", typeof(string)), ("مؤكد حتى", typeof(DateTime)),
                ("المتوسط", typeof(decimal)), ("المقاومة", typeof(decimal)), ("مستوى الاختراق", typeof(decimal)), ("الإلغاء", typeof(decimal)), ("شروط الشراء", typeof(string)),
                ("جلسة الشراء", typeof(DateTime)), ("سعر الشراء", typeof(decimal)), ("الوقف", typeof(decimal)), ("الهدف 1R", typeof(decimal)), ("الهدف 2R", typeof(decimal)),
                ("آخر تنبيه", typeof(string)), ("السبب", typeof(string)) })
                table.Columns.Add(name, type);
            foreach (var stock in stocks)
            {
                WeinsteinStageAnalyzer.Analysis analysis;
                // When the last bar is live, one less than the bar count is passed. An
                // ArgumentException still adds a row for the stock, with the message in the reason
                // column. That stock gets no entry in found, so OpenStock does nothing for it.
                try { analysis = WeinsteinStageAnalyzer.Analyze(stock.Bars, settings, stock.LiveLast ? stock.Bars.Count - 1 : stock.Bars.Count); }
                catch (ArgumentException ex) { table.Rows.Add(stock.Symbol, stock.Name, "بيانات مرفوضة", null, null, null, null, null, null, null, null, null, null, null, null, ex.Message); continue; }
                found[stock.Symbol] = analysis;
                var frame = analysis.LastConfirmed;
                var pattern = analysis.LatestPattern;
                // The alert is the latest event whose kind is enabled in the alert options. With
                // none, the cell is empty.
                var alert = analysis.Events.LastOrDefault(e => alertOptions.Enabled(e.Kind));
                // Rounds to two places. A null becomes DBNull so the typed decimal columns accept
                // it.
                object value(decimal? v) => v.HasValue ? Math.Round(v.Value, 2) : DBNull.Value;
                // Without a confirmed frame, the row shows the WarmingUp stage name, an empty date
                // and a score of 0/3.
                table.Rows.Add(stock.Symbol, stock.Name, WeinsteinStageAnalyzer.StageName(frame?.State ?? WeinsteinStageAnalyzer.Stage.WarmingUp),
                    frame == null ? DBNull.Value : frame.Date, value(frame?.Average), value(pattern?.Resistance), value(pattern?.BreakoutLevel), value(pattern?.Invalidation),
                    $"{frame?.Score ?? 0}/3", pattern?.BuyIndex is { } buy ? analysis.Bars[buy].Date : DBNull.Value, value(pattern?.BuyPrice), value(pattern?.BuyStop),
                    value(pattern?.Target1R), value(pattern?.Target2R), alert == null ? "" : $"{EventText(alert.Kind)} {alert.Date:yyyy-MM-dd}", frame?.Reason ?? "");
            }
            return (found, table);
        });
        // The dictionary is swapped only after Task.Run returns.
        analyses.Clear();
        foreach (var pair in results.found) analyses[pair.Key] = pair.Value;
        return results.table;
    }

    protected override void OpenStock(DataRow row)
    {
        // A row without an analysis, such as one with rejected data, opens nothing.
        if (!analyses.TryGetValue(Convert.ToString(row["الرمز"]) ?? "", out var analysis)) return;
        var pattern = analysis.LatestPattern;
        new WeinsteinPatternForm(Convert.ToString(row["الرمز"]) ?? "", Convert.ToString(row["السهم"]) ?? "", analysis, null,
            pattern?.BuyIndex is { } buy ? analysis.Bars[buy].Date : null).Show(this);
    }
}
