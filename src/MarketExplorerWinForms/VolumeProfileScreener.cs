/*
 * Data holders for a volume-profile screen: daily bars per stock, a binned volume profile with
 * POC, VAH and VAL levels, and a per-stock result. Preferred requires Kind 1, a closed rebound, a
 * distance of at most about 1%, a price between VAL and VAH, and all requested sessions used.
 */
namespace MarketExplorerWinForms
{
    internal sealed class VPBar
    {
        public DateTime Date;
        public double Open,High,Low,Close,Volume;
    }
    internal sealed class VPStock
    {
        public string Symbol="",Name="";
        public List<VPBar> Bars=new();
        public double? Liquidity;
        public bool InvalidLiveBar;
        public DateTime? MatchedArchiveDate;
    }
    internal sealed class VPProfile
    {
        public double Low,Step,POC,VAH,VAL;
        public double[] Volumes=null!;
        public int Bottom,Top,UsedSessions;
        public DateTime Start,End;
        public List<double> Nodes=new();
        /// <summary>
        /// Midpoint of bin i: with Low 10, Step 0.5 and i 2 this gives 11.25.
        /// </summary>
        public double Center(int i)=>Low+(i+.5)*Step;
    }
    internal sealed class VPResult
    {
        public VPStock Stock=null!;
        public VPProfile Profile=null!;
        public int RequestedSessions;
        public bool IsRebound,Closed;
        public int Kind;
        public double? Level;
        public DateTime? SignalDate;
        public bool Preferred=>Kind==1 && Closed && IsRebound && Distance.HasValue && Distance.GetValueOrDefault()<=1.000000001 && Price>=Profile.VAL && Price<=Profile.VAH && Profile.UsedSessions==RequestedSessions;
        public string State="متابعة",Reason="";
        public double Price=>Stock.Bars.Last().Close;
        /// <summary>
        /// Percent from Level to the latest close: a close of 101 against a Level of 100 gives 1.0.
        /// </summary>
        public double? Distance=>Level.HasValue ? (Price/Level.Value-1)*100 : null;
    }
}
