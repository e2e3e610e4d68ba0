/*
 * A window that loads a stock-guide snapshot for a typed symbol or name and shows it in four tabs:
 * source signals, indicator values, price levels and guidance text. LoadGuideAsync resolves the
 * symbol, fetches the snapshot and stores it in the snapshot field before ShowSnapshot fills the
 * grids. ShowLevels rebuilds levels and guidance from that field plus the Gann controls, and runs
 * again when those controls change. A cancellation source lets a newer load supersede an older
 * one.
 */
using System.Globalization;

namespace MarketExplorerWinForms;

/// <summary>🧭 المرشد الذكي للسهم: لقطة StockGuideService (السعر، مؤشرات المحرك التاريخي، إشارات المصادر، مستويات جان والمحاور والفيبوناتشي، والتوجيه).</summary>
public sealed class StockGuideForm : Form
{
    private readonly StockGuideService service = new();
    private readonly TextBox txtSymbol = new() { Width = 160 };
    private readonly Button btnLoad = new() { Text = "تحديث 🔄", Width = 100, Height = 28 };
    private readonly CheckBox chkAutoGann = new() { Text = "جان تلقائي", Checked = true, AutoSize = true };
    /// <summary>
    /// The manual Gann unit, with four decimals and a floor of 0.0001, so it is never zero.
    /// </summary>
    private readonly NumericUpDown numUnit = new() { DecimalPlaces = 4, Minimum = 0.0001m, Maximum = 100000m, Value = 1m, Increment = 0.01m, Width = 90 };
    /// <summary>
    /// The square size steps by 2 from 9, so changes made with the arrows keep it odd.
    /// </summary>
    private readonly NumericUpDown numSize = new() { Minimum = 9, Maximum = 201, Value = 9, Increment = 2, Width = 60 };
    private readonly Label lblHeader = new() { Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label lblWarning = new() { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DarkRed, BackColor = Color.Gainsboro };
    private readonly DataGridView gridSignals = NewGrid("المصدر", "الحالة", "المستوى", "الجلسة", "السبب");
    private readonly DataGridView gridIndicators = NewGrid("المؤشر", "القيمة");
    private readonly DataGridView gridLevels = NewGrid("المصدر", "المستوى", "السعر", "المسافة %");
    private readonly TextBox txtGuidance = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 11) };
    /// <summary>
    /// The source for the load in progress; each new load replaces it, and the next load or closing
    /// the form cancels it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// The last snapshot shown; it is null until the first load succeeds, which ShowLevels checks.
    /// </summary>
    private StockGuideSnapshot? snapshot;

    public StockGuideForm(string symbol)
    {
        Text = "🧭 المرشد الذكي للسهم - " + symbol;
        Size = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10);
        txtSymbol.Text = symbol;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), FlowDirection = FlowDirection.LeftToRight };
        top.Controls.AddRange(new Control[] { new Label { Text = "الرمز أو الاسم:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, txtSymbol, btnLoad,
            chkAutoGann, new Label { Text = "وحدة جان:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, numUnit,
            new Label { Text = "حجم المربع:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, numSize });
        var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = true };
        foreach (var (title, control) in new (string, Control)[] { ("الإشارات", gridSignals), ("المؤشرات", gridIndicators), ("المستويات", gridLevels), ("التوجيه", txtGuidance) })
        {
            var page = new TabPage(title);
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
        }
        // The fill control is added first and the top bar last, so WinForms docks the bar and then
        // the header at the top, the warning at the bottom, and gives the tabs what is left.
        Controls.Add(tabs);
        Controls.Add(lblWarning);
        Controls.Add(lblHeader);
        Controls.Add(top);

        // The button and the Enter key pass reload as true, while the first showing of the form
        // passes false.
        btnLoad.Click += async (_, _) => await LoadGuideAsync(true);
        txtSymbol.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await LoadGuideAsync(true); } };
        chkAutoGann.CheckedChanged += (_, _) => ShowLevels();
        // Unit and size changes redraw the levels only when automatic Gann is off; toggling the
        // checkbox always redraws.
        numUnit.ValueChanged += (_, _) => { if (!chkAutoGann.Checked) ShowLevels(); };
        numSize.ValueChanged += (_, _) => { if (!chkAutoGann.Checked) ShowLevels(); };
        Shown += async (_, _) => await LoadGuideAsync(false);
        FormClosed += (_, _) => loading?.Cancel();
    }

    private static DataGridView NewGrid(params string[] headers)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White
        };
        // Each header text serves as both the column name and the caption.
        foreach (var h in headers) grid.Columns.Add(h, h);
        return grid;
    }

    /// <summary>
    /// Formats a value with two decimals in the current culture, or as an em dash when it is null.
    /// </summary>
    private static string N(decimal? value) => value.HasValue ? value.Value.ToString("N2", CultureInfo.CurrentCulture) : "—";

    private async Task LoadGuideAsync(bool reload)
    {
        // Cancels the previous load first, so its result, if it arrives later, is discarded by the
        // check after the awaits.
        loading?.Cancel();
        var cts = loading = new CancellationTokenSource();
        btnLoad.Enabled = false;
        lblWarning.Text = "جاري تحميل المرشد...";
        try
        {
            string symbol = await service.ResolveSymbolAsync(txtSymbol.Text, cts.Token);
            var s = await service.LoadAsync(symbol, reload, cts.Token);
            // A cancelled load or a closed form keeps the current display. The snapshot is
            // assigned before ShowSnapshot because ShowLevels reads the field, not the argument.
            if (cts.IsCancellationRequested || IsDisposed) return;
            snapshot = s;
            Tag = s.Symbol;
            Text = $"🧭 المرشد الذكي للسهم - {s.Name} ({s.Symbol})";
            ShowSnapshot(s);
            lblWarning.Text = s.Warning;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is shown in the warning label in place of the snapshot's warning.
            if (!IsDisposed) lblWarning.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed) btnLoad.Enabled = true;
        }
    }

    private void ShowSnapshot(StockGuideSnapshot s)
    {
        var a = s.Analysis;
        // The last candle supplies the current price, so Candles must not be empty or this
        // indexing throws.
        var last = a.Candles[^1];
        lblHeader.Text = $"{s.Name} ({s.Symbol}) | آخر سعر {last.Close:N2} | الجلسة {s.Session:yyyy-MM-dd} ({(s.SessionConfirmed ? "مؤكدة" : "غير مؤكدة")})" +
                         (s.SourceTime.HasValue ? $" | وقت المصدر {s.SourceTime:HH:mm:ss}" : "") + $" | الاستلام {s.ReceivedAt:HH:mm:ss}";

        gridSignals.Rows.Clear();
        foreach (var signal in s.Signals)
        {
            int i = gridSignals.Rows.Add(signal.Source, signal.State, N(signal.Level), signal.Session?.ToString("yyyy-MM-dd") ?? "—", signal.Reason);
            // Tone 1 is green, -1 red, 0 black, and anything else, such as the default 2, gray.
            gridSignals.Rows[i].DefaultCellStyle.ForeColor = signal.Tone == 1 ? Color.DarkGreen : signal.Tone == -1 ? Color.DarkRed : signal.Tone == 0 ? Color.Black : Color.Gray;
        }

        gridIndicators.Rows.Clear();
        // Twenty-four fixed indicator rows, each formatted by N so that missing values show a
        // dash.
        foreach (var (name, value) in new (string, decimal?)[]
        {
            ("EMA20", a.Ema20), ("EMA50", a.Ema50), ("EMA200", a.Ema200), ("RSI14", a.Rsi14), ("MACD", a.Macd), ("إشارة MACD", a.MacdSignal),
            ("Stoch %K", a.StochK), ("Stoch %D", a.StochD), ("Williams %R", a.WilliamsR), ("SuperTrend", a.SuperTrend), ("ATR10", a.Atr10),
            ("Parabolic SAR", a.ParabolicSar), ("VWAP تقديري", a.VwapProxy), ("التدفق اليومي", a.DailyFlow), ("التدفق %", a.FlowPercent),
            ("التدفق الأسبوعي", a.WeeklyFlow), ("التدفق الشهري", a.MonthlyFlow), ("الدعم", a.Support), ("نقطة التفعيل", a.Trigger),
            ("الهدف 1", a.Target1), ("الهدف 2", a.Target2), ("الوقف", a.Stop), ("العائد/المخاطرة", a.RiskReward), ("الإغلاق السابق", a.PreviousClose)
        })
            gridIndicators.Rows.Add(name, N(value));
        // The SuperTrend direction is listed only when it is known; the notes row always comes
        // last.
        if (a.SuperTrendBullish.HasValue) gridIndicators.Rows.Add("اتجاه SuperTrend", a.SuperTrendBullish.Value ? "صاعد" : "هابط");
        gridIndicators.Rows.Add("ملاحظات", a.Notes);
        ShowLevels();
    }

    private void ShowLevels()
    {
        // Redraw requests from the Gann controls that arrive before the first load end here.
        if (snapshot == null) return;
        decimal price = snapshot.Analysis.Candles[^1].Close;
        var gann = StockGuideCalculations.Gann(price, chkAutoGann.Checked, numUnit.Value, (int)numSize.Value);
        var levels = StockGuideCalculations.Levels(snapshot.Analysis, gann);
        gridLevels.Rows.Clear();
        // Levels with the same source and price collapse to the first one, then list from highest
        // to lowest price.
        foreach (var level in levels.GroupBy(l => (l.Source, l.Price)).Select(g => g.First()).OrderByDescending(l => l.Price))
            gridLevels.Rows.Add(level.Source, level.Name, level.Price.ToString("N2"), N(StockGuideCalculations.Percent(level.Price, price)));
        // The guidance text separates lines with \n, which a multiline TextBox needs as
        // Environment.NewLine to break lines; the Gann unit prints with up to four decimals.
        txtGuidance.Text = StockGuideCalculations.Guidance(snapshot, levels).Replace("\n", Environment.NewLine)
                           + Environment.NewLine + $"وحدة جان {gann.Unit:0.####} | المربع {gann.Size}×{gann.Size}";
    }
}
