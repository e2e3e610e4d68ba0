/*
 * Finds a staged pattern in OHLCV bars and tracks a buy made from it. The pattern runs from a
 * trend turn to a base, then a breakout, a retest and a close-confirmed buy. Analyze checks the
 * options and bars and precomputes the moving-average, ATR and prior-volume arrays. It then walks
 * the confirmed bars once, moving at most one live mutable Model through the stages until the
 * model fails or expires, and writes one Frame per bar plus PatternEvents. A trailing unconfirmed
 * bar gets a preview frame that never advances a model, and every model is frozen into an
 * immutable Pattern at the end. ReviewTargets separately scans the bars after a buy to decide
 * whether the stop or a target came first.
 */
namespace MarketExplorerWinForms
{
    public static class WeinsteinStageAnalyzer
    {
        /// <summary>
        /// Outcome of ReviewTargets; Ambiguous means a single bar reached both the stop and the
        /// next unreached target, so their order inside that bar cannot be known.
        /// </summary>
        public enum ReviewState
        {
            NoFollowUp, Open, Target1, Target2, Stopped, StoppedAfterTarget1, Ambiguous
        }

        public sealed record TargetReview(
            ReviewState State, DateTime? Target1Date, DateTime? Target2Date,
            DateTime? StopDate, DateTime? AmbiguousDate,
            DateTime? LastDate, decimal? LastClose, int BarsChecked)
        {
            /// <summary>
            /// Fixed Arabic label per state; the discard arm covers Ambiguous.
            /// </summary>
            public string Description => State switch
            {
                ReviewState.NoFollowUp => "لا توجد شمعة مغلقة بعد الإشارة",
                ReviewState.Open => "مستمرة؛ لم تصل الأهداف أو الوقف",
                ReviewState.Target1 => "تحقق الهدف الأول؛ الثاني لم يتحقق",
                ReviewState.Target2 => "تحقق الهدف الثاني قبل الوقف",
                ReviewState.Stopped => "ضرب الوقف قبل الأهداف",
                ReviewState.StoppedAfterTarget1 => "تحقق الأول ثم ضرب الوقف",
                _ => "الهدف والوقف في شمعة واحدة؛ الترتيب غير محسوم"
            };
        }

        /// <summary>
        /// Walks bars after buyIndex up to and including the calendar day of through, and stops at
        /// the first decisive bar. Example: close 100, stop 95, targets 105/110. A bar with low 94
        /// and high 106 before any target gives Ambiguous. If target1 was reached on an earlier
        /// bar, the same bar gives StoppedAfterTarget1, because only target2 then competes with the
        /// stop.
        /// </summary>
        public static TargetReview ReviewTargets(
            IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars, int buyIndex,
            decimal stop, decimal target1, decimal target2, DateTime through,
            CancellationToken token = default)
        {
            // Requires 0 < stop < entry close < target1 < target2, with the entry close taken from
            // bars[buyIndex].
            if (buyIndex is < 0 || buyIndex >= bars.Count || stop <= 0 ||
                stop >= bars[buyIndex].Close || bars[buyIndex].Close >= target1 || target1 >= target2)
                throw new ArgumentException("مستويات متابعة الإشارة غير صالحة.");
            DateTime? target1Date = null, target2Date = null, stopDate = null, ambiguousDate = null;
            DateTime? lastDate = null; decimal? lastClose = null; int barsChecked = 0;
            var state = ReviewState.NoFollowUp;
            // The first bar reviewed is the one after the buy. If none qualifies, state stays
            // NoFollowUp and barsChecked is 0.
            for (int j = buyIndex + 1; j < bars.Count && bars[j].Date.Date <= through.Date; j++)
            {
                token.ThrowIfCancellationRequested();
                var bar = bars[j]; barsChecked++; lastDate = bar.Date; lastClose = bar.Close;
                // Provisional state for this bar so that a break on a gap below reports the
                // correct stopped variant.
                state = target1Date == null ? ReviewState.Open : ReviewState.Target1;
                // Gaps are judged at the open before the bar's range: an open at or below the stop
                // ends the review as stopped, whatever the high reaches later.
                if (bar.Open <= stop) { stopDate = bar.Date; state = target1Date == null ? ReviewState.Stopped : ReviewState.StoppedAfterTarget1; break; }
                // An open at or above target2 counts as reaching both targets, and target1 keeps
                // its earlier date if it has one.
                if (bar.Open >= target2) { target1Date ??= bar.Date; target2Date = bar.Date; state = ReviewState.Target2; break; }
                // A gap over target1 is recorded without ending the scan, and the intrabar test
                // below then compares the stop against target2 instead of target1.
                if (bar.Open >= target1) target1Date ??= bar.Date;
                bool stopTouched = bar.Low <= stop;
                bool target1Touched = bar.High >= target1;
                bool target2Touched = bar.High >= target2;
                // The stop and the next unreached target touched in the same bar give Ambiguous
                // rather than guessing which came first.
                if (stopTouched && (target1Date != null ? target2Touched : target1Touched))
                { ambiguousDate = bar.Date; state = ReviewState.Ambiguous; break; }
                // Only the stop was touched, since the ambiguous case was handled above.
                if (stopTouched) { stopDate = bar.Date; state = target1Date == null ? ReviewState.Stopped : ReviewState.StoppedAfterTarget1; break; }
                if (target2Touched) { target1Date ??= bar.Date; target2Date = bar.Date; state = ReviewState.Target2; break; }
                if (target1Touched) target1Date ??= bar.Date;
                // No decisive event on this bar, so the scan continues with Open or Target1.
                state = target1Date == null ? ReviewState.Open : ReviewState.Target1;
            }
            return new TargetReview(state, target1Date, target2Date, stopDate,
                ambiguousDate, lastDate, lastClose, barsChecked);
        }

