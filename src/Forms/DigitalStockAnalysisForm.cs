/*
 * Drives a market analysis form: it looks up a symbol, refreshes its quote and history from the
 * market data API, and renders a follow-up card and a historical report. SearchAsync resets all
 * per-symbol state and bumps `revision` before RefreshAsync runs. RefreshAsync serialises fetches
 * through `queryGate` and drops any result whose `revision` or `activeSymbol` has changed since it
 * started. Each successful refresh stores the new snapshot, analysis and plan progress that
 * RenderFollowCard and HistoricalReport read later.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MarketExplorerWinForms.Services;
using Microsoft.Data.SqlClient;
namespace MarketExplorerWinForms;
public partial class DigitalStockAnalysisForm : Form
{
 /// <summary>
 /// Fills the follow card from `fixedEntry`, `snapshot`, `analysis`, `quantity`, `fixedTargets` and
 /// the observed target and stop state. Slot 0 holds the entry, 1 the last price, 2 the P/L, 3 the
 /// percent change, 4 the invalidation level, 5 and 6 the first two targets, and 7 the cost.
 /// </summary>
 void RenderFollowCard()
 {
  var good=darkTheme?Color.FromArgb(100,224,169):Color.FromArgb(22,112,78);
  var bad=darkTheme?Color.FromArgb(255,146,163):Color.Firebrick;
  var dim=darkTheme?Color.FromArgb(180,195,210):Color.DimGray;

  // Every slot is reset first, so nothing from an earlier symbol or plan survives an early return.
  foreach(var value in followValues){value.Text="—";value.ForeColor=ink;}
  foreach(var detail in followDetails){detail.Text="";detail.ForeColor=dim;}
  followStatus.ForeColor=dim;

  // The last price is shown even when no plan exists yet.
  if(snapshot is not null)followValues[1].Text=F(snapshot.Last);
  if(fixedEntry is null||snapshot is null||analysis is null)
  {
   followStatus.Text="متابعة الصفقة: أدخل سعر شرائك والكمية، أو اضغط «اعتماد السعر الحالي» لتجربة خطة افتراضية.";
   return;
  }

  var entryPrice=fixedEntry.Value;
  var change=snapshot.Last-entryPrice;
  // The invalidation level is fixed at 1.5% below entry, so an entry of 100 gives 98.5.
  var invalid=entryPrice*.985m;

  followValues[0].Text=F(entryPrice);
  // For entry 100 and last 103, change is 3 and the text is "+3.00%". The third format section
  // prints an exact zero without a sign.
  followValues[3].Text=(change/entryPrice*100).ToString("+0.00;-0.00;0.00")+"%";
  followValues[3].ForeColor=change>0?good:change<0?bad:ink;
  followValues[4].Text=F(invalid);
  followDetails[4].Text=observedStop.HasValue?"تم رصد الإيقاف":"أقل من الدخول بـ ١٫٥٪";
  followDetails[4].ForeColor=bad;followValues[4].ForeColor=bad;

  // Money figures need a positive quantity. Otherwise only prompts are shown.
  if(quantity.Value>0)
  {
   followValues[2].Text=(change>0?"+":"")+(change*quantity.Value).ToString("N2");
   followValues[2].ForeColor=change>0?good:change<0?bad:ink;
   followValues[7].Text=(entryPrice*quantity.Value).ToString("N2");
   followDetails[7].Text="الكمية: "+quantity.Value.ToString("N0")+" سهم";
   followDetails[2].Text=own.Checked?"ربح / خسارة غير محققة":"حساب افتراضي";
  }
  else
  {
   followValues[2].Text="أدخل الكمية";followValues[7].Text="لم تحدد الكمية";
  }

  // Only the first two targets are displayed. Missing ones are marked unavailable.
  for(var i=0;i<2;i++)
  {
   if(i>=fixedTargets.Count){followValues[5+i].Text="غير متاح";continue;}

   var target=fixedTargets[i];
   // A target counts as reached only if its exact price is a key in `observedTargets`.
   var reached=observedTargets.ContainsKey(target.Price);
   followValues[5+i].Text=F(target.Price);
   followDetails[5+i].Text=reached?"تحقق الهدف":"قيد المتابعة";
   followDetails[5+i].ForeColor=reached?good:dim;
   followValues[5+i].ForeColor=reached?good:ink;
  }

  // Precedence: plan not started, then stop observed, then number of targets hit, then active.
  var progress=!planEstablished?"لم تبدأ المتابعة":observedStop.HasValue?"تم رصد الوقف — انتهت الخطة":observedTargets.Count>0?"تم رصد "+observedTargets.Count+" من "+fixedTargets.Count+" أهداف":"المتابعة نشطة";
  followStatus.Text=(stale?"تعذر التحديث • بيانات سابقة | ":"")+(own.Checked?"متابعة أسهمك • الربح غير محقق":"خطة افتراضية")+" | "+progress+" | قبل الرسوم • لا يتم تنفيذ أوامر بيع أو شراء";
  // The status turns to the warning colour when the data is stale or the stop has been seen.
  followStatus.ForeColor=stale||observedStop.HasValue?bad:dim;
 }

 /// <summary>
 /// Adds one fill-mode, non-sortable column per header. `widths` must be at least as long as
 /// `names` because it is indexed in parallel, and columns are named c0, c1 and so on.
 /// </summary>
 void ConfigureGrid(DataGridView grid,string[]names,float[]widths)
 {
 grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(225,235,245);grid.ColumnHeadersDefaultCellStyle.ForeColor=ink;grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.DefaultCellStyle.Padding=new Padding(6);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(214,232,247);grid.DefaultCellStyle.SelectionForeColor=ink;grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(246,249,252);
 for(var i=0;i<names.Length;i++)grid.Columns.Add(new DataGridViewTextBoxColumn{Name="c"+i,HeaderText=names[i],AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=widths[i],SortMode=DataGridViewColumnSortMode.NotSortable});
}
 /// <summary>
 /// An empty input stops with a prompt. The same symbol, compared case-insensitively, skips the
 /// reset and only refreshes.
 /// </summary>
 async Task SearchAsync()
 {
  var input=search.Text.Trim();
  if(input.Length==0){status.Text="أدخل رمز السهم أولا.";return;}

  if(!string.Equals(input,activeSymbol,StringComparison.OrdinalIgnoreCase))
  {
   // The outgoing symbol's plan is saved before its state is cleared.
   SaveFollowPlan();
   // `restoringPlan` stays set while the inputs are zeroed and `own` is unchecked. It is cleared
   // just before RestoreFollowPlan loads the new symbol's plan.
   restoringPlan=true;
   // Bumping `revision` makes any refresh still in flight for the previous symbol discard its
   // result.
   revision++;
   activeSymbol=input;
   snapshot=null;
   analysis=null;
   // The card counts as stale until the first successful fetch for the new symbol.
   stale=true;

   fixedEntry=null; fixedTargets.Clear();
   snapshot=null; previousSnapshot=null; previousAnalysis=null; referenceSet=false;
   referenceSupport=referenceResistance=null; historical=null;
   historyCheckedUtc=DateTime.MinValue; historyError="";
   changeText="بانتظار قراءة ثانية للمقارنة.";
   observedTargets.Clear(); observedStop=null; planEstablished=false;
   entry.Value=0;
   quantity.Value=0;
   events.Clear();
   own.Checked=false;
   restoringPlan=false;
   RestoreFollowPlan();
   Render();
  }

  await RefreshAsync();
 }
 /// <summary>
 /// `forceHistory` bypasses the five-minute history throttle. Cancellation from `lifetime` is
 /// swallowed, and other failures mark the data stale and are reported in `status`.
 /// </summary>
 async Task RefreshAsync(bool forceHistory=false)
 {
  if(closing||activeSymbol.Length==0)return;
  // The revision and symbol are captured at entry, and each await is followed by a check against
  // them.
  var request=revision;
  var requestedSymbol=activeSymbol;
  try
  {
   // A call made while a fetch is running and data is already shown is dropped instead of queued.
   if(busy&&snapshot is not null&&request==revision&&requestedSymbol==activeSymbol)return;
   await queryGate.WaitAsync(lifetime.Token);
   try
   {
   // The revision is re-checked after waiting on the gate, because a search may have happened
   // meanwhile. Returning here still reaches the `finally` that releases the gate.
   if(closing||request!=revision)return;
    busy=true;entry.Enabled=false;
    RenderAnswer();status.Text="جاري قراءة بيانات "+requestedSymbol+"...";
    var current=await ReadAsync(requestedSymbol,lifetime.Token);
   if(closing||request!=revision)return;
    if(current is null)throw new InvalidOperationException("لم يتم العثور على هذا الرمز.");
    // Prices above `entry.Maximum` are rejected, since the entry control could not hold them.
    if(current.Last<=0||current.Last>entry.Maximum)throw new InvalidOperationException("السعر الأخير غير صالح للتحليل.");
    // History is re-read at most every five minutes unless forced.
    if(forceHistory||(DateTime.UtcNow-historyCheckedUtc).TotalMinutes>=5)
    {
     HistoryData? nextHistory=null;
     string nextError="";
     // A history failure is recorded in `historyError` without aborting the quote update.
     // Cancellation is rethrown.
     try{nextHistory=await ReadHistoryAsync(requestedSymbol,lifetime.Token);}
     catch(OperationCanceledException){throw;}
     catch(Exception error){nextError=error.Message;}
     if(closing||request!=revision)return;
     historyCheckedUtc=DateTime.UtcNow;historyError=nextError;
     // On failure the last successfully fetched history is kept.
     if(nextHistory is not null)historical=nextHistory;
    }
    await PopulateSmartFlowAsync(current,requestedSymbol,lifetime.Token);
   if(closing||request!=revision)return;
    // The old state and price are captured before they are overwritten, so the log line is written
    // only when either one changes.
    var previousState=analysis?.State??"";
    var previousPrice=snapshot?.Last??0;
    previousSnapshot=snapshot;previousAnalysis=analysis;previousFetchedAt=fetchedAt;
    snapshot=current;
    analysis=Analyze(current);
    stale=false;
    fetchedAt=DateTime.Now;
    // The reference levels are captured once per symbol, on the first successful fetch.
    if(!referenceSet)CaptureReference();
    changeText=CompareUpdates();
    TrackPlan();
    SaveFollowPlan();
    if(previousState!=analysis.State||previousPrice!=current.Last)Log(current.Name+" | "+F(current.Last)+" | "+analysis.State);
    status.Text="آخر جلب: "+fetchedAt.ToString("HH:mm:ss")+" | وقت تحديث المصدر غير متاح | "+requestedSymbol;
   }
   finally{busy=false;queryGate.Release();if(!closing)Render();}
  }catch(OperationCanceledException){}catch(Exception error){if(closing||request!=revision)return;stale=true;status.Text="تعذر التحديث: "+error.Message;Log("تعذر التحديث؛ أوقف التوجيه حتى نجاح الجلب.");Render();}
 }
 /// <summary>
 /// Returns null for zero rows and throws for more than one, because nothing identifies the newest
 /// row.
 /// </summary>
 static async Task<Snapshot?> ReadAsync(string symbol,CancellationToken token)
 {
  using var table=await MarketDataApi.ReadTableAsync("api/digital/quote?symbol="+Uri.EscapeDataString(symbol),token);
  using var reader=table.CreateDataReader();if(!await reader.ReadAsync(token))return null;
  var data=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(var i=0;i<reader.FieldCount;i++)data[reader.GetName(i)]=reader.GetValue(i);
  if(await reader.ReadAsync(token))throw new InvalidOperationException("يوجد أكثر من صف للرمز؛ يلزم تحديد عمود تاريخ المصدر قبل اختيار الأحدث.");
  return new Snapshot(data);
 }
 /// <summary>
 /// Builds daily candles from the history endpoint, optionally appends a live candle built from the
 /// quote, and stores the computed flow on the quote through SetFlow.
 /// </summary>
 static async Task PopulateSmartFlowAsync(Snapshot quote,string symbol,CancellationToken token)
 {
  var candles=new List<MarketHistoricalAnalysisEngine.Candle>();
  using(var history=await MarketDataApi.ReadTableAsync("api/market/monitor-tools/smart-history?symbol="+Uri.EscapeDataString(symbol),token))
  foreach(DataRow row in history.Rows)
  {
   token.ThrowIfCancellationRequested();
   string[] fields={"History_date","OPEN_Price","HIGH","LOW","LAST",VolumeColumn};
   // Rows missing any of the date, OHLC or volume fields are skipped, not zero-filled.
   if(fields.Any(key=>row.IsNull(key)))continue;
   candles.Add(new MarketHistoricalAnalysisEngine.Candle{
    Date=Convert.ToDateTime(row["History_date"]),Open=Convert.ToDecimal(row["OPEN_Price"]),High=Convert.ToDecimal(row["HIGH"]),
    Low=Convert.ToDecimal(row["LOW"]),Close=Convert.ToDecimal(row["LAST"]),Volume=Convert.ToDecimal(row[VolumeColumn])});
  }

  var open=quote.N("OPEN_Price");var high=quote.N("HIGH");var low=quote.N("LOW");
  var close=quote.N("LAST");var currentVolume=quote.N(VolumeColumn);
  MarketHistoricalAnalysisEngine.Candle? live=null;
  // The live candle needs a session date no later than today in UTC+3, positive open and low,
  // non-negative volume, a high at or above both open and close, a low at or below both, and no
  // stored candle for that date. For example, O=10, H=11, L=9.5, C=10.5 passes.
  if(quote.TryDate("go1m_1",out var session)&&session.Date<=DateTime.UtcNow.AddHours(3).Date&&
   open is decimal o&&o>0&&high is decimal h&&low is decimal l&&l>0&&close is decimal c&&currentVolume is decimal v&&v>=0&&
   h>=Math.Max(o,c)&&l<=Math.Min(o,c)&&!candles.Any(x=>x.Date.Date==session.Date))
  {
   live=new MarketHistoricalAnalysisEngine.Candle{Date=session.Date,Open=o,High=h,Low=l,Close=c,Volume=v};
  }
  // The calculation runs on the thread pool to keep the UI thread free.
  var flow=await Task.Run(()=>MarketHistoricalAnalysisEngine.Calculate(candles,live),token);
  token.ThrowIfCancellationRequested();
  quote.SetFlow(flow);
 }
 /// <summary>
 /// Only numeric symbols are accepted. Rows are kept with a `Valid` flag and the volume is read
 /// separately.
 /// </summary>
 static async Task<HistoryData> ReadHistoryAsync(string symbol,CancellationToken token)
 {
  var raw=new List<HistoricalBar>();
  if(!int.TryParse(symbol,out _))throw new InvalidOperationException("التاريخ يتطلب رمز سهم رقميا حسب مصدر الشارت.");
  using(var table=await MarketDataApi.ReadTableAsync("api/market/monitor-tools/smart-history?symbol="+Uri.EscapeDataString(symbol),token))
  using(var reader=table.CreateDataReader())while(await reader.ReadAsync(token))
  {
   var values=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);
   for(var i=0;i<reader.FieldCount;i++)values[reader.GetName(i)]=reader.GetValue(i);
   var row=new Snapshot(values);
   var o=row.N("OPEN_Price");var h=row.N("HIGH");var l=row.N("LOW");var c=row.N("LAST");
   // Valid means all four prices are positive and the high and low bracket both the open and the
   // close.
   var valid=o is >0&&h is >0&&l is >0&&c is >0&&h>=l&&l<=Math.Min(o.Value,c.Value)&&h>=Math.Max(o.Value,c.Value);
   raw.Add(new HistoricalBar{Date=Convert.ToDateTime(values["History_date"]).Date,Open=o??0,High=h??0,Low=l??0,Close=c??0,Volume=ReadVolume(row),Valid=valid});
  }

  var result=new HistoryData{RetrievedAt=DateTime.Now};
  // Dates are processed in ascending order. If a date has any invalid row, or two rows that
  // disagree on any price or volume, it is counted in `RejectedDays` and left out of `Bars`.
  foreach(var day in raw.GroupBy(x=>x.Date).OrderBy(x=>x.Key))
  {
   var first=day.First();
   if(day.Any(x=>!x.Valid||x.Open!=first.Open||x.High!=first.High||x.Low!=first.Low||x.Close!=first.Close||x.Volume!=first.Volume))result.RejectedDays++;
   else result.Bars.Add(first);
  }
  // Flow candles come from every raw row that has a volume, not just from accepted bars.
  var flowCandles=raw.Where(x=>x.Volume.HasValue).Select(x=>new MarketHistoricalAnalysisEngine.Candle{Date=x.Date,Open=x.Open,High=x.High,Low=x.Low,Close=x.Close,Volume=x.Volume!.Value}).ToList();
  // Each bar's Liquidity is computed only from candles dated on or before that bar, so later data
  // never feeds an earlier value.
  await Task.Run(()=>{foreach(var bar in result.Bars){token.ThrowIfCancellationRequested();bar.Liquidity=MarketHistoricalAnalysisEngine.Calculate(flowCandles.Where(x=>x.Date.Date<=bar.Date.Date).ToList(),null).DailyFlow;}},token);
  return result;
 }
 /// <summary>
 /// Mean high-low range of the last `period` bars, or null when fewer bars exist. No shorter window
 /// is used as a fallback.
 /// </summary>
 static decimal? AverageRange(List<HistoricalBar> bars,int period)=>
  bars.Count<period?null:bars.Skip(bars.Count-period).Average(x=>x.High-x.Low);

 string HistoricalReport(bool detailed)
 {
  var text=new StringBuilder();
  // A history error is reported even when older history is still shown below it.
  if(!string.IsNullOrWhiteSpace(historyError))
   text.AppendLine("تعذر تحديث التاريخ: "+historyError+(historical is null?"":"؛ المعروض آخر تاريخ تم جلبه بنجاح."));
  if(historical is null)
  {
   text.AppendLine("البيانات التاريخية غير متاحة حاليا؛ يستمر تحليل اللقطة الحالية.");
   return text.ToString();
  }

  var bars=historical.Bars;
  text.AppendLine("آخر جلب للتاريخ: "+historical.RetrievedAt.ToString("yyyy-MM-dd HH:mm:ss")+".");
  if(bars.Count==0)
  {
   text.AppendLine("لا توجد جلسات تاريخية صالحة حتى يوم الخادم الحالي.");
   return text.ToString();
  }

  text.AppendLine("العينة: "+bars.Count+" جلسة صالحة من "+bars[0].Date.ToString("yyyy-MM-dd")+" إلى "+bars[^1].Date.ToString("yyyy-MM-dd")+".");
  if(historical.RejectedDays>0)text.AppendLine("استبعدت "+historical.RejectedDays+" تواريخ بسبب أسعار غير صالحة أو نسخ متعارضة؛ المتوسطات لآخر الجلسات الصالحة المتاحة.");
  var avg20=AverageRange(bars,20);var avg60=AverageRange(bars,60);
  text.AppendLine("متوسط نطاق 20 جلسة: "+F(avg20)+" | متوسط نطاق 60 جلسة: "+F(avg60)+".");
  if(avg20 is not null&&avg60 is not null&&avg60>0)
  {
   // With avg20=1.2 and avg60=1.0, the ratio is (1.2/1.0−1)×100 = 20, reported as the short range
   // being 20% larger.
   var ratio=(avg20.Value/avg60.Value-1m)*100;
   text.AppendLine(ratio==0?"المتوسطان متساويان.":"متوسط النطاق القصير "+(ratio>0?"أكبر":"أصغر")+" من الطويل بنسبة "+Math.Abs(ratio).ToString("N2")+"%؛ هذا يصف اتساع الحركة ولا يحدد اتجاهها.");
  }
  else text.AppendLine("مقارنة التذبذب تحتاج 60 جلسة صالحة ومتوسطا طويلا أكبر من صفر؛ لا تعوض الفترات الناقصة بمتوسط أقصر.");
  if(!detailed)
  {
   text.AppendLine("تفاصيل الإحصاء الشرطي وتعريف العينة في التقرير المحفوظ.");
   return text.ToString();
  }
  text.AppendLine("\nوصف الجلسات التاريخية");
  var advances=bars.Count(x=>x.Close>x.Open);
  var flat=bars.Count(x=>x.Close==x.Open);
  text.AppendLine("أغلقت "+advances+" جلسة أعلى افتتاحها من أصل "+bars.Count+" ("+(advances*100m/bars.Count).ToString("N2")+"%). الجلسات المحايدة "+flat+"، والهابطة "+(bars.Count-advances-flat)+".");
  text.AppendLine("\nالإحصاء المشروط بضيق الهبوط من الافتتاح");
  var eligible=0;var qualifying=0;var upClose=0;
  // The loop starts at 20 so every session has a full trailing window of the 20 sessions before
  // it, excluding itself.
  for(var i=20;i<bars.Count;i++)
  {
   var previous=bars.Skip(i-20).Take(20).Average(x=>x.High-x.Low);
   if(previous<=0)continue;
   eligible++;
   // With a trailing average of 2, an open of 50 and a low of 49.6, the drop of 0.4 is under 0.5,
   // so the session qualifies.
   if(bars[i].Open-bars[i].Low<previous*.25m)
   {
    qualifying++;
    if(bars[i].Close>bars[i].Open)upClose++;
   }
  }
  text.AppendLine("لكل جلسة، يقارن الهبوط من افتتاحها إلى أدناها بربع متوسط نطاق الجلسات العشرين التي سبقتها فقط. الجلسة الصاعدة هي التي إغلاقها أعلى افتتاحها.");
  text.AppendLine("الجلسات المؤهلة للحساب: "+eligible+"؛ المطابقة للشرط: "+qualifying+".");
  // No percentage is given when nothing qualifies, and a caution is added when fewer than 30
  // sessions match.
  text.AppendLine(qualifying==0?"لا توجد حالات مطابقة؛ النسبة غير متاحة.":"من الحالات المطابقة أغلقت "+upClose+" جلسة صاعدة من "+qualifying+"، بنسبة وصفية "+(upClose*100m/qualifying).ToString("N2")+"%."+(qualifying<30?" العينة المطابقة أقل من 30؛ لا تستنتج منها ثبات النتيجة.":""));
  if(avg20 is not null)text.AppendLine("ربع أحدث متوسط 20 جلسة يساوي "+F(avg20.Value*.25m)+" وحدة سعرية؛ مرجع حسابي فقط وليس وقف خسارة جديدا.");
  text.AppendLine("\nطريقة الحساب وحدوده");
  text.AppendLine("النطاق = الأعلى ناقص الأدنى، وليس ATR. يعرض آخر 320 تاريخا متاحا حتى يوم خادم SQL ويختار آخر نسخة مؤرخة لكل يوم، دون دمج لقطة اليوم. لا يثبت ذلك اكتمال الأرشفة أو خلو التاريخ من الجلسات المفقودة. الأسعار كما في المصدر؛ تعديلها لتجزئة السهم والتوزيعات غير متحقق منه.");
  text.AppendLine("الشرط يستخدم أدنى الجلسة بعد انتهائها؛ النسبة ليست احتمالا لحظيا للصعود ولا نتيجة اختبار تداول، ولا يمكن تطبيقها أثناء الجلسة على أساس أن أدناها النهائي معروف.");
  return text.ToString();
 }
}
