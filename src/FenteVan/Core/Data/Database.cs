/*
 * Opens SQLite connections to the one database file in DataDirectory and makes sure its tables
 * exist before the first connection is handed out. CreateConnection creates the folder, then opens
 * the file with foreign keys enforced. It runs the whole Schema script once per process for each
 * distinct database path, recording that path in a static field. Every statement in Schema is
 * CREATE … IF NOT EXISTS, so running it against an existing database changes nothing. Changing
 * DataDirectory, as tests do, makes the next connection build the schema in the new folder.
 * Callers own and dispose the returned connection.
 */
using Microsoft.Data.Sqlite;

namespace FenteVan.Core.Data;

/// <summary>
/// The SQLite database shared by the UI and the service, in the data folder. The schema is
/// created on the first connection to a folder's database and left alone after that.
/// </summary>
public static class Database
{
    /// <summary>ProductInfo.DataFolder; tests point it at a folder of their own.</summary>
    public static string DataDirectory { get; set; } = ProductInfo.DataFolder;

    /// <summary>
    /// Computed on each read, so it follows any later change to DataDirectory.
    /// </summary>
    public static string DatabasePath => Path.Combine(DataDirectory, "fentevan.db");

    /// <summary>
    /// The DatabasePath whose schema this process has already run, and null before the first
    /// connection. It is compared against the current path rather than kept as a flag, so a
    /// switched DataDirectory still gets its tables.
    /// </summary>
    private static string? _schemaReadyFor;

    /// <summary>An open connection with foreign keys on, so deletes cascade as the schema says.</summary>
    public static SqliteConnection CreateConnection()
    {
        // The folder has to exist before Open, because SQLite creates a missing database file but
        // not the folder it sits in.
        DataFolderSecurity.EnsureExists(DataDirectory);
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource  = DatabasePath,
            ForeignKeys = true,
        }.ToString());
        conn.Open();
        if (_schemaReadyFor != DatabasePath)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
            // This is set only after the script succeeds, so if a schema run throws, the next
            // connection tries it again.
            _schemaReadyFor = DatabasePath;
        }
        // The connection is already open, and the caller must dispose it.
        return conn;
    }

    // Dates are ISO 8601 text (round-trip "O" format, UTC), so they compare correctly as text.
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS credentials (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            name               TEXT NOT NULL,
            username           TEXT NOT NULL,
            domain             TEXT,
            encrypted_password BLOB NOT NULL,
            created_at         TEXT NOT NULL,
            updated_at         TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS tasks (
            id                        INTEGER PRIMARY KEY AUTOINCREMENT,
            name                      TEXT NOT NULL,
            source_path               TEXT NOT NULL,
            destination_path          TEXT NOT NULL,
            source_credential_id      INTEGER REFERENCES credentials(id) ON DELETE SET NULL,
            destination_credential_id INTEGER REFERENCES credentials(id) ON DELETE SET NULL,
            operation                 TEXT NOT NULL DEFAULT 'Copy',
            schedule_json             TEXT NOT NULL,
            error_config_json         TEXT,
            file_filter               TEXT,
            conflict_rule             TEXT NOT NULL DEFAULT 'Skip',
            only_new_files            INTEGER NOT NULL DEFAULT 1,
            is_enabled                INTEGER NOT NULL DEFAULT 1,
            last_run                  TEXT,
            last_run_status           TEXT NOT NULL DEFAULT 'Never',
            last_run_files_copied     INTEGER NOT NULL DEFAULT 0,
            last_run_error            TEXT,
            last_success_cutoff       TEXT,
            consecutive_failures      INTEGER NOT NULL DEFAULT 0,
            created_at                TEXT NOT NULL,
            updated_at                TEXT NOT NULL,
            status_last_run_utc       TEXT,
            status_last_result        TEXT,
            status_last_success_utc   TEXT,
            status_last_failure_utc   TEXT,
            status_last_error         TEXT,
            status_consecutive_failures INTEGER NOT NULL DEFAULT 0,
            status_files_copied       INTEGER NOT NULL DEFAULT 0,
            status_last_skipped_utc   TEXT,
            status_last_skip_reason   TEXT
        );

        CREATE TABLE IF NOT EXISTS logs (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            task_id   INTEGER NOT NULL REFERENCES tasks(id) ON DELETE CASCADE,
            run_id    TEXT NOT NULL,
            timestamp TEXT NOT NULL,
            level     TEXT NOT NULL,
            message   TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_logs_task_time ON logs (task_id, timestamp);

        CREATE TABLE IF NOT EXISTS app_settings (
            key   TEXT PRIMARY KEY,
            value TEXT
        );

        CREATE TABLE IF NOT EXISTS run_history (
            id           INTEGER PRIMARY KEY AUTOINCREMENT,
            task_id      INTEGER NOT NULL REFERENCES tasks(id) ON DELETE CASCADE,
            finished_utc TEXT NOT NULL,
            result       TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_run_history_task ON run_history (task_id, finished_utc);
        """;
}
