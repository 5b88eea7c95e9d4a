/*
 * Runs FileOperationService.ExecuteAsync against real folders under the TestData root. Each test
 * checks the files left behind together with what the run recorded: the task row, log entries, the
 * status row, the status JSON file and the error log. Folder writes each named file with its own
 * name as its content, which is how the tests tell copies apart. Tasks are built through AddTask
 * and read back through Repo, so a later run sees the cutoff and status the earlier run stored.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using Xunit;

namespace FenteVan.Tests;

public class FileOperationTests : TestData
{
    /// <summary>
    /// sinceOverride supplies a catch-up cutoff that replaces the task's own.
    /// </summary>
    private Task<RunResult> Run(CopyTask task, DateTime? since = null) =>
        new FileOperationService(Repo, new UncConnectionManager()).ExecuteAsync(task, sinceOverride: since);

    /// <summary>
    /// Names are sorted so that assertions do not depend on the order in which the file system
    /// lists them.
    /// </summary>
    private static string[] Names(string dir) =>
        Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray()!;

    [Fact]
    public async Task RunNow_CopiesLogsAndRecordsTheRun()
    {
        var task = AddTask(Folder("in", "a.csv", "b.txt"), Path.Combine(Root, "out"));

        var result = await Run(task);

        Assert.Equal((RunStatus.Success, 2), (result.Status, result.FilesCopied));
        Assert.Equal(new[] { "a.csv", "b.txt" }, Names(task.DestinationPath));
        // A copy leaves the source files where they are.
        Assert.Equal(new[] { "a.csv", "b.txt" }, Names(task.SourcePath));
        var stored = Repo.GetTask(task.Id)!;
        Assert.Equal((RunStatus.Success, 2), (stored.LastRunStatus, stored.LastRunFilesCopied));
        Assert.Contains(Repo.GetLogs(task.Id), l => l.Message == "Copied: a.csv");
        var status = Assert.Single(Repo.GetTaskStatusRows(DateTime.UtcNow));
        // One run adds one run_history row inside the 24-hour window.
        Assert.Equal(("Success", 1), (status.LastResult, status.Runs24h));
        Assert.Contains("\"LastResult\": \"Success\"", File.ReadAllText(TaskStatusWriter.StatusPath));
    }

    [Fact]
    public async Task Move_RemovesTheSources()
    {
        var task = AddTask(Folder("in", "a.csv"), Path.Combine(Root, "out"), t => t.Operation = FileOperation.Move);

        Assert.Equal("Completed. 1 file(s) moved.", (await Run(task)).Summary);
        Assert.Empty(Names(task.SourcePath));
        Assert.Equal("a.csv", File.ReadAllText(Path.Combine(task.DestinationPath, "a.csv")));
    }

    [Fact]
    public async Task ConflictRules_SkipOverwriteAndRename()
    {
        var source = Folder("in", "r.txt");
        async Task<string[]> RunWith(ConflictRule rule)
        {
            // Each rule gets its own destination, pre-seeded with "old", so the three runs never
            // see each other's results.
            var dest = Folder("out-" + rule);
            File.WriteAllText(Path.Combine(dest, "r.txt"), "old");
            await Run(AddTask(source, dest, t => t.ConflictRule = rule));
            return Directory.GetFiles(dest).Select(File.ReadAllText).OrderBy(c => c).ToArray();
        }

        // These are the sorted file contents. Skip keeps "old", Overwrite replaces it with the
        // source's "r.txt", and RenameWithSuffix keeps both.
        Assert.Equal(new[] { "old" }, await RunWith(ConflictRule.Skip));
        Assert.Equal(new[] { "r.txt" }, await RunWith(ConflictRule.Overwrite));
        Assert.Equal(new[] { "old", "r.txt" }, await RunWith(ConflictRule.RenameWithSuffix));
        // The renamed copy is r_ followed by eight digits, an underscore, six digits and the
        // original extension.
        Assert.Matches(@"^r_\d{8}_\d{6}\.txt$", Names(Path.Combine(Root, "out-RenameWithSuffix")).First(n => n != "r.txt"));
    }

    [Fact]
    public async Task Filter_CopiesOnlyMatchingFiles()
    {
        // GetFileFilters trims the space after the comma, so both patterns match and c.log is left
        // out.
        var task = AddTask(Folder("in", "a.csv", "b.txt", "c.log"), Path.Combine(Root, "out"), t => t.FileFilter = "*.csv, *.txt");

        await Run(task);

        Assert.Equal(new[] { "a.csv", "b.txt" }, Names(task.DestinationPath));
    }

    [Fact]
    public async Task OnlyNew_CopiesFilesChangedAfterTheLastSuccess()
    {
        var source = Folder("in", "old.txt");
        // old.txt is dated an hour back, so it falls before the cutoff the first run records.
        File.SetLastWriteTime(Path.Combine(source, "old.txt"), DateTime.Now.AddHours(-1));
        // The rule is Overwrite, not Skip: if old.txt were reconsidered it would be copied again
        // and counted. A count of one therefore shows that the OnlyNewFiles filter excluded it,
        // not a conflict rule.
        var task = AddTask(source, Path.Combine(Root, "out"), t => t.ConflictRule = ConflictRule.Overwrite);
        await Run(task);
        File.WriteAllText(Path.Combine(source, "new.txt"), "n");
        // new.txt is dated a minute ahead, so it is newer than the stored cutoff.
        File.SetLastWriteTime(Path.Combine(source, "new.txt"), DateTime.Now.AddMinutes(1));

        // The task is read back from Repo so that it carries the cutoff the first run saved.
        var second = await Run(Repo.GetTask(task.Id)!);

        Assert.Equal(1, second.FilesCopied);
        Assert.Contains(Repo.GetLogs(task.Id), l => l.Message.StartsWith("OnlyNewFiles filter: 1 file(s)"));
    }

    [Fact]
    public async Task CatchUp_CopiesFilesModifiedSinceTheCutoff()
    {
        var source = Folder("in", "recent.txt", "ancient.txt");
        File.SetLastWriteTime(Path.Combine(source, "ancient.txt"), DateTime.Now.AddDays(-30));
        // OnlyNewFiles is off, so the since window alone does the filtering. ancient.txt, at 30
        // days old, lies outside the 7-day window, and recent.txt lies inside it.
        var task = AddTask(source, Path.Combine(Root, "out"), t => t.OnlyNewFiles = false);

        await Run(task, since: DateTime.Now.AddDays(-7));

        Assert.Equal(new[] { "recent.txt" }, Names(task.DestinationPath));
        Assert.Contains(Repo.GetLogs(task.Id), l => l.Message.StartsWith("Catch-up run filter: 1 file(s)"));
    }

    [Fact]
    public async Task MissingSource_FailsWithItsReasonThenACleanRunClearsErrorsLog()
    {
        var task = AddTask(Path.Combine(Root, "missing"), Path.Combine(Root, "out"));

        var failed = await Run(task);

        Assert.Equal(RunStatus.Failed, failed.Status);
        Assert.StartsWith("Source path does not exist", failed.Summary);
        Assert.Contains("Source path does not exist", File.ReadAllText(ErrorLogService.ErrorLogPath));
        Assert.Contains("\"LastResult\": \"Failed\"", File.ReadAllText(TaskStatusWriter.StatusPath));
        Assert.Equal(RunStatus.Failed, Repo.GetTask(task.Id)!.LastRunStatus);

        // Creating the folder lets the same task succeed, and that clean run removes the error log
        // file.
        Folder("missing", "a.txt");
        Assert.Equal(RunStatus.Success, (await Run(task)).Status);
        Assert.False(File.Exists(ErrorLogService.ErrorLogPath));
    }

    [Fact]
    public async Task PartialRun_CountsItsErrors()
    {
        var task = AddTask(Folder("in", "good.txt", "bad.txt"), Folder("out"), t => t.ConflictRule = ConflictRule.Overwrite);
        // A link into a missing folder where bad.txt should land makes its copy fail every attempt.
        System.Diagnostics.Process.Start("ln", $"-s {Root}/nowhere/x {task.DestinationPath}/bad.txt")!.WaitForExit();

        var result = await Run(task);

        // One of the two files fails, which gives PartialSuccess with one file copied. The status
        // row still reads Failed, and no success cutoff is stored.
        Assert.Equal((RunStatus.PartialSuccess, 1), (result.Status, result.FilesCopied));
        Assert.Equal("Completed with 1 error(s). 1 file(s) succeeded.", result.Summary);
        Assert.Equal("Failed", Repo.GetTaskStatusRows(DateTime.UtcNow).Single().LastResult);
        Assert.Null(Repo.GetTask(task.Id)!.LastSuccessCutoff);
    }

    [Fact]
    public async Task InterruptedCopy_IsRecoveredByTheNextRun()
    {
        // Skip would normally leave an existing destination alone. Here the journal entry makes
        // the next run treat the short file as unfinished and copy it again.
        var task = AddTask(Folder("in", "big.txt"), Folder("out"), t => t.ConflictRule = ConflictRule.Skip);
        var source = Path.Combine(task.SourcePath, "big.txt");
        var dest = Path.Combine(task.DestinationPath, "big.txt");
        // A copy cut off part-way: its journal entry and a short destination file are left behind.
        using (var journal = new CopyJournal(task.Id)) journal.Begin(source, dest);
        // The destination is left shorter than the source's full content.
        File.WriteAllText(dest, "b");

        var result = await Run(task);

        Assert.Equal((RunStatus.Success, 1), (result.Status, result.FilesCopied));
        Assert.Equal("big.txt", File.ReadAllText(dest));
        Assert.Contains(Repo.GetLogs(task.Id), l => l.Level == "Warning" && l.Message.StartsWith("Recovered: big.txt was being copied"));
        // Recovering an entry removes it from the journal.
        Assert.Empty(new CopyJournal(task.Id).Interrupted());
    }

    [Fact]
    public async Task InterruptedMove_IsRedoneOrFoundComplete()
    {
        var task = AddTask(Folder("in", "m.txt"), Folder("out"), t => t.Operation = FileOperation.Move);
        var dest = Path.Combine(task.DestinationPath, "m.txt");
        using (var journal = new CopyJournal(task.Id))
        {
            journal.Begin(Path.Combine(task.SourcePath, "m.txt"), dest);
            // gone.txt has no source file, and the run reads that as a move which had already
            // finished.
            journal.Begin(Path.Combine(task.SourcePath, "gone.txt"), Path.Combine(task.DestinationPath, "gone.txt"));
            // Abandon marks m.txt's copy as one that failed part-way.
            journal.Abandon(dest);
        }

        var result = await Run(task);

        // Only m.txt is copied; gone.txt is logged but not counted.
        Assert.Equal((RunStatus.Success, 1), (result.Status, result.FilesCopied));
        Assert.False(File.Exists(Path.Combine(task.SourcePath, "m.txt")));
        Assert.Equal("m.txt", File.ReadAllText(dest));
        var messages = Repo.GetLogs(task.Id).Select(l => l.Message).ToList();
        Assert.Contains(messages, m => m.StartsWith("Recovered: an earlier copy of m.txt failed part-way"));
        Assert.Contains("Interrupted move of gone.txt had completed; nothing to redo.", messages);
    }

    [Fact]
    public void Retry_FoldsIntoTheFailedRunsHistoryRow()
    {
        var task = AddTask("a", "b");
        var now = DateTime.UtcNow;

        // Every outcome uses the same timestamp, so all of them fall inside the 24-hour window.
        Repo.RecordRunOutcome(task.Id, now, success: false, isRetry: false, filesCopied: 0, error: "x");
        // A failed retry folds into the first failure, leaving one run, one failure and one
        // consecutive failure.
        Repo.RecordRunOutcome(task.Id, now, success: false, isRetry: true, filesCopied: 0, error: "x");
        var row = Repo.GetTaskStatusRows(now).Single();
        Assert.Equal((1, 1, 1), (row.Runs24h, row.Failures24h, row.ConsecutiveFailures));

        // A successful retry turns that same row into a success and resets the failure count to
        // zero.
        Repo.RecordRunOutcome(task.Id, now, success: true, isRetry: true, filesCopied: 3, error: null);
        row = Repo.GetTaskStatusRows(now).Single();
        Assert.Equal((1, 0, 0, "Success"), (row.Runs24h, row.Failures24h, row.ConsecutiveFailures, row.LastResult));

        // A non-retry outcome starts a new row, which brings the count to two.
        Repo.RecordRunOutcome(task.Id, now, success: false, isRetry: false, filesCopied: 0, error: "y");
        Assert.Equal(2, Repo.GetTaskStatusRows(now).Single().Runs24h);
    }
}
