using FenteVan.Core.Data;
using FenteVan.Core.Models;
using FenteVan.Core.Services;

namespace FenteVan.Service;

/// <summary>
/// Runs each enabled task when its schedule is due, one run of a task at a time, retries a failed
/// task after its delay, alerts at MaxRetries consecutive failures, and keeps logs and history
/// trimmed. The task list is read again whenever the UI changes it (the config version).
/// Each run goes on in the thread pool, apart from the loop, so a long copy holds back no other
/// task. All bookkeeping happens on the loop; a run only reports back through its result.
/// </summary>
public sealed class Scheduler
{
    internal static TimeSpan TickInterval         = TimeSpan.FromSeconds(1);
    /// <summary>ErrorConfig.RetryDelayMinutes counts in these; tests shorten it.</summary>
    internal static TimeSpan RetryDelayUnit       = TimeSpan.FromMinutes(1);
    internal static TimeSpan HousekeepingInterval = TimeSpan.FromHours(1);

    private readonly Repository _repo = new();
    private readonly Dictionary<int, DateTime?>      _due     = new();
    private readonly Dictionary<int, DateTime>       _retryAt = new();
    /// <summary>Each run yields the time of its retry, or null when none is owed.</summary>
    private readonly Dictionary<int, Task<DateTime?>> _running = new();
    private List<CopyTask> _tasks = new();
    private int _configVersion = -1;
    private DateTime _nextHousekeeping = DateTime.MinValue;

    /// <summary>Runs until ct is cancelled, then waits for the runs under way to stop.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var unc = new UncConnectionManager();
        var engine = new FileOperationService(_repo, unc);
        while (!ct.IsCancellationRequested)
        {
            try { Tick(engine, ct); }
            catch { /* the database may be busy or locked; the next tick tries again */ }
            try { await Task.Delay(TickInterval, ct); }
            catch (OperationCanceledException) { }
        }
        await Task.WhenAll(_running.Values);
    }

    private void Tick(FileOperationService engine, CancellationToken ct)
    {
        var now = DateTime.Now;
        if (now >= _nextHousekeeping)
        {
            var days = int.TryParse(_repo.GetSetting("log_retention_days"), out var d) ? d : 90;
            _repo.PurgeOldLogs(days);
            _repo.PruneRunHistory(DateTime.UtcNow.AddDays(-days));
            _nextHousekeeping = now + HousekeepingInterval;
        }

        var version = _repo.GetConfigVersion();
        if (version != _configVersion)
        {
            _configVersion = version;
            _tasks = _repo.GetAllTasks();
            _due.Clear();
        }

        foreach (var finished in _running.Where(r => r.Value.IsCompleted).ToList())
        {
            _running.Remove(finished.Key);
            _retryAt.Remove(finished.Key);
            if (finished.Value.Status == TaskStatus.RanToCompletion && finished.Value.Result is { } retryAt)
                _retryAt[finished.Key] = retryAt;
            _due.Remove(finished.Key);
            _tasks = _tasks.Select(t => t.Id == finished.Key ? _repo.GetTask(t.Id) ?? t : t).ToList();
        }

        foreach (var task in _tasks.Where(t => t.IsEnabled && !_running.ContainsKey(t.Id)))
        {
            if (!_due.ContainsKey(task.Id))
                _due[task.Id] = task.Schedule.ComputeNextRun(task.LastRun?.ToLocalTime());
            var isRetry = _retryAt.TryGetValue(task.Id, out var retryAt) && retryAt <= now;
            if (isRetry || _due[task.Id] <= now)
                _running[task.Id] = Task.Run(() => RunAsync(engine, task.Id, isRetry, ct));
        }
    }

    private async Task<DateTime?> RunAsync(FileOperationService engine, int taskId, bool isRetry, CancellationToken ct)
    {
        var task = _repo.GetTask(taskId);
        if (task == null) return null;
        var result = await engine.ExecuteAsync(task, ct, isRetry: isRetry);
        if (result.Cancelled) return null;

        var config = task.ErrorConfig;
        var failed = config.FailureThreshold == FailureThreshold.AnyFailed
            ? result.Status != RunStatus.Success
            : result.Status == RunStatus.Failed;
        if (!failed)
        {
            if (task.ConsecutiveFailures != 0) _repo.UpdateTaskConsecutiveFailures(task.Id, 0);
            return null;
        }

        task.ConsecutiveFailures++;
        _repo.UpdateTaskConsecutiveFailures(task.Id, task.ConsecutiveFailures);
        if (config.SendAlertEmail && task.ConsecutiveFailures == config.MaxRetries)
        {
            try { await new EmailAlertService(_repo).SendTaskFailureAlertAsync(task, result.Summary, ct); }
            catch (Exception ex)
            {
                _repo.AddLogEntry(new LogEntry
                {
                    TaskId    = task.Id,
                    RunId     = Guid.NewGuid().ToString("N"),
                    Timestamp = DateTime.UtcNow,
                    Level     = "Error",
                    Message   = $"Could not send the failure alert e-mail: {ex.Message}",
                });
            }
        }
        return config.EnableRetry && task.ConsecutiveFailures < config.MaxRetries
            ? DateTime.Now + TimeSpan.FromTicks(RetryDelayUnit.Ticks * config.RetryDelayMinutes)
            : null;
    }
}
