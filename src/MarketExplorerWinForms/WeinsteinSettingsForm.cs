/*
 * A modal dialog for editing Weinstein stage-analysis options and alert toggles. The constructor
 * builds a scrollable two-column table with one labelled row per setting, each control seeded from
 * the values passed in. Pressing apply copies the initial options with every edited field
 * replaced, runs Validate, and only if that passes stores the result with the alert flags and
 * closes with OK. An ArgumentException keeps the dialog open and shows its message instead.
 * Callers read SelectedOptions and SelectedAlerts after the dialog returns.
 */
namespace MarketExplorerWinForms;

public sealed class WeinsteinSettingsForm : Form
{
    public WeinsteinStageAnalyzer.Options SelectedOptions { get; private set; }
    public WeinsteinAlertOptions SelectedAlerts { get; private set; }

    public WeinsteinSettingsForm(WeinsteinStageAnalyzer.Options initial, WeinsteinAlertOptions alerts)
    {
        // Seeding both properties here means a cancelled dialog hands back exactly what it
        // received.
        SelectedOptions = initial; SelectedAlerts = alerts;
        Text = "إعدادات وينشتاين | شموع يومية مغلقة"; RightToLeft=RightToLeft.Yes; RightToLeftLayout=true; StartPosition=FormStartPosition.CenterParent;
        Size=new(570,720); MinimumSize=new(500,450); BackColor=Color.FromArgb(24,29,38); ForeColor=Color.Gainsboro; Font=new("Tahoma",9);
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,AutoScroll=true,Padding=new(14)};
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,68));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,32));Controls.Add(panel);
        // The item order must match the enum's numeric values, because the index is cast from the
        // enum here and back to it in the apply handler.
        var average=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};average.Items.AddRange(["SMA","EMA","WMA"]);average.SelectedIndex=(int)initial.Average;Row("نوع المتوسط",average);
        // Each U call gives its NumericUpDown fixed bounds. A NumericUpDown throws if its value is
        // outside its bounds, so initial values outside these ranges fail while the form is being
        // built.
        var period=U("عدد جلسات المتوسط اليومي",initial.AveragePeriod,5,300);
        var resistance=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};resistance.Items.AddRange(["أعلى قمة للتأسيس","أعلى إغلاق للتأسيس","قمة محورية مؤكدة"]);resistance.SelectedIndex=(int)initial.Resistance;Row("طريقة المقاومة",resistance);
        // The optional arguments set decimal places and step. For example, base width accepts 0.1
        // to 50 with one decimal place and moves by 0.5 per click.
        var baseBars=U("جلسات منطقة التأسيس",initial.BaseBars,3,120);var width=U("أقصى عرض للتأسيس %",initial.MaxBaseWidthPercent,.1m,50,1,.5m);
        var downBars=U("جلسات رصد الاتجاه الهابط",initial.DowntrendBars,5,120);var decline=U("أدنى هبوط سابق %",initial.MinimumPriorDeclinePercent,0,80,1,.5m);
        var slope=U("جلسات قياس ميل المتوسط",initial.SlopeBars,1,20);var atr=U("فترة ATR",initial.AtrPeriod,2,100);
        var breakout=U("هامش الاختراق × ATR",initial.BreakoutBufferAtr,0,5,2,.05m);var retest=U("هامش نطاق الاختبار × ATR",initial.RetestToleranceAtr,0,5,2,.05m);
        var close=U("هامش إغلاق التأكيد × ATR",initial.CloseConfirmationAtr,0,5,2,.05m);var cancel=U("مسافة الإلغاء أسفل المقاومة × ATR",initial.CancellationAtr,0.1m,10,2,0.1m);
        var entry=U("أقصى بُعد للشراء عن المقاومة × ATR",initial.MaximumEntryDistanceAtr,0.1m,10,2,0.1m);
        var useVolume=new CheckBox{Checked=initial.RequireVolume,Text="مفعّل",AutoSize=true};Row("فلتر حجم الشموع المغلقة",useVolume);
        var volPeriod=U("متوسط الحجم للجلسات السابقة",initial.VolumePeriod,2,100);var breakoutVol=U("مضاعف حجم الاختراق",initial.BreakoutVolumeMultiple,.1m,10,2,.1m);var buyVol=U("مضاعف حجم تأكيد الشراء",initial.BuyVolumeMultiple,.1m,10,2,.1m);
        var left=U("شموع يسار القمة المحورية",initial.PivotLeft,1,10);var right=U("شموع تأكيد يمين القمة المحورية",initial.PivotRight,1,10);
        var retestWait=U("أقصى انتظار لإعادة الاختبار (جلسات)",initial.MaxRetestWaitBars,1,120);var confirmWait=U("أقصى انتظار بعد لمس الاختبار",initial.MaxConfirmationWaitBars,1,30);
        var fresh=U("عمر الشراء الحديث (جلسات)",initial.FreshBuyBars,1,20);
        // Creation order matches the positional order of the WeinsteinAlertOptions constructor
        // call in the apply handler.
        var at=Bool("تنبيه تحول الاتجاه",alerts.Trend);var ab=Bool("تنبيه اكتشاف التأسيس",alerts.Base);var ao=Bool("تنبيه الاختراق",alerts.Breakout);var ar=Bool("تنبيه إعادة الاختبار",alerts.Retest);var ay=Bool("تنبيه شراء 3/3",alerts.Buy);var af=Bool("تنبيه الفشل / انتهاء المهلة",alerts.Failure);
        var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new(5)};
        var apply=new Button{Text="تطبيق وفحص",Width=120,Height=31};var cancelButton=new Button{Text="إلغاء",Width=85,Height=31,DialogResult=DialogResult.Cancel};
        // Enter runs the apply handler, while Escape or the cancel button closes through its
        // DialogResult without touching the selections.
        bottom.Controls.Add(apply);bottom.Controls.Add(cancelButton);Controls.Add(bottom);AcceptButton=apply;CancelButton=cancelButton;
        apply.Click += (_,_) => {
            try {
                // The with expression copies the initial record, so any option not shown on this
                // form keeps its incoming value.
                var options=initial with{Average=(WeinsteinStageAnalyzer.AverageKind)average.SelectedIndex,AveragePeriod=(int)period.Value,Resistance=(WeinsteinStageAnalyzer.ResistanceKind)resistance.SelectedIndex,BaseBars=(int)baseBars.Value,MaxBaseWidthPercent=width.Value,DowntrendBars=(int)downBars.Value,MinimumPriorDeclinePercent=decline.Value,SlopeBars=(int)slope.Value,AtrPeriod=(int)atr.Value,BreakoutBufferAtr=breakout.Value,RetestToleranceAtr=retest.Value,CloseConfirmationAtr=close.Value,CancellationAtr=cancel.Value,MaximumEntryDistanceAtr=entry.Value,RequireVolume=useVolume.Checked,VolumePeriod=(int)volPeriod.Value,BreakoutVolumeMultiple=breakoutVol.Value,BuyVolumeMultiple=buyVol.Value,PivotLeft=(int)left.Value,PivotRight=(int)right.Value,MaxRetestWaitBars=(int)retestWait.Value,MaxConfirmationWaitBars=(int)confirmWait.Value,FreshBuyBars=(int)fresh.Value};
                // The properties are assigned only after Validate returns, so a rejected attempt
                // leaves the previous selections unchanged.
                options.Validate();SelectedOptions=options;SelectedAlerts=new WeinsteinAlertOptions(at.Checked,ab.Checked,ao.Checked,ar.Checked,ay.Checked,af.Checked);DialogResult=DialogResult.OK;Close();
            } catch(ArgumentException ex){MessageBox.Show(this,ex.Message,"الإعدادات",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        };
        // Each call appends one 35-pixel row, putting the caption in column 0 and the filling
        // control in column 1.
        void Row(string caption,Control control) {int r=panel.RowCount++;panel.RowStyles.Add(new RowStyle(SizeType.Absolute,35));panel.Controls.Add(new Label{Text=caption,Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleRight},0,r);control.Dock=DockStyle.Fill;panel.Controls.Add(control,1,r);}
        // The initializer assigns Minimum and Maximum before Value, so the value is checked
        // against these bounds rather than the control's defaults.
        NumericUpDown U(string caption,decimal value,decimal min,decimal max,int digits=0,decimal step=1){var n=new NumericUpDown{Minimum=min,Maximum=max,Value=value,DecimalPlaces=digits,Increment=step};Row(caption,n);return n;}
        CheckBox Bool(string caption,bool value){var c=new CheckBox{Checked=value,Text="مفعّل",AutoSize=true};Row(caption,c);return c;}
    }
}
