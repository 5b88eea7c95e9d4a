/*
 * Runs the service's Scheduler loop against a per-test database with shortened tick and retry
 * timings. A helper polls the stored task state until a condition holds, then cancels the loop and
 * awaits it. The tests cover interval runs, one task not blocking another, tasks not yet due and
 * disabled tasks, retries with a single alert mail, failure thresholds, log purging and a stop
 * during a copy. The timings are static, so the constructor shortens them and Dispose restores
 * them.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using FenteVan.Service;
using Xunit;

namespace FenteVan.Tests;

/// <summary>The service's scheduler, started and stopped as FenteVanService does, on short timings.</summary>
public class SchedulerTests : TestData
{
    public SchedulerTests()
    {
        // A 500 ms retry unit means RetryDelayMinutes = 1 waits half a second, so the retry test
        // finishes in seconds.
        Scheduler.TickInterval   = TimeSpan.FromMilliseconds(100);
        Scheduler.RetryDelayUnit = TimeSpan.FromMilliseconds(500);
    }

    public override void Dispose()
    {
        // These are statics, so without restoring them any later test in the same process would
        // inherit the short timings and the copy delay that two tests set.
        Scheduler.TickInterval   = TimeSpan.FromSeconds(1);
        Scheduler.RetryDelayUnit = TimeSpan.FromMinutes(1);
        FileOperationService.DelayEachCopyForTests = TimeSpan.Zero;
        base.Dispose();
    }

    /// <summary>Runs the scheduler until until() holds or the time is up, then stops it.</summary>
    private static async Task RunScheduler(Func<bool> until, double seconds = 15)
    {
        using var stopping = new CancellationTokenSource();
        // RunAsync is started but not awaited here, so the polling loop below runs alongside the
        // scheduler.
        var service = new Scheduler().RunAsync(stopping.Token);
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < deadline) await Task.Delay(100);
        // Cancelling the token is the stop. Awaiting the task after it lets the scheduler finish
        // its stop handling before any assertion reads the database.
        stopping.Cancel();
        await service;
    }

    /// <summary>
    /// A new config is built on each read, so tasks never share one mutable schedule instance.
    /// </summary>
    private static ScheduleConfig EverySecond => new() { Type = ScheduleType.EverySeconds, IntervalSeconds = 1 };

    [Fact]
    public async Task IntervalTask_CopiesNewFilesOnItsOwnAndResetsItsFailures()
    {
        var task = AddTask(Folder("in", "a.txt"), Path.Combine(Root, "out"), t => t.Schedule = EverySecond);
        // Two failures are stored first, so the assertion of zero shows that a successful run
        // cleared them.
        Repo.UpdateTaskConsecutiveFailures(task.Id, 2);
        var second = Path.Combine(task.DestinationPath, "b.txt");

        await RunScheduler(() =>
        {
            // b.txt is written only after the first run recorded LastRun. Its copy therefore shows
            // that a later scheduled run picked up a new file.
            if (Repo.GetTask(task.Id)!.LastRun != null && !File.Exists(Path.Combine(task.SourcePath, "b.txt")))
                File.WriteAllText(Path.Combine(task.SourcePath, "b.txt"), "b");
            return File.Exists(second);
        });

        Assert.True(File.Exists(second));
        Assert.Equal(0, Repo.GetTask(task.Id)!.ConsecutiveFailures);
    }

    [Fact]
    public async Task LongRun_DoesNotHoldBackAnotherTasksSchedule()
    {
        // Each copied file waits 300 ms, so the 50 files take about 15 s, far longer than the
        // quick task needs.
        FileOperationService.DelayEachCopyForTests = TimeSpan.FromMilliseconds(300);
        // Tasks are read in name order, so the long one comes first.
        var longRun = AddTask(Folder("long", Enumerable.Range(1, 50).Select(i => $"f{i}.txt").ToArray()), Path.Combine(Root, "out-long"),
            t => { t.Name = "a-long"; t.Schedule = EverySecond; });
        var quick = AddTask(Folder("quick"), Path.Combine(Root, "out-quick"), t => { t.Name = "b-quick"; t.Schedule = EverySecond; });

        // The wait ends as soon as the quick task has a LastRun.
        await RunScheduler(() => Repo.GetTask(quick.Id)!.LastRun != null);

        // The quick task ran while the long copy was under way, which the stop then cut short.
        Assert.NotNull(Repo.GetTask(quick.Id)!.LastRun);
        // The long run was cancelled by the stop before it completed, and it left no LastRun.
        Assert.Null(Repo.GetTask(longRun.Id)!.LastRun);
    }

    [Fact]
    public async Task DailyTaskBeforeItsTimeAndDisabledTask_DoNotRun()
    {
        // The slot is two hours ahead, so it cannot come due during the 2.5 s run.
        var at = DateTime.Now.AddHours(2);
        var daily = AddTask(Folder("in", "a.txt"), Path.Combine(Root, "out1"),
            t => t.Schedule = new ScheduleConfig { Type = ScheduleType.DailyAt, Hour = at.Hour, Minute = at.Minute });
        var disabled = AddTask(daily.SourcePath, Path.Combine(Root, "out2"), t => { t.Schedule = EverySecond; t.IsEnabled = false; });

        // The condition never holds, so the scheduler runs for the full 2.5 s, about 25 ticks at
        // 100 ms.
        await RunScheduler(() => false, seconds: 2.5);

        Assert.Null(Repo.GetTask(daily.Id)!.LastRun);
        Assert.Null(Repo.GetTask(disabled.Id)!.LastRun);
    }

    [Fact]
    public async Task FailingTask_IsRetriedUntilMaxRetriesAndAlertsOnce()
    {
        using var smtp = StartSmtp();
        // The slot is one minute in the past, and the source folder does not exist, so every
        // attempt fails.
        var slot = DateTime.Now.AddMinutes(-1);
        var task = AddTask(Path.Combine(Root, "missing"), Path.Combine(Root, "out"), t =>
        {
            t.Schedule    = new ScheduleConfig { Type = ScheduleType.DailyAt, Hour = slot.Hour, Minute = slot.Minute };
            t.ErrorConfig = new ErrorConfig { EnableRetry = true, RetryDelayMinutes = 1, MaxRetries = 3, SendAlertEmail = true };
        });
        // Last run two days ago, so today's slot is due at once.
        Repo.UpdateTaskRunResult(task.Id, DateTime.UtcNow.AddDays(-2), RunStatus.Success, 0, null);

        // The first run lasts until the alert mail arrives, which the subject shows happens at the
        // third failure.
        await RunScheduler(() => smtp.ReceivedEmailCount > 0);
        // A second 1.5 s run, three retry units, shows that no further retry or mail follows once
        // MaxRetries is reached.
        await RunScheduler(() => false, seconds: 1.5);

        Assert.Equal(3, Repo.GetTask(task.Id)!.ConsecutiveFailures);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Contains("has failed 3 time(s)", mail.Headers["Subject"]);
        // The retries fold into the first failure's history row.
        var status = Repo.GetTaskStatusRows(DateTime.UtcNow).Single();
        // The task failed three times yet shows one run and one failure in the last 24 hours,
        // because the retries share the first failure's row.
        Assert.Equal((1, 1, 1), (status.Runs24h, status.Failures24h, status.ConsecutiveFailures));
    }

    [Fact]
    public async Task FailureThreshold_DecidesWhetherAPartialRunFails()
    {
        var source = Folder("in", "good.txt", "bad.txt");
        CopyTask Partial(FailureThreshold threshold)
        {
            var dest = Folder("out-" + threshold);
            // A symbolic link in the destination points at a path that does not exist, so
            // overwriting bad.txt fails while good.txt copies. Using the ln command ties this test
            // to a Unix-like host.
            System.Diagnostics.Process.Start("ln", $"-s {Root}/nowhere/x {dest}/bad.txt")!.WaitForExit();
            return AddTask(source, dest, t =>
            {
                t.Schedule     = EverySecond;
                t.ConflictRule = ConflictRule.Overwrite;
                t.ErrorConfig  = new ErrorConfig { FailureThreshold = threshold };
            });
        }
        // With AnyFailed, the one failed file counts the run as a failure even though its status
        // stays PartialSuccess. With AllFilesFailed, the one good file keeps it from counting.
        var any = Partial(FailureThreshold.AnyFailed);
        var all = Partial(FailureThreshold.AllFilesFailed);

        // Both tasks must record a run; up to 30 s is allowed.
        await RunScheduler(() => Repo.GetAllTasks().All(t => t.LastRun != null), seconds: 30);

        Assert.Equal(RunStatus.PartialSuccess, Repo.GetTask(any.Id)!.LastRunStatus);
        Assert.Equal(1, Repo.GetTask(any.Id)!.ConsecutiveFailures);
        Assert.Equal(0, Repo.GetTask(all.Id)!.ConsecutiveFailures);
    }

    [Fact]
    public async Task Housekeeping_PurgesLogsOlderThanTheRetention()
    {
        // The disabled task only owns the log entries; it never runs.
        var task = AddTask("a", "b", t => t.IsEnabled = false);
        Repo.SetSetting("log_retention_days", "30");
        // The entry 31 days old is past the 30-day retention and the one 29 days old is within it,
        // so exactly one should survive housekeeping.
        Repo.AddLogEntry(new LogEntry { TaskId = task.Id, RunId = "old00000", Timestamp = DateTime.UtcNow.AddDays(-31), Message = "old" });
        Repo.AddLogEntry(new LogEntry { TaskId = task.Id, RunId = "new00000", Timestamp = DateTime.UtcNow.AddDays(-29), Message = "new" });

        await RunScheduler(() => Repo.GetLogs().Count == 1, seconds: 3);

        Assert.Equal("new", Assert.Single(Repo.GetLogs()).Message);
    }

    [Fact]
    public async Task Stop_CancelsTheCopyAndRecordsAServiceStoppingSkip()
    {
        FileOperationService.DelayEachCopyForTests = TimeSpan.FromMilliseconds(300);
        // Twenty files at 300 ms each take about 6 s, so stopping at the first copied file lands
        // mid-copy.
        var task = AddTask(Folder("in", Enumerable.Range(1, 20).Select(i => $"f{i}.txt").ToArray()), Path.Combine(Root, "out"),
            t => t.Schedule = EverySecond);

        await RunScheduler(() => Directory.Exists(task.DestinationPath) && Directory.GetFiles(task.DestinationPath).Length > 0);

        var status = Repo.GetTaskStatusRows(DateTime.UtcNow).Single();
        Assert.Equal("ServiceStopping", status.LastSkipReason);
        Assert.Null(Repo.GetTask(task.Id)!.LastRun);
        Assert.Contains(Repo.GetLogs(task.Id), l => l.Level == "Warning" && l.Message.StartsWith("Stopped because the service is stopping"));
        // Between 1 and 19 files shows the copy had started and was cut short before the
        // twentieth.
        Assert.InRange(Directory.GetFiles(task.DestinationPath).Length, 1, 19);
    }
}
