-- Market Explorer database: saved stocks, the smart portfolio's commands, and the robots' trades.

-- The user's saved stocks (api/favorites; PortfolioService reads them by UserId).
CREATE TABLE dbo.UserPortfolio
(
    UserId      UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.UserAccount(UserId),
    Symbol      NVARCHAR(20)     NOT NULL,
    Name        NVARCHAR(200)    NULL,
    AddedAt     DATETIME         NOT NULL,
    CONSTRAINT PK_UserPortfolio PRIMARY KEY (UserId, Symbol)
);
GO

-- The smart portfolio's commands (api/smart-portfolio/command), kept in order; the state is
-- replayed from them. Action: capital, buy, sell, edit-lot, delete-lot, delete-sale.
CREATE TABLE dbo.SmartPortfolioCommand
(
    Seq         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OperationId UNIQUEIDENTIFIER NOT NULL UNIQUE,
    UserId      UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.UserAccount(UserId),
    [Action]    NVARCHAR(20)     NOT NULL,
    TargetId    UNIQUEIDENTIFIER NULL,
    Symbol      NVARCHAR(200)    NULL,
    Quantity    INT              NOT NULL,
    Price       DECIMAL(18,4)    NOT NULL,
    Capital     DECIMAL(18,2)    NOT NULL,
    [Date]      DATETIME         NOT NULL,
    CreatedAt   DATETIME         NOT NULL
);
GO
CREATE INDEX IX_SmartPortfolioCommand_User ON dbo.SmartPortfolioCommand(UserId, Seq);
GO

-- The weekly robot's paper trades (WeeklyRobotForm writes, WeeklyProfitReportForm reads).
-- ProfitPercent is a fraction (0.05 = 5%). Status: Active, Closed.
CREATE TABLE dbo.WeeklyRobotPortfolio
(
    Id            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Symbol        NVARCHAR(20)   NOT NULL,
    StockName     NVARCHAR(200)  NULL,
    EntryPrice    FLOAT          NOT NULL,
    EntryDate     DATETIME       NOT NULL,
    ExitPrice     FLOAT          NULL,
    ExitDate      DATETIME       NULL,
    ProfitPercent FLOAT          NULL,
    TradeAmount   FLOAT          NOT NULL,
    Status        NVARCHAR(20)   NOT NULL,
    CreatedAt     DATETIME       NOT NULL,
    MarketAtEntry NVARCHAR(20)   NULL,
    ExitReason    NVARCHAR(200)  NULL
);
GO

-- The daily robot's trades, read by ProfitReportForm (same columns).
CREATE TABLE dbo.RobotPortfolio
(
    Id            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Symbol        NVARCHAR(20)   NOT NULL,
    StockName     NVARCHAR(200)  NULL,
    EntryPrice    FLOAT          NOT NULL,
    EntryDate     DATETIME       NOT NULL,
    ExitPrice     FLOAT          NULL,
    ExitDate      DATETIME       NULL,
    ProfitPercent FLOAT          NULL,
    TradeAmount   FLOAT          NOT NULL,
    Status        NVARCHAR(20)   NOT NULL,
    CreatedAt     DATETIME       NOT NULL,
    MarketAtEntry NVARCHAR(20)   NULL,
    ExitReason    NVARCHAR(200)  NULL
);
GO
