-- Market Explorer database, part 7: the strategy filter's saved strategies (AdvancedStrategyFilter)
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

-- Stocks whose session high reached within 2.5% of the resistance: the highest HIGH of the 20 closed sessions
-- before the session, times @PrevHighFactor (Entry). AvgVol20 = mean VOLUME of those sessions; VolNow = the session's
-- VOLUME; Change = LAST − the previous close, CHG = that change in %; Stop = lowest LOW of the 5 closed sessions before the session;
-- Target1 = Entry + 2 × (Entry − Stop). Signal: over Entry with VolNow ≥ @VolSurgeFactor × AvgVol20 → اختراق مع حجم,
-- over Entry → اختراق مقاومة, else اقتراب من المقاومة.
CREATE PROCEDURE dbo.sp_ScanBreakouts
    @VolSurgeFactor DECIMAL(10,4) = 1.5,
    @PrevHighFactor DECIMAL(10,4) = 1.0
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
    )
    SELECT l.ID, l.NAME, l.LAST, l.OPEN_Price AS [Open], l.HIGH, l.LOW,
           CAST(l.LAST - b.PrevClose AS DECIMAL(18,4)) AS Change,
           CAST(ROUND((l.LAST - b.PrevClose) * 100.0 / b.PrevClose, 2) AS DECIMAL(18,2)) AS CHG,
           CAST(b.AvgVol20 AS DECIMAL(18,2)) AS AvgVol20, l.VOLUME AS VolNow,
           CAST(b.High20 * @PrevHighFactor AS DECIMAL(18,4)) AS Entry,
           CAST(b.High20 * @PrevHighFactor + 2 * (b.High20 * @PrevHighFactor - b.Low5) AS DECIMAL(18,4)) AS Target1,
           CAST(b.Low5 AS DECIMAL(18,4)) AS Stop,
           CASE WHEN l.LAST > b.High20 * @PrevHighFactor AND l.VOLUME >= @VolSurgeFactor * b.AvgVol20 THEN N'اختراق مع حجم'
                WHEN l.LAST > b.High20 * @PrevHighFactor THEN N'اختراق مقاومة'
                ELSE N'اقتراب من المقاومة' END AS Signal
    FROM live l
    JOIN base b ON b.ID = l.ID
    WHERE l.rn = 1 AND l.HIGH >= b.High20 * @PrevHighFactor * 0.975
    ORDER BY l.ID;
END
GO