        /// <summary>
        /// Stage of the live pattern model. Failed and Expired end a model, after which a new one
        /// may start.
        /// </summary>
        public enum Stage
        {
            WarmingUp, SeekingDowntrend, TrendShift, WaitingBreakout,
            WaitingRetest, BuyConfirmed, Failed, Expired
        }

        /// <summary>
        /// Display name for a stage, in English when english is true and in Arabic otherwise.
        /// </summary>
        public static string StageName(Stage stage, bool english = false) => stage switch
        {
            Stage.WarmingUp => english ? "Warming up" : "بيانات غير كافية",
            Stage.SeekingDowntrend => english ? "Waiting for trend shift" : "بانتظار تحول بعد هبوط",
            Stage.TrendShift => english ? "1. Trend shift; waiting for base" : "① تحول الاتجاه؛ انتظار تأسيس",
            Stage.WaitingBreakout => english ? "1. Base; waiting for breakout" : "① تأسيس؛ بانتظار الاختراق",
            Stage.WaitingRetest => english ? "2. Breakout; waiting for retest" : "② اختراق؛ انتظار إعادة الاختبار",
            Stage.BuyConfirmed => english ? "3. Close-confirmed buy" : "③ شراء مؤكد بالإغلاق",
            Stage.Failed => english ? "Pattern failed" : "فشل النموذج",
            Stage.Expired => english ? "Pattern expired" : "انتهت مهلة النموذج",
            _ => stage.ToString()
        };

        public enum AverageKind { SMA, EMA, WMA }
        public enum ResistanceKind { HighestHigh, HighestClose, ConfirmedPivot }

        /// <summary>
        /// Tuning values for Analyze. Bar counts are in bars, and values with the Atr suffix are
        /// multiples of the ATR.
        /// </summary>
        public sealed record Options
        {
            public AverageKind Average { get; init; } = AverageKind.SMA;
            public int AveragePeriod { get; init; } = 50;
            public ResistanceKind Resistance { get; init; } = ResistanceKind.HighestHigh;
            public int BaseBars { get; init; } = 15;
            public decimal MaxBaseWidthPercent { get; init; } = 8m;
            public int DowntrendBars { get; init; } = 20;
            public decimal MinimumPriorDeclinePercent { get; init; } = 4m;
            public int SlopeBars { get; init; } = 3;
            public int AtrPeriod { get; init; } = 14;
            public decimal BreakoutBufferAtr { get; init; } = 0.25m;
            public decimal RetestToleranceAtr { get; init; } = 0.40m;
            public decimal CloseConfirmationAtr { get; init; } = 0.05m;
            public decimal CancellationAtr { get; init; } = 1.5m;
            public decimal MaximumEntryDistanceAtr { get; init; } = 1.00m;
            public bool RequireVolume { get; init; } = true;
            public int VolumePeriod { get; init; } = 20;
            public decimal BreakoutVolumeMultiple { get; init; } = 1.30m;
            public decimal BuyVolumeMultiple { get; init; } = 1.00m;
            public int PivotLeft { get; init; } = 2;
            public int PivotRight { get; init; } = 2;
            public int MaxBaseWaitBars { get; init; } = 25;
            public int MaxBreakoutWaitBars { get; init; } = 40;
            public int MaxRetestWaitBars { get; init; } = 15;
            public int MaxConfirmationWaitBars { get; init; } = 5;
            public int FreshBuyBars { get; init; } = 3;
            /// <summary>
            /// Throws if any value is outside its allowed range. MaximumEntryDistanceAtr must
            /// exceed CloseConfirmationAtr so that the band of acceptable buy closes is not empty.
            /// </summary>
            public void Validate()
            {
                if (!Enum.IsDefined(Average) || !Enum.IsDefined(Resistance) ||
                    AveragePeriod is < 5 or > 300 ||
                    BaseBars is < 3 or > 120 || DowntrendBars is < 5 or > 120 ||
                    SlopeBars is < 1 or > 20 || AtrPeriod is < 2 or > 100 ||
                    VolumePeriod is < 2 or > 100 || MaxBaseWidthPercent <= 0 ||
                    MaxBaseWidthPercent > 50 || MinimumPriorDeclinePercent is < 0 or > 80 ||
                    BreakoutBufferAtr < 0 || RetestToleranceAtr < 0 ||
                    CloseConfirmationAtr < 0 || CancellationAtr <= 0 ||
                    MaximumEntryDistanceAtr <= CloseConfirmationAtr ||
                    BreakoutVolumeMultiple <= 0 || BuyVolumeMultiple <= 0 ||
                    PivotLeft is < 1 or > 10 || PivotRight is < 1 or > 10 ||
                    MaxBaseWaitBars is < 1 || MaxBreakoutWaitBars is < 1 ||
                    MaxRetestWaitBars is < 1 || MaxConfirmationWaitBars is < 1 ||
                    FreshBuyBars < 1)
                    throw new ArgumentException("إعدادات منهجية وينشتاين خارج النطاق المسموح.");
            }
        }

