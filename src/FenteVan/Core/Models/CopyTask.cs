/*
 * Holds one row of the tasks table as a mutable object that the repository fills and saves and the
 * file operation runs. Schedule and ErrorConfig parse their JSON text afresh on every read.
 * Changing a property on the object they return therefore leaves the task untouched until that
 * whole object is assigned back, which reserializes it. GetFileFilters turns the comma-separated
 * filter text into the pattern list used to pick files.
 */
using System.Text.Json;

namespace FenteVan.Core.Models;

/// <summary>
/// One scheduled copy or move, as stored in the tasks table. Schedule and ErrorConfig are views
/// over their JSON columns: reading one parses the column, setting one rewrites it.
/// </summary>
public class CopyTask
{
    public int          Id                        { get; set; }
    public string       Name                      { get; set; } = "";
    public string       SourcePath                { get; set; } = "";
    public string       DestinationPath           { get; set; } = "";
    public int?         SourceCredentialId        { get; set; }
    public int?         DestinationCredentialId   { get; set; }
    /// <summary>
    /// These are not tasks columns; the repository fills them in when it reads a task, and the
    /// tests read "svc" back after saving only the id.
    /// </summary>
    public string?      SourceCredentialName      { get; set; }
    public string?      DestinationCredentialName { get; set; }
    public FileOperation Operation                { get; set; } = FileOperation.Copy;
    /// <summary>
    /// A new task starts with the serialized default schedule, so Schedule reads valid JSON before
    /// one is ever assigned.
    /// </summary>
    public string       ScheduleJson              { get; set; } = JsonSerializer.Serialize(ScheduleConfig.Default());
    /// <summary>
    /// An empty JSON object deserializes to an ErrorConfig carrying its own defaults.
    /// </summary>
    public string       ErrorConfigJson           { get; set; } = "{}";
    public string?      FileFilter                { get; set; }
    public ConflictRule ConflictRule              { get; set; } = ConflictRule.Skip;
    public bool         OnlyNewFiles              { get; set; } = true;
    public bool         IsEnabled                 { get; set; } = true;
    public DateTime?    LastRun                   { get; set; }
    public RunStatus    LastRunStatus             { get; set; } = RunStatus.Never;
    public int          LastRunFilesCopied        { get; set; }
    public string?      LastRunError              { get; set; }
    public DateTime?    LastSuccessCutoff         { get; set; }
    public int          ConsecutiveFailures       { get; set; }
    public DateTime     CreatedAt                 { get; set; }
    public DateTime     UpdatedAt                 { get; set; }

    public ScheduleConfig Schedule
    {
        // The JSON text "null" deserializes to null and falls back to the default, while malformed
        // text throws from JsonSerializer.
        get => JsonSerializer.Deserialize<ScheduleConfig>(ScheduleJson) ?? ScheduleConfig.Default();
        set => ScheduleJson = JsonSerializer.Serialize(value);
    }

    public ErrorConfig ErrorConfig
    {
        get => JsonSerializer.Deserialize<ErrorConfig>(ErrorConfigJson) ?? new ErrorConfig();
        set => ErrorConfigJson = JsonSerializer.Serialize(value);
    }

    /// <summary>The comma-separated FileFilter as patterns; a blank filter means all files.</summary>
    public string[] GetFileFilters()
    {
        // For example, "*.csv, ,*.txt " splits into three pieces, which are trimmed, and the blank
        // one is dropped, giving { "*.csv", "*.txt" }.
        var patterns = (FileFilter ?? "")
            .Split(',')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();
        // Null, empty or all-blank text gives { "*" }, so an unfiltered task matches every file.
        return patterns.Length > 0 ? patterns : new[] { "*" };
    }
}
