-- Market Explorer database: what the SQL scanners and panels read beside the core price tables.
-- The Williams radar and the market monitor read today's row with its indicators (dbo.DailyPriceIndicators),
-- TradeAdvisor 5 reads the closed sessions with theirs (dbo.DailyPriceHistoryIndicators), the island-bottom
-- strategy runs dbo.sp_FindIslandBottoms_Live, TradeAdvisor 5 writes its orders into dbo.TradeLog, and the
-- market strip of the main window reads dbo.MarketSummary. All are computed from dbo.DailyPrice and
-- dbo.DailyPrice_History.

-- One daily bar per stock and session: the closed sessions, and today's row while its session is not closed
-- yet; with the indicators of each bar computed over the bars up to it (k: the bar's number in its stock, oldest 1).
-- The exponential averages weigh each bar by (1 − α)^age over all earlier bars (the weights anchored at the
-- stock's latest bar, Bars − k, so that the ratio of the running sums is the average).
CREATE VIEW dbo.DailyBars
AS
WITH b AS
(
    SELECT ID, CAST(History_date AS DATE) AS D, OPEN_Price, HIGH, LOW, LAST, VOLUME, 0 AS IsLive
    FROM dbo.DailyPrice_History
    WHERE LAST IS NOT NULL
    UNION ALL
    SELECT ID, CAST(go1m_1 AS DATE), OPEN_Price, HIGH, LOW, LAST, VOLUME, 1
    FROM dbo.DailyPrice p
    WHERE LAST IS NOT NULL
      AND NOT EXISTS (SELECT 1 FROM dbo.DailyPrice_History h WHERE h.ID = p.ID AND CAST(h.History_date AS DATE) = CAST(p.go1m_1 AS DATE))
),
n AS
(
    SELECT b.*,
           ROW_NUMBER() OVER (PARTITION BY ID ORDER BY D) AS k,
           COUNT(*) OVER (PARTITION BY ID) AS Bars,
           LAG(LAST) OVER (PARTITION BY ID ORDER BY D) AS PrevClose,
           LAG(HIGH) OVER (PARTITION BY ID ORDER BY D) AS PrevHigh,
           LAG(LOW) OVER (PARTITION BY ID ORDER BY D) AS PrevLow
    FROM b
),
w AS
(
    SELECT n.*,
           SUM(LAST * POWER(11e0 / 13, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING)
             / NULLIF(SUM(POWER(11e0 / 13, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING), 0) AS EMA12,
           SUM(LAST * POWER(25e0 / 27, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING)
             / NULLIF(SUM(POWER(25e0 / 27, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING), 0) AS EMA26,
           SUM(LAST * POWER(19e0 / 21, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING)
             / NULLIF(SUM(POWER(19e0 / 21, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING), 0) AS EMA20,
           -- Wilder's averages (α = 1/14) of the gains and the losses; their ratio is all RSI needs
           SUM(CASE WHEN LAST > PrevClose THEN LAST - PrevClose ELSE 0 END * POWER(13e0 / 14, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING) AS Gains,
           SUM(CASE WHEN LAST < PrevClose THEN PrevClose - LAST ELSE 0 END * POWER(13e0 / 14, Bars - k)) OVER (PARTITION BY ID ORDER BY D ROWS UNBOUNDED PRECEDING) AS Losses,
           MAX(HIGH) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 13 PRECEDING AND CURRENT ROW) AS High14,
           MIN(LOW) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 13 PRECEDING AND CURRENT ROW) AS Low14,
           MAX(HIGH) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 5 PRECEDING AND 1 PRECEDING) AS High5,
           MIN(LOW) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 5 PRECEDING AND 1 PRECEDING) AS Low5,
           AVG(CAST(VOLUME AS FLOAT)) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 5 PRECEDING AND 1 PRECEDING) AS AvgVol5,
           AVG(CAST(VOLUME AS FLOAT)) OVER (PARTITION BY ID ORDER BY D ROWS BETWEEN 20 PRECEDING AND 1 PRECEDING) AS Avg20Vol
    FROM n
)
SELECT ID, D, OPEN_Price, HIGH, LOW, LAST, VOLUME, IsLive, k, PrevClose, EMA20, Avg20Vol, High5, Low5, AvgVol5,
       -- RSI(14): 100 − 100 / (1 + gains / losses), from the 15th bar on
       CASE WHEN k > 14 THEN CASE WHEN Losses = 0 THEN CASE WHEN Gains = 0 THEN 50 ELSE 100 END ELSE 100 - 100 / (1 + Gains / Losses) END END AS RSI,
       -- Williams %R(14) = (highest HIGH − LAST) / (highest HIGH − lowest LOW) × −100 over the last 14 bars
       CASE WHEN k >= 14 THEN CASE WHEN High14 = Low14 THEN -50 ELSE (High14 - LAST) * -100.0 / (High14 - Low14) END END AS WilliamsR,
       -- MACD = EMA12 − EMA26 of the closes, from the 26th bar on
       CASE WHEN k >= 26 THEN EMA12 - EMA26 END AS MACD,
       -- R1: the first resistance of the classic pivot of the session before, 2 × (H + L + C) / 3 − L
       2 * (PrevHigh + PrevLow + PrevClose) / 3 - PrevLow AS R1,
       -- signed money flow of the bar, as the market table's سيولة يومية: close location × VOLUME × typical price
       CASE WHEN HIGH = LOW THEN 0 ELSE ((LAST - LOW) - (HIGH - LAST)) / (HIGH - LOW) * VOLUME * (HIGH + LOW + LAST) / 3 END AS Flow
FROM w;
GO

-- Today's rows of dbo.DailyPrice with their bar's indicators, under the names their readers use: the Williams
-- radar (s10daysma_1, the collector's name for Williams %R; Advice; Arrow_case) and the market monitor
-- (Symbol, Name, Close, ChangePct, DailyLiquidity, RSI, WilliamsR, Advice).
CREATE VIEW dbo.DailyPriceIndicators
AS
SELECT p.ID, p.NAME, p.OPEN_Price, p.HIGH, p.LOW, p.LAST, p.VOLUME, p.CHG, p.TRADES, p.go1m_1,
       p.ID AS Symbol,
       p.LAST AS [Close],
       -- the change from the previous close as a fraction (the monitor shows it as a percentage)
       (p.LAST - b.PrevClose) / NULLIF(b.PrevClose, 0) AS ChangePct,
       b.Flow AS DailyLiquidity,
       b.RSI,
       b.WilliamsR,
       b.WilliamsR AS s10daysma_1,
       -- النصيحة as the market table gives it: over the 5-session high with RSI < 70 → شراء فوري; under the
       -- 5-session low or RSI > 70 → بيع; RSI < 30 → شراء; else انتظار
       CASE WHEN p.LAST > b.High5 AND (b.RSI IS NULL OR b.RSI < 70) THEN N'شراء فوري'
            WHEN p.LAST < b.Low5 OR b.RSI > 70 THEN N'بيع'
            WHEN b.RSI < 30 THEN N'شراء'
            ELSE N'انتظار' END AS Advice,
       -- حالة السهم as the market table gives it: VOLUME over the 5-session average → تجميع لحظي (LAST ≥ OPEN) or تصريف
       CASE WHEN b.AvgVol5 IS NULL THEN N'بيانات غير كافية'
            WHEN p.VOLUME > b.AvgVol5 THEN CASE WHEN p.LAST >= p.OPEN_Price THEN N'تجميع لحظي' ELSE N'تصريف' END
            ELSE N'هادئ' END AS Arrow_case
FROM dbo.DailyPrice p
LEFT JOIN dbo.DailyBars b ON b.ID = p.ID AND b.D = CAST(p.go1m_1 AS DATE);
GO

-- The closed sessions with their indicators, under the names TradeAdvisor 5 reads (Symbol, Date, Close, …).
-- MarketCap stays NULL: no share counts are stored.
CREATE VIEW dbo.DailyPriceHistoryIndicators
AS
SELECT ID AS Symbol, D AS [Date], LAST AS [Close], RSI, WilliamsR, MACD, VOLUME AS Volume, Avg20Vol, EMA20, R1,
       CAST(NULL AS DECIMAL(18,2)) AS MarketCap
FROM dbo.DailyBars
WHERE IsLive = 0;
GO

-- The market strip of the main window (MarketBar), over today's rows: the index is the mean LAST of the stocks,
-- its change the mean change from their previous closes.
CREATE VIEW dbo.MarketSummary
AS
SELECT AVG(LAST) AS General_Index,
       AVG(LAST - PrevClose) AS Change,
       -- نسبة التغير: the index change as a percentage of the mean previous close
       100 * AVG(LAST - PrevClose) / NULLIF(AVG(PrevClose), 0) AS Declines,
       -- السيولة: the net money flow as a percentage of the traded value
       100 * SUM(Flow) / NULLIF(SUM(LAST * VOLUME), 0) AS Marketliquity,
       -- التفاؤل: rising stocks less falling ones, as a percentage of the stocks
       100.0 * (SUM(CASE WHEN LAST > PrevClose THEN 1 ELSE 0 END) - SUM(CASE WHEN LAST < PrevClose THEN 1 ELSE 0 END)) / COUNT(*) AS TRANSPORT,
       SUM(TRADES) AS First_resistance,
       SUM(VOLUME) AS Support_II,
       SUM(LAST * VOLUME) AS Support_I,
       -- اللحظية: the way the money flows now; اليومية: the way the index went today
       CASE WHEN SUM(Flow) > 0 THEN N'شراء' WHEN SUM(Flow) < 0 THEN N'بيع' ELSE N'محايد' END AS QUANTITIES,
       CASE WHEN AVG(LAST - PrevClose) > 0 THEN N'إيجابي' WHEN AVG(LAST - PrevClose) < 0 THEN N'سلبي' ELSE N'محايد' END AS Advice
FROM (SELECT p.LAST, p.VOLUME, p.TRADES, b.PrevClose, b.Flow
      FROM dbo.DailyPrice p
      LEFT JOIN dbo.DailyBars b ON b.ID = p.ID AND b.D = CAST(p.go1m_1 AS DATE)
      WHERE p.LAST IS NOT NULL) s
HAVING COUNT(*) > 0;
GO

-- Orders placed by TradeAdvisor 5 (Buy / Sell on the selected result); Price is the last close.
CREATE TABLE dbo.TradeLog
(
    Id        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Symbol    NVARCHAR(20)      NOT NULL,
    Side      NVARCHAR(10)      NOT NULL,
    Qty       INT               NOT NULL,
    Price     DECIMAL(18,4)     NULL,
    CreatedAt DATETIME          NOT NULL DEFAULT (GETDATE())
);
GO

-- Island bottoms up to @AsOfDate (today when NULL) whose gap up lies in the last @LookbackDays days: a gap down
-- of at least @GapPct % (the bar's HIGH under the LOW of the bar before), an island of 1..@MaxIslandDays bars whose
-- highs stay under that pre-gap LOW (within @Eps %), then the first bar whose LOW gaps @GapPct % over the island's
-- highest HIGH. Today's live bar counts when @IncludeLive = 1. Entry = the gap-up bar's close, stop = the island's
-- low, target 1 = entry + (entry − stop); volume confirmed when the gap-up VOLUME ≥ 1.5 × the mean of the 20 bars before.
CREATE PROCEDURE dbo.sp_FindIslandBottoms_Live
    @AsOfDate      DATE  = NULL,
    @LookbackDays  INT   = 240,
    @GapPct        FLOAT = 0.5,
    @MaxIslandDays INT   = 7,
    @Eps           FLOAT = 0.1,
    @IncludeLive   BIT   = 1
AS
BEGIN
    SET NOCOUNT ON;
    IF @AsOfDate IS NULL SET @AsOfDate = CAST(GETDATE() AS DATE);
    DECLARE @From DATE = DATEADD(DAY, -@LookbackDays, @AsOfDate);

    WITH n AS
    (
        SELECT ID, D, HIGH, LOW, LAST, VOLUME, ROW_NUMBER() OVER (PARTITION BY ID ORDER BY D) AS k
        FROM dbo.DailyBars
        WHERE D <= @AsOfDate AND (IsLive = 0 OR @IncludeLive = 1)
    ),
    isl AS
    (
        SELECT d.ID, d.D AS GapDownDate, u.D AS GapUpDate, u.k - d.k AS Days, p.LOW AS PreLow,
               u.LOW AS UpLow, u.LAST AS UpClose, u.VOLUME AS UpVolume,
               (SELECT MIN(x.LOW) FROM n x WHERE x.ID = d.ID AND x.k >= d.k AND x.k < u.k) AS IslandLow,
               (SELECT MAX(x.HIGH) FROM n x WHERE x.ID = d.ID AND x.k >= d.k AND x.k < u.k) AS IslandHigh,
               (SELECT AVG(CAST(x.VOLUME AS FLOAT)) FROM n x WHERE x.ID = d.ID AND x.k >= u.k - 20 AND x.k < u.k) AS AvgVol20
        FROM n d
        JOIN n p ON p.ID = d.ID AND p.k = d.k - 1
        JOIN n u ON u.ID = d.ID AND u.k > d.k AND u.k <= d.k + @MaxIslandDays
        WHERE d.HIGH <= p.LOW * (1 - @GapPct / 100.0)
    ),
    firstUp AS
    (
        SELECT isl.*, ROW_NUMBER() OVER (PARTITION BY ID, GapDownDate ORDER BY GapUpDate) AS r
        FROM isl
        WHERE IslandHigh <= PreLow * (1 + @Eps / 100.0)
          AND UpLow >= IslandHigh * (1 + @GapPct / 100.0)
    )
    SELECT TRY_CAST(f.ID AS INT) AS [رقم الشركة],
           (SELECT MAX(NAME) FROM dbo.DailyPrice WHERE ID = f.ID) AS [اسم الشركة],
           CAST(f.GapDownDate AS DATE) AS [تاريخ الفجوة الهابطة],
           CAST(f.GapUpDate AS DATE) AS [تاريخ الفجوة الصاعدة],
           CAST(f.UpClose AS DECIMAL(18,4)) AS [سعر الدخول],
           CAST(f.IslandLow AS DECIMAL(18,4)) AS [وقف الخسارة],
           CAST(2 * f.UpClose - f.IslandLow AS DECIMAL(18,4)) AS [الهدف 1],
           CASE WHEN f.GapUpDate = @AsOfDate THEN 1 ELSE 0 END AS [اكتمل اليوم],
           CAST(f.Days AS INT) AS [أيام الجزيرة],
           CAST(f.IslandLow AS DECIMAL(18,4)) AS [قاع الجزيرة],
           CAST(f.IslandHigh AS DECIMAL(18,4)) AS [قمة الجزيرة],
           CAST(f.PreLow AS DECIMAL(18,4)) AS [LOW قبل الفجوة],
           CAST(f.UpLow AS DECIMAL(18,4)) AS [LOW شمعة الفجوة الصاعدة],
           CAST(f.UpVolume AS BIGINT) AS [حجم شمعة الفجوة],
           CAST(f.AvgVol20 AS BIGINT) AS [متوسط حجم 20],
           CASE WHEN f.UpVolume >= 1.5 * f.AvgVol20 THEN 1 ELSE 0 END AS [تأكيد الحجم ≥1.5×]
    FROM firstUp f
    WHERE f.r = 1 AND f.GapUpDate >= @From
    ORDER BY f.GapUpDate DESC, f.ID;
END
GO