        public enum EventKind { TrendShift, BaseFound, Breakout, Retest, Buy, Failed, Expired }
        /// <summary>
        /// One stage transition of a model. Price is that bar's close, and Score is 3 for Buy and 0
        /// otherwise.
        /// </summary>
        public sealed record PatternEvent(
            int Index, DateTime Date, EventKind Kind, int ModelId,
            decimal Price, int Score);
        /// <summary>
        /// A cancellation level in force over an inclusive range of bar indexes.
        /// </summary>
        public sealed record LevelSegment(int StartIndex, int EndIndex, decimal Price);
        /// <summary>
        /// Immutable snapshot of a Model. Target1R and Target2R are one and two times the buy risk
        /// above the buy price, and are null when there was no buy.
        /// </summary>
        public sealed record Pattern(
            int Id, int TurnIndex, int? BaseStartIndex, int? BaseEndIndex,
            int? BaseDetectedIndex, decimal? BaseLow, decimal? BaseHigh, decimal? Resistance,
            decimal? BreakoutLevel, decimal? AtrAtBase, int? BreakoutIndex, int? RetestIndex,
            int? BuyIndex, int? FailureIndex, int EndIndex, decimal? Invalidation,
            decimal? BuyPrice, decimal? BuyStop, decimal? Target1R, decimal? Target2R,
            Stage State, IReadOnlyList<LevelSegment> CancellationLevels);
        /// <summary>
        /// Per-bar result. Score counts how many of the three condition flags are true, and Reason
        /// explains the outcome or what is still missing.
        /// </summary>
        public sealed record Frame(
            int Index, DateTime Date, bool Confirmed, Stage State,
            int? ModelId, decimal? Average, decimal? Atr, decimal? Resistance,
            decimal? BreakoutLevel, decimal? Invalidation, bool PriceCondition,
            bool AverageCondition, bool VolumeCondition, int Score, string Reason);

        /// <summary>
        /// Result of Analyze; Frames has exactly one entry per bar.
        /// </summary>
        public sealed class Analysis
        {
            public IReadOnlyList<EarlyLaunchRadarBacktest.Row> Bars { get; }
            public IReadOnlyList<Frame> Frames { get; }
            public IReadOnlyList<Pattern> Patterns { get; }
            public IReadOnlyList<PatternEvent> Events { get; }
            public Options Settings { get; }
            public int ConfirmedCount { get; }
            /// <summary>
            /// The frame of the last bar that counts as closed.
            /// </summary>
            public Frame? LastConfirmed => ConfirmedCount == 0 ? null : Frames[ConfirmedCount - 1];
            /// <summary>
            /// The preview frame exists only when Analyze was told the last bar is still open.
            /// </summary>
            public Frame? Preview => Bars.Count > ConfirmedCount ? Frames[^1] : null;
            public Pattern? LatestPattern => Patterns.Count == 0 ? null : Patterns[^1];
            internal Analysis(EarlyLaunchRadarBacktest.Row[] bars, Frame[] frames,
                Pattern[] patterns, PatternEvent[] events, Options settings,
                int confirmedCount)
            {
                Bars = Array.AsReadOnly(bars); Frames = Array.AsReadOnly(frames);
                Patterns = Array.AsReadOnly(patterns); Events = Array.AsReadOnly(events);
                Settings = settings; ConfirmedCount = confirmedCount;
            }
        }

