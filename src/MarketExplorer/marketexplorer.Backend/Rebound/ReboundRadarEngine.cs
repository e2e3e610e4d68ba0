/*
 * Defines the tunable thresholds for rebound screening and the signal record produced for one
 * company and date. ReboundParams holds public mutable fields with default values. ReboundSignal
 * carries prices, score and labels, and derives its reward-to-risk ratio from Entry, Close, Stop
 * and Tp1.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public sealed class ReboundParams
    {
        public int RsiPeriod = 14;
        public int WprPeriod = 14;

        public int BbPeriod = 20;
        public double BbStdDev = 2.0;

        public int AtrPeriod = 14;
        public int VolAvgPeriod = 20;

        public double VolSurgeFactor = 1.20;

        public double LowerBandBufferAtr = 0.20;

        public double EntryBufferPct = 0.0010; // 0.10%

        public double StopBufferAtr = 0.50;

        public int MinScore = 60;

        public double MaxChasePct = 1.00; // 1.0%

        public int MaxSetupAge = 3;

        public double MinTurnover = 500_000.0;

        public double MaxStopPct = 0.055; // 5.5%

        public double MinRewardRisk = 1.25;
    }

    public sealed class ReboundSignal
    {
        public int CompanyId { get; set; }
        public string Symbol { get; set; }
        public DateTime Date { get; set; }

        public double Close { get; set; }

        public DateTime SetupDate { get; set; }
        public int SetupAge { get; set; }
        public string DataState { get; set; }

        public double StopPct { get; set; }
        public double Entry { get; set; }
        public double Stop { get; set; }
        public double Tp1 { get; set; }
        public double Tp2 { get; set; }

        public int Score { get; set; }
        public string OpportunityState { get; set; }
        public string Confidence { get; set; }
        public string RiskLevel { get; set; }

        public double ChangePct { get; set; }
        public double Rsi { get; set; }
        public double VolumeRatio { get; set; }
        public double DistanceToEntryPct { get; set; }

        public double Support { get; set; }
        public int SupportTouches { get; set; }

        public string Confirmation { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Reward-to-risk toward the first target is measured from the higher of entry and close,
        /// so a close already above entry shrinks the reward and widens the risk.
        /// </summary>
        public double RR
        {
            get
            {
                double reference = Math.Max(Entry, Close);
                double risk = reference - Stop;

                // A stop at or above the reference would divide by zero or flip the sign, so the
                // ratio reports 0 instead.
                if (risk <= 0)
                    return 0;

                // Example: Entry 10, Close 10.2, Stop 9.5 and Tp1 11.2 give a reference of 10.2, a
                // risk of 0.7 and an RR of about 1.43. A Tp1 below the reference yields a negative
                // value.
                return (Tp1 - reference) / risk;
            }
        }
    }
}
