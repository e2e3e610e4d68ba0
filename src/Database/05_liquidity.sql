-- Market Explorer database: the intraday liquidity tables the market collector fills during the
-- session, read by MarketHistoryForm (liquidity picks, market memory and the one-minute watcher).
-- The real system keeps MarketLiveData in the live database (manager-q-test) and MarketLiquidityHistory5m
-- in MarketExplorer_History; here both live in the one database (the stand-in drops the database name).

-- The collector's latest reading of each stock; NetLiquidity = incoming − outgoing traded value so far today.
CREATE TABLE dbo.MarketLiveData
(
    Symbol        INT              NOT NULL,
    StockName     NVARCHAR(200)    NULL,
    LastPrice     DECIMAL(18,4)    NULL,
    NetLiquidity  DECIMAL(20,2)    NULL,
    ReceivedAt    DATETIME2        NOT NULL
);
GO
CREATE INDEX IX_MarketLiveData_ReceivedAt ON dbo.MarketLiveData(ReceivedAt, Symbol);
GO

-- One row per collector pass over the market; Assessment describes the pass (e.g. N'نشاط متتابع مرصود').
CREATE TABLE dbo.MarketSessionObservations
(
    ObservationId       BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SessionDateRiyadh   DATE             NOT NULL,
    ObservedAtUtc       DATETIME2        NOT NULL,
    ChangedSincePrevious BIT             NOT NULL DEFAULT 0,
    Assessment          NVARCHAR(400)    NULL
);
GO

-- The archive: one row per stock and 5-minute window, the last reading taken in the window.
CREATE TABLE dbo.MarketLiquidityHistory5m
(
    Symbol                  INT              NOT NULL,
    SessionDate             DATE             NOT NULL,
    CandleStart             DATETIME2        NOT NULL,
    ObservedAtUtc           DATETIME2        NOT NULL,
    LastPrice               DECIMAL(18,4)    NULL,
    ChangePercent           DECIMAL(12,4)    NULL,
    CumulativeVolume        BIGINT           NULL,
    Turnover                DECIMAL(20,2)    NULL,
    NetLiquidity            DECIMAL(20,2)    NULL,
    LiquidityPercent        DECIMAL(9,4)     NULL,
    IncomingLiquidityValue  DECIMAL(20,2)    NULL,
    OutgoingLiquidityValue  DECIMAL(20,2)    NULL,
    SourceUpdatedAt         DATETIME2        NULL,
    CONSTRAINT PK_MarketLiquidityHistory5m PRIMARY KEY (Symbol, CandleStart)
);
GO
CREATE INDEX IX_MarketLiquidityHistory5m_CandleStart ON dbo.MarketLiquidityHistory5m(CandleStart);
GO
