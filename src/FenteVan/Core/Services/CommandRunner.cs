using System.Diagnostics;

namespace FenteVan.Core.Services;

/// <summary>Runs the Windows commands that FenteVan drives (net, sc) and captures what they print.</summary>
public static class CommandRunner
{
    /// <summary>The exit code and everything printed, stdout then stderr; -1 when it can't be started.</summary>
    public static (int Code, string Output) Run(string fileName, string arguments)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        try
        {
            using var process = Process.Start(psi)!;
            var error  = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, (output + "\n" + error.Result).Trim());
        }
        catch (Exception ex)
        {
            return (-1, $"{fileName} could not be run: {ex.Message}");
        }
    }

    /// <summary>
    /// One argument, quoted for the platform's splitting rules: Windows' own, or, under Mono on
    /// Unix, the shell's, where a backslash inside double quotes escapes the next one.
    /// </summary>
    public static string Quote(string argument) =>
        Environment.OSVersion.Platform == PlatformID.Unix
            ? "'" + argument.Replace("'", @"'\''") + "'"
            : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
