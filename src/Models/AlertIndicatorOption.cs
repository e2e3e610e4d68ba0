/*
 * Describes the indicators an alert can be built on and supplies a fixed catalog of them. Each
 * option links a label shown to the user with the data column actually read and with the fixed
 * texts the user may pick. The catalog list is rebuilt on every call, so one caller's changes to
 * it never reach other callers.
 */
using System.Collections.Generic;

namespace MarketExplorerWinForms.Models
{
    /// <summary>
    /// One selectable indicator. DisplayName and ColumnName differ in every catalog entry, so
    /// reading data must go through ColumnName.
    /// </summary>
    public class AlertIndicatorOption
    {
        public string DisplayName { get; set; }
        public string ColumnName { get; set; }
        /// <summary>
        /// The choices are plain display strings, including ones that read as thresholds such as
        /// "أكبر من 0". None is stored as a parsed number.
        /// </summary>
        public List<string> Choices { get; set; }
    }

    /// <summary>
    /// Static catalog of 29 alert indicators in display order.
    /// </summary>
    public static class AlertIndicatorLibrary
    {
        /// <summary>
        /// Several display names, such as "سيولة يومية" and "RSI", equal column headers used by
        /// DataHelper and TradeStrategyEngine. ColumnName holds other identifiers such as "expert",
        /// so a table with only those Arabic headers contains none of these ColumnName columns.
        /// </summary>
        public static List<AlertIndicatorOption> GetIndicators() => new()
        {
            new AlertIndicatorOption(){DisplayName="النصيحة",ColumnName="Advice",Choices=new(){"شراء فوري","كن حذر","للمراقبة"}},
            new AlertIndicatorOption(){DisplayName="حالة السهم",ColumnName="Arrow_case",Choices=new(){"تجميع لحظي","تصريف لحظي","حيادية"}},
            new AlertIndicatorOption(){DisplayName="MACD",ColumnName="zon6yster",Choices=new(){"إشارة قوية","إشارة سلبية"}},
            new AlertIndicatorOption(){DisplayName="Moving Average",ColumnName="trand6",Choices=new(){"شراء","بيع"}},
            new AlertIndicatorOption(){DisplayName="VWAP",ColumnName="ZON_3",Choices=new(){"دخول","خروج"}},
            new AlertIndicatorOption(){DisplayName="زاوية Gann",ColumnName="GannAngle",Choices=new(){"U0","U45","U90","U180","U360"}},
            new AlertIndicatorOption(){DisplayName="الهامور",ColumnName="TUESDAY4",Choices=new(){"شراء","بيع"}},
            new AlertIndicatorOption(){DisplayName="الاتجاه",ColumnName="uptrid_1",Choices=new(){"صاعد","هابط"}},
            new AlertIndicatorOption(){DisplayName="Parabolic SAR",ColumnName="ZON_5",Choices=new(){"دخول","خروج"}},
            new AlertIndicatorOption(){DisplayName="Super Trend",ColumnName="trand3",Choices=new(){"السعر فوق","السعر تحت"}},
            new AlertIndicatorOption(){DisplayName="BUY ABOVE EMA",ColumnName="trand1",Choices=new(){"دخول","خروج"}},
            new AlertIndicatorOption(){DisplayName="Stochastic",ColumnName="trand2",Choices=new(){"شراء","بيع"}},
            new AlertIndicatorOption(){DisplayName="OBV",ColumnName="go2ag_1",Choices=new(){"شراء","بيع"}},
            new AlertIndicatorOption(){DisplayName="MACD أمس",ColumnName="afdalsham2",Choices=new(){"إشارة قوية","إشارة سلبية"}},
            new AlertIndicatorOption(){DisplayName="RSI",ColumnName="OFFER_TRADES_VOL",Choices=new(){"أقل من 30","أعلى من 75"}},
            new AlertIndicatorOption(){DisplayName="Momentum",ColumnName="monyrisk",Choices=new(){"أكبر من 0","أقل من 0"}},
            new AlertIndicatorOption(){DisplayName="التداول الصاعد",ColumnName="zon_6_2",Choices=new(){"ممتاز","متوسط","ضعيف"}},
            new AlertIndicatorOption(){DisplayName="إشارة السهم",ColumnName="zon_4",Choices=new(){"ممتاز","متوسط","ضعيف"}},
            new AlertIndicatorOption(){DisplayName="قاع فيبو",ColumnName="sWEEKLY_1",Choices=new(){"تحقق"}},
            new AlertIndicatorOption(){DisplayName="مقاومة فيبو",ColumnName="AVG_1",Choices=new(){"تم الاختراق"}},
            new AlertIndicatorOption(){DisplayName="هدف الاختراق",ColumnName="EXPECTED_DOWEN",Choices=new(){"تحقق الهدف"}},
            new AlertIndicatorOption(){DisplayName="VWAP_PRICE",ColumnName="DAM_3",Choices=new(){"تم اختراق السعر"}},
            new AlertIndicatorOption(){DisplayName="وقف الخسارة",ColumnName="dam2_yster",Choices=new(){"تم الكسر"}},
            new AlertIndicatorOption(){DisplayName="سيولة يومية",ColumnName="expert",Choices=new(){"أكبر من 0","أقل من 0"}},
            new AlertIndicatorOption(){DisplayName="سيولة أسبوعية",ColumnName="trgg2",Choices=new(){"أكبر من 0","أقل من 0"}},
            new AlertIndicatorOption(){DisplayName="سيولة شهرية",ColumnName="zon4yster",Choices=new(){"أكبر من 0","أقل من 0"}},
            new AlertIndicatorOption(){DisplayName="مخطط السيولة",ColumnName="Strong",Choices=new(){"أكبر من 0.49","أقل من 0.49"}},
            new AlertIndicatorOption(){DisplayName="التفاؤل",ColumnName="dowen1m_1",Choices=new(){"أكبر من 0.5","أقل من 0.5"}},
            new AlertIndicatorOption(){DisplayName="Williams %R",ColumnName="s10daysma_1",Choices=new(){"أكبر من -20 ","أقل من -85"}}
        };
    }
}
