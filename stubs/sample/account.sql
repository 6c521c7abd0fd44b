-- A sample of what the backup client writes to the config database: alice's last backup time
CREATE TABLE IF NOT EXISTS Accounts (Login TEXT PRIMARY KEY, LastBackupTime DATETIME);
INSERT OR REPLACE INTO Accounts (Login, LastBackupTime) VALUES ('alice', '2026-12-01 22:00:00');
