/*
 * Turns daily price bars into a volume-at-price profile and classifies each stock's latest bar
 * against that profile's levels. Read fetches a today table and a history table, validates rows
 * through ReadBar, Number and Date, and merges them into one date-sorted bar list per symbol, with
 * liquidity and live-bar flags. Analyze builds a profile with Build from the bars before the last
 * one. It then compares the previous close and the last bar to the value-area edges, the POC and
 * the peak nodes to set a level, a direction and state text.
 */
using System; using System.Collections.Generic; using System.Data; using System.Globalization; using System.Linq; using System.Threading;
namespace MarketExplorerWinForms;
internal static class VPEngine
{
    internal static VPProfile Build(IEnumerable<VPBar> source, int rows=100)
    { var bars=source.Where(b=>b.Volume>0).ToList(); if(bars.Count<20)return null;
      // The price span is floored at 0.1% of the low or 0.01, so a flat range still yields a
      // nonzero step; for example, low 10, high 12 and 100 rows give a step of 0.02.
      double low=bars.Min(b=>b.Low),high=bars.Max(b=>b.High),step=Math.Max(high-low,Math.Max(low*.001,.01))/rows;
      var p=new VPProfile{UsedSessions=bars.Count,Low=low,Step=step,Volumes=new double[rows],Start=bars[0].Date,End=bars.Last().Date};
      foreach(var b in bars){if(b.Volume<=0)continue;
        // A bar with no range would divide by zero below, so all its volume goes to the row of its
        // close, clamped into range.
        if(b.High==b.Low){int i=Math.Max(0,Math.Min(rows-1,(int)((b.Close-low)/step)));p.Volumes[i]+=b.Volume;continue;}
        // Volume is spread in proportion to price overlap: with the step of 0.02 above, a bar from
        // 10.50 to 10.70 with 1000 volume adds 100 to each of rows 25 to 34.
        for(int i=0;i<rows;i++){double ol=Math.Max(0,Math.Min(b.High,low+(i+1)*step)-Math.Max(b.Low,low+i*step));p.Volumes[i]+=b.Volume*ol/(b.High-b.Low);}}
      int poc=Array.IndexOf(p.Volumes,p.Volumes.Max());p.POC=p.Center(poc);p.Top=p.Bottom=poc;
      // Returns null when total volume is zero or overflows. The value area then grows from the
      // POC one row at a time toward the heavier neighbour, upward on ties, until it holds 70% of
      // the total or covers every row; -1 marks a side with no row left.
      double total=p.Volumes.Sum(),value=p.Volumes[poc];if(total<=0||double.IsInfinity(total))return null;
      while(value<total*.70&&(p.Bottom>0||p.Top<rows-1)){double up=p.Top<rows-1?p.Volumes[p.Top+1]:-1,down=p.Bottom>0?p.Volumes[p.Bottom-1]:-1;
        if(up>=down)value+=p.Volumes[++p.Top];else value+=p.Volumes[--p.Bottom];}
      // VAL is the bottom edge of the lowest row and VAH the top edge of the highest row, not row
      // centres.
      p.VAL=low+p.Bottom*step;p.VAH=low+(p.Top+1)*step;
      // Peaks are local maxima (ties allowed on the left side) holding at least 15% of the POC
      // volume, tried from heaviest down.
      var peaks=Enumerable.Range(1,rows-2).Where(i=>p.Volumes[i]>=p.Volumes[i-1]&&p.Volumes[i]>p.Volumes[i+1]&&p.Volumes[i]>=p.Volumes[poc]*.15).OrderByDescending(i=>p.Volumes[i]);
      // Seeding with the POC keeps nodes at least four rows from it and from each other; at most
      // six are kept, then sorted by price.
      var used=new List<int>{poc};foreach(int i in peaks){if(used.Any(j=>Math.Abs(j-i)<4))continue;used.Add(i);p.Nodes.Add(p.Center(i));if(p.Nodes.Count==6)break;}p.Nodes.Sort();return p;
    }
    internal static VPResult Analyze(VPStock stock,int sessions,DateTime now)
    { var bars=stock.Bars;if(bars.Count<21)return null;var last=bars.Last();var previous=bars[bars.Count-2];
      // Today's bar is left out so the levels stay fixed while the live price moves.
      var hist=bars.Take(bars.Count-1).TakeLast(sessions);var p=Build(hist);if(p==null)return null;
      var r=new VPResult{Stock=stock,Profile=p,RequestedSessions=sessions};if(stock.InvalidLiveBar){r.State="بيانات غير سليمة";r.Reason="الشمعة الحية ناقصة أو أسعارها غير متسقة؛ المعروض مرجع تاريخي ولا يصدر ترشيح.";return r;}
      if(last.Date.Date!=now.Date) {r.State="بيانات قديمة";r.Reason="آخر جلسة ليست جلسة اليوم؛ لا يصدر ترشيح لحظي.";return r;}
      // Closed needs both a time of day at or after 15:20 and Read having matched today's bar to
      // the archive.
      bool closed=now.TimeOfDay>=new TimeSpan(15,20,0)&&stock.MatchedArchiveDate==last.Date;r.Closed=closed;if(last.Volume<=0) {r.State="لا توجد تداولات";r.Reason="حجم الجلسة صفر؛ لا يصدر ترشيح من سعر غير متداول.";return r;}
      bool liquid=stock.Liquidity.HasValue&&stock.Liquidity.Value>0;
      // Checks run in order: VAH crossing, VAL crossing, node or POC crossing, then rebound, and
      // the first match sets Level. Upward signals get Kind 1 only with positive liquidity;
      // downward ones always get -1.
      if(previous.Close<=p.VAH&&last.Close>p.VAH){r.Level=p.VAH;r.State=closed?(liquid?"اختراق مؤكد":"اختراق دون تأكيد السيولة"):(liquid?"اختراق القيمة — قيد التكوين":"اختراق لحظي دون تأكيد السيولة");r.Kind=liquid?1:0;}
      else if(previous.Close>=p.VAL&&last.Close<p.VAL){r.Level=p.VAL;r.Kind=-1;r.State=closed?"كسر مؤكد":"كسر القيمة — قيد التكوين";}
      else{var levels=p.Nodes.Concat(new[]{p.POC}).Distinct().ToList();
        // When several levels are crossed, the highest upward one or the lowest downward one is
        // taken.
        var up=levels.Where(v=>previous.Close<=v&&last.Close>v).OrderByDescending(v=>v).ToList();
        var down=levels.Where(v=>previous.Close>=v&&last.Close<v).OrderBy(v=>v).ToList();
        if(up.Count>0){r.Level=up[0];r.Kind=liquid?1:0;r.State=liquid?(closed?"استعادة مستوى بالإغلاق":"مرشح مبكر — قيد التكوين"):"استعادة دون تأكيد السيولة";}
        else if(down.Count>0){r.Level=down[0];r.Kind=-1;r.State=closed?"تحذير — كسر مستوى بالإغلاق":"تحذير لحظي — قيد التكوين";}
        else
        { var support=levels.Concat(new[]{p.VAL,p.VAH}).Where(v=>last.Volume>0&&previous.Close>v&&last.Low<=v&&last.Close>v&&last.Close<=v*1.01).OrderByDescending(v=>v).FirstOrDefault();
          // FirstOrDefault gives 0 when no level qualifies, and the support>0 test reads that as
          // none, since prices are positive. A rebound needs the previous close above the level,
          // today's low at or below it, and a close above it by at most 1%.
          if(support>0){r.Level=support;r.IsRebound=true;r.Kind=liquid?1:0;r.State=!liquid?"ارتداد دون تأكيد السيولة":(closed?"ارتداد من دعم الفوليوم بالإغلاق":"ارتداد من دعم الفوليوم — قيد التكوين");}
          else r.State=last.Close<p.VAL?"تحت منطقة القيمة":last.Close>p.VAH?"فوق منطقة القيمة":last.Close>=p.POC?"فوق التحكم — داخل القيمة":"تحت التحكم — داخل القيمة";}
      }
      // SignalDate is set only when a level was found; the rebound and not-yet-closed cases then
      // replace or extend this reason.
      if(r.Level.HasValue)r.SignalDate=last.Date;r.Reason=r.Level.HasValue?"مقارنة آخر سعر بإغلاق الجلسة السابقة حول مستوى مرجعي ثابت محسوب دون شمعة اليوم.":"لم يحدث عبور جديد بين إغلاق الجلسة السابقة وآخر سعر حول المستويات المحددة.";
      if(r.IsRebound)r.Reason="لامس أدنى اليوم الدعم أو نزل دونه ثم عاد السعر فوقه، والبعد عنه في حدود 1%.";
      if(r.Level.HasValue&&!closed)r.Reason+=" بانتظار مطابقة شمعة اليوم مع أرشيف الإغلاق.";
      if(r.Preferred)r.Reason+=" أولوية مراقبة لاكتمال الفترة وارتداد الإغلاق داخل منطقة القيمة مع سيولة موجبة.";
      if(!stock.Liquidity.HasValue)r.Reason+=" السيولة اليومية غير متاحة؛ الترشيح غير مفعل.";return r;
    }
internal static double? Number(object value)
{ if(value==null||value==DBNull.Value)return null;var text=Convert.ToString(value,CultureInfo.InvariantCulture);
  // Tries the invariant culture first, then the current culture, and treats NaN and infinities as
  // missing.
  return (double.TryParse(text,NumberStyles.Any,CultureInfo.InvariantCulture,out var result)||
          double.TryParse(text,NumberStyles.Any,CultureInfo.CurrentCulture,out result))&&!double.IsNaN(result)&&!double.IsInfinity(result)?result:null;
}
internal static DateTime? Date(object value)
{ if(value is DateTime date)return date.Date;
  // Both paths drop the time of day, so bars are keyed by calendar date.
  return (DateTime.TryParse(Convert.ToString(value),CultureInfo.InvariantCulture,DateTimeStyles.None,out var result)||
          DateTime.TryParse(Convert.ToString(value),out result))?result.Date:null;
}
internal static VPBar ReadBar(DataRow row)
{ var date=Date(row["Date"]);var fields=new[]{"Open","High","Low","Close","Volume"}.Select(c=>Number(row[c])).ToArray();
  if(date==null||fields.Any(v=>!v.HasValue))return null;var bar=new VPBar{Date=date.Value,Open=fields[0].Value,High=fields[1].Value,Low=fields[2].Value,Close=fields[3].Value,Volume=fields[4].Value};
  // Rejects non-positive prices, negative volume and bars whose high and low do not bound open and
  // close; zero volume passes here and is filtered later by Build.
  return bar.Low<=0||bar.Open<=0||bar.Close<=0||bar.High<bar.Low||bar.Volume<0||bar.High<Math.Max(bar.Open,bar.Close)||bar.Low>Math.Min(bar.Open,bar.Close)?null:bar;
}
internal static List<VPStock> Read(CancellationToken token)
{ using var ds=new DataSet();ds.Tables.Add(Services.MarketDataApi.ReadTableAsync("api/volume-profile/today",token).GetAwaiter().GetResult());
  ds.Tables.Add(Services.MarketDataApi.ReadTableAsync("api/volume-profile/history",token).GetAwaiter().GetResult());token.ThrowIfCancellationRequested();
  var stocks=new Dictionary<string,VPStock>();var hist=new Dictionary<string,SortedDictionary<DateTime,VPBar>>();
  // Only IDs present in today's table get a stock, so history rows for any other ID are skipped.
  foreach(DataRow row in ds.Tables[0].Rows){var id=Convert.ToString(row["ID"]).Trim();if(id.Length==0||id=="9999")continue;
    stocks[id]=new VPStock{Symbol=id,Name=Convert.ToString(row["NAME"]),Liquidity=Number(row["expert"])};hist[id]=new SortedDictionary<DateTime,VPBar>();}
  // Bars dated after this day, taken as UTC plus three hours, are dropped.
  var latest=DateTime.UtcNow.AddHours(3).Date;
  foreach(DataRow row in ds.Tables[1].Rows){var id=Convert.ToString(row["ID"]).Trim();if(!hist.ContainsKey(id))continue;
    var b=ReadBar(row);if(b!=null&&b.Date<=latest)hist[id][b.Date]=b;}
  foreach(DataRow row in ds.Tables[0].Rows)
  {var id=Convert.ToString(row["ID"]).Trim();if(!hist.ContainsKey(id))continue;var b=ReadBar(row);
    if(b!=null&&b.Date<=latest)
    {VPBar archived;
      // The match against the archived bar must be tested before the live bar overwrites it; every
      // field must be equal and volume must be positive.
      if(b.Date==latest&&hist[id].TryGetValue(latest,out archived)&&
         b.Open==archived.Open&&b.High==archived.High&&b.Low==archived.Low&&b.Close==archived.Close&&b.Volume==archived.Volume&&b.Volume>0)
        stocks[id].MatchedArchiveDate=latest;
      hist[id][b.Date]=b;
      // A live row dated earlier than today loses its liquidity, which later prevents Kind 1
      // signals.
      if(b.Date!=latest)stocks[id].Liquidity=null;
    }
    else{stocks[id].Liquidity=null;stocks[id].InvalidLiveBar=true;hist[id].Remove(latest);}}
  foreach(var v in stocks.Values)v.Bars=hist[v.Symbol].Values.ToList();return stocks.Values.ToList();
}
}
