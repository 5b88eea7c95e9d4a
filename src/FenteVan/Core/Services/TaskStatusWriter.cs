using System.Text.Json;
using FenteVan.Core.Data;

namespace FenteVan.Core.Services;

/// <summary>
/// Writes every task's dashboard status (Repository.GetTaskStatusRows) to status.json beside
/// errors.log, replacing the file whole. Like ErrorLogService it never throws into a run.
/// </summary>
public static class TaskStatusWriter
{
    public static string StatusPath => Path.Combine(Database.DataDirectory, "status.json");

    public static void Write(Repository repo)
    {
        var staging = StatusPath + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(repo.GetTaskStatusRows(DateTime.UtcNow),
                new JsonSerializerOptions { WriteIndented = true });
            DataFolderSecurity.EnsureExists(Database.DataDirectory);
            File.WriteAllText(staging, json);
            File.Move(staging, StatusPath, overwrite: true);
        }
        catch
        {
            // A missed status write is made good by the next run's.
            try { File.Delete(staging); } catch { }
        }
    }
}
