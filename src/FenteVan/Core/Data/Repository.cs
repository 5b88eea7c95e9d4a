/*
 * Keeps the app's persistent state in SQLite: credentials, copy tasks, log entries, key/value app
 * settings, and per-task run history with dashboard status. Every public method opens its own
 * connection through Database.CreateConnection and disposes it before returning, so no state is
 * shared between calls. Credential and task edits then bump the config_version setting on that
 * same connection. Run results are written along two separate paths. UpdateTaskRunResult and
 * UpdateTaskConsecutiveFailures fill the last_run columns that GetTask and GetAllTasks return.
 * RecordRunOutcome fills run_history and the status columns that GetTaskStatusRows reads.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using FenteVan.Core.Models;
using FenteVan.Core.Services;

namespace FenteVan.Core.Data;

/// <summary>
/// Holds no fields. Each call is independent and needs no set-up order, apart from the cross-method
/// rules on the version counter, timestamp text and status strings noted below.
/// </summary>
public class Repository
{
    // ── Credentials ───────────────────────────────────────────────────────────

    public List<Credential> GetAllCredentials()
    {
        // An empty table gives an empty list rather than null. Rows come back sorted by name.
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        // The column order here is the order of the ordinals that ReadCredential reads.
        cmd.CommandText = "SELECT id, name, username, domain, encrypted_password, created_at, updated_at FROM credentials ORDER BY name";
        var list = new List<Credential>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadCredential(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public Credential? GetCredential(int id)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, username, domain, encrypted_password, created_at, updated_at FROM credentials WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Reads at most one row, so the caller gets either the first match or null.
        return r.Read() ? ReadCredential(r) : null;
    }

    /// <summary>
    /// Insert, update and delete bump the config version. Run results, failure counts, skips and
    /// settings do not, so the version changes only on job or account edits.
    /// </summary>
    public int InsertCredential(Credential c)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        // One timestamp is used for both created_at and updated_at, so a new row starts with the
        // two equal. "O" is the round-trip ISO form.
        var now = DateTime.UtcNow.ToString("O");
        // Both statements run in one command on one connection, so last_insert_rowid returns the
        // id of this insert, and ExecuteScalar hands it back.
        cmd.CommandText = """
            INSERT INTO credentials (name, username, domain, encrypted_password, created_at, updated_at)
            VALUES ($name, $username, $domain, $password, $ca, $ua);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$name",     c.Name);
        cmd.Parameters.AddWithValue("$username", c.Username);
        // Casting to object lets ?? choose DBNull.Value, which stores SQL NULL for a missing
        // domain.
        cmd.Parameters.AddWithValue("$domain",   (object?)c.Domain ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$password", c.EncryptedPassword);
        cmd.Parameters.AddWithValue("$ca", now);
        cmd.Parameters.AddWithValue("$ua", now);
        // SQLite returns the row id as a 64-bit integer. Convert.ToInt32 narrows it and throws
        // OverflowException above int.MaxValue.
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        // The bump runs after the insert and outside any transaction, so the new row is already
        // written when the counter changes.
        IncrementConfigVersion(conn);
        return id;
    }

    /// <summary>
    /// Matches on c.Id and leaves created_at alone. An id with no row changes nothing, yet the
    /// version is still bumped.
    /// </summary>
    public void UpdateCredential(Credential c)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE credentials SET name=$name, username=$username, domain=$domain,
                encrypted_password=$password, updated_at=$ua
            WHERE id=$id
            """;
        cmd.Parameters.AddWithValue("$name",     c.Name);
        cmd.Parameters.AddWithValue("$username", c.Username);
        cmd.Parameters.AddWithValue("$domain",   (object?)c.Domain ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$password", c.EncryptedPassword);
        cmd.Parameters.AddWithValue("$ua", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", c.Id);
        cmd.ExecuteNonQuery();
        IncrementConfigVersion(conn);
    }

    /// <summary>
    /// The version is bumped even when no row matched. Tasks that pointed at this id keep their
    /// ids, and their credential names then read as null through the LEFT JOINs.
    /// </summary>
    public void DeleteCredential(int id)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM credentials WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        IncrementConfigVersion(conn);
    }

    /// <summary>
    /// EncryptedPassword is cast straight from the stored blob. DateTime.Parse without styles turns
    /// stored UTC "O" text, which ends in Z, into local time.
    /// </summary>
    private static Credential ReadCredential(SqliteDataReader r) => new()
    {
        Id                = r.GetInt32(0),
        Name              = r.GetString(1),
        Username          = r.GetString(2),
        Domain            = r.IsDBNull(3) ? null : r.GetString(3),
        EncryptedPassword = (byte[])r.GetValue(4),
        CreatedAt         = DateTime.Parse(r.GetString(5)),
        UpdatedAt         = DateTime.Parse(r.GetString(6)),
    };

    // ── Tasks ─────────────────────────────────────────────────────────────────

    public List<CopyTask> GetAllTasks()
    {
        // LEFT JOINs keep tasks that have no credential, or whose credential row is gone. Their
        // credential names come back null.
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT t.id, t.name, t.source_path, t.destination_path,
                   t.source_credential_id, t.destination_credential_id,
                   t.operation, t.schedule_json, t.file_filter, t.conflict_rule,
                   t.only_new_files, t.is_enabled, t.last_run, t.last_run_status,
                   t.last_run_files_copied, t.last_run_error, t.created_at, t.updated_at,
                   t.error_config_json, t.consecutive_failures,
                   cs.name AS src_cred_name, cd.name AS dst_cred_name, t.last_success_cutoff
            FROM tasks t
            LEFT JOIN credentials cs ON cs.id = t.source_credential_id
            LEFT JOIN credentials cd ON cd.id = t.destination_credential_id
            ORDER BY t.name
            """;
        var list = new List<CopyTask>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadTask(r));
        return list;
    }

    /// <summary>
    /// Same SELECT as GetAllTasks, filtered by id. Returns null when the task does not exist.
    /// </summary>
    public CopyTask? GetTask(int id)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT t.id, t.name, t.source_path, t.destination_path,
                   t.source_credential_id, t.destination_credential_id,
                   t.operation, t.schedule_json, t.file_filter, t.conflict_rule,
                   t.only_new_files, t.is_enabled, t.last_run, t.last_run_status,
                   t.last_run_files_copied, t.last_run_error, t.created_at, t.updated_at,
                   t.error_config_json, t.consecutive_failures,
                   cs.name AS src_cred_name, cd.name AS dst_cred_name, t.last_success_cutoff
            FROM tasks t
            LEFT JOIN credentials cs ON cs.id = t.source_credential_id
            LEFT JOIN credentials cd ON cd.id = t.destination_credential_id
            WHERE t.id = $id
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadTask(r) : null;
    }

    /// <summary>
    /// Writes only the configuration columns. The run result, failure count and success cutoff
    /// columns are not set here.
    /// </summary>
    public int InsertTask(CopyTask t)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        var now = DateTime.UtcNow.ToString("O");
        cmd.CommandText = """
            INSERT INTO tasks (name, source_path, destination_path,
                source_credential_id, destination_credential_id,
                operation, schedule_json, error_config_json, file_filter, conflict_rule,
                only_new_files, is_enabled, created_at, updated_at)
            VALUES ($name,$src,$dst,$srcCred,$dstCred,$op,$sched,$errCfg,$filter,$conflict,$onlyNew,$enabled,$ca,$ua);
            SELECT last_insert_rowid();
            """;
        // BindTaskParams adds every shared parameter. Only the two timestamps are added
        // separately, because UpdateTask binds $id instead of $ca.
        BindTaskParams(cmd, t);
        cmd.Parameters.AddWithValue("$ca", now);
        cmd.Parameters.AddWithValue("$ua", now);
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        IncrementConfigVersion(conn);
        return id;
    }

    /// <summary>
    /// Rewrites the configuration columns and updated_at. Created_at, the run result columns,
    /// consecutive_failures and last_success_cutoff keep their values.
    /// </summary>
    public void UpdateTask(CopyTask t)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE tasks SET name=$name, source_path=$src, destination_path=$dst,
                source_credential_id=$srcCred, destination_credential_id=$dstCred,
                operation=$op, schedule_json=$sched, error_config_json=$errCfg,
                file_filter=$filter, conflict_rule=$conflict,
                only_new_files=$onlyNew, is_enabled=$enabled, updated_at=$ua
            WHERE id=$id
            """;
        BindTaskParams(cmd, t);
        cmd.Parameters.AddWithValue("$ua", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", t.Id);
        cmd.ExecuteNonQuery();
        IncrementConfigVersion(conn);
    }

    /// <summary>
    /// Example: a Success at 10:00 sets both last_run and last_success_cutoff to 10:00. A later
    /// Failed at 11:00 moves last_run to 11:00, and the cutoff stays at 10:00.
    /// </summary>
    public void UpdateTaskRunResult(int taskId, DateTime lastRun, RunStatus status, int filesCopied, string? errorMessage)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        // $status is the enum's name text, so the cutoff advances only while the success member is
        // named exactly "Success". Renaming it would silently freeze last_success_cutoff.
        cmd.CommandText = """
            UPDATE tasks SET last_run=$lr, last_run_status=$status,
                last_success_cutoff = CASE WHEN $status = 'Success' THEN $lr ELSE last_success_cutoff END,
                last_run_files_copied=$files, last_run_error=$err, updated_at=$ua
            WHERE id=$id
            """;
        // "O" output depends on lastRun.Kind. A Utc value ends in Z, and a Local value carries its
        // offset.
        cmd.Parameters.AddWithValue("$lr",     lastRun.ToString("O"));
        cmd.Parameters.AddWithValue("$status", status.ToString());
        cmd.Parameters.AddWithValue("$files",  filesCopied);
        cmd.Parameters.AddWithValue("$err",    (object?)errorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ua",     DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id",     taskId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes consecutive_failures, the counter ReadTask returns. status_consecutive_failures is a
    /// separate counter, kept by RecordRunOutcome.
    /// </summary>
    public void UpdateTaskConsecutiveFailures(int taskId, int count)
    {
        // Stores count exactly as given, so the caller works out the new value. The config version
        // and updated_at are not touched.
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE tasks SET consecutive_failures=$count WHERE id=$id";
        cmd.Parameters.AddWithValue("$count", count);
        cmd.Parameters.AddWithValue("$id", taskId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the task row is deleted here. Its logs stay behind, and GetLogs then shows them with a
    /// null task name through its LEFT JOIN.
    /// </summary>
    public void DeleteTask(int id)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM tasks WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        IncrementConfigVersion(conn);
    }

    /// <summary>
    /// Shared by InsertTask and UpdateTask. Enums are stored by member name and read back with
    /// Enum.Parse, so renaming a member makes existing rows throw on read. Booleans go in as 1 or
    /// 0, and ReadTask tests them with == 1.
    /// </summary>
    private static void BindTaskParams(SqliteCommand cmd, CopyTask t)
    {
        cmd.Parameters.AddWithValue("$name",     t.Name);
        cmd.Parameters.AddWithValue("$src",      t.SourcePath);
        cmd.Parameters.AddWithValue("$dst",      t.DestinationPath);
        cmd.Parameters.AddWithValue("$srcCred",  (object?)t.SourceCredentialId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dstCred",  (object?)t.DestinationCredentialId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$op",       t.Operation.ToString());
        cmd.Parameters.AddWithValue("$sched",    t.ScheduleJson);
        cmd.Parameters.AddWithValue("$errCfg",   t.ErrorConfigJson);
        cmd.Parameters.AddWithValue("$filter",   (object?)t.FileFilter ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$conflict", t.ConflictRule.ToString());
        cmd.Parameters.AddWithValue("$onlyNew",  t.OnlyNewFiles ? 1 : 0);
        cmd.Parameters.AddWithValue("$enabled",  t.IsEnabled ? 1 : 0);
    }

    /// <summary>
    /// Ordinals must match the column order of the SELECT shared by GetAllTasks and GetTask. Adding
    /// a column means appending it to both and reading it here at the next index.
    /// </summary>
    private static CopyTask ReadTask(SqliteDataReader r) => new()
    {
        Id                    = r.GetInt32(0),
        Name                  = r.GetString(1),
        SourcePath            = r.GetString(2),
        DestinationPath       = r.GetString(3),
        SourceCredentialId    = r.IsDBNull(4)  ? null : r.GetInt32(4),
        DestinationCredentialId = r.IsDBNull(5) ? null : r.GetInt32(5),
        Operation             = Enum.Parse<FileOperation>(r.GetString(6)),
        ScheduleJson          = r.GetString(7),
        FileFilter            = r.IsDBNull(8) ? null : r.GetString(8),
        ConflictRule          = Enum.Parse<ConflictRule>(r.GetString(9)),
        OnlyNewFiles          = r.GetInt32(10) == 1,
        IsEnabled             = r.GetInt32(11) == 1,
        LastRun               = r.IsDBNull(12) ? null : DateTime.Parse(r.GetString(12)),
        LastRunStatus         = Enum.Parse<RunStatus>(r.GetString(13)),
        LastRunFilesCopied    = r.GetInt32(14),
        LastRunError          = r.IsDBNull(15) ? null : r.GetString(15),
        CreatedAt             = DateTime.Parse(r.GetString(16)),
        UpdatedAt             = DateTime.Parse(r.GetString(17)),
        ErrorConfigJson       = r.IsDBNull(18) ? "{}" : r.GetString(18),
        ConsecutiveFailures   = r.GetInt32(19),
        SourceCredentialName  = r.IsDBNull(20) ? null : r.GetString(20),
        DestinationCredentialName = r.IsDBNull(21) ? null : r.GetString(21),
        LastSuccessCutoff     = r.IsDBNull(22) ? null : DateTime.Parse(r.GetString(22)),
    };

    // ── Logs ──────────────────────────────────────────────────────────────────

    public void AddLogEntry(LogEntry entry)
    {
        // Opens one connection per entry and uses no transaction. AddLogEntries is the batched
        // path.
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO logs (task_id, run_id, timestamp, level, message)
            VALUES ($tid, $rid, $ts, $level, $msg)
            """;
        cmd.Parameters.AddWithValue("$tid",   entry.TaskId);
        cmd.Parameters.AddWithValue("$rid",   entry.RunId);
        cmd.Parameters.AddWithValue("$ts",    entry.Timestamp.ToString("O"));
        cmd.Parameters.AddWithValue("$level", entry.Level);
        cmd.Parameters.AddWithValue("$msg",   entry.Message);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// All entries go through one transaction. If any insert throws, the transaction is disposed
    /// without Commit and rolls back, so none of the batch is kept.
    /// </summary>
    public void AddLogEntries(IEnumerable<LogEntry> entries)
    {
        using var conn = Database.CreateConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO logs (task_id, run_id, timestamp, level, message)
            VALUES ($tid, $rid, $ts, $level, $msg)
            """;
        // Parameters are created once, and only their values change per entry. An empty sequence
        // inserts nothing.
        var pTid = cmd.Parameters.Add("$tid", SqliteType.Integer);
        var pRid = cmd.Parameters.Add("$rid", SqliteType.Text);
        var pTs = cmd.Parameters.Add("$ts", SqliteType.Text);
        var pLvl = cmd.Parameters.Add("$level", SqliteType.Text);
        var pMsg = cmd.Parameters.Add("$msg", SqliteType.Text);

        // The sequence is enumerated once, inside the open transaction. An exception from the
        // enumerator also ends in rollback.
        foreach (var e in entries)
        {
            pTid.Value = e.TaskId;
            pRid.Value = e.RunId;
            pTs.Value = e.Timestamp.ToString("O");
            pLvl.Value = e.Level;
            pMsg.Value = e.Message;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<LogEntry> GetLogs(int? taskId = null, DateTime? from = null, DateTime? to = null,
        string? level = null, int maxRows = 2000)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();

        // Each filter that is given adds one condition and binds its own parameter. The conditions
        // are joined with AND.
        var conditions = new List<string>();
        // Example: taskId 3 with level "Error" builds "WHERE l.task_id = $tid AND l.level =
        // $level".
        if (taskId.HasValue) { conditions.Add("l.task_id = $tid"); cmd.Parameters.AddWithValue("$tid", taskId.Value); }
        // Timestamps are compared as text, so from/to take the stored values' form (UTC, ending in Z).
        if (from.HasValue)   { conditions.Add("l.timestamp >= $from"); cmd.Parameters.AddWithValue("$from", UtcText.Store(from.Value)); }
        if (to.HasValue)     { conditions.Add("l.timestamp <= $to");   cmd.Parameters.AddWithValue("$to",   UtcText.Store(to.Value)); }
        // An empty level or "All" means every level.
        if (!string.IsNullOrEmpty(level) && level != "All") { conditions.Add("l.level = $level"); cmd.Parameters.AddWithValue("$level", level); }

        // With no filters, every row up to maxRows is returned, newest first.
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        // maxRows is written into the SQL as a number and not bound. SQLite treats a negative
        // LIMIT as no limit.
        cmd.CommandText = $"""
            SELECT l.id, l.task_id, l.run_id, l.timestamp, l.level, l.message, t.name
            FROM logs l
            LEFT JOIN tasks t ON t.id = l.task_id
            {where}
            ORDER BY l.timestamp DESC
            LIMIT {maxRows}
            """;

        var list = new List<LogEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // TaskName is null when the log's task row no longer exists.
            list.Add(new LogEntry
            {
                Id        = r.GetInt32(0),
                TaskId    = r.GetInt32(1),
                RunId     = r.GetString(2),
                Timestamp = DateTime.Parse(r.GetString(3)),
                Level     = r.GetString(4),
                Message   = r.GetString(5),
                TaskName  = r.IsDBNull(6) ? null : r.GetString(6),
            });
        }
        return list;
    }

    /// <summary>
    /// With no taskId, logs for every task are removed.
    /// </summary>
    public void ClearLogs(int? taskId = null)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        if (taskId.HasValue)
        {
            cmd.CommandText = "DELETE FROM logs WHERE task_id = $tid";
            cmd.Parameters.AddWithValue("$tid", taskId.Value);
        }
        else
        {
            cmd.CommandText = "DELETE FROM logs";
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The cutoff is UTC "O" text, compared against the stored text. A negative retentionDays moves
    /// the cutoff into the future, so older entries and entries up to that far ahead are deleted.
    /// </summary>
    public void PurgeOldLogs(int retentionDays)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM logs WHERE timestamp < $cutoff";
        // Example: 30 deletes entries more than 30 days older than now. 0 deletes everything
        // before now.
        cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.AddDays(-retentionDays).ToString("O"));
        cmd.ExecuteNonQuery();
    }

    // ── App Settings ──────────────────────────────────────────────────────────

    public string? GetSetting(string key)
    {
        // Each call opens its own connection, so GetSmtpConfig, which reads seven keys, opens
        // seven connections.
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        // Null when the key is absent, or when the stored value is not text.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Stores value as given, and an empty string is stored as empty text.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        using var conn = Database.CreateConnection();
        using var cmd  = conn.CreateCommand();
        // Replaces an existing row only when key hits a unique constraint on the table.
        cmd.CommandText = "INSERT OR REPLACE INTO app_settings (key, value) VALUES ($key, $value)";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the counter that IncrementConfigVersion keeps. A caller can compare two readings to
    /// see whether jobs or accounts were edited in between.
    /// </summary>
    public int GetConfigVersion()
    {
        var v = GetSetting("config_version");
        // Absent or non-numeric values read as 0.
        return int.TryParse(v, out var n) ? n : 0;
    }

    // Notifications

    public SmtpConfig GetSmtpConfig() => new()
    {
        Host        = GetSetting("smtp_host") ?? "",
        Port        = int.TryParse(GetSetting("smtp_port"), out var p) ? p : 587,
        UseSsl      = GetSetting("smtp_ssl") != "0",
        Username    = GetSetting("smtp_username") ?? "",
        Password    = CredentialService.DecryptFromBase64(GetSetting("smtp_password_enc")) ?? "",
        FromAddress = GetSetting("smtp_from_address") ?? "",
        FromName    = GetSetting("smtp_from_name") ?? "FenteVan Alerts",
    };

    /// <summary>
    /// Settings writes do not bump the config version.
    /// </summary>
    public void SetSmtpConfig(SmtpConfig config, string? newPlainPassword)
    {
        // Keys mirror GetSmtpConfig. UseSsl is written as "1" or "0" and read back as anything
        // other than "0", so an unset key reads as SSL on. A port that is unset or not a number
        // reads back as 587.
        SetSetting("smtp_host",        config.Host);
        SetSetting("smtp_port",        config.Port.ToString());
        SetSetting("smtp_ssl",         config.UseSsl ? "1" : "0");
        SetSetting("smtp_username",    config.Username);
        SetSetting("smtp_from_address",config.FromAddress);
        SetSetting("smtp_from_name",   config.FromName);
        // Null keeps the stored password. An empty string clears it. Anything else replaces it,
        // encrypted.
        if (newPlainPassword != null)
        {
            // An empty password is stored as empty text, without being encrypted.
            var enc = string.IsNullOrEmpty(newPlainPassword) ? "" : CredentialService.EncryptToBase64(newPlainPassword);
            SetSetting("smtp_password_enc", enc);
        }
    }

    /// <summary>
    /// Returns an empty string when no alert address is set.
    /// </summary>
    public string GetAlertEmail() => GetSetting("alert_email_to") ?? "";
    public void SetAlertEmail(string email) => SetSetting("alert_email_to", email);

    /// <summary>
    /// Read, add and write happen in one statement. An absent key counts as 0, so the first bump
    /// stores "1". "7" becomes "8". The value stays text so GetSetting can read it.
    /// </summary>
    private static void IncrementConfigVersion(SqliteConnection conn)
    {
        // Runs on the caller's connection, right after its write. SQLite's CAST of text that is
        // not a number gives 0, so a corrupt value is also bumped to "1". This matches
        // GetConfigVersion, which reads that value as 0.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT OR REPLACE INTO app_settings (key, value)
            VALUES ('config_version', CAST((CAST(COALESCE((SELECT value FROM app_settings WHERE key='config_version'),'0') AS INTEGER) + 1) AS TEXT))
            """;
        cmd.ExecuteNonQuery();
    }

    // ── History + dashboard status ──

    // Records the outcome of a finished run
    public void RecordRunOutcome(int taskId, DateTime finishedUtc, bool success,
        bool isRetry, int filesCopied, string? error)
    {
        // Finish times pass through UtcText.Store, because GetTaskStatusRows and PruneRunHistory
        // compare them as text. The two result strings are the ones those queries and the retry
        // check test for.
        var when = UtcText.Store(finishedUtc);
        var result = success ? "Success" : "Failed";

        using var conn = Database.CreateConnection();
        // The history write and the status update share this transaction, so the history and the
        // dashboard status never disagree. If either fails, nothing is committed.
        using var tx = conn.BeginTransaction();

        // A retry folds into the task's latest history row instead of adding a new one.
        long? foldId = null;
        // Stays false unless a retry finds a Failed result, so a first attempt always counts as a
        // new run.
        var priorFailed = false;
        if (isRetry)
        {
            using var c = conn.CreateCommand();
            c.Transaction = tx;
            // Takes the task's newest row by id, whatever its finish time.
            c.CommandText = "SELECT id, result FROM run_history WHERE task_id = $t ORDER BY id DESC LIMIT 1";
            c.Parameters.AddWithValue("$t", taskId);
            // The reader is disposed here, before the next commands run on this connection.
            using (var r = c.ExecuteReader())
                if (r.Read())
                {
                    foldId = r.GetInt64(0);
                    priorFailed = r.GetString(1) == "Failed";
                }
            // PruneRunHistory can delete the latest row. Then the retry inserts a fresh row, and
            // the failed/not-failed test uses the task's stored status instead. A task that has
            // never run reads as not failed.
            if (foldId is null) // history pruned — fall back to the task's current status
            {
                using var f = conn.CreateCommand();
                f.Transaction = tx;
                f.CommandText = "SELECT status_last_result FROM tasks WHERE id = $t";
                f.Parameters.AddWithValue("$t", taskId);
                // A NULL status_last_result gives null from the as string cast, which is not
                // "Failed".
                priorFailed = f.ExecuteScalar() as string == "Failed";
            }
        }

        // Example: an attempt fails at 10:00 and adds a Failed row. A retry succeeds at 10:05 and
        // turns that same row into Success at 10:05. The 24-hour counts then see one run and no
        // failures.
        using (var h = conn.CreateCommand())
        {
            h.Transaction = tx;
            if (foldId is { } id)
            {
                h.CommandText = "UPDATE run_history SET finished_utc = $f, result = $r WHERE id = $id";
                h.Parameters.AddWithValue("$id", id);
            }
            else
            {
                h.CommandText = "INSERT INTO run_history (task_id, finished_utc, result) VALUES ($t, $f, $r)";
                h.Parameters.AddWithValue("$t", taskId);
            }
            h.Parameters.AddWithValue("$f", when);
            h.Parameters.AddWithValue("$r", result);
            h.ExecuteNonQuery();
        }

        // Success resets the streak to 0 and records the success time. Failure records the failure
        // time and error, and leaves the success time as it was.
        using (var s = conn.CreateCommand())
        {
            s.Transaction = tx;
            s.CommandText = """
                UPDATE tasks SET
                    status_last_run_utc     = $f,
                    status_last_result      = $r,
                    status_files_copied     = $files,
                    status_last_success_utc = CASE WHEN $ok = 1 THEN $f ELSE status_last_success_utc END,
                    status_last_failure_utc = CASE WHEN $ok = 1 THEN status_last_failure_utc ELSE $f END,
                    status_last_error       = CASE WHEN $ok = 1 THEN status_last_error ELSE $err END,
                    status_consecutive_failures = CASE
                        WHEN $ok = 1 THEN 0
                        WHEN $sameRun = 1 THEN MAX(status_consecutive_failures, 1)
                        ELSE status_consecutive_failures + 1 END
                WHERE id = $t
                """;
            // Example: streak 2. A fresh failure makes 3. A retry after a failed attempt that
            // fails again keeps 3. A success makes 0. MAX means a same-run failure never leaves
            // the streak at 0.
            s.Parameters.AddWithValue("$f", when);
            s.Parameters.AddWithValue("$r", result);
            s.Parameters.AddWithValue("$files", filesCopied);
            s.Parameters.AddWithValue("$ok", success ? 1 : 0);
            // A retry that follows a failed attempt is the same run, so its failure must not
            // lengthen the streak again. A first run, or a retry after a success, counts as a new
            // failure.
            s.Parameters.AddWithValue("$sameRun", isRetry && priorFailed ? 1 : 0);
            // Only used on failure. The placeholder keeps a failed run from showing an empty
            // error.
            s.Parameters.AddWithValue("$err", error ?? "Failed (no error message)");
            // The history and status commands bind the same $f and $r, so the history row and the
            // status columns agree.
            s.Parameters.AddWithValue("$t", taskId);
            s.ExecuteNonQuery();
        }

        // Without this Commit, disposing tx rolls back both writes.
        tx.Commit();
    }

    /// <summary>
    /// Only the skip time and reason change. History, last result and the failure streak are
    /// untouched.
    /// </summary>
    public void RecordSkip(int taskId, DateTime whenUtc, string reason)
    {
        // A single update with no transaction. The config version is not bumped.
        using var conn = Database.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE tasks SET status_last_skipped_utc = $w, status_last_skip_reason = $why WHERE id = $t";
        cmd.Parameters.AddWithValue("$w", UtcText.Store(whenUtc));
        cmd.Parameters.AddWithValue("$why", reason);
        cmd.Parameters.AddWithValue("$t", taskId);
        cmd.ExecuteNonQuery();
    }

    // Status of every task, with its run counts for the last 24 hours, in one query
    public List<TaskStatusRow> GetTaskStatusRows(DateTime nowUtc)
    {
        // Two correlated subqueries count each task's runs and failed runs since $since. The LEFT
        // JOINs supply account names and give nulls when a credential is missing.
        using var conn = Database.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT t.id, t.name, t.is_enabled, t.created_at, t.schedule_json,
                   t.status_last_run_utc, t.status_last_result, t.status_last_success_utc, t.status_last_failure_utc,
                   t.status_last_error, t.status_consecutive_failures, t.status_files_copied,
                   t.status_last_skipped_utc, t.status_last_skip_reason,
                   cs.username, cs.domain, cd.username, cd.domain,
                   (SELECT COUNT(*) FROM run_history h
                     WHERE h.task_id = t.id AND h.finished_utc >= $since),
                   (SELECT COUNT(*) FROM run_history h
                     WHERE h.task_id = t.id AND h.finished_utc >= $since AND h.result = 'Failed')
            FROM tasks t
            LEFT JOIN credentials cs ON cs.id = t.source_credential_id
            LEFT JOIN credentials cd ON cd.id = t.destination_credential_id
            ORDER BY t.id
            """;
        // The window is the 24 hours up to nowUtc, inclusive of its start. Finish times are
        // compared as text, so they must be stored through UtcText.Store.
        cmd.Parameters.AddWithValue("$since", UtcText.Store(nowUtc.AddHours(-24)));

        var rows = new List<TaskStatusRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A task that has never been recorded has a NULL status_last_result and shows
            // "NeverRun".
            rows.Add(new TaskStatusRow
            {
                TaskId               = r.GetInt32(0),
                Name                 = r.GetString(1),
                Enabled              = r.GetInt32(2) == 1,
                CreatedUtc           = UtcText.Parse(StringOrNull(r, 3)),
                ScheduleJson         = r.GetString(4),
                LastRunUtc           = UtcText.Parse(StringOrNull(r, 5)),
                LastResult           = StringOrNull(r, 6) ?? "NeverRun",
                LastSuccessUtc       = UtcText.Parse(StringOrNull(r, 7)),
                LastFailureUtc       = UtcText.Parse(StringOrNull(r, 8)),
                LastError            = StringOrNull(r, 9),
                ConsecutiveFailures  = r.GetInt32(10),
                FilesCopied          = r.GetInt32(11),
                LastSkippedUtc       = UtcText.Parse(StringOrNull(r, 12)),
                LastSkipReason       = StringOrNull(r, 13),
                Accounts = Accounts(StringOrNull(r, 14), StringOrNull(r, 15)).Concat(Accounts(StringOrNull(r, 16), StringOrNull(r, 17))).ToList(),
                Runs24h              = r.GetInt32(18),
                Failures24h          = r.GetInt32(19),
            });
        }
        return rows;
    }

    /// <summary>
    /// Pruning can remove the row a later retry would fold into. RecordRunOutcome then falls back
    /// to the task's status.
    /// </summary>
    public void PruneRunHistory(DateTime olderThanUtc)
    {
        // Uses a strict less-than, so a row finished exactly at olderThanUtc is kept.
        using var conn = Database.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM run_history WHERE finished_utc < $cutoff";
        cmd.Parameters.AddWithValue("$cutoff", UtcText.Store(olderThanUtc));
        cmd.ExecuteNonQuery();
    }

    // Yields domain\user when a domain is set, then the bare user name
    private static IEnumerable<string> Accounts(string? username, string? domain)
    {
        // A blank username gives no entries, even when a domain is set.
        if (string.IsNullOrWhiteSpace(username)) yield break;
        // Example: domain CORP and user backup give CORP\backup, and the next line then yields
        // backup as well.
        if (!string.IsNullOrWhiteSpace(domain)) yield return domain + @"\" + username;
        yield return username;
    }

    /// <summary>
    /// Null for SQL NULL. Otherwise the column is read as text with GetString.
    /// </summary>
    internal static string? StringOrNull(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
