using FenteVan.Core.Models;
using static FenteVan.Core.Services.CommandRunner;

namespace FenteVan.Core.Services;

/// <summary>
/// Opens Windows network sessions to UNC shares as a stored credential, through the `net use`
/// command. Sessions are counted per share, so a source and destination on one share share one
/// session; disposing the manager closes whatever it still holds.
/// </summary>
public sealed class UncConnectionManager : IDisposable
{
    private readonly Dictionary<string, int> _open = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A session to the share of path as the credential's user, closed again when the result is
    /// disposed. A local path, or no credential, opens nothing. Throws IOException with net's own
    /// message (which carries the Windows error number) when the session can't be opened.
    /// </summary>
    public IDisposable Connect(string path, Credential? credential)
    {
        var share = ExtractServerShare(path);
        if (share == null || credential == null) return new Session(null);

        lock (_open)
        {
            if (!_open.TryGetValue(share, out var count))
            {
                var password = CredentialService.GetPassword(credential);
                var (code, output) = Net($"use {Quote(share)} {Quote(password)} {Quote("/user:" + credential.FullUsername)} /persistent:no");
                if (code != 0)
                    throw new IOException($"Could not connect to {share} as {credential.FullUsername}: {output}");
            }
            _open[share] = count + 1;
        }
        return new Session(() => Release(share));
    }

    private void Release(string share)
    {
        lock (_open)
        {
            if (!_open.TryGetValue(share, out var count)) return;
            if (count > 1) { _open[share] = count - 1; return; }
            _open.Remove(share);
            Net($"use {Quote(share)} /delete /y");
        }
    }

    public void Dispose()
    {
        lock (_open)
            foreach (var share in _open.Keys.ToList())
            {
                _open[share] = 1;
                Release(share);
            }
    }

    /// <summary>
    /// Connects and probes the folder. Null when it can be read, otherwise the error text, which
    /// carries the Windows error number (TaskEditForm looks for 1219).
    /// </summary>
    public static string? TestConnection(string path, Credential? credential)
    {
        try
        {
            using var manager = new UncConnectionManager();
            using var session = manager.Connect(path, credential);
            Directory.GetFileSystemEntries(path);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>\\server\share of a UNC path, or null for a path that is not UNC.</summary>
    public static string? ExtractServerShare(string path)
    {
        if (!path.StartsWith(@"\\")) return null;
        var parts = path.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $@"\\{parts[0]}\{parts[1]}" : null;
    }

    /// <summary>Closes every session to the server of path; returns each step tried, a line each.</summary>
    public static List<string> TryClearConflictingSession(string path)
    {
        var log = new List<string>();
        var share = ExtractServerShare(path);
        if (share == null)
        {
            log.Add($"{path} is not a UNC path; there is no session to clear.");
            return log;
        }
        var server = share.Substring(0, share.IndexOf('\\', 2));

        var (_, listing) = Net("use");
        var sessions = listing.Split(' ')
            .Where(word => word.StartsWith(server + @"\", StringComparison.OrdinalIgnoreCase)
                        || word.Equals(server, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (sessions.Count == 0) log.Add($"No sessions to {server} were listed by net use.");

        foreach (var session in sessions)
        {
            var (code, output) = Net($"use {Quote(session)} /delete /y");
            log.Add($"net use {session} /delete: {(code == 0 ? "OK" : "failed")} - {output}");
        }
        return log;
    }

    private static (int Code, string Output) Net(string arguments)
    {
        var (code, output) = Run("net.exe", arguments);
        // net separates its lines with blank ones; one line reads better in a message box.
        return (code, string.Join(" ", output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
    }

    private sealed class Session : IDisposable
    {
        private Action? _close;
        public Session(Action? close) => _close = close;
        public void Dispose() { _close?.Invoke(); _close = null; }
    }
}
