-- Market Explorer database, part 1: accounts, sign-in sessions and the market price tables.
-- T-SQL for SQL Server; the program and the back end read it through connection string MarketDB.
-- Ships empty: no rows, no accounts. Later parts add their tables in 02_… .sql and on.

-- Accounts. UserAcc: 1 basic, 2 full package, 3 admin. [Password] is compared as stored
-- (AccountSettingsForm reads it back and shows it). ExpiryDate NULL: no end date.
CREATE TABLE dbo.UserAccount
(
    UserId      UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Number      INT IDENTITY(1,1) NOT NULL,
    UserName    NVARCHAR(100)    NOT NULL UNIQUE,
    [Password]  NVARCHAR(200)    NOT NULL,
    Phone       NVARCHAR(30)     NULL,
    UserAcc     INT              NOT NULL DEFAULT 1,
    StartDate   DATETIME         NULL,
    ExpiryDate  DATETIME         NULL,
    IsActive    BIT              NOT NULL DEFAULT 1
);
GO

-- Bearer tokens handed out by api/auth/login; EndedAt is set by logout.
CREATE TABLE dbo.UserSession
(
    Token       NVARCHAR(128)    NOT NULL PRIMARY KEY,
    UserId      UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.UserAccount(UserId),
    CreatedAt   DATETIME         NOT NULL,
    EndedAt     DATETIME         NULL
);
GO
CREATE INDEX IX_UserSession_UserId ON dbo.UserSession(UserId);
GO

-- Today's (live) row per stock, rewritten by the market collector during the session.
-- go1m_1 is the time of the row (its session date and the time it was taken).
CREATE TABLE dbo.DailyPrice
(
    ID          NVARCHAR(20)     NOT NULL,
    NAME        NVARCHAR(200)    NULL,
    OPEN_Price  DECIMAL(18,4)    NULL,
    HIGH        DECIMAL(18,4)    NULL,
    LOW         DECIMAL(18,4)    NULL,
    LAST        DECIMAL(18,4)    NULL,
    VOLUME      BIGINT           NULL,
    CHG         DECIMAL(18,4)    NULL,
    TRADES      INT              NULL,
    go1m_1      DATETIME         NOT NULL
);
GO
CREATE INDEX IX_DailyPrice_ID ON dbo.DailyPrice(ID, go1m_1);
GO

-- One closed daily candle per stock and session.
CREATE TABLE dbo.DailyPrice_History
(
    ID           NVARCHAR(20)    NOT NULL,
    History_date DATETIME        NOT NULL,
    OPEN_Price   DECIMAL(18,4)   NULL,
    HIGH         DECIMAL(18,4)   NULL,
    LOW          DECIMAL(18,4)   NULL,
    LAST         DECIMAL(18,4)   NULL,
    VOLUME       BIGINT          NULL,
    CHG          DECIMAL(18,4)   NULL,
    CONSTRAINT PK_DailyPrice_History PRIMARY KEY (ID, History_date)
);
GO
CREATE INDEX IX_DPH_ID_Date ON dbo.DailyPrice_History(ID, History_date);
GO
