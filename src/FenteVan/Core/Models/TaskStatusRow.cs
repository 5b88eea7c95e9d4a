/*
 * Carries one task's dashboard state: its identity and schedule, the status_* columns from its
 * last run, the accounts it uses and counts over its recent run history.
 */
namespace FenteVan.Core.Models;

/// <summary>One task's dashboard status, as GetTaskStatusRows reads it and TaskStatusWriter writes it.</summary>
public class TaskStatusRow
{
    public int          TaskId              { get; set; }
    public string       Name                { get; set; } = "";
    public bool         Enabled             { get; set; }
    public DateTime?    CreatedUtc          { get; set; }
    public string       ScheduleJson        { get; set; } = "";
    public DateTime?    LastRunUtc          { get; set; }
    /// <summary>
    /// This stays "NeverRun" until a run is recorded. The tests read "Success" or "Failed", and a
    /// partial run also shows as "Failed".
    /// </summary>
    public string       LastResult          { get; set; } = "NeverRun";
    public DateTime?    LastSuccessUtc      { get; set; }
    public DateTime?    LastFailureUtc      { get; set; }
    public string?      LastError           { get; set; }
    public int          ConsecutiveFailures { get; set; }
    public int          FilesCopied         { get; set; }
    public DateTime?    LastSkippedUtc      { get; set; }
    public string?      LastSkipReason      { get; set; }
    public List<string> Accounts            { get; set; } = new();
    /// <summary>
    /// Counted from run_history as of the time passed to GetTaskStatusRows. A retry folds into its
    /// failed run's row instead of adding a new row.
    /// </summary>
    public int          Runs24h             { get; set; }
    public int          Failures24h         { get; set; }
}
