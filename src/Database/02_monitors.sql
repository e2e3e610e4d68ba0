-- Market Explorer database: the per-stock monitors' data: the daily technical snapshot of
-- each stock and the intraday observations that the liquidity reversal watcher reads.
-- CentralTechnicalPublisher computes it from dbo.DailyPrice (the session row, dated go1m_1) and the
-- closed candles of dbo.DailyPrice_History before it, and saves it through dbo.SaveStockTechnicalSnapshot;
-- the speculation monitor (Speculation_Monitor) reads the latest row of the stock.

-- One row per stock and session; SourcePrice is the LAST the values were computed at.
CREATE TABLE dbo.StockTechnicalSnapshot
(
    Symbol                 INT            NOT NULL,
    SessionDate            DATE           NOT NULL,
    SourcePrice            DECIMAL(18,6)  NULL,
    HistoricalCandleCount  INT            NOT NULL,
    AlgorithmVersion       NVARCHAR(30)   NOT NULL,
    EMA20                  DECIMAL(18,6)  NULL,
    EMA50                  DECIMAL(18,6)  NULL,
    EMA200                 DECIMAL(18,6)  NULL,
    RSI14                  DECIMAL(18,6)  NULL,
    MACD                   DECIMAL(18,6)  NULL,
    MACDSignal             DECIMAL(18,6)  NULL,
    StochK                 DECIMAL(18,6)  NULL,
    StochD                 DECIMAL(18,6)  NULL,
    SuperTrend             DECIMAL(18,6)  NULL,
    SuperTrendBullish      BIT            NULL,
    TechnicalState         NVARCHAR(60)   NULL,
    CONSTRAINT PK_StockTechnicalSnapshot PRIMARY KEY (Symbol, SessionDate)
);
GO

-- Saves (replaces) the snapshot of one stock for one session.
CREATE PROCEDURE dbo.SaveStockTechnicalSnapshot
    @Symbol INT, @SessionDate DATE, @SourcePrice DECIMAL(18,6), @HistoricalCandleCount INT, @AlgorithmVersion NVARCHAR(30),
    @EMA20 DECIMAL(18,6), @EMA50 DECIMAL(18,6), @EMA200 DECIMAL(18,6), @RSI14 DECIMAL(18,6), @MACD DECIMAL(18,6),
    @MACDSignal DECIMAL(18,6), @StochK DECIMAL(18,6), @StochD DECIMAL(18,6), @SuperTrend DECIMAL(18,6),
    @SuperTrendBullish BIT, @TechnicalState NVARCHAR(60)
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.StockTechnicalSnapshot WHERE Symbol = @Symbol AND SessionDate = @SessionDate;
    INSERT INTO dbo.StockTechnicalSnapshot
        (Symbol, SessionDate, SourcePrice, HistoricalCandleCount, AlgorithmVersion, EMA20, EMA50, EMA200, RSI14, MACD,
         MACDSignal, StochK, StochD, SuperTrend, SuperTrendBullish, TechnicalState)
    VALUES
        (@Symbol, @SessionDate, @SourcePrice, @HistoricalCandleCount, @AlgorithmVersion, @EMA20, @EMA50, @EMA200, @RSI14, @MACD,
         @MACDSignal, @StochK, @StochD, @SuperTrend, @SuperTrendBullish, @TechnicalState);
END
GO

-- The stock's session row as the central collector observed it, one row per observation (dbo.DailyPrice
-- keeps only the latest). The server computes the watcher's readings (api/market/monitor-tools/watcher-samples),
-- the intraday candles (api/chart/swing-intraday, msb-intraday-5m) and the latest trading day from them.
CREATE TABLE dbo.LiquidityWatcherSample
(
    SampleId    BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID          NVARCHAR(20)     NOT NULL,
    ObservedAt  DATETIME         NOT NULL,
    OPEN_Price  DECIMAL(18,4)    NULL,
    HIGH        DECIMAL(18,4)    NULL,
    LOW         DECIMAL(18,4)    NULL,
    LAST        DECIMAL(18,4)    NULL,
    VOLUME      BIGINT           NULL
);
GO
CREATE INDEX IX_LiquidityWatcherSample_ID ON dbo.LiquidityWatcherSample(ID, ObservedAt);
GO
