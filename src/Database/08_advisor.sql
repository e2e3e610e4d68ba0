-- Market Explorer database: the smart trading advisor's follow list and the admin's daily recommendations.

-- Picks an account follows from SmartTradingAdvisorForm (api/advisor/follows). Status moves on through
-- api/advisor/update-statuses: بانتظار الدخول → مفعلة → تحقق الهدف الأول, closed at تحقق الهدف الثاني,
-- ضرب الوقف or ملغاة. EntryPrice/ActivatedAt are set when the price enters the entry zone.
CREATE TABLE dbo.AdvisorFollow
(
    Id           BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserId       UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.UserAccount(UserId),
    StockId      INT              NOT NULL,
    StockName    NVARCHAR(200)    NOT NULL,
    TradingMode  NVARCHAR(50)     NOT NULL,
    EntryLow     DECIMAL(18,4)    NOT NULL,
    EntryHigh    DECIMAL(18,4)    NOT NULL,
    EntryPrice   DECIMAL(18,4)    NULL,
    StopLoss     DECIMAL(18,4)    NOT NULL,
    Target1      DECIMAL(18,4)    NOT NULL,
    Target2      DECIMAL(18,4)    NOT NULL,
    CurrentPrice DECIMAL(18,4)    NOT NULL,
    Confidence   INT              NOT NULL,
    Status       NVARCHAR(50)     NOT NULL,
    Reason       NVARCHAR(1000)   NULL,
    LastAdvice   NVARCHAR(1000)   NULL,
    CreatedAt    DATETIME         NOT NULL,
    ActivatedAt  DATETIME         NULL,
    UpdatedAt    DATETIME         NOT NULL
);
GO
CREATE INDEX IX_AdvisorFollow_User ON dbo.AdvisorFollow(UserId, Status);
GO

-- The day's recommended price per stock and type (RecommendationCache.StorePrice, api/admin/recommendations/cache):
-- one row per StockName, Type and day.
CREATE TABLE dbo.RecommendationCache
(
    Id          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Type        NVARCHAR(50)     NOT NULL,
    StockName   NVARCHAR(200)    NOT NULL,
    Price       FLOAT            NOT NULL,
    CreatedAt   DATETIME         NOT NULL
);
GO
CREATE INDEX IX_RecommendationCache ON dbo.RecommendationCache(StockName, Type, CreatedAt);
GO
