/*
 * Lets the user edit and save a monitoring plan's fixed levels, save the chart as a PNG, and read
 * a help text, and finds a descending resistance line through two price peaks. EditPlan reads the
 * shared form fields monitorPlan and monitorSnapshot and changes them in place. On save it also
 * resets monitorPrevious and then calls LogMonitor and RenderMonitor. FindResistance is static and
 * depends only on the bar list it is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms;

public partial class Speculation_Monitor : Form
{
    private void EditPlan()
    {
        // Both a plan and a snapshot must exist: the dialog edits the plan in place and the fill
        // button builds from the snapshot.
        if (monitorPlan == null || monitorSnapshot == null) { MessageBox.Show(this, "اعرض سهما أولا."); return; }
        using var dialog = new Form { Text = "خطة المتابعة • مستويات ثابتة", Size = new Size(540, 570), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Font = Font };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        // Optional Upper and Lower levels show as 0 when null, and the save handler turns 0 back
        // into null, so 0 means "not set".
        decimal[] values = { monitorPlan.Entry, monitorPlan.Stop, monitorPlan.Target1, monitorPlan.Target2, monitorPlan.Upper ?? 0, monitorPlan.Lower ?? 0 };
        string[] labels = { "سعر الدخول / المرجع", "وقف المتابعة", "الهدف الأول", "الهدف الثاني", "مستوى الاختراق (0 = غير محدد)", "مستوى الكسر (0 = غير محدد)" };
        var inputs = new List<NumericUpDown>();
        for (int i = 0; i < values.Length; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
            layout.Controls.Add(MakeLabel(labels[i], 10, Ink), 0, i);
            // The value is clamped to 0..1,000,000,000 because NumericUpDown throws when Value
            // falls outside Minimum..Maximum.
            var input = new NumericUpDown { DecimalPlaces = 4, Increment = 0.01M, Maximum = 1000000000, Value = Math.Min(1000000000, Math.Max(0, values[i])), Dock = DockStyle.Fill, Margin = new Padding(6, 8, 6, 5) };
            inputs.Add(input); layout.Controls.Add(input, 1, i);
        }
        var restart = new CheckBox { Text = "بدء خطة جديدة وتصفير أحداث الأهداف والوقف", Dock = DockStyle.Fill, Checked = false };
        layout.Controls.Add(restart, 0, 6); layout.SetColumnSpan(restart, 2);
        // Fill only loads the inputs from a freshly built plan and commits nothing. It ticks
        // restart because new core levels would otherwise be rejected on save.
        var fill = MakeButton("ملء القيم من أحدث سعر وتاريخ", (object s, EventArgs e) => { var fresh = CreatePlan(monitorSnapshot!); decimal[] fields = { fresh.Entry, fresh.Stop, fresh.Target1, fresh.Target2, fresh.Upper ?? 0, fresh.Lower ?? 0 }; for (int i = 0; i < fields.Length; i++) inputs[i].Value = Math.Min(inputs[i].Maximum, fields[i]); restart.Checked = true; });
        layout.Controls.Add(fill, 0, 7); layout.SetColumnSpan(fill, 2);
        var save = MakeButton("اعتماد الخطة", (object s, EventArgs e) =>
        {
            var values = inputs.Select(x => x.Value).ToArray();
            // Order rule: 0 < stop < entry < target1 < target2. Lower must be below Upper only
            // when both are set. For example, entry 10, stop 9, targets 11 and 12 pass, but Upper
            // 12 with Lower 12 fails.
            if (!(values[1] > 0 && values[1] < values[0] && values[0] < values[2] && values[2] < values[3]) || (values[4] > 0 && values[5] > 0 && values[5] >= values[4])) { MessageBox.Show(dialog, "يجب أن يكون: الوقف < المرجع < الهدف الأول < الهدف الثاني، والكسر أدنى من الاختراق."); return; }
            // Changing entry, stop or either target needs restart, so that old hit and stop flags
            // never refer to new levels. Upper and Lower can change freely.
            if ((values[0] != monitorPlan.Entry || values[1] != monitorPlan.Stop || values[2] != monitorPlan.Target1 || values[3] != monitorPlan.Target2) && !restart.Checked) { MessageBox.Show(dialog, "عند تغيير المرجع أو الوقف أو الأهداف، فعل بدء خطة جديدة حتى لا تختلط أحداث الخطة السابقة."); return; }
            monitorPlan.Entry = values[0]; monitorPlan.Stop = values[1]; monitorPlan.Target1 = values[2]; monitorPlan.Target2 = values[3]; monitorPlan.Upper = values[4] > 0 ? values[4] : null; monitorPlan.Lower = values[5] > 0 ? values[5] : null; monitorPlan.Basis = "مستويات اعتمدها المستخدم";
            // Starting a new plan clears all three outcome flags and stamps a new start time.
            if (restart.Checked) { monitorPlan.Stopped = monitorPlan.Hit1 = monitorPlan.Hit2 = false; monitorPlan.Started = DateTime.Now; }
            // Setting the previous reading to the latest price means a crossing between the old
            // reading and the new levels is never logged after the fact.
            monitorPrevious = monitorSnapshot!.Last;
            LogMonitor("اعتماد " + (restart.Checked ? "خطة جديدة" : "تعديل المستويات") + "؛ لا تسجل عبورات بأثر رجعي.");
            // Setting DialogResult closes the modal dialog that ShowDialog opened.
            RenderMonitor(); dialog.DialogResult = DialogResult.OK;
        });
        layout.Controls.Add(save, 0, 8);
        var cancel = MakeButton("إلغاء", (object s, EventArgs e) => dialog.Close()); layout.Controls.Add(cancel, 1, 8);
        dialog.Controls.Add(layout); ApplyMonitorTheme(dialog); dialog.ShowDialog(this);
    }

    private void SaveMonitorChart()
    {
        if (monitorSnapshot == null) { MessageBox.Show(this, "لا يوجد شارت لحفظه بعد."); return; }
        // The timestamp in the suggested file name keeps repeated saves from proposing the same
        // name.
        using var dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = "MarketExplorer_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The chart control is rendered to a bitmap of its own size. Any drawing or file error is
        // shown to the user instead of being thrown.
        try { using var bitmap = new Bitmap(monitorChart.Width, monitorChart.Height); monitorChart.DrawToBitmap(bitmap, monitorChart.ClientRectangle); bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png); }
        catch (Exception ex) { MessageBox.Show(this, "تعذر حفظ الصورة: " + ex.Message); }
    }

    private void ShowMonitorHelp()
    {
        MessageBox.Show(this, "1. أدخل رقم السهم لعرض آخر 20 جلسة مع آخر شمعة من DailyPrice بتاريخ go1m_1.\n\n2. تظهر الشموع فقط عند وجود افتتاح وأعلى وأدنى وإغلاق صحيحة؛ وإلا يعرض خط الإغلاقات دون اختلاق شموع. مرر المؤشر لقراءة البيانات، وعجلة الفأرة للتكبير، ودبل كلك لاستعادة العرض.\n\n3. الاختراق والكسر يحسبان من آخر خمس جلسات متاحة ويثبتان طوال الخطة. الخطوط تعرض مستويات المراقبة، والسجل يسجل العبور بين قراءتين فعليتين فقط.\n\n4. مؤشر المسار يتحرك إلى أحدث سعر. النسبة تقيس التقدم من المرجع نحو الهدف الأول؛ ليست احتمال نجاح. عدل المستويات من تعديل خطة المتابعة.\n\n5. فعل حركة السعر منذ الفتح لعرض آخر 600 لقطة جلب. التحديث كل 10 ثوان افتراضيا، بحسب قاعدة البيانات وليس اتصالا مباشرا بالسوق.\n\nخط الاتجاه يصل بين قمتين هابطتين مؤكدتين عند توفرهما؛ يتلون بالأخضر عند تجاوز الإغلاق له وتتميز شمعة التجاوز بالأزرق. شمعة المصدر قد تكون غير مكتملة.\n\n6. بلوغ الهدف أو الوقف يبقى في سجل الخطة. لا نعرف ما حدث بين التحديثات أو أثناء إغلاق النافذة. الخطط والسجل مؤقتان لهذه النافذة فقط.", "شرح مراقب السعر", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static DescendingResistance? FindResistance(List<PriceBar> data)
    {
        // At least five bars are needed, all with full candle data, or no line is returned.
        if (data.Count < 5 || data.Any(b => !b.IsCandle)) return null;
        var peaks = new List<int>();
        // A peak is strictly higher than the bar before it and at least as high as the bar after
        // it. The loop stops before the last two bars, so neither can be a peak.
        for (int i = 1; i < data.Count - 2; i++) if (data[i].High > data[i - 1].High && data[i].High >= data[i + 1].High) peaks.Add(i);
        // The search starts from the latest right peak and then takes the nearest left peak first,
        // so the most recent valid pair wins.
        for (int right = peaks.Count - 1; right >= 1; right--)
        {
            for (int left = right - 1; left >= 0; left--)
            {
                int first = peaks[left], second = peaks[right];
                if (second - first < 2 || data[second].High!.Value >= data[first].High!.Value) continue;
                // For example, a peak of 20 at index 3 and a peak of 18 at index 7 give a slope of
                // (18-20)/4 = -0.5.
                var line = new DescendingResistance { Start = first, Second = second, High = data[first].High!.Value, Slope = (data[second].High!.Value - data[first].High!.Value) / (second - first) };
                bool respected = true;
                // Bars between the two peaks may rise above the line by at most 0.1% of the line's
                // value there.
                for (int i = first + 1; i < second; i++) if (data[i].High!.Value > line.At(i) + line.At(i) * .001M) { respected = false; break; }
                if (!respected || line.At(data.Count - 1) <= 0) continue;
                // BreakIndex is the first bar after the second peak whose close moves from at or
                // below the line to above it. If no bar does this, it stays unset.
                for (int i = second + 1; i < data.Count; i++) if (data[i - 1].Close <= line.At(i - 1) && data[i].Close > line.At(i)) { line.BreakIndex = i; break; }
                return line;
            }
        }
        return null;
    }

    protected override void Dispose(bool disposing)
    {
        // The designer's components container is disposed only on an explicit dispose.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
}
