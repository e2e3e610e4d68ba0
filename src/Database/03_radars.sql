-- Market Explorer database: the rebound radar's first targets, one row per stock, method
-- (KELTNER, VWAP, FIB) and confirmation session, written by api/radars/rebound/targets and read back by it.
CREATE TABLE dbo.ReboundRadarTarget
(
    TargetId            BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Symbol              NVARCHAR(20)    NOT NULL,
    Method              NVARCHAR(10)    NOT NULL,
    SessionDate         DATE            NOT NULL,
    EntryPrice          DECIMAL(18,4)   NOT NULL,
    TargetPrice         DECIMAL(18,4)   NOT NULL,
    HighAtConfirmation  DECIMAL(18,4)   NOT NULL
);
GO
CREATE INDEX IX_ReboundRadarTarget ON dbo.ReboundRadarTarget(Symbol, Method, SessionDate);
GO
