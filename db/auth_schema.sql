-- The auth schema (BBT by default): users and the run queue the backtest worker takes jobs from.
-- mcp_audit_log is created by the MCP server's audit service itself.

CREATE TABLE IF NOT EXISTS Users (
    id BIGINT PRIMARY KEY,
    username VARCHAR(128) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS job_queue (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    user_id BIGINT NULL,
    schema_name VARCHAR(128) NOT NULL,
    strategy_id BIGINT NOT NULL,
    priority INT NOT NULL DEFAULT 0,
    status VARCHAR(16) NOT NULL DEFAULT 'queued',
    run_id BIGINT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
