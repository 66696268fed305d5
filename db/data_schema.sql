-- The data schema: market data the DSL engine reads and the event types.

CREATE TABLE IF NOT EXISTS event_typ (
    id INT PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    importance INT NOT NULL DEFAULT 0,
    expectation INT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