        /// <summary>
        /// Mutable working state of one pattern while Analyze walks the bars; Cancel holds the
        /// level whose breach by a close fails the model.
        /// </summary>
        private sealed class Model
        {
            public int Id, Turn, End;
            public int? BaseStart, BaseEnd, BaseDetected, Breakout, Retest, Buy, Failure;
            public decimal? BaseLow, BaseHigh, Resistance, BreakoutLevel, BaseAtr,
                BreakoutAtr, Cancel, RetestLow, BuyPrice, BuyStop;
            public Stage State = Stage.TrendShift;
            public readonly List<LevelSegment> Levels = new();
            /// <summary>
            /// Starts a new level segment at index and closes the previous one on the bar before,
            /// so the segments never overlap.
            /// </summary>
            public void SetCancellation(int index, decimal value)
            {
                if (Levels.Count > 0) Levels[^1] = Levels[^1] with { EndIndex = index - 1 };
                Cancel = value; Levels.Add(new LevelSegment(index, index, value));
            }
            /// <summary>
            /// Produces the Pattern snapshot. Lifted decimal? arithmetic leaves risk and both
            /// targets null until BuyPrice and BuyStop are set.
            /// </summary>
            public Pattern Freeze()
            {
                var segments = Levels.ToArray();
                // The open segment is extended to the last bar the model processed.
                if (segments.Length > 0) segments[^1] = segments[^1] with { EndIndex = End };
                // Example: buy 100 and stop 96 give risk 4, so Target1R is 104 and Target2R is
                // 108.
                decimal? risk = BuyPrice - BuyStop;
                return new Pattern(Id, Turn, BaseStart, BaseEnd, BaseDetected, BaseLow,
                    BaseHigh, Resistance, BreakoutLevel, BaseAtr, Breakout, Retest,
                    Buy, Failure, End, Cancel, BuyPrice, BuyStop,
                    BuyPrice + risk, BuyPrice + 2 * risk, State, Array.AsReadOnly(segments));
            }
        }

