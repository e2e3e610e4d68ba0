/*
 * Maps indicator display names, some English and some Arabic, to field names through one shared
 * static dictionary, and holds the user's settings for one indicator. Lookups in the map are
 * case-sensitive, so two spellings of the same indicator are listed as separate keys. Several keys
 * share one field name.
 */
using System.Collections.Generic;

namespace MarketExplorerWinForms.Models
{
    public static class IndicatorFieldMap
    {
        /// <summary>
        /// Keys must be unique, but values may repeat: "Parabolic SAR" and "عدد ايام الدخول" both
        /// give "ZON_5". A reverse lookup by field name therefore cannot tell which key was meant.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new()
        {
            // English
            ["RSI"] = "OFFER_TRADES_VOL",
            ["MACD"] = "zon6yster",
            ["VWAP"] = "ZON_3",
            ["OBV"] = "go2ag_1",
            ["Parabolic SAR"] = "ZON_5",
            ["SuperTrend"] = "trand3",
            ["SUPER TREND"] = "trand3",

            // Arabic
            ["الاتجاه"] = "uptrid_1",
            ["نصيحة السهم"] = "Advice",
            ["حالة السهم"] = "Arrow_case",

            // السيولة
            ["مخطط السيولة%"] = "Strong",
            ["سيولة يومية"] = "expert",
            ["سيولة أسبوعية"] = "trgg2",
            ["سيولة شهرية"] = "zon4yster",

            // Whales & Traders
            ["الهامور"] = "TUESDAY4",
            ["المتداولين"] = "SATYRDAY1",

            // خصائص فنية
            ["BUY ABOVE EMA"] = "trand1",
            ["VWAP_PRICE"] = "DAM_3",
            ["Moving Average"] = "trand2",
            ["MOMENTUM"] = "monyrisk",

            // الاختراق والأهداف
            ["نقطة الاختراق"] = "Weekly_Close",
            ["هدف الاختراق"] = "rate_under",
            ["منطقة جني الأرباح"] = "artkaz_yster",
            ["إيقاف الخسارة"] = "dam2_yster",

            // التفاؤل
            ["التفاؤل"] = "dowen1m_1",

            // أدوات فنية متقدمة
            ["قاع الفيبو"] = "mins1_1",
            ["Williams %R"] = "s10daysma_1",
            ["اشارة السهم"] = "zon_4",
            ["عدد ايام الدخول"] = "ZON_5",
        };
    }

    /// <summary>
    /// Settings for one indicator: a period, a multiplier, and an on/off flag that starts on.
    /// </summary>
    public class IndicatorOption
    {
        public string Name { get; set; }
        public int Period { get; set; }
        public double Factor { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// With no optional arguments, new IndicatorOption("RSI") has Period 14 and Factor 1.0.
        /// </summary>
        public IndicatorOption(string name, int period = 14, double factor = 1.0)
        {
            Name = name;
            Period = period;
            Factor = factor;
        }

        /// <summary>
        /// Shows the name and period only, for example "RSI (14)". Factor and Enabled are left out.
        /// </summary>
        public override string ToString() => $"{Name} ({Period})";
    }
}
