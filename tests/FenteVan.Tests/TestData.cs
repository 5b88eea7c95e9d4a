/*
 * Gives each test a unique temporary Root and points Database.DataDirectory into it. It also
 * provides helpers that create folders of files, insert tasks and start a local SMTP server.
 * Dispose deletes the whole folder. Because DataDirectory and the scheduler timings are static,
 * the assembly attribute turns off parallel test runs.
 */
using System.Net;
using System.Net.Sockets;
using FenteVan.Core.Data;
using FenteVan.Core.Models;
using netDumbster.smtp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteVan.Tests;

/// <summary>Points the database and data folder at a fresh temporary folder for each test.</summary>
public abstract class TestData : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each test instance's folder separate from every other.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "fentevan-test-" + Guid.NewGuid().ToString("N"));
    protected readonly Repository Repo = new();

    protected TestData()
    {
        Database.DataDirectory = Path.Combine(Root, "data");
    }

    protected string Folder(string name, params string[] files)
    {
        var dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        // Each file's content is its own name, so a copy can be checked by reading it back.
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
        return dir;
    }

    protected CopyTask AddTask(string source, string destination, Action<CopyTask>? change = null)
    {
        // A random six-character name avoids clashes. The change callback may replace it, as the
        // long-run test does to set the read order.
        var task = new CopyTask { Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 6), SourcePath = source, DestinationPath = destination };
        change?.Invoke(task);
        task.Id = Repo.InsertTask(task);
        // The task is read back from the repository, so callers get the stored values together
        // with the new Id.
        return Repo.GetTask(task.Id)!;
    }

    protected static int FreePort()
    {
        // Port 0 asks the operating system for any free port. The listener is stopped at once so
        // the SMTP server can bind that port next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected void ConfigureSmtp(int port) =>
        Repo.SetSmtpConfig(new SmtpConfig { Host = "127.0.0.1", Port = port, UseSsl = false, FromAddress = "fentevan@x.test" }, null);

    /// <summary>A fake SMTP server on a free loopback port, configured as the alert mail's server and recipient.</summary>
    protected SimpleSmtpServer StartSmtp()
    {
        var port = FreePort();
        var server = SimpleSmtpServer.Start(port);
        ConfigureSmtp(port);
        Repo.SetAlertEmail("admin@x.test");
        return server;
    }

    public virtual void Dispose()
    {
        // Failures are swallowed so that a leftover locked file does not fail an otherwise passing
        // test.
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
