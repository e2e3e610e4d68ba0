-- Market Explorer database: the strategy filter's saved strategies (AdvancedStrategyFilter)
-- and the breakout scan of the multi-strategy scanner (MultiStrategyScannerForm).

-- One row per condition of a saved strategy, in the order the user wrote them.
CREATE TABLE dbo.StrategyFilters
(
    Id            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StrategyName  NVARCHAR(100)     NOT NULL,
    ColumnName    NVARCHAR(100)     NOT NULL,
    Operator      NVARCHAR(10)      NOT NULL,
    Value         NVARCHAR(200)     NOT NULL
);
GO
CREATE INDEX IX_StrategyFilters_Name ON dbo.StrategyFilters(StrategyName);
GO

-- Stocks whose session high reached within 2.5% of the resistance, under the column names its callers
-- (MultiStrategyScannerForm, WolfeWatchlistForm) read: سعر الدخول = the highest HIGH of the 20 closed sessions before the
-- session × @PrevHighFactor; متوسط حجم 20 (AvgVolume20, as the Wolfe list names it) = mean VOLUME of those sessions; Volume = the session's;
-- التغير = LAST − the previous close, التغير% = that change in %; وقف الخسارة = lowest LOW of the 5 closed sessions
-- before the session; Target = entry + 2 × (entry − stop). Signal: over the entry with Volume ≥ @VolSurgeFactor ×
-- متوسط حجم 20 → اختراق مع حجم, over the entry → اختراق مقاومة, else اقتراب من المقاومة. For TradeAdvisor 5, as its own
-- query gives them, from the stock's closed sessions of the last @DaysBack days (all when NULL): Date = the latest,
-- Score = its close's change in % over the one before, Description = Breakout ↑ when that close reaches R1, else Wave to Long.
CREATE PROCEDURE dbo.sp_ScanBreakouts
    @VolSurgeFactor DECIMAL(10,4) = 1.5,
    @PrevHighFactor DECIMAL(10,4) = 1.0,
    @DaysBack       INT           = NULL
AS
BEGIN
    SET NOCOUNT ON;
    WITH live AS
    (
        SELECT ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, go1m_1,
               ROW_NUMBER() OVER (PARTITION BY ID ORDER BY go1m_1 DESC) AS rn
        FROM dbo.DailyPrice
        WHERE LAST IS NOT NULL
    ),
    hist AS
    (
        SELECT h.ID, h.HIGH, h.LOW, h.LAST, h.VOLUME,
               ROW_NUMBER() OVER (PARTITION BY h.ID ORDER BY h.History_date DESC) AS k
        FROM dbo.DailyPrice_History h
        JOIN live l ON l.ID = h.ID AND l.rn = 1
        WHERE h.History_date < CAST(l.go1m_1 AS DATE)
    ),
    base AS
    (
        SELECT ID, MAX(HIGH) AS High20, AVG(CAST(VOLUME AS FLOAT)) AS AvgVol20,
               MIN(CASE WHEN k <= 5 THEN LOW END) AS Low5,
               MAX(CASE WHEN k = 1 THEN LAST END) AS PrevClose
        FROM hist
        WHERE k <= 20
        GROUP BY ID
        HAVING COUNT(*) = 20
    ),
    adv AS
    (
        SELECT Symbol, [Date], [Close], R1, ROW_NUMBER() OVER (PARTITION BY Symbol ORDER BY [Date] DESC) AS rn
        FROM dbo.DailyPriceHistoryIndicators
        WHERE @DaysBack IS NULL OR [Date] >= DATEADD(DAY, -@DaysBack, CAST(GETDATE() AS DATE))
    )
    SELECT l.ID AS [رقم الشركة], l.ID AS Symbol, l.NAME AS [اسم الشركة], l.LAST AS [الإغلاق], l.OPEN_Price AS [الافتتاح],
           l.HIGH AS [الاعلى], l.LOW AS [الادنى],
           CAST(l.LAST - b.PrevClose AS DECIMAL(18,4)) AS [التغير],
           CAST(ROUND((l.LAST - b.PrevClose) * 100.0 / b.PrevClose, 2) AS DECIMAL(18,2)) AS [التغير%],
           CAST(b.AvgVol20 AS DECIMAL(18,2)) AS [متوسط حجم 20], CAST(b.AvgVol20 AS DECIMAL(18,2)) AS AvgVolume20, l.VOLUME AS Volume,
           CAST(b.High20 * @PrevHighFactor AS DECIMAL(18,4)) AS [سعر الدخول],
           CAST(b.High20 * @PrevHighFactor + 2 * (b.High20 * @PrevHighFactor - b.Low5) AS DECIMAL(18,4)) AS Target,
           CAST(b.Low5 AS DECIMAL(18,4)) AS [وقف الخسارة],
           CASE WHEN l.LAST > b.High20 * @PrevHighFactor AND l.VOLUME >= @VolSurgeFactor * b.AvgVol20 THEN N'اختراق مع حجم'
                WHEN l.LAST > b.High20 * @PrevHighFactor THEN N'اختراق مقاومة'
                ELSE N'اقتراب من المقاومة' END AS Signal,
           CASE WHEN a.[Close] >= COALESCE(a.R1, a.[Close]) THEN N'Breakout ↑' ELSE N'Wave to Long' END AS [Description],
           CAST(a.[Date] AS DATE) AS [Date],
           CAST(100 * (a.[Close] / NULLIF(p.[Close], 0) - 1.0) AS DECIMAL(18,2)) AS Score
    FROM live l
    JOIN base b ON b.ID = l.ID
    JOIN adv a ON a.Symbol = l.ID AND a.rn = 1
    LEFT JOIN adv p ON p.Symbol = l.ID AND p.rn = 2
    WHERE l.rn = 1 AND l.HIGH >= b.High20 * @PrevHighFactor * 0.975
    ORDER BY l.ID;
END
GO
