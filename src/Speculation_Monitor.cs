/*
 * Monitors one stock symbol in a themed form. The constructor builds and colours the controls, the
 * first refresh runs on Shown, and a ten-second timer keeps refreshing afterwards when auto is
 * checked; closing stops the timer and cancels the shared token. ReadSnapshotAsync gathers the
 * current DailyPrice row, up to 250 earlier archived sessions, a historical analysis of those
 * candles and the saved technical snapshot, which it republishes and rereads once when it is
 * stale.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    public partial class Speculation_Monitor : Form
    {
        private System.ComponentModel.IContainer components;
        private readonly MonitorPalette palette = new MonitorPalette();
        private readonly Timer monitorTimer;
        /// <summary>
        /// Cancelled on FormClosing; any database call given its token stops waiting once the form
        /// closes.
        /// </summary>
        private readonly CancellationTokenSource monitorCancel = new CancellationTokenSource();
        private readonly Dictionary<string, FollowPlan> monitorPlans = new Dictionary<string, FollowPlan>();
        private readonly Dictionary<string, List<PriceBar>> monitorSamples = new Dictionary<string, List<PriceBar>>();
        private string monitorSymbol = "", monitorLastError = "";
        private Snapshot? monitorSnapshot;
        private FollowPlan? monitorPlan;
        private decimal? monitorPrevious;
        private DateTime monitorFetched;
        private bool monitorBusy;
        private Label monitorTitle, monitorPrice, monitorChange, monitorRange, monitorState, monitorStatus;
        private TextBox monitorSearch;
        private ComboBox monitorTheme, monitorInterval, monitorPeriod;
        private Button monitorApply, monitorRefresh, monitorEdit;
        private CheckBox monitorAuto, monitorLive;
        private PriceCanvas monitorChart;
        private RichTextBox monitorAnalysis;
        private TargetTrack monitorTrack;
        private ListBox monitorEvents;

        /// <summary>
        /// These shortcuts read the current palette each time, so they follow a theme change
        /// without being reassigned.
        /// </summary>
        private Color Ink => palette.Ink;
        private Color Green => palette.Green;
        private Color Red => palette.Red;
        private Color Blue => palette.Blue;

        public Speculation_Monitor(string symbol)
        {
            components = new System.ComponentModel.Container();
            // Owned by the components container so it is disposed with the form; 10000 ms gives a
            // refresh every ten seconds while enabled.
            monitorTimer = new Timer(components) { Interval = 10000 };
            monitorTimer.Tick += async (_, _) => await RefreshMonitorAsync(false);
            BuildMonitor();
            ApplyMonitorTheme(this);
            // A null symbol becomes an empty string, and the trimmed value is both stored and
            // shown in the search box.
            monitorSymbol = monitorSearch.Text = (symbol ?? "").Trim();
            // The timer is enabled only after the first awaited refresh finishes, so no tick fires
            // during the initial load; it stays off when auto is unchecked.
            Shown += async (_, _) => { await RefreshMonitorAsync(true); monitorTimer.Enabled = monitorAuto.Checked; };
            // Stopping the timer before cancelling keeps a new tick from starting a refresh after
            // cancellation.
            FormClosing += (_, _) => { monitorTimer.Stop(); monitorCancel.Cancel(); };
        }

        private async void butSearch_Click(object? sender, EventArgs e) => await RefreshMonitorAsync(true);

        private async void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marks the key as handled so the Enter press is not passed on to the text box.
            e.SuppressKeyPress = true;
            await RefreshMonitorAsync(true);
        }

        private Label MakeLabel(string text, float size, Color color) =>
            new Label { Text = text, Font = new Font("Segoe UI", size, FontStyle.Bold), ForeColor = color, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes };

        private Button MakeButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Margin = new Padding(5, 8, 5, 5), Padding = new Padding(6, 2, 6, 2), Cursor = Cursors.Hand };
            button.Click += click;
            return button;
        }

        // يلون النافذة أو الحوار بحسب الثيم: الخلفية للحاويات، والسطح للبطاقات والمدخلات.
        private void ApplyMonitorTheme(Control root)
        {
            root.BackColor = palette.Background; root.ForeColor = palette.Ink;
            // A palette with the opposite Dark setting lets the recursion recognise labels that
            // were blue under the previous theme, so their accent survives a theme switch.
            ThemeChildren(root, new MonitorPalette { Dark = !palette.Dark });
        }

        private void ThemeChildren(Control parent, MonitorPalette other)
        {
            // Recursion happens only in the default branch, so charts, labels, buttons and input
            // controls are themed but their own children are not visited.
            foreach (Control control in parent.Controls)
            {
                // A card is a plain Panel: layout panels and scrolling panels count as containers
                // and take the background instead.
                bool card = control is Panel panel && panel is not TableLayoutPanel && panel is not FlowLayoutPanel && !panel.AutoScroll;
                switch (control)
                {
                    case PriceCanvas canvas: canvas.Palette = palette; canvas.BackColor = palette.Surface; canvas.Invalidate(); break;
                    case TargetTrack track: track.Palette = palette; track.BackColor = palette.Surface; track.Invalidate(); break;
                    case Label label:
                        bool inCard = label.Parent is Panel host && host is not TableLayoutPanel && host is not FlowLayoutPanel && !host.AutoScroll;
                        label.BackColor = inCard ? palette.Surface : palette.Background;
                        // Labels that are blue in either palette become the current Blue; any
                        // other colour, including green or red, is reset to Ink.
                        label.ForeColor = label.ForeColor == palette.Blue || label.ForeColor == other.Blue ? palette.Blue : palette.Ink;
                        break;
                    case Button button: button.BackColor = palette.Surface; button.ForeColor = palette.Ink; button.FlatAppearance.BorderColor = palette.Border; break;
                    case TextBox or ComboBox or NumericUpDown or RichTextBox or ListBox: control.BackColor = palette.Surface; control.ForeColor = palette.Ink; break;
                    default: control.BackColor = card ? palette.Surface : palette.Background; control.ForeColor = palette.Ink; ThemeChildren(control, other); break;
                }
            }
        }

        /// <summary>
        /// Returns the not-available text for a missing or non-positive level; otherwise it
        /// compares Last with the level, e.g. Last 25.4 against 25 gives the above text, and 25
        /// against 25 gives the at text.
        /// </summary>
        private static string PriceVsIndicator(decimal? value, Snapshot snapshot) =>
            !value.HasValue || value <= 0 ? "غير متاح" : snapshot.Last > value ? "السعر فوقه" : snapshot.Last < value ? "السعر تحته" : "السعر عنده";

        // لقطة السهم: صف DailyPrice الحالي (تاريخ الجلسة go1m_1)، والشموع المؤرشفة قبله، واللقطة الفنية اليومية التي ينشرها CentralTechnicalPublisher.
        private async Task<Snapshot> ReadSnapshotAsync(string symbol, CancellationToken token)
        {
            var snapshot = new Snapshot();
            using var connection = MarketExplorer.Database.GetConnection();
            // Opens only when not already open, so an open connection from GetConnection is reused
            // as it is.
            if (connection.State != ConnectionState.Open) await connection.OpenAsync(token);
            using (var command = new SqlCommand("SELECT TOP 1 * FROM dbo.DailyPrice WHERE ID=@symbol ORDER BY go1m_1 DESC", connection))
            {
                command.Parameters.AddWithValue("@symbol", symbol);
                using var reader = await command.ExecuteReaderAsync(token);
                if (!await reader.ReadAsync(token)) throw new InvalidOperationException("لا يوجد سعر حالي للرمز " + symbol + ".");
                foreach (var pair in ReadFields(reader)) snapshot.Values[pair.Key] = pair.Value!;
            }
            var values = snapshot.Values!;
            snapshot.Name = Field(values, "NAME");
            snapshot.Last = Number(values, "LAST") ?? 0;
            // A missing or non-positive last price aborts the whole read with an exception instead
            // of producing a snapshot.
            if (snapshot.Last <= 0) throw new InvalidOperationException("السعر الأخير غير متاح للرمز " + symbol + ".");
            snapshot.Open = Number(values, "OPEN_Price"); snapshot.High = Number(values, "HIGH"); snapshot.Low = Number(values, "LOW");
            bool hasSession = TryReadSessionDate(values, "go1m_1", out DateTime session);
            // The current session becomes a bar only when its date parses and the bar passes
            // IsCandle; otherwise CurrentBar stays null and no live candle is built below.
            if (hasSession)
            {
                var bar = new PriceBar { Date = session.Date, Open = snapshot.Open, High = snapshot.High, Low = snapshot.Low, Close = snapshot.Last, Volume = Number(values, "VOLUME") };
                if (bar.IsCandle) snapshot.CurrentBar = bar;
            }
            using (var command = new SqlCommand("SELECT TOP (250) History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.DailyPrice_History WHERE ID=@symbol AND History_date < @session ORDER BY History_date DESC", connection))
            {
                command.Parameters.AddWithValue("@symbol", symbol);
                // Without a session date the cutoff becomes the latest possible date, so all
                // archived rows qualify; with one, the current session is excluded because
                // CurrentBar already covers it.
                command.Parameters.AddWithValue("@session", hasSession ? session.Date : DateTime.MaxValue.Date);
                using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    var row = ReadFields(reader);
                    var close = Number(row, "LAST");
                    // Rows without a positive close or a readable date are dropped, so History can
                    // hold fewer than 250 bars.
                    if (!close.HasValue || close <= 0 || !TryReadSessionDate(row, "History_date", out DateTime date)) continue;
                    snapshot.History.Add(new PriceBar { Date = date.Date, Open = Number(row, "OPEN_Price"), High = Number(row, "HIGH"), Low = Number(row, "LOW"), Close = close.Value, Volume = Number(row, "VOLUME") });
                }
            }
            // The query returns newest first; reversing leaves History ordered oldest to newest.
            snapshot.History.Reverse();
            if (snapshot.History.Count == 0) snapshot.HistoryWarning = "لا توجد جلسات مؤرشفة لهذا السهم؛ المعروض السعر الحالي ومستويات الخطة فقط.";
            // Only bars passing IsCandle reach the engine, and a missing volume is passed as 0.
            var candles = snapshot.History.Where(x => x.IsCandle).Select(x => new MarketHistoricalAnalysisEngine.Candle { Date = x.Date, Open = x.Open!.Value, High = x.High!.Value, Low = x.Low!.Value, Close = x.Close, Volume = x.Volume ?? 0 }).ToList();
            var live = snapshot.CurrentBar == null ? null : new MarketHistoricalAnalysisEngine.Candle { Date = snapshot.CurrentBar.Date, Open = snapshot.CurrentBar.Open!.Value, High = snapshot.CurrentBar.High!.Value, Low = snapshot.CurrentBar.Low!.Value, Close = snapshot.Last, Volume = snapshot.CurrentBar.Volume ?? 0 };
            var analysis = MarketHistoricalAnalysisEngine.Calculate(candles, live);
            // The analysis is kept only when it holds at least two candles; otherwise
            // HistoricalAnalysis is null.
            snapshot.HistoricalAnalysis = analysis.Candles.Count > 1 ? analysis : null;

            await ReadTechnicalAsync(connection, symbol, snapshot, token);
            // When the saved snapshot is stale, the session is known and the symbol is numeric
            // (e.g. "2222" parses to 2222), the snapshot is republished and read once more; a
            // non-numeric symbol keeps the stale result and its warning.
            if ((!snapshot.TechnicalCurrent) && hasSession && int.TryParse(symbol, out int id))
            {
                await CentralTechnicalPublisher.PublishDailySymbolAsync(id, token);
                await ReadTechnicalAsync(connection, symbol, snapshot, token);
            }
            return snapshot;
        }

        // أحدث لقطة فنية محفوظة؛ تعد مطابقة عندما توافق جلسة المصدر وسعره.
        private static async Task ReadTechnicalAsync(SqlConnection connection, string symbol, Snapshot snapshot, CancellationToken token)
        {
            // Reset first so the second call after republishing never mixes fields or status from
            // the earlier read.
            snapshot.Technical.Clear(); snapshot.TechnicalCurrent = false;
            using var command = new SqlCommand("SELECT TOP 1 * FROM dbo.StockTechnicalSnapshot WHERE Symbol=@symbol ORDER BY SessionDate DESC", connection);
            command.Parameters.AddWithValue("@symbol", symbol);
            using var reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token)) { snapshot.TechnicalWarning = "لا توجد لقطة فنية محفوظة للسهم."; return; }
            foreach (var pair in ReadFields(reader)) if (pair.Value != null) snapshot.Technical[pair.Key] = pair.Value;
            var technical = snapshot.Technical!;
            // Both dates must parse and fall on the same day; the comparison ignores the time of
            // day.
            bool sameSession = TryReadSessionDate(technical, "SessionDate", out DateTime saved) && TryReadSessionDate(snapshot.Values!, "go1m_1", out DateTime session) && saved.Date == session.Date;
            // The source price must equal Last exactly, so any price change since publication
            // marks the snapshot as not current.
            snapshot.TechnicalCurrent = sameSession && Number(technical, "SourcePrice") == snapshot.Last;
            snapshot.TechnicalWarning = snapshot.TechnicalCurrent ? "" : "محفوظة لجلسة " + saved.ToString("yyyy/MM/dd") + " بسعر " + Optional(Number(technical, "SourcePrice")) + ".";
        }
    }
}
