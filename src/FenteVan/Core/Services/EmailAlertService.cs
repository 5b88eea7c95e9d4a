/*
 * Sends plain-text alert emails using SMTP settings and a recipient read from the repository on
 * each call. Both public methods first check that SMTP is configured and a recipient is set, then
 * pass the message to SendAsync, which builds a fresh client and message for each send. The
 * failure alert returns quietly when a setting is missing and lets send exceptions reach its
 * caller. The test send instead returns the problem as a string, with null meaning success.
 */
using System.Net;
using System.Net.Mail;
using FenteVan.Core.Data;
using FenteVan.Core.Models;

namespace FenteVan.Core.Services;

/// <summary>
/// Sends email notifications for FenteVan events.
/// </summary>
public class EmailAlertService
{
    private readonly Repository _repo;

    public EmailAlertService(Repository repo) => _repo = repo;

    /// <summary>Send a failure alert for a task. No-op if SMTP is not configured or alert email is blank.</summary>
    public async Task SendTaskFailureAlertAsync(
        CopyTask task, string runSummary, CancellationToken ct = default)
    {
        var smtp = _repo.GetSmtpConfig();
        if (!smtp.IsConfigured) return;

        var to = _repo.GetAlertEmail();
        if (string.IsNullOrWhiteSpace(to)) return;

        // The count is whatever task.ConsecutiveFailures holds when called, e.g. 3 gives "has
        // failed 3 time(s)".
        var subject = $"FenteVan Alert: '{task.Name}' has failed {task.ConsecutiveFailures} time(s)";
        // In this raw string, indentation up to the closing quotes is stripped, and Time uses the
        // local clock, day first.
        var body = $"""
            FenteVan has detected a repeated failure for the following task:

              Task name:           {task.Name}
              Consecutive failures:{task.ConsecutiveFailures}
              Last run result:     {runSummary}
              Time:                {DateTime.Now:dd/MM/yyyy HH:mm}

            The task will continue to run on its normal schedule.
            Open the FenteVan Log Viewer on the host machine for details.
            """;

        await SendAsync(smtp, to, subject, body, ct);
    }

    /// <summary>Send a test email to verify SMTP config works. Returns null on success, error message on failure.</summary>
    public async Task<string?> SendTestEmailAsync()
    {
        var smtp = _repo.GetSmtpConfig();
        if (!smtp.IsConfigured)
            return "SMTP is not configured — enter at least a host and from address.";

        var to = _repo.GetAlertEmail();
        if (string.IsNullOrWhiteSpace(to))
            return "No alert recipient configured.";

        try
        {
            // CancellationToken.None means the cancel registration in SendAsync never fires for a
            // test send.
            await SendAsync(smtp, to,
                "FenteVan — Test Alert Email",
                "This is a test email from FenteVan. SMTP is configured correctly.",
                CancellationToken.None);
            return null;
        }
        catch (Exception ex)
        {
            // Only the top-level exception message is returned, not any inner exception's.
            return ex.Message;
        }
    }

    private static async Task SendAsync(
        SmtpConfig smtp, string to, string subject, string body, CancellationToken ct)
    {
        // Credentials stay null when Username is blank, so no login is sent; Timeout is in
        // milliseconds (20 seconds).
        using var client = new SmtpClient(smtp.Host, smtp.Port)
        {
            EnableSsl             = smtp.UseSsl,
            Timeout               = 20_000,
            Credentials           = string.IsNullOrWhiteSpace(smtp.Username)
                                        ? null
                                        : new NetworkCredential(smtp.Username, smtp.Password),
        };

        // A blank FromName gives a bare address, and a malformed address throws here, before any
        // connection.
        var from = string.IsNullOrWhiteSpace(smtp.FromName)
            ? new MailAddress(smtp.FromAddress)
            : new MailAddress(smtp.FromAddress, smtp.FromName);

        using var msg = new MailMessage(from, new MailAddress(to))
        {
            Subject = subject,
            Body    = body,
        };

        // net48's SendMailAsync takes no token; cancelling aborts the send through SendAsyncCancel.
        using (ct.Register(client.SendAsyncCancel))
            await client.SendMailAsync(msg);
    }
}
