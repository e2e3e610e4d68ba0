/*
 * Builds the analysis form's dashboard from a list of daily bars and a key/value snapshot, and
 * saves or restores the per-symbol follow plan. RenderDashboard feeds the same bar list to both
 * charts, the summary, six value cards and the session report. SessionReport is shared by the
 * dashboard, the PNG export in SaveCharts and the text export in SaveReport. The follow plan is an
 * XML file named after a hash of activeSymbol. RestoreFollowPlan sets restoringPlan while it
 * loads, so SaveFollowPlan writes nothing during a restore. A failed restore sets
 * planStorageBlocked, which keeps the existing file from being overwritten until the next restore.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;


namespace MarketExplorerWinForms
{
    public partial class DigitalStockAnalysisForm : Form
    {
        /// <summary>
        /// Volume and Liquidity are nullable, and the session report treats null as unavailable.
        /// Live marks a bar that is not yet archived, which the report flags as possibly holding
        /// only partial volume.
        /// </summary>
        sealed class HistoricalBar { public DateTime Date; public decimal Open,High,Low,Close; public bool Valid,Live; public decimal? Volume,Liquidity; }
        sealed class HistoryData { public List<HistoricalBar> Bars=new(); public int RejectedDays; public DateTime RetrievedAt; }
        sealed class WavePivot { public int Index; public DateTime Date; public decimal Price; public bool High; }
        /// <summary>
        /// The constructor keeps the caller's dictionary reference rather than a copy. SetFlow
        /// stores DBNull for each missing flow, so Text and N later read that key as empty or null
        /// instead of throwing.
        /// </summary>
        sealed class Snapshot { readonly Dictionary<string,object> data; public Snapshot(Dictionary<string,object> values)=>data=values; public void SetFlow(MarketHistoricalAnalysisEngine.Result flow){
data["CalculatedDailyFlow"]=flow.DailyFlow??(object)DBNull.Value;

data["CalculatedWeeklyFlow"]=flow.WeeklyFlow??(object)DBNull.Value;

data["CalculatedMonthlyFlow"]=flow.MonthlyFlow??(object)DBNull.Value;
 }
 /// <summary>
 /// A missing key and a DBNull value both give an empty string. Any other value is formatted with
 /// the current culture.
 /// </summary>
 public string Text(string key)=>data.TryGetValue(key,out var v)&&v!=DBNull.Value?Convert.ToString(v,CultureInfo.CurrentCulture)??"":"";
 /// <summary>
 /// Boxed numeric types are converted directly, and a value outside decimal's range returns null
 /// instead of throwing. Strings are parsed with the current culture first, then with the invariant
 /// culture. Only a sign and a decimal point are allowed, so "1,234.5" fails both parses (no
 /// thousands flag) and gives null.
 /// </summary>
 public decimal? N(string key){if(!data.TryGetValue(key,out var v)||v==DBNull.Value||v==null)return null;if(v is decimal||v is double||v is float||v is int||v is long||v is short||v is byte)try{return Convert.ToDecimal(v,CultureInfo.InvariantCulture);}catch(Exception){return null;}
string?raw=Convert.ToString(v,CultureInfo.CurrentCulture);

var t=raw?.Trim();

return t!=null&&(decimal.TryParse(t,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.CurrentCulture,out var a)||decimal.TryParse(t,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out a))?a:null;
 }

 /// <summary>
 /// A stored DateTime is cut to its date. Parsed text keeps any time part it carries.
 /// </summary>
 public bool TryDate(string key,out DateTime date){if(data.TryGetValue(key,out var v)&&v is DateTime d){date=d.Date;return true;}return DateTime.TryParse(Text(key),CultureInfo.CurrentCulture,DateTimeStyles.None,out date)||DateTime.TryParse(Text(key),CultureInfo.InvariantCulture,DateTimeStyles.None,out date);}
/// <summary>
/// Last falls back to 0 when LAST is missing, so the close card shows zero rather than a blank.
/// </summary>
public decimal Last=>N("LAST")??0; public string Name=>Text("NAME"); }
        sealed class Level { public string Name; public decimal Price; }
        sealed class Reason { public string Name,Value,Explanation; public int Weight; public decimal? Points; }
        /// <summary>
        /// Support and Resistance may be null, and RenderDashboard then prints an unavailable
        /// message for each.
        /// </summary>
        sealed class Analysis { public int Coverage; public decimal Score; public string State; public Level Support,Resistance; public readonly List<Reason> Reasons=new(); public readonly List<Level> Levels=new(); }

        sealed class ChartWave
        {
            public bool Up;
            public bool Invalid;
            /// <summary>
            /// Printed by SessionReport as the continuation invalidation price.
            /// </summary>
            public decimal Boundary;
            public string Text;
            public List<WavePivot> Points=new();
        }

        sealed class ChartLevel
        {
            public string Name;
            public decimal Price;
            public Color Color;
        }

        sealed partial class SessionChart : Control
        {
            public bool IsWave;
        }

        /// <summary>
        /// The bar list is computed once here for both charts and the summary. SessionReport later
        /// asks ChartBars for its own copy.
        /// </summary>
        void RenderDashboard()
        {
            var chartBars=this.ChartBars();
            breakoutChart.SetBars(chartBars); waveChart.SetBars(chartBars);

            // The summary gets a stale prefix and a history-error prefix. Its colour switches to
            // the red tone whenever either condition holds.
            string m=stale?"بيانات سابقة | ":"";
            if(!string.IsNullOrEmpty(historyError)) m+="تعذر تحديث التاريخ | ";
            chartSummary.Text=m+WaveState(chartBars)+"\n"+AttentionText(chartBars);
            chartSummary.ForeColor=(!stale&&historyError.Length==0)?ink:darkTheme?Color.FromArgb(255,146,163):Color.Maroon;

            var labels=new[]{"الافتتاح","الإغلاق / آخر سعر","الأعلى","الأدنى","السيولة اليومية","حجم التداول"};
            // The order matches labels: open, close, high, low, daily flow, volume. With no
            // snapshot, every card gets null.
            var values=snapshot==null?new decimal?[6]:new decimal?[]
            {
                snapshot.N("OPEN_Price"),snapshot.Last,snapshot.N("HIGH"),snapshot.N("LOW"),
                snapshot.N("CalculatedDailyFlow"),ReadVolume(snapshot)
            };

            for(int i=0;i<marketCards.Length;i++)
            {
                // Cards 0–3 (prices) and any null go through F. Cards 4 and 5 use whole-number N0,
                // so 12345.6 shows as "12,346" in an en-US culture.
                marketCards[i].Text=i<4||values[i]==null?F(values[i]):values[i]!.Value.ToString("N0");
                // Only the daily flow card (index 4) turns red, and only for a negative value.
                marketCards[i].ForeColor=i==4&&values[i] is <0m?(darkTheme?Color.FromArgb(255,146,163):Color.Maroon):ink;
            }

            var text=SessionReport();
            // The analyst text, nearest levels and plan are added only when both snapshot and
            // analysis exist. The plan also needs fixedEntry.
            if(snapshot!=null&&analysis!=null)
            {
                text+="\n\nقراءة المحلل\n"+Guidance();
                text+="\n\nأقرب المستويات\n"+(analysis.Support==null?"الدعم غير متاح":"الدعم: "+F(analysis.Support.Price));
                text+="\n"+(analysis.Resistance==null?"المقاومة غير متاحة":"المقاومة: "+F(analysis.Resistance.Price));
                if(fixedEntry!=null) text+="\n\nخطة المتابعة\n"+PlanText();
            }
            UpdateReading(sessionComparison,text);
        }

        /// <summary>
        /// Example: now 12, before 10 gives "+2 (+20.00%)". The zero section of "+0.##;-0.##;0"
        /// prints a plain "0". The percent is added only when before &gt; 0, so a zero or negative
        /// base never divides.
        /// </summary>
        static string CompareMetric(string name,decimal? now,decimal? before,bool percent)
        {
            string text=$"{name}: السابق {F(before)}  ←  الأخير {F(now)}";
            if(now is null || before is null)return text+" | المقارنة غير متاحة";
            var change=now.Value-before.Value;
            text+=" | الفرق "+change.ToString("+0.##;-0.##;0");
            if(percent && before>0) text+=" ("+(change/before.Value*100).ToString("+0.00;-0.00;0.00")+"%)";
            return text;
        }

        /// <summary>
        /// The last bar is the current session and the one before it is the previous session,
        /// whatever the calendar gap. With no bars, only a waiting message is returned.
        /// </summary>
        string SessionReport()
        {
            var chartBars=this.ChartBars();
            if(chartBars.Count == 0)
                return "بانتظار شموع تاريخية صالحة. تاريخ شمعة المصدر يؤخذ من go1m_1.";

            StringBuilder report = new();

            HistoricalBar current = chartBars.Last();

            report.AppendLine("مقارنة الجلسات | " +
                              current.Date.ToString("yyyy/MM/dd") +
                              (current.Live
                                  ? " — شمعة المصدر غير مؤرشفة"
                                  : " — جلسة مؤرشفة"));

            report.AppendLine(BreakoutState(chartBars) + "\n" +
                              WaveState(chartBars));

            report.AppendLine("\nما يستحق الانتباه\n" +
                              AttentionText(chartBars));

            report.AppendLine("\nمستويات الشارت\n" +
                              string.Join(" | ",
                                  ChartLevels(chartBars, true)
                                  .Select(x => x.Name + " " +
                                               F(x.Price))));

            // A fixed legend for the level labels returned by ChartLevels.
            report.AppendLine("R مقاومات وS دعوم وP ارتكاز: محسوبة من الجلسة السابقة. BR أعلى 19 جلسة سابقة. T إسقاط موجي حسابي وليس هدفا مؤكدا.");

            var wave = DetectChartWave(chartBars);

            if(wave.Points.Count > 0)
            {
                report.AppendLine("بداية الموجة: " +
                                  wave.Points[0].Date.ToString("yyyy/MM/dd") +
                                  " | حد إبطال الاستمرار " +
                                  F(wave.Boundary));

                // Points are numbered from 0, so the highest label is Count - 1.
                report.AppendLine("النقاط 0–" +
                                  (wave.Points.Count - 1) +
                                  " ترقيم محتمل وليس ترقيم إليوت كاملا.");
            }

            // All session-to-session comparisons need at least two bars.
            if(chartBars.Count >= 2)
            {
                HistoricalBar previous =
                    chartBars[chartBars.Count - 2];

                report.AppendLine(
                    "الجلسة السابقة: " +
                    previous.Date.ToString("yyyy/MM/dd") +
                    " (آخر جلسة متاحة، وليست بالضرورة أمس التقويمي)");

                report.AppendLine(
                    CompareMetric(
                        "السعر",
                        current.Close,
                        previous.Close,
                        true));

                report.AppendLine(
                    CompareMetric(
                        "حجم التداول",
                        current.Volume,
                        previous.Volume,
                        true));

                // A lifted comparison with a null Volume is false, so .Value is read only when
                // both volumes exist. Example: 150 against 100 prints 1.50.
                if(current.Volume >= 0 &&
                   previous.Volume > 0)
                {
                    report.AppendLine(
                        $"الحجم يعادل {(current.Volume.Value / previous.Volume.Value):0.00} مرة حجم الجلسة السابقة.");
                }

                report.AppendLine(
                    CompareMetric(
                        "قراءة السيولة اليومية",
                        current.Liquidity,
                        previous.Liquidity,
                        false));

                // Zero counts on the old side of a crossing. Previous 0 and current 5 reads as
                // turned positive. Previous 5 and current 3 reads as still positive but declining.
                if(current.Liquidity.HasValue &&
                   previous.Liquidity.HasValue)
                {
                    if(current.Liquidity > 0 &&
                       previous.Liquidity <= 0)
                    {
                        report.AppendLine("السيولة تحولت إلى موجبة.");
                    }
                    else if(current.Liquidity < 0 &&
                            previous.Liquidity >= 0)
                    {
                        report.AppendLine("السيولة تحولت إلى سالبة.");
                    }
                    else
                    {
                        report.AppendLine(
                            "السيولة " +
                            (current.Liquidity > 0
                                ? "موجبة"
                                : current.Liquidity < 0
                                    ? "سالبة"
                                    : "محايدة")
                            + "؛ " +
                            (current.Liquidity >
                             previous.Liquidity
                                ? "تحسن في القراءة."
                                : current.Liquidity <
                                  previous.Liquidity
                                    ? "انخفاض في القراءة."
                                    : "دون تغير."));
                    }
                }
            }

            // The weekly and monthly flows come from values SetFlow stored in the snapshot.
            if(snapshot != null)
            {
                report.AppendLine(
                    LiquiditySentence(
                        "CalculatedWeeklyFlow",
                        "الأسبوعية")
                    + " " +
                    LiquiditySentence(
                        "CalculatedMonthlyFlow",
                        "الشهرية"));
            }

            if(current.Live)
            {
                report.AppendLine("حجم الجلسة غير المؤرشفة قد يكون جزئيا؛ المقارنة مع كامل الجلسة السابقة وليست مقارنة لنفس وقت التداول.");
            }

            if(!current.Volume.HasValue)
            {
                report.AppendLine("عمود الحجم غير متاح؛ اضبط VolumeColumn باسم عمود حجم التداول الفعلي. لا تستبدل السيولة بالحجم.");
            }

            // Notes when the snapshot has no go1m_1 text, in which case no current bar without a
            // date was added.
            if(snapshot != null &&
               string.IsNullOrWhiteSpace(
                   snapshot.Text("go1m_1")))
            {
                report.AppendLine("تاريخ المصدر غير متاح؛ لم تضف شمعة حالية دون تاريخ.");
            }

            report.AppendLine("الاختراق مقابل أعلى 19 جلسة سابقة دون إدخال الشمعة المختبرة. الأزرق يميز بداية تجاوز الحد المتحرك؛ شمعة المصدر غير المؤرشفة تنتظر الإغلاق.");
            report.AppendLine("القمم والقيعان تحتاج 3 جلسات مكتملة على كل جانب؛ الطرف الأخير متأخر التأكيد، ولا يفترض الشارت صعودا مستقبليا.");

            return report.ToString();
        }
        /// <summary>
        /// Renders a 1600×1020 white PNG: title at the top, the wave chart at x 10 and the breakout
        /// chart at x 800, each 790×500 at y 45, and the report from y 555. Save and Restore undo
        /// each translation, so the second chart does not inherit the first offset. Any failure is
        /// shown in a message box.
        /// </summary>
        void SaveCharts()
        {
            using var dialog=new SaveFileDialog{Filter="PNG Image|*.png",FileName="DigitalCharts_"+activeSymbol+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".png"};
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            try
            {
                using var bitmap=new Bitmap(1600,1020); using var graphics=Graphics.FromImage(bitmap);
                graphics.Clear(Color.White); graphics.DrawString(title.Text+" | "+fetchedAt.ToString("yyyy/MM/dd HH:mm:ss"),Font,Brushes.Navy,20,12);
                var saved=graphics.Save(); graphics.TranslateTransform(800,45); breakoutChart.DrawChart(graphics,new Rectangle(0,0,790,500)); graphics.Restore(saved);
                saved=graphics.Save(); graphics.TranslateTransform(10,45); waveChart.DrawChart(graphics,new Rectangle(0,0,790,500)); graphics.Restore(saved);
                // The right-to-left flag lays out the Arabic report text correctly.
                using(var center=new StringFormat{FormatFlags=StringFormatFlags.DirectionRightToLeft}) graphics.DrawString((stale?"بيانات سابقة — تعذر التحديث\n":"")+SessionReport(),Font,Brushes.Navy,new RectangleF(20,555,1560,445),center);
                bitmap.Save(dialog.FileName,System.Drawing.Imaging.ImageFormat.Png);
            }
            catch(Exception exception){MessageBox.Show(this,"تعذر حفظ الصورة: "+exception.Message);}
        }

        /// <summary>
        /// The file name is the uppercase hex SHA-256 of the UTF-8 symbol, 64 characters. It is
        /// valid whatever characters the symbol holds, and the same symbol always maps to the same
        /// file.
        /// </summary>
        string FollowPlanPath()
        {
            using var sha=System.Security.Cryptography.SHA256.Create();
            var key=Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(activeSymbol)));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MarketExplorer","DigitalAnalysisPlans",key+".xml");
        }

        /// <summary>
        /// Returns at once while a restore is running, after a failed restore, or with no symbol.
        /// </summary>
        void SaveFollowPlan()
        {
            if(restoringPlan || planStorageBlocked || string.IsNullOrWhiteSpace(activeSymbol))return;
            string? tempPath = null;
            try
            {
                var path=FollowPlanPath();
                // With no entry the plan is cleared: the file is deleted and the cached text
                // reset, so a later plan is written fresh.
                if(fixedEntry==null){if(File.Exists(path))File.Delete(path);lastSavedPlan="";planStorageMessage="";return;}
                // XElement drops null content, so ObservedStop is written only when it has a
                // value.
                var element = new System.Xml.Linq.XElement("FollowPlan",
                    new System.Xml.Linq.XAttribute("Version",1),
                    new System.Xml.Linq.XElement("Symbol",activeSymbol),
                    new System.Xml.Linq.XElement("Entry",fixedEntry.Value),
                    new System.Xml.Linq.XElement("Quantity",quantity.Value),
                    new System.Xml.Linq.XElement("Own",own.Checked),
                    new System.Xml.Linq.XElement("Established",planEstablished),
                    new System.Xml.Linq.XElement("Started",planAt),
                    new System.Xml.Linq.XElement("Targets",fixedTargets.Select(t=>new System.Xml.Linq.XElement("Target",new System.Xml.Linq.XAttribute("Price",t.Price),new System.Xml.Linq.XAttribute("Name",t.Name??"")))),
                    new System.Xml.Linq.XElement("ObservedTargets",observedTargets.Select(t=>new System.Xml.Linq.XElement("Target",new System.Xml.Linq.XAttribute("Price",t.Key),new System.Xml.Linq.XAttribute("At",t.Value)))),
                    observedStop.HasValue?new System.Xml.Linq.XElement("ObservedStop",observedStop.Value):null);
                var snapshot=element.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                // If the serialized text equals the last one written or restored, the disk write
                // is skipped.
                if(snapshot==lastSavedPlan)return;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The plan is written to a uniquely named temp file in the same folder, then moved
                // over the target. The finally block deletes the temp file if the move did not
                // happen.
                tempPath=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                File.WriteAllText(tempPath,snapshot,new System.Text.UTF8Encoding(false));
                File.Move(tempPath,path,true);
                lastSavedPlan=snapshot;
                planStorageMessage="";
            }
            catch(Exception exception)
            {
                // lastSavedPlan is left unchanged on failure, so the next call tries the write
                // again.
                planStorageMessage="تعذر حفظ المتابعة محليًا";
                Log(planStorageMessage+": "+exception.Message);
            }
            finally
            {
                if(tempPath!=null)
                    try{if(File.Exists(tempPath))File.Delete(tempPath);}catch{}
            }
        }

        /// <summary>
        /// The cache, block flag and message are reset on every call, so a restore for a new symbol
        /// starts unblocked.
        /// </summary>
        void RestoreFollowPlan()
        {
            lastSavedPlan = "";
            planStorageBlocked = false;
            planStorageMessage = "";
            if(string.IsNullOrWhiteSpace(activeSymbol))return;
            restoringPlan = true;
            try
            {
                var path=FollowPlanPath(); if(!File.Exists(path))return;
                var root=System.Xml.Linq.XElement.Load(path);
                // Each explicit cast on a missing element or attribute throws. That lands in the
                // catch and blocks saving.
                var price=(decimal)root.Element("Entry")!; var qty=(decimal)root.Element("Quantity")!;
                var targets=root.Element("Targets")!.Elements("Target").Select(t=>new Level{Price=(decimal)t.Attribute("Price")!,Name=(string?)t.Attribute("Name")??"مستوى محفوظ"}).ToList();
                // ToDictionary throws if two observed targets share a price.
                var observed=root.Element("ObservedTargets")!.Elements("Target").ToDictionary(t=>(decimal)t.Attribute("Price")!,t=>(DateTime)t.Attribute("At")!);
                var started=(DateTime)root.Element("Started")!; var savedStop=(DateTime?)root.Element("ObservedStop"); var ownValue=(bool)root.Element("Own")!; var establishedValue=(bool)root.Element("Established")!;
                // Accepted only when: version is 1; the symbol matches; 0 < entry ≤ entry.Maximum;
                // quantity is a whole number in 0..quantity.Maximum; there are at most two
                // targets, all above the entry; and every observed price matches a target.
                // Example: entry 10 with a target of 9.5 is rejected.
                if((int?)root.Attribute("Version")!=1
                        ||(string)root.Element("Symbol")!!=activeSymbol
                        ||price<=0
                        ||price>entry.Maximum
                        ||qty<0
                        ||qty>quantity.Maximum
                        || decimal.Truncate(qty)!=qty
                        ||targets.Count>2
                        ||targets.Any(t=>t.Price<=price)
                        ||observed.Keys.Any(hit=>!targets.Any(t=>t.Price==hit)))
                    throw new InvalidDataException("بيانات خطة المتابعة غير صالحة.");
                // Form state is changed only after every check has passed, so an invalid file
                // leaves the current plan untouched.
                fixedEntry=price; fixedTargets=targets; planAt=started; planEstablished=establishedValue;
                observedTargets.Clear(); foreach(var hit in observed)observedTargets.Add(hit.Key,hit.Value);
                observedStop=savedStop; entry.Value=price; quantity.Value=qty; own.Checked=ownValue;
                // Caching the loaded text makes a later save with identical serialization skip the
                // write.
                lastSavedPlan=root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                Log("تمت استعادة خطة المتابعة المحفوظة؛ الأهداف والوقف محفوظة دون إعادة تعيين.");
            }catch(Exception exception){planStorageBlocked=true;planStorageMessage="تعذر استعادة الخطة المحفوظة؛ لم يتم استبدال ملفها";Log(planStorageMessage+": "+exception.Message);}
            finally{restoringPlan=false;}
        }

        /// <summary>
        /// Runs once. The plan is saved before the closing flag is set and the timer and lifetime
        /// token are shut down.
        /// </summary>
        void ReleaseResources()
        {
            if(resourcesReleased)return;
            SaveFollowPlan();
            resourcesReleased=true; closing=true; timer.Stop(); timer.Dispose(); lifetime.Cancel();
        }

        /// <summary>
        /// Newest entries go first, and the list is capped at 100 by dropping the oldest.
        /// </summary>
        void Log(string text){events.Insert(0,DateTime.Now.ToString("HH:mm:ss")+" | "+text);if(events.Count>100)events.RemoveAt(events.Count-1);}
        /// <summary>
        /// Needs both snapshot and analysis. Writes UTF-8 with a byte order mark.
        /// </summary>
        void SaveReport()
        {
            if(snapshot==null||analysis==null)return;
            using var dialog=new SaveFileDialog{Filter="ملف نصي UTF-8 (*.txt)|*.txt"};
            dialog.FileName="DigitalAnalysis_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".txt";
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            try
            {
                File.WriteAllText(dialog.FileName,"مستكشف السوق | المحلل الرقمي\nآخر جلب: "+fetchedAt.ToString("yyyy-MM-dd HH:mm:ss")+"\nوقت المصدر غير متاح\n\n"+SessionReport()+"\n\n"+Summary()+"\n\n"+RangeReport()+"\n\n"+WaveReport(true)+"\n\n"+PlanText()+"\n\nسجل المتابعة:\n"+string.Join(Environment.NewLine,events)+"\n\nأسباب التقييم:\n"+string.Join("\n",analysis.Reasons.Select(r=>r.Name+" | "+r.Value+" | "+F(r.Points)+"/"+r.Weight+" | "+r.Explanation)),new System.Text.UTF8Encoding(true));
            }
            catch(Exception exception){MessageBox.Show(this,"تعذر الحفظ: "+exception.Message);}
        }
        /// <summary>
        /// The shutdown steps run only if e.Cancel is still false after base.OnFormClosing has
        /// raised the FormClosing event.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { base.OnFormClosing(e); if(!e.Cancel) { closing=true; timer.Stop(); lifetime.Cancel(); } }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "DigitalStockAnalysisForm";
        }

        #endregion
    }
}