        /// <summary>
        /// confirmedBars says how many leading bars are closed; by default all of them are.
        /// </summary>
        public static Analysis Analyze(
            IReadOnlyList<EarlyLaunchRadarBacktest.Row> source,
            Options? options = null, int? confirmedBars = null,
            CancellationToken token = default)
        {
            options ??= new Options(); options.Validate();
            int confirmed = confirmedBars ?? source.Count;
            // Only the last bar may be unconfirmed, so confirmed must be Count or Count - 1.
            if (confirmed < 0 || confirmed > source.Count || source.Count - confirmed > 1)
                throw new ArgumentException("يمكن أن توجد شمعة أخيرة واحدة غير مؤكدة فقط.");
            var bars = source.ToArray();
            // Bars must have positive prices, a high and low that enclose open and close,
            // non-negative volume, and strictly increasing dates. The Low > 0 check keeps later
            // divisions by low and peak safe.
            for (int i = 0; i < bars.Length; i++)
                if (bars[i].Close <= 0 || bars[i].Open <= 0 || bars[i].Low <= 0 ||
                    bars[i].High < Math.Max(bars[i].Close, bars[i].Open) ||
                    bars[i].Low > Math.Min(bars[i].Close, bars[i].Open) ||
                    bars[i].Volume < 0 || (i > 0 && bars[i].Date <= bars[i - 1].Date))
                    throw new ArgumentException("تحتاج المنهجية شموعًا صالحة مرتبة دون تكرار الجلسة.");
            var ma = MovingAverages(bars, options.AveragePeriod, options.Average);
            var atr = Atr(bars, options.AtrPeriod);
            var volume = PriorVolumeAverages(bars, options.VolumePeriod);
            var frames = new Frame[bars.Length];
            var events = new List<PatternEvent>();
            var closedModels = new List<Model>();
            Model? active = null;
            var state = Stage.SeekingDowntrend;
            int pendingTurn = -100_000; int nextId = 0;
            // First bar index at which every indicator lookup below is non-null. With the
            // defaults: max(50+3, 49+20, 16, max(14, 21)) = 69. The AveragePeriod - 1 +
            // DowntrendBars term gives a moving average to every bar of the downtrend window.
            int warm = Math.Max(Math.Max(options.AveragePeriod + options.SlopeBars,
                options.AveragePeriod - 1 + options.DowntrendBars),
                Math.Max(options.BaseBars + 1,
                Math.Max(options.AtrPeriod, options.VolumePeriod + 1)));

            // Called only after active is assigned, so the event carries that model's id.
            void Event(int index, EventKind kind, int score = 0) =>
                events.Add(new PatternEvent(index, bars[index].Date, kind,
                    active!.Id, bars[index].Close, score));
            // Builds a frame whose resistance, breakout and invalidation levels come from the
            // given model, if any.
            Frame Make(int index, bool closed, Stage frameState, Model? m,
                decimal? averageValue, decimal? atrValue, bool price, bool trend,
                bool vol, string reason) =>
                new(index, bars[index].Date, closed, frameState, m?.Id,
                    averageValue, atrValue, m?.Resistance,
                    m?.BreakoutLevel, m?.Cancel, price, trend, vol,
                    (price ? 1 : 0) + (trend ? 1 : 0) + (vol ? 1 : 0), reason);

            for (int i = 0; i < confirmed; i++)
            {
                token.ThrowIfCancellationRequested();
                bool closedBuy = false, trendCondition = false, volumeCondition = false;
                string text = "";
                if (i < warm) { frames[i] = Make(i, true, Stage.WarmingUp, null, ma[i], atr[i],
                    false, false, false, "بانتظار اكتمال بيانات المتوسط والاتجاه والحجم."); continue; }
                // pendingTurn remembers the latest bar at which a prior downtrend was detected.
                if (IsPriorDowntrend(bars, ma, i, options)) pendingTurn = i;
                if (active == null || active.State is Stage.Failed or Stage.Expired)
                {
                    // A new model needs a downtrend seen within the last DowntrendBars bars and a
                    // close crossing from at or below the average to above it. The -100_000
                    // sentinel keeps this false when there is no pending downtrend.
                    if (pendingTurn >= i - options.DowntrendBars && bars[i - 1].Close <= ma[i - 1]!.Value &&
                        bars[i].Close > ma[i]!.Value)
                    {
                        active = new Model { Id = ++nextId, Turn = i, End = i };
                        closedModels.Add(active);
                        Event(i, EventKind.TrendShift);
                        // Base detection is tried on the turn bar itself, using only the bars
                        // before it.
                        if (TryBase(bars, atr, i, options, out var zone, out var baseReason))
                        {
                            AttachBase(active, zone, i, options);
                            Event(i, EventKind.BaseFound);
                            text = "تم تثبيت التأسيس؛ انتظار إغلاق اختراق لاحق.";
                        }
                        else text = baseReason;
                        // Clearing the pending downtrend stops that detection from seeding a
                        // second model. A later bar can set it again.
                        pendingTurn = -100_000;
                    }
                }
                else
                {
                    active.End = i;
                    // A close below the current cancellation level fails the model in any live
                    // stage, including after a buy, where the level is the buy stop.
                    if (active.Cancel.HasValue && bars[i].Close < active.Cancel.Value)
                    {
                        active.State = Stage.Failed; active.Failure = i;
                        Event(i, EventKind.Failed); state = Stage.Failed;
                        text = "إغلاق أسفل مستوى الإلغاء المثبت.";
                    }
                    else if (active.State == Stage.TrendShift)
                    {
                        // Waits for a base at most MaxBaseWaitBars bars after the turn.
                        if (i - active.Turn > options.MaxBaseWaitBars)
                        { active.State = Stage.Expired; Event(i, EventKind.Expired); state = Stage.Expired; }
                        else if (TryBase(bars, atr, i, options, out var zone, out var baseReason))
                        {
                            AttachBase(active, zone, i, options);
                            Event(i, EventKind.BaseFound); text = "تم تثبيت التأسيس؛ انتظار الاختراق.";
                        }
                        else text = baseReason;
                    }
                    else if (active.State == Stage.WaitingBreakout)
                    {
                        // Breakout window counted from the bar where the base was detected.
                        if (i - active.BaseDetected!.Value > options.MaxBreakoutWaitBars)
                        { active.State = Stage.Expired; Event(i, EventKind.Expired); state = Stage.Expired; }
                        else
                        {
                            bool p = bars[i].Close > active.BreakoutLevel!.Value;
                            bool t = bars[i].Close > ma[i];
                            // When volume is required, the prior-bars average must be positive and
                            // this bar's volume must reach BreakoutVolumeMultiple times it.
                            bool v = !options.RequireVolume || volume[i] is > 0m &&
                                bars[i].Volume >= volume[i] * options.BreakoutVolumeMultiple;
                            if (p && t && v)
                            {
                                active.State = Stage.WaitingRetest; active.Breakout = i;
                                active.BreakoutAtr = atr[i];
                                // The cancellation level can only rise. Example: resistance 50,
                                // ATR 2 and CancellationAtr 1.5 give 47, which replaces an earlier
                                // 45.5.
                                active.SetCancellation(i,
                                    Math.Max(active.Cancel!.Value, active.Resistance!.Value -
                                        options.CancellationAtr * atr[i]!.Value));
                                Event(i, EventKind.Breakout);
                                text = "اختراق بإغلاق وحجم؛ إعادة الاختبار تبدأ من شمعة لاحقة.";
                            }
                            else
                            {
                                var missing = new List<string>();
                                if (!p) missing.Add($"الإغلاق {bars[i].Close:0.00} لم يتجاوز الاختراق {active.BreakoutLevel:0.00}");
                                if (!t) missing.Add("الإغلاق ليس فوق المتوسط");
                                if (!v) missing.Add($"الحجم أقل من {options.BreakoutVolumeMultiple:0.00} متوسط الجلسات السابقة");
                                text = string.Join(" | ", missing);
                            }
                        }
                    }
                    else if (active.State == Stage.WaitingRetest)
                    {
                        // Expires if no buy comes within MaxRetestWaitBars of the breakout, or
                        // within MaxConfirmationWaitBars of the first retest.
                        if (i - active.Breakout!.Value > options.MaxRetestWaitBars ||
                            (active.Retest is int rt && i - rt > options.MaxConfirmationWaitBars))
                        { active.State = Stage.Expired; Event(i, EventKind.Expired); state = Stage.Expired; }
                        else
                        {
                            decimal hi = active.Resistance!.Value, a = active.BreakoutAtr!.Value;
                            // A touch means the bar's range overlaps resistance ±
                            // RetestToleranceAtr × breakout ATR. The breakout bar itself never
                            // counts, because it was handled in the previous branch.
                            bool touch = bars[i].Low <= hi + options.RetestToleranceAtr * a &&
                                         bars[i].High >= hi - options.RetestToleranceAtr * a;
                            if (touch)
                            {
                                // Only the first touch is recorded, but RetestLow keeps the lowest
                                // low over every touching bar.
                                if (active.Retest is null) { active.Retest = i; Event(i, EventKind.Retest); }
                                active.RetestLow = Math.Min(active.RetestLow ?? bars[i].Low, bars[i].Low);
                            }
                            if (active.Retest.HasValue)
                            {
                                // The close must lie within a band above resistance and the bar
                                // must not be red. Example: resistance 50, ATR 2 and default
                                // options give a band of 50.1 to 52.
                                closedBuy = bars[i].Close >= hi + options.CloseConfirmationAtr * a &&
                                    bars[i].Close >= bars[i].Open &&
                                    bars[i].Close <= hi + options.MaximumEntryDistanceAtr * a;
                                // The close must be above the average, and the average must be no
                                // lower than SlopeBars bars earlier.
                                trendCondition = bars[i].Close > ma[i] &&
                                    ma[i] >= ma[i - options.SlopeBars];
                                volumeCondition = !options.RequireVolume || volume[i] is > 0m &&
                                    bars[i].Volume >= volume[i] * options.BuyVolumeMultiple;
                                if (closedBuy && trendCondition && volumeCondition)
                                {
                                    active.State = Stage.BuyConfirmed; active.Buy = i;
                                    active.BuyPrice = bars[i].Close;
                                    // Stop is the higher of the current cancel level and RetestLow
                                    // - 0.25 ATR. Example: retest low 49.5 with ATR 2 gives 49,
                                    // which beats a cancel level of 47.
                                    active.BuyStop = Math.Max(active.Cancel!.Value,
                                        active.RetestLow!.Value - 0.25m * a);
                                    active.SetCancellation(i, active.BuyStop.Value);
                                    Event(i, EventKind.Buy, 3);
                                    text = "3/3: إغلاق ناجح بعد الاختبار + متوسط غير هابط + شرط الحجم.";
                                }
                                else
                                {
                                    var missing = new List<string>();
                                    if (!closedBuy) missing.Add("الإغلاق لم يستوفِ الثبات والقرب من المقاومة");
                                    if (!trendCondition) missing.Add("السعر أو ميل المتوسط لم يؤكد الصعود");
                                    if (!volumeCondition) missing.Add("حجم تأكيد الشراء غير كافٍ");
                                    text = "إعادة اختبار؛ ينقص: " + string.Join(" | ", missing);
                                }
                            }
                            else text = "الاختراق مسجل؛ لم تعد شمعة لاحقة إلى نطاق إعادة الاختبار بعد.";
                        }
                    }
                    else if (active.State == Stage.BuyConfirmed)
                    {
                        // Once bought, the frame keeps a full score until a close below the stop
                        // fails the model.
                        closedBuy = trendCondition = volumeCondition = true;
                        text = "إشارة شراء سابقة مثبتة بالإغلاق؛ متابعة حتى كسر الوقف.";
                    }
                }
                // Failed and expired models stay attached to frames until a new model replaces
                // them.
                var model = active?.State != null ? active : null;
                // With no model yet, the stage carried from earlier bars is used.
                state = model?.State ?? state;
                frames[i] = Make(i, true, state, model, ma[i], atr[i],
                    closedBuy, trendCondition, volumeCondition, text);
            }

            // The unconfirmed bar only reports the last confirmed stage and warns about intrabar
            // crossings. It never changes models or adds events.
            if (bars.Length > confirmed)
            {
                int i = bars.Length - 1;
                var previous = confirmed == 0 ? Stage.WarmingUp : frames[confirmed - 1].State;
                string text = "شمعة مفتوحة للمتابعة فقط؛ لا تنقل النموذج إلى مرحلة مؤكدة.";
                if (active?.Cancel is decimal cc && bars[i].Close < cc)
                    text = "السعر الآن أسفل الإلغاء؛ انتظار إغلاق مؤكد للحكم على فشل النموذج.";
                else if (active?.BreakoutLevel is decimal br && bars[i].Close > br)
                    text = "تجاوز لحظي لمستوى الاختراق؛ لا توجد إشارة جديدة مؤكدة قبل الإغلاق.";
                frames[i] = Make(i, false, previous, active, ma[i], atr[i], false,
                    false, false, text);
            }
            // Every model ever created is frozen in creation order, including one still live.
            return new Analysis(bars, frames, closedModels.Select(m => m.Freeze()).ToArray(),
                events.ToArray(), options, confirmed);
        }

