/*
 * Scans a fixed list of stocks with Rebound20Scanner and shows the resulting signals in a
 * right-to-left grid, with a candlestick chart for any row. RefreshAsync loads daily candles for
 * four stocks at a time through LoadAsync. LoadAsync cleans the bars and packs each signal, with
 * its evidence, movement and near-target warning, into a ScanRow. A scan that succeeds for at
 * least one stock replaces the rows field, and Bind then filters and sorts those rows into the
 * grid according to the view selection. Double-clicking a row opens a modal chart built by
 * ShowChart and CreateChartSummary. The five-minute timer and the refresh button share the busy
 * flag, and disposal cancels the lifetime token so a running scan stops.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

sealed class Rebound20Form : Form
{
    internal const string Caption = "ارتداد قاع 20 جلسة";
    /// <summary>
    /// Snapshot of the (code, name) pairs taken once in the constructor, so later changes to the
    /// caller's sequence do not affect scans.
    /// </summary>
    private readonly System.ValueTuple<string, string>[] stocks;
    /// <summary>
    /// True when the background brightness is below 0.5. Bind and the constructor use it to pick
    /// colours readable on a dark or light theme.
    /// </summary>
    private readonly bool dark;
    /// <summary>
    /// Cancelled in Dispose; RefreshAsync passes its token to every LoadAsync call so an open scan
    /// stops when the form closes.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
    /// <summary>
    /// 300000 ms is five minutes; the timer is only started from the Shown handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer autoRefresh = new System.Windows.Forms.Timer()
    {
      Interval = 300000
    };
    private readonly System.Windows.Forms.Button refresh = new System.Windows.Forms.Button()
    {
      Text = "تحديث",
      AutoSize = true
    };
    private readonly System.Windows.Forms.ComboBox view = new System.Windows.Forms.ComboBox()
    {
      DropDownStyle = ComboBoxStyle.DropDownList,
      Width = 255
    };
    private readonly System.Windows.Forms.Label status = new System.Windows.Forms.Label()
    {
      AutoSize = true,
      Padding = new System.Windows.Forms.Padding(6)
    };
    private readonly System.Windows.Forms.DataGridView grid = new System.Windows.Forms.DataGridView()
    {
      Dock = DockStyle.Fill,
      ReadOnly = true,
      AllowUserToAddRows = false,
      AllowUserToDeleteRows = false,
      MultiSelect = false,
      RowHeadersVisible = false,
      SelectionMode = DataGridViewSelectionMode.FullRowSelect,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    /// <summary>
    /// Result of the last scan in which at least one stock loaded; Bind rebuilds the grid from it
    /// whenever the view changes, so filtering never triggers a reload.
    /// </summary>
    private System.Collections.Generic.List<Rebound20Form.ScanRow> rows = new System.Collections.Generic.List<Rebound20Form.ScanRow>();
    private readonly System.Windows.Forms.Label count = new System.Windows.Forms.Label()
    {
      AutoSize = true,
      Padding = new System.Windows.Forms.Padding(6)
    };
    /// <summary>
    /// Guards RefreshAsync against overlap between the timer, the button and the first Shown
    /// refresh; a plain bool works because every continuation resumes on the UI thread.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Lets Dispose run its cleanup once even if it is called repeatedly.
    /// </summary>
    private bool lifetimeDisposed;

    internal Rebound20Form(
      IEnumerable<(string Code, string Name)> stocks,
      Color background,
      Color foreground)
    {
      this.stocks = stocks.ToArray<(string, string)>();
      this.Text = Caption;
      this.Width = 1430;
      this.Height = 660;
      this.Font = new System.Drawing.Font("Tahoma", 9f, FontStyle.Bold);
      this.RightToLeft = RightToLeft.Yes;
      this.RightToLeftLayout = true;
      this.BackColor = background;
      this.ForeColor = foreground;
      // GetBrightness returns 0 to 1, so any background darker than mid-grey switches the grid to
      // the dark palette.
      this.dark = background.GetBrightness() < 0.5f;
      this.grid.BackgroundColor = background;
      this.grid.BorderStyle = BorderStyle.None;
      this.grid.EnableHeadersVisualStyles = false;
      this.grid.ColumnHeadersHeight = 36;
      this.grid.RowTemplate.Height = 30;
      this.grid.GridColor = this.dark ? System.Drawing.Color.FromArgb(53, 66, 83) : System.Drawing.Color.FromArgb(218, 225, 235);
      this.grid.ColumnHeadersDefaultCellStyle.BackColor = this.dark ? System.Drawing.Color.FromArgb(39, 55, 74) : System.Drawing.Color.FromArgb(222, 233, 247);
      this.grid.ColumnHeadersDefaultCellStyle.ForeColor = foreground;
      this.grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      this.grid.AlternatingRowsDefaultCellStyle.BackColor = this.dark ? System.Drawing.Color.FromArgb(34, 44, 59) : System.Drawing.Color.FromArgb(240, 245, 251);
      this.grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      this.grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(35, 89, 146);
      this.grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;
      this.grid.DefaultCellStyle.BackColor = background;
      this.grid.DefaultCellStyle.ForeColor = foreground;
      // The order of these six entries is what Bind's switch on SelectedIndex relies on; index 5
      // falls to the default branch and shows every row.
      this.view.Items.AddRange(new object[6]
      {
        "اختراق مدعوم قيد المتابعة",
        "تراجع قبل الهدف",
        "عاد إلى العبور أو دونه",
        "وصل إلى الهدف",
        "تنبيه ضعف قرب الهدف",
        "كل الإشارات"
      });
      // Starting at index 0 means the grid initially shows only the first filter, not all signals.
      this.view.SelectedIndex = 0;
      // Column order must match the value order passed to grid.Rows.Add in Bind; Bind also looks
      // cells up by these header texts, because each header doubles as the column name.
      foreach (string header in new string[15]
      {
        "الرمز",
        "الشركة",
        "تاريخ القاع",
        "أدنى 20 جلسة",
        "قاع الشمعة",
        "سعر العبور",
        "تاريخ الاختراق",
        "آخر إغلاق",
        "الهدف الثابت",
        "المتبقي %",
        "حجم نسبي",
        "RSI14",
        "أعلى رصد",
        "التراجع %",
        "الحالة"
      })
        this.grid.Columns.Add(header, header);
      // Two-decimal formatting for the numeric columns: reference low, candle low, crossing price,
      // last close, target, remaining percent, peak and giveback percent. The text columns
      // (volume, RSI, dates) are preformatted strings in Bind.
      foreach (int index in new int[8]
      {
        3,
        4,
        5,
        7,
        8,
        9,
        12,
        13
      })
        this.grid.Columns[index].DefaultCellStyle.Format = "0.00";
      this.grid.Columns["الشركة"].FillWeight = 145f;
      this.grid.Columns["الحالة"].FillWeight = 165f;
      this.grid.Columns["الشركة"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      System.Windows.Forms.FlowLayoutPanel input = new System.Windows.Forms.FlowLayoutPanel()
      {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new System.Windows.Forms.Padding(6)
      };
      input.Controls.AddRange(new System.Windows.Forms.Control[4]
      {
        this.refresh,
        this.view,
        this.count,
        this.status
      });
      // The grid is added before the top panel. WinForms docks later-added controls first, so the
      // panel takes its top strip and the grid fills the rest.
      this.Controls.Add(this.grid);
      this.Controls.Add(input);
      // ConfigureAwait(true) keeps the rest of RefreshAsync on the UI thread, where it updates
      // labels and the grid.
      this.refresh.Click += async (_, _) =>
     {
      await RefreshAsync().ConfigureAwait(true);
     };
      this.autoRefresh.Tick += async (_, _) =>
     {
      await RefreshAsync().ConfigureAwait(true);
     };
      // Refreshing on Shown, not in the constructor, means the first scan runs once the window
      // handle exists and the form is visible.
      this.Shown += async (_, _) =>
     {
      this.autoRefresh.Start();
      await RefreshAsync().ConfigureAwait(true);
     };
      // Changing the view only re-filters the rows already held; no data is fetched.
      this.view.SelectedIndexChanged += (_, _) => Bind();
      this.grid.CellDoubleClick += (_, e) =>
     {
      Rebound20Form.ScanRow scanRow = null;
      bool found;
      // Header double-clicks report RowIndex -1, and only rows whose Tag was set by Bind carry a
      // ScanRow, so anything else is ignored.
      if (e.RowIndex >= 0)
      {
        scanRow = this.grid.Rows[e.RowIndex].Tag as Rebound20Form.ScanRow;
        found = scanRow != null;
      }
      else
        found = false;
      if (!found)
        return;
      ShowChart(scanRow);
     };
    }

    protected override void Dispose(bool disposing)
    {
      // The timer is disposed before cancelling so no new tick starts a refresh against a
      // cancelled or disposed token source.
      if (disposing && !this.lifetimeDisposed)
      {
        this.lifetimeDisposed = true;
        this.autoRefresh.Dispose();
        this.lifetime.Cancel();
        this.lifetime.Dispose();
      }
      base.Dispose(disposing);
    }

    private async Task RefreshAsync()
    {
      // Returns early instead of queueing, so a tick that lands during a scan is simply skipped.
      if (this.busy || this.IsDisposed)
        return;
      this.busy = true;
      this.refresh.Enabled = false;
      // The token is read once up front, because the source may be disposed while awaits are
      // pending.
      System.Threading.CancellationToken ct = this.lifetime.Token;
      List<Rebound20Form.ScanRow> next = new List<Rebound20Form.ScanRow>();
      List<string> errors = new List<string>();
      try
      {
        // Stocks go in batches of four: each batch loads concurrently and the next waits for it.
        // For 10 stocks the offsets are 0, 4 and 8, and the last batch has two.
        for (int offset = 0; offset < this.stocks.Length; offset += 4)
        {
          ct.ThrowIfCancellationRequested();
          this.status.Text = $"فحص الشموع اليومية {offset} / {this.stocks.Length}";
          // LoadAsync turns ordinary failures into StockResult errors, so only cancellation can
          // escape from WhenAll here.
          foreach (Rebound20Form.StockResult r in await Task.WhenAll(this.stocks.Skip(offset).Take(4).Select(stock => Rebound20Form.LoadAsync(stock, ct))).ConfigureAwait(true))
          {
            if (r.Error == null)
              next.AddRange(r.Rows);
            else
              errors.Add(r.Error);
          }
        }
        ct.ThrowIfCancellationRequested();
        // If every stock failed, the previous rows stay on screen instead of being replaced by an
        // empty list. With no stocks at all, 0 < 0 is false and the grid is left as it was.
        if (errors.Count < this.stocks.Length)
        {
          this.rows = next;
          this.Bind();
        }
        // The scanned count is total minus failures. Only the first error message is appended,
        // together with the failure count.
        this.status.Text = $"شموع الأرشيف اليومية • تم فحص {this.stocks.Length - errors.Count} من {this.stocks.Length} • تحديث كل 5 دقائق • دبل كلك للشارت";
        if (errors.Count > 0)
          this.status.Text += $" • تعذر {errors.Count} • {errors[0]}";
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
      }
      finally
      {
        this.busy = false;
        // After the form is disposed the button must not be touched, but busy is still cleared.
        if (!this.IsDisposed)
          this.refresh.Enabled = true;
      }
    }

    private static async Task<Rebound20Form.StockResult> LoadAsync(
      (string Code, string Name) stock,
      System.Threading.CancellationToken ct)
    {
      try
      {
        // The symbol is URI-escaped so codes with reserved characters stay one query value. The
        // table is disposed once the candles are copied into Candle records.
        using (DataTable table = await MarketDataApi.ReadTableAsync("api/visual/history?symbol=" + Uri.EscapeDataString(stock.Code), ct).ConfigureAwait(false))
        {
          // At least six columns are required because the parser reads columns 0 to 5 as date,
          // four prices and volume.
          if (table.Columns.Count < 6 || table.Rows.Count == 0)
            throw new InvalidOperationException("بيانات الشموع ناقصة.");
          // Adds three hours to UTC before taking the date; bars dated after that day are dropped
          // below as not yet valid.
          DateTime today = DateTime.UtcNow.AddHours(3.0).Date;
          // Rows with a null in any of the first five columns are skipped. Volume in column 5 may
          // be null and becomes a null decimal.
          Rebound20Scanner.Candle[] candles = table.AsEnumerable()
            .Where(row => Enumerable.Range(0, 5).All(i => !row.IsNull(i)))
            .Select(row => new Rebound20Scanner.Candle(
              Convert.ToDateTime(row[0], CultureInfo.InvariantCulture).Date,
              Convert.ToDecimal(row[1], CultureInfo.InvariantCulture),
              Convert.ToDecimal(row[2], CultureInfo.InvariantCulture),
              Convert.ToDecimal(row[3], CultureInfo.InvariantCulture),
              Convert.ToDecimal(row[4], CultureInfo.InvariantCulture),
              row.IsNull(5) ? (decimal?) null : new decimal?(Convert.ToDecimal(row[5], CultureInfo.InvariantCulture))))
            .Where(bar => bar.Date <= today
              && bar.Date.DayOfWeek != DayOfWeek.Friday
              && bar.Date.DayOfWeek != DayOfWeek.Saturday
              && bar.Low > 0M
              && bar.Open >= bar.Low
              && bar.Open <= bar.High
              && bar.Close >= bar.Low
              && bar.Close <= bar.High)
            .GroupBy(bar => bar.Date)
            .Select(group => group.Last())
            .OrderBy(bar => bar.Date)
            .ToArray();
          if (candles.Length == 0)
            throw new InvalidOperationException("لا توجد شموع يومية صالحة.");
          // Evidence and stochastic arrays are computed once over all candles. Both are indexed by
          // candle position, matching the signal indices.
          Rebound20Scanner.Evidence[] evidence = Rebound20Scanner.MeasureEvidence(candles);
          (double?[], double?[]) tuple = Rebound20Scanner.CalculateStochastic(candles);
          double?[] k = tuple.Item1;
          double?[] d = tuple.Item2;
          // Support and Motion are filled only for signals with a confirmation index. Motion is
          // tracked up to the outcome index, or the last candle when there is none. The warning is
          // computed for every signal.
          Rebound20Form.ScanRow[] signals = Rebound20Scanner.Scan(candles).Select(signal => new Rebound20Form.ScanRow(stock.Code, stock.Name, candles, signal, signal.ConfirmationIndex.HasValue ? evidence[signal.ConfirmationIndex.GetValueOrDefault()] : null, signal.ConfirmationIndex.HasValue ? Rebound20Scanner.Track(candles, signal, signal.OutcomeIndex.HasValue ? signal.OutcomeIndex.GetValueOrDefault() : candles.Length - 1) : null, Rebound20Scanner.WatchNearTarget(candles, signal, k, d))).ToArray();
          return new Rebound20Form.StockResult(signals, null);
        }
      }
      catch (Exception ex)
      {
        // A failure caused by cancellation is rethrown as cancellation, not recorded as a stock
        // error. That lets RefreshAsync's filtered catch end the whole scan quietly.
        ct.ThrowIfCancellationRequested();
        // The error text is prefixed with the stock code so the status line shows which stock
        // failed.
        return new Rebound20Form.StockResult(Array.Empty<Rebound20Form.ScanRow>(), stock.Code + " " + ex.Message);
      }
    }

    private void Bind()
    {
      // Clearing first and re-adding every matching row keeps the grid in step with rows and the
      // current view.
      this.grid.Rows.Clear();
      // Newest first, by confirmation date when confirmed, otherwise by the date of the low
      // candle; ties are ordered by code.
      foreach (Rebound20Form.ScanRow scanRow in this.rows.OrderByDescending(r =>
      {
        Rebound20Scanner.Candle[] candles = r.Candles;
        int? confirmationIndex = r.Signal.ConfirmationIndex;
        return candles[confirmationIndex.HasValue ? confirmationIndex.GetValueOrDefault() : r.Signal.LowIndex].Date;
      }).ThenBy(r => r.Code))
      {
        Rebound20Scanner.Signal signal = scanRow.Signal;
        Rebound20Scanner.Candle lowCandle = scanRow.Candles[signal.LowIndex];
        Rebound20Scanner.Candle[] candles = scanRow.Candles;
        // Every status check uses the latest close of the stock's whole history, not the close on
        // the signal day.
        decimal close = candles[candles.Length - 1].Close;
        // The crossing level is the high of the low candle; a close equal to it counts as not
        // above.
        bool aboveCrossing = close > lowCandle.High;
        bool confirmed = signal.State == Rebound20Scanner.Stage.Confirmed;
        bool reachedTarget = signal.State == Rebound20Scanner.Stage.Reached || signal.State == Rebound20Scanner.Stage.Breakout;
        bool condition;
        // Filters by view: 0 confirmed, above crossing, supported and known not retreating; 1
        // confirmed and retreating; 2 confirmed at or below crossing; 3 reached or broke out; 4
        // confirmed, above crossing, with a warning; anything else shows all rows.
        switch (this.view.SelectedIndex)
        {
          case 0:
            // Motion?.Retreating == false also excludes rows with no Motion, because null compared
            // with false is false.
            condition = confirmed && aboveCrossing && (scanRow.Support?.Supported ?? false) && scanRow.Motion?.Retreating == false;
            break;
          case 1:
            condition = confirmed && scanRow.Motion?.Retreating == true;
            break;
          case 2:
            condition = confirmed && !aboveCrossing;
            break;
          case 3:
            condition = reachedTarget;
            break;
          case 4:
            condition = confirmed && aboveCrossing && scanRow.Warning != null;
            break;
          default:
            condition = true;
            break;
        }
        if (!condition)
          continue;
        string confirmationDate = signal.ConfirmationIndex.HasValue ? scanRow.Candles[signal.ConfirmationIndex.GetValueOrDefault()].Date.ToString("yyyy-MM-dd") : "—";
        decimal? relativeVolume = scanRow.Support?.RelativeVolume;
        string volumeText = relativeVolume.HasValue ? $"{relativeVolume.GetValueOrDefault():0.00}×" : "—";
        decimal? rsi = scanRow.Support?.Rsi;
        string rsiText = rsi.HasValue ? $"{rsi.GetValueOrDefault():0.0}" : "—";
        // Remaining percent is (target / close − 1) × 100, floored at zero. Target 11 with close
        // 10 gives 10.00; a close above the target gives 0. Giveback is a fraction, so it is
        // scaled by 100 for the percent column.
        int index = this.grid.Rows.Add(scanRow.Code, scanRow.Name, lowCandle.Date.ToString("yyyy-MM-dd"), signal.ReferenceLow, lowCandle.Low, lowCandle.High, confirmationDate, close, signal.Target, Math.Max(0M, (signal.Target / close - 1M) * 100M), volumeText, rsiText, scanRow.Motion?.Peak, scanRow.Motion != null ? scanRow.Motion.Giveback * 100M : (decimal?) null, Rebound20Form.RowStatus(scanRow));
        DataGridViewRow row = this.grid.Rows[index];
        // The ScanRow is stored in the row's Tag so the double-click handler can open its chart.
        row.Tag = scanRow;
        row.Cells["الهدف الثابت"].Style.ForeColor = this.dark ? System.Drawing.Color.Aquamarine : System.Drawing.Color.DarkGreen;
        // The evidence tooltip is attached only when breakout-day evidence exists, meaning the
        // signal was confirmed.
        if (scanRow.Support != null)
          row.Cells["حجم نسبي"].ToolTipText = Rebound20Form.EvidenceText(scanRow.Support);
        // Only confirmed signals get a coloured status cell; other stages keep the default cell
        // colour.
        if (!confirmed)
          continue;
        // Weak if the last close is back at or below the crossing, the move is retreating, or a
        // near-target warning exists.
        bool weak = !aboveCrossing || scanRow.Motion?.Retreating == true || scanRow.Warning != null;
        row.Cells["الحالة"].Style.ForeColor = weak ? (this.dark ? System.Drawing.Color.SandyBrown : System.Drawing.Color.DarkRed) : (this.dark ? System.Drawing.Color.DeepSkyBlue : System.Drawing.Color.DarkBlue);
      }
      this.count.Text = $"النتائج {this.grid.Rows.Count}";
    }

    private static string RowStatus(Rebound20Form.ScanRow row)
    {
      // Checks run in priority order. Any non-confirmed stage uses its plain stage text. Confirmed
      // signals are then tested for: last close at or below the crossing, a warning confirmed by a
      // price break, any warning, retreating, and finally supported versus unsupported.
      if (row.Signal.State != Rebound20Scanner.Stage.Confirmed)
        return Rebound20Form.StatusText(row.Signal.State);
      Rebound20Scanner.Candle[] candles = row.Candles;
      if (candles[candles.Length - 1].Close <= row.Candles[row.Signal.LowIndex].High)
        return "عاد إلى العبور أو دونه";
      if (row.Warning != null && row.Warning.PriceBreakIndex.HasValue)
        return "تأكد الضعف قرب الهدف";
      if (row.Warning != null)
        return "تنبيه ضعف قرب الهدف";
      if (row.Motion?.Retreating ?? false)
        return "تراجع قبل الهدف";
      return row.Support?.Supported ?? false ? "اختراق مدعوم" : "اختراق دون دعم كافٍ";
    }

    private static string EvidenceText(Rebound20Scanner.Evidence evidence)
    {
      decimal? relativeVolume = evidence.RelativeVolume;
      // Missing values show a not-available text instead of a number.
      string volumeText = relativeVolume.HasValue ? $"{relativeVolume.GetValueOrDefault():0.00}×" : "غير متاح";
      decimal? macdHistogram = evidence.MacdHistogram;
      // The three-section format forces a sign: 0.1234 shows as +0.123, -0.1234 as -0.123, and
      // zero as 0.000.
      string macdText = macdHistogram.HasValue ? $"{macdHistogram.GetValueOrDefault():+0.000;-0.000;0.000}" : "غير متاح";
      decimal? rsi = evidence.Rsi;
      string rsiText = rsi.HasValue ? $"{rsi.GetValueOrDefault():0.0}" : "غير متاح";
      return $"يوم الاختراق • الحجم النسبي {volumeText} • فرق MACD {macdText} • RSI {rsiText}";
    }

    /// <summary>
    /// Any stage not listed, including future additions, falls to the last text.
    /// </summary>
    private static string StatusText(Rebound20Scanner.Stage stage)
    {
      switch (stage)
      {
        case Rebound20Scanner.Stage.NearLow:
          return "قرب القاع";
        case Rebound20Scanner.Stage.Confirmed:
          return "اختراق مؤكد";
        case Rebound20Scanner.Stage.Reached:
          return "وصل";
        case Rebound20Scanner.Stage.Breakout:
          return "أغلق فوق الهدف";
        case Rebound20Scanner.Stage.Failed:
          return "فشل الارتداد";
        default:
          return "انتهت مهلة التأكيد";
      }
    }

    /// <summary>
    /// last is the final candle index shown in the chart, and k and d are the stochastic values at
    /// that index.
    /// </summary>
    private static Label CreateChartSummary(
      Rebound20Form.ScanRow row,
      int last,
      double? k,
      double? d)
    {
      Rebound20Scanner.Signal signal = row.Signal;
      Rebound20Scanner.Candle lowCandle = row.Candles[signal.LowIndex];
      Rebound20Scanner.Candle lastCandle = row.Candles[last];
      string statusText = Rebound20Form.RowStatus(row);
      Color color = Color.LightSkyBlue;
      string levelText = "مستوى العبور " + lowCandle.High.ToString("0.00");
      // Colour precedence: failed, price-break-confirmed warnings, or a confirmed signal closing
      // at or below the crossing give coral. Otherwise a warning or retreat gives gold, and
      // reached, breakout or supported gives aquamarine. Anything else stays sky blue.
      bool failed = signal.State == Rebound20Scanner.Stage.Failed
        || (row.Warning != null && row.Warning.PriceBreakIndex.HasValue)
        || (signal.State == Rebound20Scanner.Stage.Confirmed && lastCandle.Close <= lowCandle.High);
      if (failed)
        color = Color.LightCoral;
      else if (row.Warning != null || (row.Motion?.Retreating ?? false))
        color = Color.Gold;
      else if (signal.State == Rebound20Scanner.Stage.Reached || signal.State == Rebound20Scanner.Stage.Breakout || (row.Support?.Supported ?? false))
        color = Color.MediumAquamarine;

      Rebound20Scanner.Movement motion = row.Motion;
      if (motion != null)
      {
        // Fraction of the crossing-to-target distance the peak covered. With crossing 10, target
        // 12 and peak 11 it is 0.5, shown as 50% by the P0 format.
        decimal covered = (motion.Peak - lowCandle.High) / (signal.Target - lowCandle.High);
        string peakText = $"أعلى رصد {motion.Peak:0.00} مقابل هدف {signal.Target:0.00}";
        string coverText = $" • غطّى {covered:P0} من المسافة بين العبور والهدف";
        levelText = peakText + coverText;
        // The extra follow-up note is added only while the move still looks healthy: confirmed,
        // above the crossing, no warning and not retreating.
        if (signal.State == Rebound20Scanner.Stage.Confirmed && lastCandle.Close > lowCandle.High && row.Warning == null && !motion.Retreating)
          levelText += $" • متابعة تجاوز {motion.Peak:0.00}";
      }
      // k or d is null until enough candles exist for the indicator, so the text falls back to an
      // incomplete notice.
      string stochasticText = "Stochastic غير مكتمل";
      if (k.HasValue && d.HasValue)
      {
        double kValue = k.Value;
        double dValue = d.Value;
        string relation = kValue > dValue ? "فوق" : (kValue < dValue ? "تحت" : "يساوي");
        // The U+200F marks keep the percent sign beside K and D inside right-to-left text.
        stochasticText = $"Stochastic \u200F%K {kValue:0.00} {relation} \u200F%D {dValue:0.00}";
        // High-momentum is noted only at %K of 80 or more and above %D. A %K below %D is noted as
        // weaker, and equal values add nothing.
        if (kValue >= 80.0 && kValue > dValue)
          stochasticText += " • زخم مرتفع";
        else if (kValue < dValue)
          stochasticText += " • زخم أضعف";
      }
      string evidenceText = row.Support == null ? "" : System.Environment.NewLine + Rebound20Form.EvidenceText(row.Support);
      return new Label
      {
        Dock = DockStyle.Bottom,
        Height = 104,
        Padding = new Padding(12, 7, 12, 7),
        BackColor = System.Drawing.Color.FromArgb(33, 47, 65),
        ForeColor = color,
        Font = new System.Drawing.Font("Tahoma", 10f, FontStyle.Bold),
        RightToLeft = RightToLeft.Yes,
        TextAlign = ContentAlignment.MiddleRight,
        Text = row.Name + " • " + statusText + System.Environment.NewLine + levelText + System.Environment.NewLine + stochasticText + evidenceText
      };
    }

    private void ShowChart(Rebound20Form.ScanRow row)
    {
      Rebound20Scanner.Signal signal = row.Signal;
      Rebound20Scanner.Candle low = row.Candles[signal.LowIndex];
      Rebound20Scanner.Candle breakout = signal.ConfirmationIndex.HasValue ? row.Candles[signal.ConfirmationIndex.GetValueOrDefault()] : null;
      // The chart window starts up to 20 candles before the low, clamped to the first candle.
      int first = Math.Max(0, signal.LowIndex - 20);
      Rebound20Scanner.Stage state = signal.State;
      // Running signals are charted up to the latest candle.
      bool inProgress = state == Rebound20Scanner.Stage.NearLow || state == Rebound20Scanner.Stage.Confirmed;
      int last;
      if (!inProgress)
      {
        int? outcomeIndex = signal.OutcomeIndex;
        // Finished signals show at least 20 candles after the low, or up to the outcome if later,
        // capped at the last candle. With LowIndex 30 and 100 candles, outcome 60 gives last 60
        // and outcome 35 gives last 50.
        last = Math.Min(row.Candles.Length - 1, Math.Max(outcomeIndex.HasValue ? outcomeIndex.GetValueOrDefault() : signal.LowIndex, signal.LowIndex + 20));
      }
      else
        last = row.Candles.Length - 1;
      // candles is the visible window; index i in it is candle first + i in the full array.
      Rebound20Scanner.Candle[] candles = row.Candles.Skip(first).Take(last + 1 - first).ToArray();
      (double?[] k, double?[] d) = Rebound20Scanner.CalculateStochastic(row.Candles);
      Rebound20Scanner.ExitWatch warning = row.Warning;
      string warningText = warning == null ? "" : $"تنبيه {row.Candles[warning.Index].Date:MM-dd} • قاع شمعة التنبيه {row.Candles[warning.Index].Low:0.00}";
      int? priceBreakIndex = warning?.PriceBreakIndex;
      if (priceBreakIndex.HasValue)
        warningText += $" • تأكد الضعف {row.Candles[priceBreakIndex.GetValueOrDefault()].Date:MM-dd}";
      Form chart = new Form();
      chart.Text = $"{row.Code} | {row.Name} | {Rebound20Form.RowStatus(row)}";
      chart.Width = 1120;
      chart.Height = 800;
      chart.MinimumSize = new System.Drawing.Size(850, 590);
      chart.BackColor = System.Drawing.Color.FromArgb(22, 31, 44);
      chart.ForeColor = Color.White;
      chart.StartPosition = FormStartPosition.CenterParent;
      try
      {
        Label label = new Label()
        {
          Dock = DockStyle.Top,
          Height = warning == null ? 42 : 62,
          Padding = new System.Windows.Forms.Padding(10),
          BackColor = System.Drawing.Color.FromArgb(33, 47, 65),
          TextAlign = ContentAlignment.MiddleRight,
          Text = (breakout != null ? $"الاختراق {breakout.Date:yyyy-MM-dd} • إغلاق {breakout.Close:0.00}" + "      " : "") + $"القاع {low.Date:yyyy-MM-dd}      العبور {low.High:0.00}      الهدف {signal.Target:0.00}" + (warning == null ? string.Empty : System.Environment.NewLine + warningText)
        };
        Panel plot = new Panel()
        {
          Dock = DockStyle.Fill
        };
        // Invalidating on resize forces the Paint handler to recompute the scale for the new size.
        plot.Resize += (_, _) => plot.Invalidate();
        plot.Paint += (_, e) =>
       {
        Rebound20Form.ChartScale scale = default;
        System.Drawing.Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The right 110 pixels are kept for the level labels, and the left 36 for the price axis.
        float plotRight = plot.ClientSize.Width - 110;
        scale.bottom = plot.ClientSize.Height - 185;
        scale.stochasticTop = scale.bottom + 52f;
        scale.stochasticBottom = plot.ClientSize.Height - 32;
        // Each candle gets an equal horizontal slot across the window; CandleX places it at the
        // slot centre.
        scale.pitch = (plotRight - 36f) / candles.Length;
        scale.min = candles.Min(bar => bar.Low);
        // The price range always includes the target, so its line stays on screen even when price
        // never reached it.
        scale.max = Math.Max(signal.Target, candles.Max(bar => bar.High));
        using SolidBrush up = new SolidBrush(Color.MediumAquamarine);
        using SolidBrush down = new SolidBrush(Color.LightCoral);
        using SolidBrush lowBrush = new SolidBrush(Color.Gold);
        using SolidBrush breakoutBrush = new SolidBrush(Color.DeepSkyBlue);
        using Pen gridPen = new Pen(Color.FromArgb(47, 61, 79));
        using Pen targetPen = new Pen(Color.MediumAquamarine) { DashStyle = DashStyle.Dash };
        using Pen crossingPen = new Pen(Color.Gold) { DashStyle = DashStyle.Dash };
        using Pen kPen = new Pen(Color.DeepSkyBlue, 2f);
        using Pen dPen = new Pen(Color.Orange, 2f);
        // Converted to a window index; without a confirmation it is −1 − first, which is negative
        // and skips the highlight.
        int breakoutAt = (signal.ConfirmationIndex ?? -1) - first;
        if (breakoutAt >= 0 && breakoutAt < candles.Length)
        {
          float x = Rebound20Form.CandleX(breakoutAt, ref scale);
          using (SolidBrush highlight = new SolidBrush(Color.FromArgb(35, Color.DeepSkyBlue)))
            graphics.FillRectangle(highlight, x - scale.pitch / 2f, 14f, scale.pitch, scale.stochasticBottom - 14f);
        }
        for (int index = 0; index <= 4; ++index)
        {
          // Five evenly spaced grid lines from min to max. With min 10 and max 14 they sit at 10,
          // 11, 12, 13 and 14.
          decimal level = scale.min + (scale.max - scale.min) * index / 4M;
          graphics.DrawLine(gridPen, 36f, Rebound20Form.PriceY(level, ref scale), plotRight, Rebound20Form.PriceY(level, ref scale));
          graphics.DrawString(level.ToString("0.00"), chart.Font, Brushes.LightSlateGray, 1f, Rebound20Form.PriceY(level, ref scale) - 6f);
        }
        foreach ((decimal value, string name, Pen pen) in new (decimal, string, Pen)[2]
        {
          (low.High, "العبور", crossingPen),
          (signal.Target, "الهدف", targetPen)
        })
        {
          float y = Rebound20Form.PriceY(value, ref scale);
          graphics.DrawLine(pen, 36f, y, plotRight, y);
          graphics.DrawString($"{name} {value:0.00}", chart.Font, Brushes.White, plotRight + 6f, y - 7f);
        }
        float width = Math.Max(1f, Math.Min(13f, scale.pitch * 0.66f));
        for (int i = 0; i < candles.Length; ++i)
        {
          Rebound20Scanner.Candle candle = candles[i];
          float x = Rebound20Form.CandleX(i, ref scale);
          float openY = Rebound20Form.PriceY(candle.Open, ref scale);
          float closeY = Rebound20Form.PriceY(candle.Close, ref scale);
          // Colour precedence: the breakout candle, then the low candle, then up or down by close
          // against open.
          SolidBrush brush = i == breakoutAt ? breakoutBrush : i == signal.LowIndex - first ? lowBrush : candle.Close >= candle.Open ? up : down;
          using (Pen wick = new Pen(brush.Color))
          {
            graphics.DrawLine(wick, x, Rebound20Form.PriceY(candle.High, ref scale), x, Rebound20Form.PriceY(candle.Low, ref scale));
            // Bodies are at least two pixels tall so doji candles stay visible.
            graphics.FillRectangle(brush, x - width / 2f, Math.Min(openY, closeY), width, Math.Max(2f, Math.Abs(closeY - openY)));
            // Date labels roughly every ninth of the window: with 41 candles the step is (41+8)/9
            // = 5.
            if (i % Math.Max(1, (candles.Length + 8) / 9) == 0)
              graphics.DrawString(candle.Date.ToString("MM-dd"), chart.Font, Brushes.LightGray, x - 15f, scale.bottom + 5f);
            if (i == breakoutAt)
            {
              float arrowY = Rebound20Form.PriceY(candle.Low, ref scale) + 4f;
              graphics.FillPolygon(breakoutBrush, new PointF[7]
              {
                new PointF(x, arrowY),
                new PointF(x - 7f, arrowY + 9f),
                new PointF(x - 2f, arrowY + 9f),
                new PointF(x - 2f, arrowY + 17f),
                new PointF(x + 2f, arrowY + 17f),
                new PointF(x + 2f, arrowY + 9f),
                new PointF(x + 7f, arrowY + 9f)
              });
              graphics.DrawString("اختراق", chart.Font, breakoutBrush, x - 18f, arrowY + 17f);
            }
            // Absolute index into the full-history k, d and warning indices.
            int index = first + i;
            bool marked = warning != null && (index == warning.Index || index == warning.PriceBreakIndex);
            if (marked)
            {
              // Orange marks the warning candle and coral the price-break candle. The dot on the
              // %K line repeats the mark in the lower panel.
              Brush markBrush = index == warning.Index ? Brushes.Orange : Brushes.LightCoral;
              float y = Rebound20Form.PriceY(candle.High, ref scale) - 3f;
              graphics.FillPolygon(markBrush, new PointF[3]
              {
                new PointF(x, y),
                new PointF(x - 6f, y - 9f),
                new PointF(x + 6f, y - 9f)
              });
              if (k[index].HasValue)
                graphics.FillEllipse(markBrush, x - 4f, Rebound20Form.StochasticY(k[index].GetValueOrDefault(), ref scale) - 4f, 8f, 8f);
            }
            // Line segments join the previous candle's value to this one and skip gaps where
            // either value is null.
            if (i > 0)
            {
              if (k[index - 1].HasValue && k[index].HasValue)
                graphics.DrawLine(kPen, Rebound20Form.CandleX(i - 1, ref scale), Rebound20Form.StochasticY(k[index - 1].GetValueOrDefault(), ref scale), x, Rebound20Form.StochasticY(k[index].GetValueOrDefault(), ref scale));
              if (d[index - 1].HasValue && d[index].HasValue)
                graphics.DrawLine(dPen, Rebound20Form.CandleX(i - 1, ref scale), Rebound20Form.StochasticY(d[index - 1].GetValueOrDefault(), ref scale), x, Rebound20Form.StochasticY(d[index].GetValueOrDefault(), ref scale));
            }
          }
        }
        Rebound20Scanner.Movement motion = row.Motion;
        // The peak is marked only when it falls inside the visible window.
        if (motion != null && motion.PeakIndex >= first && motion.PeakIndex <= last)
        {
          float peakX = Rebound20Form.CandleX(motion.PeakIndex - first, ref scale);
          float peakY = Rebound20Form.PriceY(motion.Peak, ref scale);
          graphics.FillEllipse(Brushes.Orange, peakX - 4f, peakY - 4f, 8f, 8f);
          string s = $"أعلى رصد {motion.Peak:0.00}";
          if (motion.Retreating)
            s += $" • تراجع {motion.Giveback:P0} من الصعود";
          // The label is clamped so it neither starts left of the axis nor runs past plotRight.
          float textX = Math.Max(36f, Math.Min(peakX + 7f, plotRight - graphics.MeasureString(s, chart.Font).Width));
          graphics.DrawString(s, chart.Font, Brushes.Orange, textX, Math.Max(5f, peakY - 21f));
        }
        foreach (int level in new int[2]{ 20, 80 })
        {
          graphics.DrawLine(gridPen, 36f, Rebound20Form.StochasticY(level, ref scale), plotRight, Rebound20Form.StochasticY(level, ref scale));
          graphics.DrawString(level.ToString(), chart.Font, Brushes.LightGray, plotRight + 6f, Rebound20Form.StochasticY(level, ref scale) - 7f);
        }
        graphics.DrawString("Stochastic (14,3,3)", chart.Font, Brushes.White, 36f, scale.stochasticTop - 22f);
        // Shows the values at last, the final candle in the window, which match those passed to
        // CreateChartSummary.
        graphics.DrawString($"%K  {k[last]:0.00}", chart.Font, breakoutBrush, 161f, scale.stochasticTop - 22f);
        graphics.DrawString($"%D  {d[last]:0.00}", chart.Font, Brushes.Orange, 241f, scale.stochasticTop - 22f);
       };
        // Fill is added first and the top and bottom labels after, so the labels dock before the
        // plot fills the remaining space.
        chart.Controls.Add(plot);
        chart.Controls.Add(label);
        chart.Controls.Add(Rebound20Form.CreateChartSummary(row, last, k[last], d[last]));
        // ShowDialog blocks until the chart closes, so the Paint closures never outlive the
        // captured arrays.
        chart.ShowDialog(this);
      }
      finally
      {
        if (chart != null)
          chart.Dispose();
      }
    }

    /// <summary>
    /// Centre of slot i: with pitch 20, candle 0 sits at x 46 and candle 1 at 66.
    /// </summary>
    private static float CandleX(int i, ref Rebound20Form.ChartScale scale) => 36f + (i + 0.5f) * scale.pitch;

    /// <summary>
    /// Maps max to y 34 and min to bottom − 16, linearly in between.
    /// </summary>
    private static float PriceY(decimal value, ref Rebound20Form.ChartScale scale) => 34f + (float) ((scale.max - value) / (scale.max - scale.min)) * (scale.bottom - 50f);

    /// <summary>
    /// Maps 0 to stochasticBottom and 100 to stochasticTop.
    /// </summary>
    private static float StochasticY(double value, ref Rebound20Form.ChartScale scale) => scale.stochasticBottom - (float) (value / 100d) * (scale.stochasticBottom - scale.stochasticTop);

    /// <summary>
    /// Layout values recomputed on each paint and passed by reference to the coordinate helpers.
    /// </summary>
    private struct ChartScale
    {
      public float pitch;
      public decimal max;
      public decimal min;
      public float bottom;
      public float stochasticBottom;
      public float stochasticTop;
    }

    /// <summary>
    /// Error is null on success; otherwise Rows is empty and Error holds the code and message.
    /// </summary>
    private sealed record StockResult(Rebound20Form.ScanRow[] Rows, string Error);

    /// <summary>
    /// One signal with everything Bind, RowStatus and ShowChart need. Support and Motion are null
    /// unless the signal has a confirmation index.
    /// </summary>
    private sealed record ScanRow(
      string Code,
      string Name,
      Rebound20Scanner.Candle[] Candles,
      Rebound20Scanner.Signal Signal,
      Rebound20Scanner.Evidence Support,
      Rebound20Scanner.Movement Motion,
      Rebound20Scanner.ExitWatch Warning);
}
