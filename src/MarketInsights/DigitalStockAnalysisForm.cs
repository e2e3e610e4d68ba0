/*
 * Turns the current stock snapshot and its analysis into Arabic report text for the form, and
 * tracks a fixed follow-up plan across refreshes. Summary, RangeReport and PlanText each build a
 * multi-section string. They read shared form state: snapshot, analysis, fetchedAt, stale, the
 * fixed entry and targets, the frozen reference levels and the previous snapshot and analysis. The
 * stop is always derived as entry × 0.985, so these reports and TrackPlan agree on it.
 * CaptureReference freezes support and resistance, and Scenario, ReferencePosition and
 * CompareUpdates then measure against those unchanging bounds. TrackPlan records the first stop or
 * target crossings, and PlanState reports them.
 */
using System.Text;
using System.Text.Json;

namespace MarketExplorerWinForms;

public partial class DigitalStockAnalysisForm : Form
{
    /// <summary>
    /// Builds the main report in a fixed section order. Before returning, it calls Guidance,
    /// Scenario, WaveReport(false) and HistoricalReport(false) and embeds their text.
    /// </summary>
    string Summary()
    {
        // Thresholds on the -100..0 Williams scale used below. For example, -15 counts as
        // overbought because it is at or above -20, -85 counts as oversold because it is at or
        // below -80, and -50 falls in neither zone.
        const int overboughtRsi = -20, oversoldRsi = -80;
        // Both snapshot and analysis are dereferenced throughout, so without both only a waiting
        // message is returned.
        if (snapshot is null || analysis is null) return "بانتظار بيانات السهم.";
        var sb = new StringBuilder();
        sb.AppendLine("مستكشف السوق | تقرير المحلل الرقمي");
        sb.AppendLine("السهم: " + snapshot.Name + " — الرمز: " + activeSymbol);
        sb.AppendLine("وقت جلب التقرير: " + fetchedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("وقت تحديث اللقطة الحالية: غير متاح؛ تاريخ الجلب ليس تاريخ جلسة التداول.");
        // A stale report still describes the last successful reading, but the text states that
        // guidance is suspended.
        if (stale) sb.AppendLine("\nتعذر التحديث: هذا وصف لآخر قراءة ناجحة، والتوجيه الحالي متوقف.");
        sb.AppendLine("\nالقراءة العامة للسهم");
        // The price is called above, below or at the anchor only when a usable anchor value comes
        // back. For example, last 10.20 against an anchor of 10 reads as above.
        var anchor = Positive(snapshot.N("artkaz_yster"));
        sb.Append("يتداول السهم عند " + F(snapshot.Last) + "، " + (anchor is null
            ? "ولا تتوفر قراءة صالحة لمستوى الارتكاز"
            : "وهو " + (snapshot.Last > anchor.Value ? "أعلى" : snapshot.Last < anchor.Value ? "أدنى" : "عند") + " مستوى الارتكاز البالغ " + F(anchor)) + ". ");
        var open = Positive(snapshot.N("OPEN_Price"));
        if (open is not null)
        {
            // Percent move from the open. For example, open 10 and last 10.30 give 3.00%; the
            // absolute value is printed, and the word for rise or fall carries the sign.
            var change = (snapshot.Last - open.Value) / open.Value * 100;
            sb.Append(change == 0 ? "السعر مساو لسعر الافتتاح. " : "وقد " + (change > 0 ? "ارتفع" : "انخفض") + " بنسبة " + Math.Abs(change).ToString("N2") + "% مقارنة بالافتتاح عند " + F(open) + ". ");
        }
        // Coverage is checked before score, so with coverage under 70 the score bands are never
        // used. Otherwise a score of 70 or more reads positive, 45 up to 70 reads mixed, and below
        // 45 reads weak.
        sb.AppendLine(analysis.Coverage < 70
            ? "البيانات المتاحة لا تكفي لتكوين نظرة متكاملة."
            : analysis.Score >= 70
                ? "تظهر العناصر المقاسة توافقا إيجابيا، مع ضرورة مراعاة موقع السعر من المقاومة."
                : analysis.Score >= 45
                    ? "تظهر العناصر المقاسة إشارات متباينة، ويحتاج اتجاهها إلى مزيد من المتابعة."
                    : "تظهر العناصر المقاسة ضعفا نسبيا، مما يستدعي الانتباه إلى مستويات المتابعة السفلية.");
        sb.AppendLine("\nالسيولة والزخم");
        sb.AppendLine(LiquiditySentence("CalculatedDailyFlow", "اليومية") + " " + LiquiditySentence("CalculatedWeeklyFlow", "الأسبوعية") + " " + LiquiditySentence("CalculatedMonthlyFlow", "الشهرية"));
        // Only a value that Valid accepts within the -100..0 bounds is classified; any other
        // result gives the unavailable sentence.
        var rsi = Valid(snapshot.N("s10daysma_1"), -100, 0);
        sb.AppendLine(rsi is null ? "قراءة وليمز غير متاحة أو خارج نطاقها الصالح." : "تبلغ قراءة وليمز " + F(rsi) + "، " + (rsi >= overboughtRsi ? "وتقع في منطقة التشبع الشرائي؛ هذه القراءة وحدها لا تؤكد جني الأرباح." : rsi <= oversoldRsi ? "وتقع في منطقة التشبع البيعي؛ هذه القراءة وحدها لا تؤكد الارتداد." : "وهي خارج منطقتي التشبع الشرائي والبيعي."));
        sb.AppendLine("\nالتوجيه حسب حالتك");
        sb.AppendLine(Guidance());
        // Stop and target lines need both a fixed entry and an established plan; otherwise the
        // user is prompted to set an entry.
        if (fixedEntry is not null && planEstablished)
        {
            // For example, an entry of 20 gives a stop of 19.70, which is 1.5% below the entry.
            sb.AppendLine("تعتمد " + (own.Checked ? "متابعة مركزك" : "خطتك الافتراضية") + " على دخول مثبت عند " + F(fixedEntry.Value) + "، ووقف حسابي عند " + F(fixedEntry.Value * .985m) + "، بما يعادل 1.5% أسفل الدخول.");
            sb.AppendLine(fixedTargets.Count > 0 ? "المستويات المستهدفة المثبتة هي " + string.Join(" ثم ", fixedTargets.Select(x => F(x.Price))) + ". ويمكن متابعة حالة رصدها في التحليل بمنتصف الصفحة." : "لا تتوفر مستويات أعلى الدخول تكفي لتحديد الأهداف.");
            if (!own.Checked) sb.AppendLine("هذه خطة افتراضية، ولا تعني تنفيذ عملية شراء.");
        }
        else sb.AppendLine("لتحديد وقف وأهداف مرتبطين بك، أدخل سعر الدخول أو اعتمد السعر الحالي كخطة افتراضية.");
        sb.AppendLine("\nالمستويات التي تستحق المتابعة");
        // Distance to support is expressed as a percent of the current price. For example, last 10
        // and support 9.50 give 5.00%.
        sb.AppendLine(analysis.Support is null ? "لا يتوفر مستوى مسجل أسفل السعر لتحديد دعم مرشح." : "أقرب مستوى مسجل أسفل السعر يقع عند " + F(analysis.Support.Price) + "، ويبعد عنه السعر بنسبة " + ((snapshot.Last - analysis.Support.Price) / snapshot.Last * 100).ToString("N2") + "%؛ وهو دعم مرشح للمراقبة.");
        // The rise needed to reach resistance also uses the current price as the base. For
        // example, last 10 and resistance 10.80 give 8.00%.
        sb.AppendLine(analysis.Resistance is null ? "لا يتوفر مستوى مسجل أعلى السعر لتحديد مقاومة مرشحة." : "أقرب مستوى مسجل أعلى السعر يقع عند " + F(analysis.Resistance.Price) + "، ويحتاج السعر إلى ارتفاع " + ((analysis.Resistance.Price - snapshot.Last) / snapshot.Last * 100).ToString("N2") + "% للوصول إليه؛ وهو مقاومة مرشحة للمراقبة.");
        sb.AppendLine(Scenario());
        sb.AppendLine("\nما الذي تغير منذ القراءة السابقة؟");
        if (previousSnapshot is null || previousAnalysis is null) sb.AppendLine("هذه أول قراءة؛ ستظهر المقارنة بعد الجلب التالي.");
        else
        {
            // Price move relative to the previous snapshot's price.
            var movement = (snapshot.Last - previousSnapshot.Last) / previousSnapshot.Last * 100;
            sb.Append(movement == 0 ? "لم يتغير السعر بين القراءتين. " : "تحرك السعر " + (movement > 0 ? "صعودا" : "هبوطا") + " بنسبة " + Math.Abs(movement).ToString("N2") + "% بين القراءتين. ");
            // The scores are compared only if both analyses have the same number of reasons with
            // points present or absent at the same positions. SequenceEqual checks both the length
            // and each flag in order.
            var comparable = analysis.Reasons.Select(x => x.Points.HasValue).SequenceEqual(previousAnalysis.Reasons.Select(x => x.Points.HasValue));
            sb.AppendLine(comparable && analysis.Coverage > 0
                ? "انتقل توافق الإشارات من " + previousAnalysis.Score.ToString("N1") + " إلى " + analysis.Score.ToString("N1") + " نقطة. التفاصيل في مقارنة التحديثات."
                : "لا تصلح مقارنة الدرجتين مباشرة بسبب نقص البيانات أو تغير العناصر المتاحة.");
        }
        sb.AppendLine("\nالقراءة الموجية");
        sb.AppendLine(WaveReport(false));
        sb.AppendLine("\nالقراءة التاريخية");
        sb.AppendLine(HistoricalReport(false));
        sb.AppendLine("\nحدود التقرير");
        // When coverage is 0, the score is reported as unavailable instead of printing a number
        // built from no inputs.
        sb.AppendLine("تغطية العناصر " + analysis.Coverage + "%، ودرجة التوافق " + (analysis.Coverage == 0 ? "غير متاحة" : analysis.Score.ToString("N0") + "/100") + ". الدرجة تصف توافق قواعد التحليل ولا تمثل نسبة نجاح. التقرير يصف لقطات المصدر، ولا يثبت إشارة شموع أو موجة أو اختراقا تاريخيا. الوقف والأهداف حسابات متابعة وليست أوامر تنفيذ.");
        return sb.ToString();
    }

    /// <summary>
    /// Describes the sign of one flow column as positive, negative or neutral. A null snapshot or
    /// value yields the unavailable sentence.
    /// </summary>
    string LiquiditySentence(string column, string period)
    {
        var value = snapshot?.N(column);
        return value is null ? "التدفق التقديري " + period + " غير متاحة." : "التدفق التقديري " + period + " " + (value > 0 ? "موجبة" : value < 0 ? "سالبة" : "محايدة") + " عند " + F(value) + ".";
    }

    /// <summary>
    /// Builds the range-and-levels report from the current snapshot alone; it needs no analysis.
    /// </summary>
    string RangeReport()
    {
        if (snapshot is null) return "بانتظار البيانات.";
        var sb = new StringBuilder();
        sb.AppendLine("مستكشف السوق | نطاق التداول والمستويات");
        sb.AppendLine(snapshot.Name + " — " + activeSymbol + " | جلب " + fetchedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        if (stale) sb.AppendLine("تعذر التحديث؛ المعروض آخر قراءة ناجحة.");
        sb.AppendLine("\nنطاق الجلسة المسجل");
        var high = Positive(snapshot.N("HIGH")); var low = Positive(snapshot.N("LOW"));
        // A range is computed only when high ≥ low and the last price lies inside it. For example,
        // low 9, high 11 and last 10 give a range of 2, which is 22.22% of the low, with the price
        // at 50.0% of the range.
        if (high is not null && low is not null && high >= low && snapshot.Last >= low && snapshot.Last <= high)
        {
            var range = high.Value - low.Value;
            sb.AppendLine("يتراوح نطاق السعر المسجل بين " + F(low) + " و" + F(high) + "، بفارق " + F(range) + " يعادل " + (range / low.Value * 100).ToString("N2") + "% من أدنى السعر.");
            // The zero-range branch avoids dividing by zero when the high equals the low.
            sb.AppendLine(range == 0 ? "أعلى السعر وأدناه متساويان؛ لا يمكن حساب موقع نسبي داخل نطاق صفري." : "يقع السعر الحالي عند " + ((snapshot.Last - low.Value) / range * 100).ToString("N1") + "% من النطاق صعودا من الأدنى نحو الأعلى.");
        }
        else sb.AppendLine("بيانات أعلى وأدنى السعر ناقصة أو غير متسقة مع السعر الحالي؛ تعذر حساب نطاق صالح.");
        sb.AppendLine("\nمستويات الارتكاز المسجلة في المصدر");
        sb.AppendLine("المقاومة الثالثة: " + F(Positive(snapshot.N("mg3yster"))));
        sb.AppendLine("المقاومة الثانية: " + F(Positive(snapshot.N("mg2yster"))));
        sb.AppendLine("المقاومة الأولى: " + F(Positive(snapshot.N("mg1yster"))));
        sb.AppendLine("مستوى الارتكاز: " + F(Positive(snapshot.N("artkaz_yster"))));
        sb.AppendLine("الدعم الأول: " + F(Positive(snapshot.N("dam3_yster"))));
        sb.AppendLine("الدعم الثاني: " + F(Positive(snapshot.N("dam2_yster"))));
        sb.AppendLine("الدعم الثالث: " + F(Positive(snapshot.N("dam1_yster"))));
        // Expected ascending order from lowest support through the anchor to the highest
        // resistance. The display above lists dam3_yster as the first support, the one nearest the
        // anchor.
        var ordered = new[] { "dam1_yster", "dam2_yster", "dam3_yster", "artkaz_yster", "mg1yster", "mg2yster", "mg3yster" }
            .Select(x => Positive(snapshot.N(x))).ToArray();
        // Missing levels are reported first. The ordering check runs only when all seven are
        // present and flags any level not strictly above the previous one, so equal neighbours are
        // flagged too.
        if (ordered.Any(x => x is null)) sb.AppendLine("بعض مستويات الارتكاز غير متاحة؛ يعرض التقرير القيم الصالحة فقط.");
        else if (Enumerable.Range(1, ordered.Length - 1).Any(i => ordered[i]!.Value <= ordered[i - 1]!.Value)) sb.AppendLine("تنبيه: ترتيب مستويات المصدر غير متدرج أو يتضمن تكرارا؛ تحقق منها قبل الاعتماد على تسميتها كدعم ومقاومة.");
        sb.AppendLine("\nطريقة الاستفادة");
        sb.AppendLine("توضح المستويات المحطات الرقمية المسجلة حول السعر. قارنها بموضع السعر والسيولة، واستعمل مرجع المراقبة المثبت لمتابعة التجاوز أو التراجع دون تحريك الشرط مع كل تحديث.");
        sb.AppendLine("\nالبيانات التاريخية");
        sb.AppendLine(HistoricalReport(true));
        sb.AppendLine("نطاق الجلسة أعلاه مسجل وليس توقعا للجلسة القادمة. الإحصاءات التاريخية مستقلة عن درجة التوافق وخطة الوقف المثبتة.");
        return sb.ToString();
    }

    /// <summary>
    /// Plan report. Without a fixed entry it returns instructions plus the monitoring scenario.
    /// </summary>
    string PlanText()
    {
        if (fixedEntry is null) return "أدخل سعر دخولك، أو اضغط اعتماد السعر الحالي لبناء سيناريو متابعة افتراضي.\nسيبقى سعر الدخول والوقف والأهداف ثابتة أثناء التحديث، حتى تعدل سعر الدخول أو تغير السهم.\n\n" + Scenario();
        var entry = fixedEntry.Value; var stop = entry * .985m;
        var sb = new StringBuilder();
        sb.AppendLine(stale ? "بيانات سابقة — لا تعتمد حالة المتابعة حتى نجاح التحديث.\n" : "خطة متابعة حسابية\n");
        sb.AppendLine("بدء الخطة: " + planAt.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("الحالة: " + PlanState());
        sb.AppendLine("سعر الدخول: " + F(entry));
        sb.AppendLine("وقف الخسارة (1.5%): " + F(stop));
        // Once a fixed entry exists, snapshot is assumed non-null. The format prints an explicit +
        // or - sign and plain 0.00 for zero.
        sb.AppendLine("فرق السعر عن الدخول: " + ((snapshot!.Last - entry) / entry * 100).ToString("+0.00;-0.00;0.00") + "%");
        for (int i = 0; i < fixedTargets.Count; i++)
        {
            var t = fixedTargets[i];
            // Reward/risk is the target's distance above entry divided by the entry-to-stop
            // distance. For example, entry 20, stop 19.70 and target 21 give 1.00 / 0.30 = 3.33.
            sb.AppendLine("الهدف " + (i + 1) + ": " + LevelText(t) + " | عائد/مخاطرة: " + ((t.Price - entry) / (entry - stop)).ToString("N2") + " | " + (snapshot.Last >= t.Price ? "السعر الحالي عنده أو أعلى منه" : "السعر الحالي دونه"));
        }
        // Value lines appear only for a positive quantity. The stop line shows the loss between
        // entry and stop, before fees and slippage.
        if (quantity.Value > 0)
        {
            sb.AppendLine("\nالكمية: " + quantity.Value.ToString("N0"));
            sb.AppendLine("قيمة الدخول: " + (quantity.Value * entry).ToString("N2"));
            sb.AppendLine("فرق القيمة " + (own.Checked ? "غير المحقق" : "الافتراضي") + ": " + (quantity.Value * (snapshot.Last - entry)).ToString("N2"));
            sb.AppendLine("فرق القيمة عند الوقف: " + (quantity.Value * (entry - stop)).ToString("N2") + " قبل الرسوم والانزلاق.");
        }
        if (fixedTargets.Count < 2) sb.AppendLine("لا تتوفر مستويات مسجلة كافية لتحديد هدفين؛ لم يتم اختلاق أهداف.");
        // Only the first target is screened. For example, entry 20 and target 20.40 give 0.40 /
        // 0.30 = 1.33, which is below 1.5 and prints the warning.
        if (fixedTargets.Count > 0 && ((fixedTargets[0].Price - entry) / (entry - stop)) < 1.5m) sb.AppendLine("المسافة إلى الهدف الأول محدودة مقارنة بالوقف (أقل من 1.5 مرة). هذا حد فرز قابل للمراجعة وليس ضمانا.");
        sb.AppendLine("\n" + (snapshot.Last <= stop ? "السعر الحالي عند الوقف أو دونه؛ راجع خطة المخاطرة قبل أي متابعة." : "السعر الحالي أعلى الوقف الحسابي."));
        sb.AppendLine("الوقف ليس أمرا مرسلا للوسيط. المعروض حساب خام قبل مواءمة خطوة السعر والرسوم والانزلاق.");
        sb.AppendLine("المتابعة تقارن السعر الحالي فقط؛ لا تثبت ترتيب لمس الأهداف والوقف بين تحديثين.");
        sb.AppendLine("\n" + Scenario());
        return sb.ToString();
    }

    /// <summary>
    /// The text depends only on whether a reference has been captured. The bounds stay fixed until
    /// CaptureReference runs again.
    /// </summary>
    string Scenario()
    {
        if (!referenceSet) return "بانتظار مستويات صالحة للمراقبة.";
        return "مرجع المراقبة مثبت منذ " + referenceAt.ToString("HH:mm:ss") + "\nالحد العلوي: " + LevelText(referenceResistance!) + "\nالحد السفلي: " + LevelText(referenceSupport!) + "\n" + ReferencePosition() + "\nالحدود لا تتحرك مع كل تحديث. استخدم تجديد مرجع المراقبة لاختيار مستويات جديدة. تجاوز الحد في لقطة لا يثبت اختراقا أو إغلاق شمعة.";
    }

    /// <summary>
    /// Writes the answer pane for the selected question. No data, a refresh in progress or stale
    /// data each short-circuit, and busy takes precedence over stale.
    /// </summary>
    void RenderAnswer()
    {
        if (snapshot is null || analysis is null) { answer.Text = "اختر السهم لعرض التحليل والتوجيه."; return; }
        if (stale || busy) { answer.Text = busy ? "جاري التحديث؛ انتظر اكتمال البيانات." : "التوجيه متوقف: تعذر تحديث بيانات السهم."; return; }
        string text;
        // Questions are matched by their exact text. Any text not listed falls through to
        // Guidance.
        if (selectedQuestion == "لماذا هذا التقييم؟") text = "الدرجة تجمع موقع السعر من الارتكاز والافتتاح ونطاق الجلسة والسيولة والقوة. يمكن حفظ التقرير للاطلاع على أسباب التقييم. البيانات الناقصة تستبعد وتخفض التغطية، والدرجة ليست نسبة نجاح.";
        else if (selectedQuestion == "متى تتغير النظرة؟") text = Scenario();
        else if (selectedQuestion == "أين المخاطرة؟") text = "أقرب مستوى أعلى السعر: " + LevelText(analysis.Resistance) + ". " + (fixedEntry is null ? "حدد سعر الدخول لحساب الوقف. " : "الوقف الحسابي " + F(fixedEntry.Value * .985m) + ". ") + "البيانات لا تتضمن تاريخ شموع أو وقت تحديث المصدر؛ التشبع وحده لا يثبت انعكاسا.";
        else if (selectedQuestion == "ما الذي تغير؟") text = changeText;
        else if (selectedQuestion == "هل الدخول مناسب؟") text = EntryAssessment();
        else text = Guidance();
        answer.Text = selectedQuestion + "\n" + text;
    }

    /// <summary>
    /// Freezes the current support, resistance and fetch time as the monitoring reference. It
    /// assumes analysis is non-null.
    /// </summary>
    void CaptureReference()
    {
        referenceSupport = analysis!.Support; referenceResistance = analysis.Resistance; referenceAt = fetchedAt; referenceSet = true;
    }

    /// <summary>
    /// Distances to the reference bounds are expressed as a percent of the current price. A missing
    /// bound is simply left out.
    /// </summary>
    string ReferencePosition()
    {
        var parts = new List<string>();
        if (referenceResistance is not null) parts.Add(snapshot!.Last > referenceResistance.Price ? "السعر أعلى الحد العلوي المرجعي." : snapshot.Last == referenceResistance.Price ? "السعر عند الحد العلوي المرجعي." : "المسافة للحد العلوي: " + ((referenceResistance.Price - snapshot.Last) / snapshot.Last * 100).ToString("N2") + "%.");
        if (referenceSupport is not null) parts.Add(snapshot!.Last < referenceSupport.Price ? "السعر أدنى الحد السفلي المرجعي." : snapshot.Last == referenceSupport.Price ? "السعر عند الحد السفلي المرجعي." : "المسافة للحد السفلي: " + ((snapshot.Last - referenceSupport.Price) / snapshot.Last * 100).ToString("N2") + "%.");
        return parts.Count == 0 ? "لا توجد مستويات مرجعية صالحة." : string.Join(" ", parts);
    }

    /// <summary>
    /// Compares the current fetch with the previous one: price, score, the reasons that changed,
    /// the time gap and reference crossings.
    /// </summary>
    string CompareUpdates()
    {
        if (previousSnapshot is null || previousAnalysis is null) return "هذه أول قراءة؛ تنتظر المقارنة تحديثا تاليا.";
        var sb = new StringBuilder();
        sb.AppendLine("مقارنة الجلب " + previousFetchedAt.ToString("HH:mm:ss") + " مع " + fetchedAt.ToString("HH:mm:ss"));
        var move = (snapshot!.Last - previousSnapshot.Last) / previousSnapshot.Last * 100;
        sb.AppendLine("السعر: " + F(previousSnapshot.Last) + " ← " + F(snapshot.Last) + " | " + move.ToString("+0.00;-0.00;0.00") + "%");
        var comparable = analysis!.Reasons.Select(x => x.Points.HasValue).SequenceEqual(previousAnalysis.Reasons.Select(x => x.Points.HasValue));
        sb.AppendLine(comparable && analysis.Coverage > 0
            ? "التوافق: " + previousAnalysis.Score.ToString("N1") + " ← " + analysis.Score.ToString("N1") + " | الفرق " + (analysis.Score - previousAnalysis.Score).ToString("+0.0;-0.0;0.0") + " نقطة."
            : "تغير توفر المدخلات أو لا توجد نقاط متاحة؛ لا تفسر فرق الدرجة كتغير في القوة.");
        // The change flag starts from the price difference, and any reason whose points or value
        // differ also sets it.
        var changed = snapshot.Last != previousSnapshot.Last;
        foreach (var reason in analysis.Reasons)
        {
            // Each current reason is paired with the previous reason of the same name.
            var old = previousAnalysis.Reasons.First(x => x.Name == reason.Name);
            if (old.Points == reason.Points && old.Value == reason.Value) continue;
            changed = true;
            sb.AppendLine("• " + reason.Name + ": " + old.Value + " ← " + reason.Value + (reason.Points.HasValue && old.Points.HasValue ? " | فرق النقاط " + (reason.Points.Value - old.Points.Value).ToString("+0.0;-0.0;0.0") : " | تغير توفر القراءة"));
        }
        if (!changed) sb.AppendLine("لا تغير في السعر وعناصر التقييم؛ تكرار الجلب لا يعني وجود تداول جديد.");
        // A gap of more than 60 seconds between fetches is flagged, because what happened in
        // between was not observed.
        if ((fetchedAt - previousFetchedAt).TotalSeconds > 60) sb.AppendLine("يوجد انقطاع بين القراءتين يتجاوز دقيقة؛ لا تتوفر متابعة لما حدث خلاله.");
        // A crossing requires the previous price at or below the bound and the current price above
        // it. A price that stays above the bound is not logged again on later updates.
        if (referenceResistance is not null && previousSnapshot.Last <= referenceResistance.Price && snapshot.Last > referenceResistance.Price)
        {
            sb.AppendLine("رصد انتقال السعر أعلى الحد العلوي المرجعي.");
            Log("رصد السعر أعلى المرجع " + F(referenceResistance.Price) + "؛ ليس تأكيد شمعة.");
        }
        // This mirrors the upper check: the previous price at or above support and the current
        // price below it.
        if (referenceSupport is not null && previousSnapshot.Last >= referenceSupport.Price && snapshot.Last < referenceSupport.Price)
        {
            sb.AppendLine("رصد انتقال السعر أدنى الحد السفلي المرجعي.");
            Log("رصد السعر أدنى المرجع " + F(referenceSupport.Price));
        }
        sb.AppendLine("المقارنة بين لقطات الجلب فقط؛ توقيت المصدر غير متاح.");
        return sb.ToString();
    }

    /// <summary>
    /// Records plan events from the current snapshot. It does nothing without an established plan,
    /// entry and fresh snapshot, or after a stop has already been observed.
    /// </summary>
    void TrackPlan()
    {
        if (!planEstablished || fixedEntry is null || snapshot is null || stale || observedStop is not null) return;
        // The stop is checked before the targets, so a snapshot at or below the stop records no
        // targets and ends all further tracking.
        if (snapshot.Last <= fixedEntry.Value * .985m)
        {
            observedStop = DateTime.Now;
            Log("رصد السعر عند الوقف أو دونه: " + F(snapshot.Last) + "؛ انتهت متابعة الخطة الحالية.");
            return;
        }
        foreach (var target in fixedTargets)
            if (snapshot.Last >= target.Price && !observedTargets.ContainsKey(target.Price))
            {
                observedTargets[target.Price] = DateTime.Now;
                Log("رصد السعر عند الهدف " + F(target.Price) + " أو أعلى منه؛ ليس إثبات تنفيذ بيع.");
            }
    }

    /// <summary>
    /// A stop takes precedence over targets, and targets take precedence over the active state.
    /// Observed targets are listed in ascending price order.
    /// </summary>
    string PlanState()
    {
        if (!planEstablished) return "لم تبدأ خطة متابعة.";
        if (observedStop is not null) return "انتهت عند رصد الوقف في " + observedStop.Value.ToString("HH:mm:ss") + "؛ ارتفاع السعر لاحقا لا يعيد تفعيلها.";
        if (observedTargets.Count > 0) return "تم رصد " + observedTargets.Count + " من " + fixedTargets.Count + " أهداف؛ يستمر رصد الوقف. " + string.Join("، ", observedTargets.OrderBy(x => x.Key).Select(x => F(x.Key) + " عند " + x.Value.ToString("HH:mm:ss")));
        return "متابعة نشطة؛ لم يرصد هدف أو وقف في اللقطات المتاحة.";
    }
}