        private sealed record BaseZone(int Start, int End, decimal Low, decimal High,
            decimal Resistance, decimal Atr);
        /// <summary>
        /// Base window: the BaseBars bars ending just before knownAt, which must be no wider than
        /// MaxBaseWidthPercent. The resistance is taken by the chosen rule.
        /// </summary>
        private static bool TryBase(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars,
            decimal?[] atr, int knownAt, Options o, out BaseZone? zone, out string reason)
        {
            zone = null; int start = knownAt - o.BaseBars, end = knownAt - 1;
            reason = "شموع التأسيس أو ATR غير كافية.";
            // ATR is taken at the last base bar and must be positive.
            if (start < 0 || atr[end] is not decimal a || a <= 0) return false;
            decimal low = decimal.MaxValue, high = 0, close = 0;
            for (int i = start; i <= end; i++)
            {
                low = Math.Min(low, bars[i].Low); high = Math.Max(high, bars[i].High);
                close = Math.Max(close, bars[i].Close);
            }
            // Example: low 40 and high 43 give a width of 7.5%, inside the default 8%.
            decimal width = 100m * (high / low - 1m);
            if (width > o.MaxBaseWidthPercent)
            { reason = $"عرض آخر {o.BaseBars} جلسة {width:0.00}% يتجاوز حد التأسيس {o.MaxBaseWidthPercent:0.00}%"; return false; }
            decimal? r = o.Resistance switch
            {
                ResistanceKind.HighestHigh => high,
                ResistanceKind.HighestClose => close,
                _ => null
            };
            if (o.Resistance == ResistanceKind.ConfirmedPivot)
            {
                // A candidate pivot must sit at least PivotRight bars before knownAt, so no future
                // bar is read. Its left neighbours may lie before the window.
                for (int p = Math.Max(start, o.PivotLeft); p <= end - o.PivotRight; p++)
                {
                    bool pivot = true;
                    // A pivot must be strictly above every neighbour, so equal highs disqualify
                    // it.
                    for (int k = p - o.PivotLeft; k <= p + o.PivotRight; k++)
                        if (k != p && bars[k].High >= bars[p].High) { pivot = false; break; }
                    if (pivot) r = Math.Max(r ?? 0, bars[p].High);
                }
            }
            if (r == null) { reason = "لا توجد قمة محورية مؤكدة داخل التأسيس بالطريقة المختارة."; return false; }
            reason = "تأسيس متاح";
            zone = new BaseZone(start, end, low, high, r.Value, a);
            return true;
        }

