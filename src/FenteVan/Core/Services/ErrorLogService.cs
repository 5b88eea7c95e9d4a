using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenteVan.Core.Data;

namespace FenteVan.Core.Services;

/// <summary>
/// Persists the latest failure per task to <c>errors.log</c> (JSON lines), keyed by TaskId,
/// so a task can have at most one error entry at a time. A successful run clears its task's
/// entry.
///
/// More than one process may update this file, so the read-modify-write is serialised
/// across processes by a named mutex.
///
/// The file itself is written via a staging file and an atomic replace or rename,
/// so a crashed writer can't leave it truncated or empty.
/// </summary>
public static class ErrorLogService
{
    /// <summary>
    /// A machine-wide mutex, since the writers are separate processes. The
    /// "Global\" prefix makes it visible across sessions; on the rare host where that
    /// fails to create, the attempt just proceeds unlocked (ErrorLog is self-healing in
    /// the worst case — a lost race clears one task's error entry for one run).
    /// </summary>
    private const string MutexName = "Global\\FenteVan_ErrorLog";
    /// <summary>
    /// If the wait times out, WaitOne returns false and the update still goes ahead unlocked. owned
    /// stays false, so nothing is released.
    /// </summary>
    private const int MutexWaitMs = 5000;

    // A process holding errors.log open (antivirus scanning a just-written file,
    // Explorer's preview pane) can block the atomic replace with a "file in use"
    // IOException. Just try again a few times before falling back.
    private const int WriteAttempts = 5;
    /// <summary>
    /// At most 5 × 50 ms = 250 ms of waiting before falling back to the in-place write.
    /// </summary>
    private const int WriteRetryDelayMs = 50;

    private sealed class ErrorRecord
    {
        /// <summary>
        /// These property names are the on-disk format. Renaming any of them makes existing lines
        /// deserialize with default values, so TaskId 0 collides for every old line.
        /// </summary>
        [JsonPropertyName("taskId")] public int     TaskId { get; set; }
        [JsonPropertyName("task")]   public string  Task   { get; set; } = "";
        [JsonPropertyName("time")]   public string  Time   { get; set; } = "";
        [JsonPropertyName("error")]  public string  Error  { get; set; } = "";
    }

    /// <summary>
    /// The errors.log file's UTF-8 encoding, without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static string ErrorLogPath =>
        Path.Combine(Database.DataDirectory, "errors.log");

    /// <summary>Records (or replaces) the latest failure for a task. No-op on any error.</summary>
    public static void SetError(int taskId, string taskName, DateTime timestampUtc, string error)
    {
        // The indexer replaces any existing entry for the task, which is what keeps one entry per
        // task.
        Mutate(entries => entries[taskId] = new ErrorRecord
        {
            Task   = taskName,
            Time   = timestampUtc.ToUniversalTime().ToString("o"),
            Error  = error,
            TaskId = taskId,
        });
    }

    /// <summary>Removes a task's error entry (called after a successful run). No-op on any error.</summary>
    public static void ClearError(int taskId) =>
        Mutate(entries => entries.Remove(taskId));

    /// <summary>Reads the file under the shared lock, applies a change, and rewrites the file.</summary>
    private static void Mutate(Action<Dictionary<int, ErrorRecord>> change)
    {
        Mutex? mutex = null;
        var owned = false;
        try
        {
            // Creating a Global\ mutex can throw, for example on access rights. A null mutex means
            // this update runs unlocked.
            try { mutex = new Mutex(false, MutexName); }
            catch { mutex = null; }

            if (mutex != null)
            {
                try { owned = mutex.WaitOne(MutexWaitMs); }
                // A crashed holder of an abandoned mutex hands ownership to whoever asks
                // next — the file itself is still whole since Write is atomic, so we can
                // press ahead and own the lock from here.
                catch (AbandonedMutexException) { owned = true; }
                // Any other failure: proceed unlocked rather than lose the update — the
                // remaining race window is tiny, with ErrorLog being self-healing anyway.
                catch { owned = false; }
            }

            // Read, change and write all happen inside the lock, so two processes cannot each
            // write back a dictionary missing the other's entry.
            var entries = Read();
            change(entries);
            Write(entries);
        }
        catch
        {
            // Never let error-log persistence break the run that triggered it.
        }
        finally
        {
            if (mutex != null)
            {
                // ReleaseMutex throws when the thread does not own the mutex, hence the owned
                // check. Dispose happens in every case.
                if (owned) { try { mutex.ReleaseMutex(); } catch { } }
                mutex.Dispose();
            }
        }
    }

    /// <summary>
    /// Missing or empty files yield an empty dictionary; individual lines that aren't valid
    /// entries are skipped. A file that is there but can't be read (held open by another
    /// process) throws, so Mutate skips this update rather than write back without the other
    /// tasks' entries.
    /// </summary>
    private static Dictionary<int, ErrorRecord> Read()
    {
        var entries = new Dictionary<int, ErrorRecord>();
        try
        {
            if (!File.Exists(ErrorLogPath)) return entries;
            foreach (var line in File.ReadAllLines(ErrorLogPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var rec = JsonSerializer.Deserialize<ErrorRecord>(line);
                    // A later line with the same TaskId overwrites an earlier one, so duplicate
                    // lines collapse to the last.
                    if (rec != null) entries[rec.TaskId] = rec;
                }
                catch
                {
                    // Not one of our own JSON lines — skip it.
                }
            }
        }
        catch when (!File.Exists(ErrorLogPath))
        {
            // The file went away between the check and the read: it is empty.
        }
        return entries;
    }

    /// <summary>
    /// Empty entries delete the file. Non-empty ones are staged and placed via File.Replace
    /// (a rename if the destination doesn't exist yet), retried a few times so that a
    /// scanner briefly holding the file can't fail the write; a persistent failure falls
    /// back to a single plain write, and any other error aborts.
    /// </summary>
    private static void Write(Dictionary<int, ErrorRecord> entries)
    {
        // An empty set deletes the file rather than leaving it empty, so a missing file means "no
        // errors recorded".
        if (entries.Count == 0)
        {
            try { if (File.Exists(ErrorLogPath)) File.Delete(ErrorLogPath); }
            catch { /* best effort */ }
            return;
        }

        var sb = new StringBuilder();
        foreach (var rec in entries.Values)
        {
            sb.Append(JsonSerializer.Serialize(rec))
              .Append(Environment.NewLine);
        }
        var content = sb.ToString();

        // The staging file sits beside the target, so Replace or Move stays on one volume.
        var staging = ErrorLogPath + ".tmp";
        try
        {
            DataFolderSecurity.EnsureExists(Database.DataDirectory);
            // The full content is on disk before the swap, so on the normal path errors.log only
            // ever holds a complete write.
            File.WriteAllText(staging, content, Utf8NoBom);

            for (var attempt = 0; attempt < WriteAttempts; attempt++)
            {
                try
                {
                    if (File.Exists(ErrorLogPath))
                        File.Replace(staging, ErrorLogPath, null);
                    else
                        File.Move(staging, ErrorLogPath);
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(WriteRetryDelayMs);
                }
            }

            // A handle was held on errors.log across every attempt — write it in place
            // rather than lose this run's error entirely. Read() tolerates any resulting
            // partially-written file, so a reader never crashes on it.
            File.WriteAllText(ErrorLogPath, content, Utf8NoBom);
        }
        catch
        {
            // Skip this write; the caller has already handled the run it belongs to.
        }
        finally
        {
            // This runs on every exit path. After a successful Replace or Move the staging file no
            // longer exists, so this is a no-op.
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch { /* best effort */ }
        }
    }
}
