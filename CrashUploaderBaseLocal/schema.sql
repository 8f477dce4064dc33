-- The symbols database that SymbolSender reads and writes. The tables system and game hold the
-- hashes already committed; waiting_commit the module and symbol files that wait for it.
CREATE DATABASE IF NOT EXISTS symbols;

CREATE TABLE IF NOT EXISTS symbols.waiting_commit (
    hash VARCHAR(64) NOT NULL,
    name VARCHAR(260) NOT NULL,
    commit_date DATETIME NOT NULL,
    data LONGBLOB NULL,
    is_system BOOLEAN NOT NULL,
    is_module BOOLEAN NOT NULL,
    INDEX (hash)
);

CREATE TABLE IF NOT EXISTS symbols.system (
    hash VARCHAR(64) NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS symbols.game (
    hash VARCHAR(64) NOT NULL PRIMARY KEY
);