        /// <summary>
        /// Moves the model to WaitingBreakout and fixes its levels from the base. Example:
        /// resistance 43, ATR 1.2 and base low 40 give a breakout level of 43.3 and a cancel level
        /// of 39.7.
        /// </summary>
        private static void AttachBase(Model m, BaseZone zone, int knownAt, Options o)
        {
            m.BaseStart = zone.Start; m.BaseEnd = zone.End; m.BaseDetected = knownAt;
            m.BaseLow = zone.Low; m.BaseHigh = zone.High; m.Resistance = zone.Resistance;
            m.BaseAtr = zone.Atr; m.BreakoutLevel = zone.Resistance + o.BreakoutBufferAtr * zone.Atr;
            m.SetCancellation(knownAt, zone.Low - 0.25m * zone.Atr);
            m.State = Stage.WaitingBreakout;
        }

        /// <summary>
        /// Checks the DowntrendBars bars before i. The average must have fallen over SlopeBars
        /// bars, the window's range must be deep enough, and at least 60% of its closes must sit
        /// below the average.
        /// </summary>
        private static bool IsPriorDowntrend(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars,
            decimal?[] ma, int i, Options o)
        {
            int end = i - 1, start = i - o.DowntrendBars;
            if (start < 0 || end - o.SlopeBars < 0 || ma[end] == null || ma[end - o.SlopeBars] == null ||
                ma[end]!.Value >= ma[end - o.SlopeBars]!.Value) return false;
            decimal peak = 0, trough = decimal.MaxValue;
            int below = 0, valid = 0;
            for (int k = start; k <= end; k++)
            {
                peak = Math.Max(peak, bars[k].High); trough = Math.Min(trough, bars[k].Low);
                if (ma[k] is decimal m) { valid++; if (bars[k].Close < m) below++; }
            }
            // The decline is the window's highest high against its lowest low, regardless of which
            // came first. Example: 50 and 46 give 8%, and 20 valid bars need 12 closes below.
            return peak > 0 && 100m * (1m - trough / peak) >= o.MinimumPriorDeclinePercent &&
                   valid > 0 && below >= 0.6m * valid;
        }

