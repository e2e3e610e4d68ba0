-- Market Explorer database: accounts, sign-in sessions and the market price tables.
-- T-SQL for SQL Server; the program and the back end read it through connection string MarketDB.
-- Ships empty: no rows, no accounts. The other files add their tables; they run in name order.

-- Accounts. UserAcc: 1 basic, 2 full package, 3 admin. [Password] is compared as stored
-- (AccountSettingsForm reads it back and shows it). ExpiryDate ends the subscription.
CREATE TABLE dbo.UserAccount
(
    UserId      UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Number      INT IDENTITY(1,1) NOT NULL,
    UserName    NVARCHAR(100)    NOT NULL UNIQUE,
    [Password]  NVARCHAR(200)    NOT NULL,
    Phone       NVARCHAR(30)     NULL,
    UserAcc     INT              NOT NULL DEFAULT 1,
    StartDate   DATETIME         NULL,
    ExpiryDate  DATETIME         NOT NULL,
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
    go1m_1      DATETIME         NOT NULL,
    -- Best bid and offer of the order book (SmartPortfolioForm's quotes, BuyStockForm).
    BID_PRICE   DECIMAL(18,4)    NULL,
    BID_QTY     BIGINT           NULL,
    OFFER_PRICE DECIMAL(18,4)    NULL,
    OFFER_QTY   BIGINT           NULL,
    -- The collector's readings that WeeklyRobotForm selects by name (its aliases in comments).
    s20DaySMA_1 DECIMAL(18,4) NULL,        -- التغير
    Advice NVARCHAR(50) NULL,              -- النصيحة
    Arrow_case NVARCHAR(50) NULL,          -- حالة السهم
    ENTER_PRICE DECIMAL(18,4) NULL,        -- سعر الدخول
    EXIT_PRICE DECIMAL(18,4) NULL,         -- سعر الخروج
    uptrid_1 NVARCHAR(50) NULL,            -- الاتجاه
    Weekly_Close NVARCHAR(50) NULL,        -- الاختراق
    zon_6_2 NVARCHAR(50) NULL,             -- التداول الصاعد
    ZON_5 NVARCHAR(50) NULL,               -- عدد ايام الدخول
    zon_4 NVARCHAR(50) NULL,               -- اشارة السهم
    dowen1m_1 NVARCHAR(50) NULL,           -- التفال
    dam2_yster DECIMAL(18,4) NULL,         -- ايقاف الخسارة / S2
    s10daysma_1 DECIMAL(18,4) NULL,        -- Williams %R
    zon6yster NVARCHAR(50) NULL,           -- MACD
    trand1 NVARCHAR(50) NULL,              -- BUY ABOVE EMA
    trand2 NVARCHAR(50) NULL,              -- stochastic
    monyrisk NVARCHAR(50) NULL,            -- MOMENTUM
    trand3 NVARCHAR(50) NULL,              -- SUPER TREND
    OFFER_TRADES_VOL DECIMAL(18,4) NULL,   -- RSI
    go2ag_1 DECIMAL(18,4) NULL,            -- OBV
    ZON_3 NVARCHAR(50) NULL,               -- VWAP
    DAM_3 DECIMAL(18,4) NULL,              -- VWAP_PRICE
    rate_under DECIMAL(18,4) NULL,         -- ENTER_PRICE
    mins1_1 NVARCHAR(50) NULL,             -- ENTER_DATE
    Strong DECIMAL(18,4) NULL,             -- مخطط السيولة%
    expert DECIMAL(18,4) NULL,             -- سيولة يومية
    trgg2 DECIMAL(18,4) NULL,              -- سيولة أسبوعية
    zon4yster DECIMAL(18,4) NULL,          -- سيولة شهرية
    First_resistance DECIMAL(18,4) NULL,   -- بيع مؤكد
    QUA_DIFFERENCE DECIMAL(18,4) NULL,     -- بيع ثالث
    EXPECTED_DOWEN DECIMAL(18,4) NULL,     -- بيع ثاني
    rty10 DECIMAL(18,4) NULL,              -- بيع اول
    AVG_1 DECIMAL(18,4) NULL,              -- مقاومة قوية
    Monthly_1 DECIMAL(18,4) NULL,          -- شراء اول
    Daily_1 DECIMAL(18,4) NULL,            -- شراء ثاني
    sweekly_5 DECIMAL(18,4) NULL,          -- شراء ثالث
    sWEEKLY_1 DECIMAL(18,4) NULL,          -- شراء رابع
    sig_1 DECIMAL(18,4) NULL,              -- قاع متوقع
    targer1 INT NULL,                      -- شراء أسبوعي (1 = signal)
    mg3yster DECIMAL(18,4) NULL,           -- R3
    mg2yster DECIMAL(18,4) NULL,           -- R2
    mg1yster DECIMAL(18,4) NULL,           -- R1
    artkaz_yster DECIMAL(18,4) NULL,       -- Pivot Point
    dam3_yster DECIMAL(18,4) NULL,         -- S1
    dam1_yster DECIMAL(18,4) NULL,         -- S3
    TUESDAY4 NVARCHAR(50) NULL,            -- الهامور
    SATYRDAY1 NVARCHAR(50) NULL,           -- المتداولين
    zon1yster DECIMAL(18,4) NULL,          -- هدف 7%
    Collectiondisposal_1 DECIMAL(18,4) NULL -- هدف 5%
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
