namespace FenteVan.Core.Models;

public class LogEntry
{
    public int      Id        { get; set; }
    public int      TaskId    { get; set; }
    public string   RunId     { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public string   Level     { get; set; } = "Info";
    public string   Message   { get; set; } = "";
    /// <summary>Filled by GetLogs from the tasks table; null once the task is gone.</summary>
    public string?  TaskName  { get; set; }
}
