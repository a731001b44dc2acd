-- Tables that LogModel maps (ErrorLog, HttpLog); only Id takes the Log_ prefix.
CREATE TABLE IF NOT EXISTS sys_log_error (
    Log_Id BIGINT NOT NULL PRIMARY KEY,
    Path VARCHAR(500) NULL,
    Logger VARCHAR(100) NULL,
    Uid VARCHAR(100) NULL,
    Message TEXT NULL,
    StackTrace TEXT NULL,
    Exception LONGTEXT NULL,
    Date DATETIME NOT NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE IF NOT EXISTS sys_log_http (
    Log_Id BIGINT NOT NULL PRIMARY KEY,
    Logger VARCHAR(100) NULL,
    Method VARCHAR(20) NULL,
    Path VARCHAR(500) NULL,
    Url VARCHAR(2000) NULL,
    Ip VARCHAR(100) NULL,
    Uid VARCHAR(100) NULL,
    Req LONGTEXT NULL,
    Res LONGTEXT NULL,
    Time INT NOT NULL,
    Date DATETIME NOT NULL
) DEFAULT CHARSET = utf8mb4;