        /// <summary>
        /// Entries before index period-1 stay null. EMA is seeded with the SMA at that index and
        /// then uses alpha 2/(period+1).
        /// </summary>
        public static decimal?[] MovingAverages(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars,
            int period, AverageKind kind)
        {
            if (period < 1 || !Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(period));
            var result = new decimal?[bars.Count]; decimal sum = 0, weighted = 0, ema = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                decimal value = bars[i].Close, oldSum = sum;
                if (i < period) { sum += value; weighted += (i + 1m) * value; }
                else { weighted = weighted - oldSum + period * value; sum += value - bars[i - period].Close; }
                if (i < period - 1) continue;
                ema = i == period - 1 ? sum / period : ema + (value - ema) * (2m / (period + 1m));
                result[i] = kind switch
                {
                    AverageKind.SMA => sum / period,
                    AverageKind.EMA => ema,
                    _ => weighted / (period * (period + 1m) / 2m)
                };
            }
            return result;
        }
        /// <summary>
        /// ATR from true ranges, with the first bar using only high minus low. It is seeded with
        /// their simple mean at period-1 and then Wilder-smoothed.
        /// </summary>
        private static decimal?[] Atr(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars, int period)
        {
            var result = new decimal?[bars.Count]; decimal sum = 0, atr = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                decimal range = bars[i].High - bars[i].Low;
                if (i > 0) range = Math.Max(range, Math.Max(Math.Abs(bars[i].High - bars[i - 1].Close),
                    Math.Abs(bars[i].Low - bars[i - 1].Close)));
                if (i < period) sum += range; if (i < period - 1) continue;
                atr = i == period - 1 ? sum / period : (atr * (period - 1) + range) / period;
                result[i] = atr;
            }
            return result;
        }
        /// <summary>
        /// Average volume of the period bars before i, excluding bar i. It is null for the first
        /// period bars. Example with period 3 and volumes 10, 20, 30, 40: index 3 gets 20.
        /// </summary>
        private static decimal?[] PriorVolumeAverages(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars, int period)
        {
            var result = new decimal?[bars.Count]; decimal sum = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                // The average is read before the current bar is added, so bar i never counts
                // toward its own average.
                if (i >= period) result[i] = sum / period;
                sum += bars[i].Volume; if (i >= period) sum -= bars[i - period].Volume;
            }
            return result;
        }
    }
}
