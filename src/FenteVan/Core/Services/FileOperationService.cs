using FenteVan.Core.Data;
using FenteVan.Core.Models;

namespace FenteVan.Core.Services;

/// <summary>
/// Executes a single copy task: connects to UNCs, enumerates source files,
/// applies conflict rules, logs results, and updates task state in the database.
/// </summary>
public class FileOperationService
{
    private readonly Repository _repo;
    private readonly UncConnectionManager _uncManager;

    /// <summary>
    /// With 3 attempts and 5 s between them, a file that fails every time costs about 10 s of
    /// waiting before its error counts.
    /// </summary>
    private const int RetryAttempts = 3;
    private const int RetryDelayMs  = 5000;

    /// <summary>
    /// Tests may set this to a non-zero value to simulate a slow transfer.
    /// </summary>
    internal static TimeSpan DelayEachCopyForTests { get; set; } = TimeSpan.Zero;

    public FileOperationService(Repository repo, UncConnectionManager uncManager)
    {
        _repo        = repo;
        _uncManager  = uncManager;
    }

    /// <summary>
    /// Execute a copy task. Optionally accepts a progress callback triggered by the scheduler engine.
    /// <paramref name="sinceOverride"/> is a one-off modification-time cutoff for a catch-up run,
    /// used instead of the task's LastSuccessCutoff; null for a normal run.
    /// <paramref name="isRetry"/> marks a run as one of the quick retries, passed on to
    /// RecordRunOutcome.
    /// </summary>
    public async Task<RunResult> ExecuteAsync(
        CopyTask task,
        CancellationToken ct = default,
        IProgress<string>? progress = null,
        DateTime? sinceOverride = null,
        bool isRetry = false)
    {
        // Every log entry of this run carries this id, which is how one run's entries are grouped.
        var runId     = Guid.NewGuid().ToString("N");
        var startTime = DateTime.UtcNow;
        var logs      = new List<LogEntry>();
        var filesCopied = 0;
        var errors      = 0;
        var opVerb      = task.Operation == FileOperation.Move ? "Moving" : "Copying";

        progress?.Report($"Running '{task.Name}'...");

        void Log(string level, string message) =>
            logs.Add(new LogEntry
            {
                TaskId    = task.Id,
                RunId     = runId,
                Timestamp = DateTime.UtcNow,
                Level     = level,
                Message   = message,
            });

        Log("Info", $"Task '{task.Name}' started. Operation={task.Operation}, OnlyNewFiles={task.OnlyNewFiles}");

        var sourceCredential = task.SourceCredentialId.HasValue
            ? _repo.GetCredential(task.SourceCredentialId.Value) : null;
        var destCredential = task.DestinationCredentialId.HasValue
            ? _repo.GetCredential(task.DestinationCredentialId.Value) : null;

        try
        {
            // Both connections stay open for the whole run, including the recovery pass and the
            // copy loop, and are disposed on every exit from this try.
            using var _src = _uncManager.Connect(task.SourcePath,      sourceCredential);
            using var _dst = _uncManager.Connect(task.DestinationPath, destCredential);

            ct.ThrowIfCancellationRequested();

            // Explicit existence + access probe first — enumeration errors below are only
            // logged as warnings, so a missing or denied source would otherwise look like
            // a successful run that found nothing to copy.
            var probeError = ProbeDirectory(task.SourcePath);
            if (probeError != null)
            {
                Log("Error", probeError);
                Finalise(task, startTime, RunStatus.Failed, 0, probeError, logs, isRetry);
                return new RunResult(RunStatus.Failed, 0, probeError);
            }

            // Ensure the destination folder exists once per run, up front — doing this
            // lazily inside each file's loop iteration would throw (and count an "Error")
            // for every single file. Also surfaces access-denied on the destination path
            // early, in the run's own log/status rather than as N buried per-file copy errors.
            try
            {
                Directory.CreateDirectory(task.DestinationPath);
            }
            catch (Exception ex)
            {
                var destError = $"Cannot create/access destination path '{task.DestinationPath}': {ex.Message}";
                Log("Error", destError);
                Finalise(task, startTime, RunStatus.Failed, 0, destError, logs, isRetry);
                return new RunResult(RunStatus.Failed, 0, destError);
            }

            // The journal holds an entry only between a file's Begin and End, so anything
            // still listed when it's opened shows a copy or move that was cut off part-way
            // (a service restart, a power cut or a crash), or one whose earlier attempt failed.
            // Such a destination file may be incomplete and is copied again below.
            using var journal = new CopyJournal(task.Id);

            // Sources handled by the recovery pass below, so the enumeration that follows
            // doesn't process the same file a second time.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Recovery runs before enumeration so that its sources are already in handled when
            // candidates are filtered.
            foreach (var (interruptedSource, interruptedDestination, earlierCopyFailed) in journal.Interrupted())
            {
                ct.ThrowIfCancellationRequested();
                // A source is added even when its recovery fails or is skipped, so the main loop
                // never retries it in the same run.
                handled.Add(interruptedSource);

                var name = Path.GetFileName(interruptedDestination);

                if (!File.Exists(interruptedSource))
                {
                    // A move deletes its source only after the copy has succeeded, so a
                    // missing source means the move had already completed.
                    journal.End(interruptedDestination);
                    if (task.Operation == FileOperation.Move)
                    {
                        Log("Info", $"Interrupted move of {name} had completed; nothing to redo.");
                    }
                    else if (!earlierCopyFailed || File.Exists(interruptedDestination))
                    {
                        errors++;
                        Log("Error",
                            $"{interruptedDestination} may be incomplete: " +
                            (earlierCopyFailed
                                ? "an earlier copy of it failed part-way"
                                : "it was being copied when FenteVan stopped unexpectedly") +
                            $", and its source {interruptedSource} no longer exists. " +
                            $"Check that file.");
                    }
                    continue;
                }

                try
                {
                    // Re-recorded before retrying, so a crash during recovery leaves the file
                    // listed again for the next run.
                    journal.Begin(interruptedSource, interruptedDestination);
                    await RetryAsync(() =>
                    {
                        // Recovery always copies, even for Move. The source is deleted only after
                        // the size check, so it survives until a same-size destination exists.
                        CopyFile(interruptedSource, interruptedDestination);
                        var srcInfo = new FileInfo(interruptedSource);
                        var dstInfo = new FileInfo(interruptedDestination);
                        // Only lengths are compared. A matching size does not prove matching
                        // content.
                        if (dstInfo.Length != srcInfo.Length)
                        {
                            throw new IOException(
                                $"{interruptedDestination} is not the same size as its source after copying.");
                        }
                        if (task.Operation == FileOperation.Move)
                        {
                            // The delete is inside the retried lambda, so if it fails, the next
                            // attempt copies the file again over the destination.
                            File.Delete(interruptedSource);
                        }
                        return Task.CompletedTask;
                    }, ct);
                    journal.End(interruptedDestination);
                    filesCopied++;
                    var verb = task.Operation == FileOperation.Move ? "moved" : "copied";
                    Log("Warning", earlierCopyFailed
                        ? $"Recovered: an earlier copy of {name} failed part-way, so it may have " +
                          $"been incomplete. It has been {verb} again."
                        : $"Recovered: {name} was being {verb} when FenteVan stopped unexpectedly " +
                          $"(e.g. a restart or power cut), so it may have been incomplete. " +
                          $"It has been {verb} again.");
                }
                catch (OperationCanceledException)
                {
                    journal.Abandon(interruptedDestination);
                    throw;
                }
                catch (Exception ex)
                {
                    journal.Abandon(interruptedDestination);
                    errors++;
                    Log("Error", $"Could not recover {interruptedDestination}, which may be incomplete: {ex.Message}");
                }
            }

            var filters = task.GetFileFilters();

            // A catch-up run uses its own modification-time cutoff; otherwise OnlyNewFiles
            // uses the cutoff recorded at the last successful run, if there is one.
            var candidates = EnumerateFiles(task.SourcePath, filters, Log)
                .Where(f => !handled.Contains(f))
                .ToList();
            // sinceOverride wins even when OnlyNewFiles is off. LastSuccessCutoff is converted to
            // local time because GetLastWriteTime returns local time.
            var cutoff = sinceOverride
                ?? (task.OnlyNewFiles && task.LastSuccessCutoff != null
                    ? task.LastSuccessCutoff.Value.ToLocalTime()
                    : null);
            if (cutoff != null)
            {
                candidates = candidates
                    .Where(f =>
                    {
                        // The comparison is strict, so a file stamped exactly at the cutoff is
                        // excluded. An unreadable timestamp keeps the file, erring towards
                        // copying.
                        try { return File.GetLastWriteTime(f) > cutoff.Value; }
                        catch { return true; }
                    })
                    .ToList();
                var modeLabel = sinceOverride != null ? "Catch-up run" : "OnlyNewFiles";
                Log("Info", $"{modeLabel} filter: {candidates.Count} file(s) to process (modified after {cutoff.Value:G})");
            }
            else
            {
                Log("Info", $"{candidates.Count} file(s) to process");
            }

            // Initial 0-state progress report
            progress?.Report($"'{task.Name}': {candidates.Count} file(s) to process");

            foreach (var srcFile in candidates)
            {
                ct.ThrowIfCancellationRequested();
                var name      = Path.GetFileName(srcFile);
                // Only the file name is kept, so every file lands directly in DestinationPath.
                var dstFile   = Path.Combine(task.DestinationPath, name);

                try
                {
                    // A null result means the file was skipped, and it counts as neither copied
                    // nor an error. With Rename this is a new path.
                    dstFile = ResolveDestination(srcFile, dstFile, task.ConflictRule, Log);
                    if (dstFile == null) continue; // skipped

                    // Begin comes after conflict resolution, so the journal records the renamed
                    // destination when Rename applies.
                    journal.Begin(srcFile, dstFile);
                    try
                    {
                        await RetryAsync(() =>
                        {
                            if (task.Operation == FileOperation.Move)
                                MoveFile(srcFile, dstFile);
                            else
                                CopyFile(srcFile, dstFile);
                            return Task.CompletedTask;
                        }, ct);
                    }
                    catch
                    {
                        // Abandon covers cancellation too. The rethrow lets the handlers below
                        // count the error or stop the run.
                        journal.Abandon(dstFile);
                        throw;
                    }
                    journal.End(dstFile);
                    filesCopied++;
                    progress?.Report($"'{task.Name}': {opVerb} {name} ({filesCopied}/{candidates.Count})");
                    Log("Info", $"{(task.Operation == FileOperation.Move ? "Moved" : "Copied")}: {name}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must end the whole run, not be counted as one file's error.
                    throw;
                }
                catch (Exception ex)
                {
                    errors++;
                    progress?.Report($"'{task.Name}': Error — {name}: {ex.Message}");
                    Log("Error", $"Failed to process '{name}': {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log("Warning", $"Stopped because the service is stopping, after {filesCopied} file(s); the rest are copied by the next run.");
            // cancelled: true — the run was aborted, not failed. Leaves the task's run
            // result and error entry untouched and records a skip ("ServiceStopping")
            // instead of a run outcome.
            Finalise(task, startTime, RunStatus.Failed, filesCopied, "Cancelled", logs, isRetry, cancelled: true);
            return new RunResult(RunStatus.Failed, filesCopied, "Stopped because the service is stopping.", Cancelled: true);
        }
        catch (OperationCanceledException)
        {
            Log("Warning", "Task cancelled.");
            Finalise(task, startTime, RunStatus.Failed, filesCopied, "Cancelled", logs, isRetry);
            return new RunResult(RunStatus.Failed, filesCopied, "Cancelled");
        }
        catch (Exception ex)
        {
            Log("Error", $"Unexpected error: {ex.Message}");
            Finalise(task, startTime, RunStatus.Failed, filesCopied, ex.Message, logs, isRetry);
            return new RunResult(RunStatus.Failed, filesCopied, ex.Message);
        }

        // With 0 errors the run is a Success, even when no files were copied. With 2 errors and 5
        // copied it is a PartialSuccess. With 3 errors and 0 copied it is Failed.
        var status = errors == 0 ? RunStatus.Success
                   : filesCopied > 0 ? RunStatus.PartialSuccess
                   : RunStatus.Failed;

        var summary = errors > 0
            ? $"Completed with {errors} error(s). {filesCopied} file(s) succeeded."
            : $"Completed. {filesCopied} file(s) {(task.Operation == FileOperation.Move ? "moved" : "copied")}.";

        Log("Info", summary);
        // Any error, including in a PartialSuccess, passes a non-null error, which sets the task's
        // error entry. Only a clean run clears it.
        Finalise(task, startTime, status, filesCopied, errors > 0 ? $"{errors} error(s) — see log for details" : null, logs, isRetry);
        return new RunResult(status, filesCopied, summary);
    }

    /// <summary>
    /// Touches the exact path the run is about to enumerate and returns null when it
    /// resolves to a readable directory, or a specific reason when it doesn't exist,
    /// is denied, or otherwise can't be reached.
    /// </summary>
    private static string? ProbeDirectory(string path)
    {
        try
        {
            // A path that names a file rather than a folder throws IOException and is reported by
            // that branch.
            Directory.GetFileSystemEntries(path);
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return $"Source path does not exist: {path}";
        }
        catch (UnauthorizedAccessException)
        {
            return $"Access denied to source path '{path}' — check that the credential has read permission on this folder.";
        }
        catch (IOException ex)
        {
            return $"Cannot access source path '{path}': {ex.Message}";
        }
    }

    private static List<string> EnumerateFiles(string sourcePath, string[] filters, Action<string, string> log)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var all  = new List<string>();

        // Each filter is enumerated separately. A failing filter only logs a warning, and a file
        // matching several filters is added once.
        foreach (var filter in filters)
        {
            try
            {
                // This overload lists the top directory only, so subfolders are never copied.
                foreach (var f in Directory.EnumerateFiles(sourcePath, filter.Trim()))
                {
                    if (seen.Add(f)) all.Add(f);
                }
            }
            catch (Exception ex)
            {
                log("Warning", $"Error enumerating files with filter '{filter}': {ex.Message}");
            }
        }

        return all;
    }

    private static string? ResolveDestination(string srcFile, string dstFile, ConflictRule rule, Action<string, string> log)
    {
        if (!File.Exists(dstFile)) return dstFile;

        switch (rule)
        {
            case ConflictRule.Skip:
                log("Info", $"Skipping (already exists): {Path.GetFileName(dstFile)}");
                return null;

            case ConflictRule.Overwrite:
                return dstFile;

            case ConflictRule.RenameWithSuffix:
                return BuildRenamedPath(dstFile);

            // Any unrecognised rule behaves like Overwrite.
            default:
                return dstFile;
        }
    }

    private static string BuildRenamedPath(string dstFile)
    {
        var dir      = Path.GetDirectoryName(dstFile)!;
        var stem     = Path.GetFileNameWithoutExtension(dstFile);
        var ext      = Path.GetExtension(dstFile);
        // The timestamp is local time with one-second resolution. report.txt becomes
        // report_<yyyyMMdd_HHmmss>.txt, then report_<same>_1.txt, _2 and so on on collision.
        var ts       = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var candidate = Path.Combine(dir, $"{stem}_{ts}{ext}");

        // Guard against the rare case of two renames in the same second
        var i = 1;
        while (File.Exists(candidate))
            candidate = Path.Combine(dir, $"{stem}_{ts}_{i++}{ext}");

        return candidate;
    }

    private static void CopyFile(string src, string dst)
    {
        if (DelayEachCopyForTests > TimeSpan.Zero)
            Thread.Sleep(DelayEachCopyForTests); // test-only, zero in production
        // overwrite: true is required, because Overwrite, Rename-free recovery and retries all
        // target files that may already exist.
        File.Copy(src, dst, overwrite: true);
        // Preserve source timestamps so future "OnlyNewFiles" comparisons stay accurate
        var srcInfo = new FileInfo(src);
        // If setting a timestamp throws, RetryAsync re-runs the whole copy.
        File.SetCreationTime(dst, srcInfo.CreationTime);
        File.SetLastWriteTime(dst, srcInfo.LastWriteTime);
    }

    private static void MoveFile(string src, string dst)
    {
        File.Move(src, dst, overwrite: true);
    }

    private static async Task RetryAsync(Func<Task> operation, CancellationToken ct)
    {
        Exception? last = null;
        for (int i = 0; i < RetryAttempts; i++)
        {
            try
            {
                await operation();
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                if (i < RetryAttempts - 1)
                    await Task.Delay(RetryDelayMs, ct);
            }
        }
        // last is non-null here because RetryAttempts is positive and every failed attempt assigns
        // it.
        throw last!;
    }

    private void Finalise(
        CopyTask task,
        DateTime startTime,
        RunStatus status,
        int filesCopied,
        string? error,
        List<LogEntry> logs,
        bool isRetry,
        bool cancelled = false)
    {
        // Best-effort persistence: a database-lock/busy exception here must never
        // escape ExecuteAsync's already-determined RunResult and break its caller.
        try
        {
            // A cancelled run isn't a real run for last-run/last-error purposes —
            // the task's stored run result stays as it was before this run began.
            if (!cancelled)
                _repo.UpdateTaskRunResult(task.Id, startTime, status, filesCopied, error);
            // Logs are still saved for a cancelled run, even though its run result is not.
            _repo.AddLogEntries(logs);
        }
        catch
        {
        }
        // A cancelled (service-stopping) run leaves the previous error entry alone, so a
        // service restart mid-run neither clears a real error nor overwrites it with
        // "Cancelled".
        if (!cancelled)
        {
            // ErrorLogService swallows its own failures, so it needs no guard. It runs even when
            // the database update above failed.
            if (error == null) ErrorLogService.ClearError(task.Id);
            else ErrorLogService.SetError(task.Id, task.Name, DateTime.UtcNow, error);
        }

        try
        {
            if (cancelled)
                _repo.RecordSkip(task.Id, DateTime.UtcNow, nameof(SkipReason.ServiceStopping));
            else
                _repo.RecordRunOutcome(task.Id, DateTime.UtcNow,
                    success: status == RunStatus.Success && error == null,
                    isRetry: isRetry,
                    filesCopied: filesCopied,
                    error:   error);
        }
        catch
        {
        }
        TaskStatusWriter.Write(_repo);
    }
}
