using System.Text.Json;
using FenteVan.Core.Data;

namespace FenteVan.Core.Services;

/// <summary>
/// A task's record of the copies under way, kept in the data folder so that it survives a crash.
/// Begin lists a file before its copy, End removes it after, and Abandon keeps it listed with the
/// mark of a failed copy. Each change rewrites the journal file whole; an empty journal has none.
/// </summary>
public sealed class CopyJournal : IDisposable
{
    private sealed class Entry
    {
        public string Source      { get; set; } = "";
        public string Destination { get; set; } = "";
        public bool   Failed      { get; set; }
    }

    private readonly string _path;
    // Keyed by destination, the path End and Abandon name.
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Entry> _atOpen;

    public CopyJournal(int taskId)
    {
        _path = Path.Combine(Database.DataDirectory, "journal", $"task-{taskId}.json");
        if (File.Exists(_path))
            foreach (var e in JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? new())
                _entries[e.Destination] = e;
        _atOpen = _entries.Values.Select(e => new Entry { Source = e.Source, Destination = e.Destination, Failed = e.Failed }).ToList();
    }

    /// <summary>What was listed when the journal was opened: copies cut off part-way, or failed.</summary>
    public IEnumerable<(string Source, string Destination, bool EarlierCopyFailed)> Interrupted() =>
        _atOpen.Select(e => (e.Source, e.Destination, e.Failed));

    public void Begin(string source, string destination)
    {
        _entries[destination] = new Entry { Source = source, Destination = destination };
        Save();
    }

    public void End(string destination)
    {
        if (_entries.Remove(destination)) Save();
    }

    public void Abandon(string destination)
    {
        if (!_entries.TryGetValue(destination, out var e)) return;
        e.Failed = true;
        Save();
    }

    private void Save()
    {
        if (_entries.Count == 0)
        {
            File.Delete(_path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Staged and moved into place, so a crash mid-write leaves the previous journal whole.
        var staging = _path + ".tmp";
        File.WriteAllText(staging, JsonSerializer.Serialize(_entries.Values.ToList()));
        File.Move(staging, _path, overwrite: true);
    }

    /// <summary>Every change is already on disk; nothing is held open.</summary>
    public void Dispose() { }
}
