-- The data schema: market data the DSL engine reads and the event types.

CREATE TABLE IF NOT EXISTS event_typ (
    id INT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    importance INT NOT NULL DEFAULT 0,
    expectation INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- SPX minute data (DSL source SPX_MINUTE) with the minute indicators of SPX_EMA, SPX_SMA and
-- SPX_FLUCTUATION; ts is the minute.
CREATE TABLE IF NOT EXISTS index_data (
    ts DATETIME NOT NULL PRIMARY KEY,
    value DECIMAL(18,6) NULL,
    open DECIMAL(18,6) NULL,
    high DECIMAL(18,6) NULL,
    low DECIMAL(18,6) NULL,
    close DECIMAL(18,6) NULL,
    volume BIGINT NULL,
    `count` INT NULL,
    ema_5 DECIMAL(18,6) NULL,
    ema_20 DECIMAL(18,6) NULL,
    ema_40 DECIMAL(18,6) NULL,
    sma_5 DECIMAL(18,6) NULL,
    sma_20 DECIMAL(18,6) NULL,
    sma_40 DECIMAL(18,6) NULL,
    fluc_5 DECIMAL(18,6) NULL,
    fluc_20 DECIMAL(18,6) NULL,
    fluc_40 DECIMAL(18,6) NULL
) ENGINE=InnoDB;

-- SPX second data (DSL source SPX_SECOND).
CREATE TABLE IF NOT EXISTS index_data_seconds (
    ts DATETIME NOT NULL PRIMARY KEY,
    value DECIMAL(18,6) NULL,
    open DECIMAL(18,6) NULL,
    high DECIMAL(18,6) NULL,
    low DECIMAL(18,6) NULL,
    close DECIMAL(18,6) NULL,
    volume BIGINT NULL,
    `count` INT NULL
) ENGINE=InnoDB;

-- SPX end-of-day values (DSL source SPX_EOD).
CREATE TABLE IF NOT EXISTS index_data_eod (
    trade_date DATE NOT NULL PRIMARY KEY,
    open DECIMAL(18,6) NULL,
    close DECIMAL(18,6) NULL
) ENGINE=InnoDB;

-- Calendar events: one row per event day of an event_typ (DSL source BBT_EVENT).
CREATE TABLE IF NOT EXISTS events (
    id INT AUTO_INCREMENT PRIMARY KEY,
    event_typ_id INT NOT NULL,
    event_date DATE NOT NULL
) ENGINE=InnoDB;

-- Option quotes per minute (DSL kind option_quote); option_type is 'C' or 'P'.
CREATE TABLE IF NOT EXISTS option_quote (
    ts DATETIME NOT NULL,
    expiration DATE NOT NULL,
    option_type CHAR(1) NOT NULL,
    strike DECIMAL(18,6) NOT NULL,
    delta DECIMAL(18,6) NULL,
    bid DECIMAL(18,6) NULL,
    ask DECIMAL(18,6) NULL,
    PRIMARY KEY (ts, expiration, option_type, strike)
) ENGINE=InnoDB;
