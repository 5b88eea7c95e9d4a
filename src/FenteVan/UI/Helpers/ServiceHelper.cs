/*
 * Wraps each service action in one sc.exe call and reads the exit code and text that
 * CommandRunner.Run returns. GetStatus parses the STATE line of sc query. Start and Stop issue
 * their command, then WaitFor polls GetStatus until the wanted state appears or a deadline passes.
 * Each therefore returns only once the service has settled or the wait has run out. Uninstall
 * chains these steps: it queries, stops a service that is not stopped, then deletes it. Every
 * method blocks its calling thread while sc runs and while polling.
 */
using System.ServiceProcess;
using FenteVan.Core;
using static FenteVan.Core.Services.CommandRunner;

namespace FenteVan.UI.Helpers;

/// <summary>
/// Installs, starts, stops and queries the FenteVan service through the service manager's own
/// command, sc.exe, so that one tool serves every call.
/// </summary>
public static class ServiceHelper
{
    /// <summary>The service's state, or null while it is not installed (or sc can't say).</summary>
    public static ServiceControllerStatus? GetStatus()
    {
        // A non-zero exit code, as when no such service exists, reads as null, which makes
        // IsInstalled false.
        var (code, output) = Sc($"query {Quote(ProductInfo.ServiceName)}");
        return code == 0 ? ParseState(output) : null;
    }

    public static bool IsInstalled() => GetStatus() != null;

    /// <summary>Reads the STATE line of sc query ("STATE : 4  RUNNING").</summary>
    internal static ServiceControllerStatus? ParseState(string queryOutput)
    {
        var line = queryOutput.Split('\n').FirstOrDefault(l => l.Trim().StartsWith("STATE"));
        // For example, "        STATE              : 4  RUNNING" splits on spaces, tabs and colons
        // into STATE, 4 and RUNNING, and the third word picks the state. A missing or too-short
        // line gives null.
        var word = line?.Split(new[] { ' ', '\t', ':' }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2);
        return word switch
        {
            "STOPPED"          => ServiceControllerStatus.Stopped,
            "START_PENDING"    => ServiceControllerStatus.StartPending,
            "STOP_PENDING"     => ServiceControllerStatus.StopPending,
            "RUNNING"          => ServiceControllerStatus.Running,
            "CONTINUE_PENDING" => ServiceControllerStatus.ContinuePending,
            "PAUSE_PENDING"    => ServiceControllerStatus.PausePending,
            "PAUSED"           => ServiceControllerStatus.Paused,
            _                  => null,
        };
    }

    public static (bool Ok, string Message) Start(int timeoutSeconds = 30)
    {
        var (code, output) = Sc($"start {Quote(ProductInfo.ServiceName)}");
        // When the command fails, sc's own output becomes the message.
        if (code != 0) return (false, output);
        return WaitFor(ServiceControllerStatus.Running, timeoutSeconds);
    }

    public static (bool Ok, string Message) Stop(int timeoutSeconds = 30)
    {
        var (code, output) = Sc($"stop {Quote(ProductInfo.ServiceName)}");
        if (code != 0) return (false, output);
        return WaitFor(ServiceControllerStatus.Stopped, timeoutSeconds);
    }

    /// <summary>Creates the automatic-start service for exePath; log gets an "[OK]" line.</summary>
    public static (bool Ok, string Message) Install(string exePath, List<string> log)
    {
        // sc requires a space after each option's equal sign, as in "start= auto".
        var (code, output) = Sc($"create {Quote(ProductInfo.ServiceName)} binPath= {Quote(exePath)} start= auto DisplayName= {Quote(ProductInfo.ServiceName)}");
        if (code != 0) return (false, output);
        log.Add($"[OK] Service '{ProductInfo.ServiceName}' created for {exePath}");
        return (true, output);
    }

    /// <summary>Stops the service if it runs, then deletes it.</summary>
    public static (bool Ok, string Message) Uninstall()
    {
        var status = GetStatus();
        if (status == null) return (false, $"The service '{ProductInfo.ServiceName}' is not installed.");
        // A running or pending service is stopped first. If that stop times out, the uninstall
        // ends without deleting the service.
        if (status != ServiceControllerStatus.Stopped)
        {
            var (stopped, message) = Stop();
            if (!stopped) return (false, message);
        }
        var (code, output) = Sc($"delete {Quote(ProductInfo.ServiceName)}");
        return (code == 0, output);
    }

    private static (bool Ok, string Message) WaitFor(ServiceControllerStatus wanted, int timeoutSeconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        ServiceControllerStatus? status;
        // Polls every 250 ms, starting a new sc process each time. At least one query runs even
        // with a zero timeout, and the failure message reports the last state seen.
        while ((status = GetStatus()) != wanted)
        {
            if (DateTime.UtcNow >= deadline)
                return (false, $"The service did not reach {wanted} within {timeoutSeconds} s (it is {status?.ToString() ?? "not installed"}).");
            Thread.Sleep(250);
        }
        return (true, $"Service {wanted}.");
    }

    private static (int Code, string Output) Sc(string arguments) => Run("sc.exe", arguments);
}
