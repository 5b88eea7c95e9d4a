/*
 * Checks SendTestEmailAsync against a local SMTP server from TestData. A null result means the
 * mail was sent; otherwise the result names the first setting that is missing.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using Xunit;

namespace FenteVan.Tests;

public class EmailTests : TestData
{
    [Fact]
    public async Task SendTestEmail_ReachesTheServer()
    {
        using var server = StartSmtp();

        Assert.Null(await new EmailAlertService(Repo).SendTestEmailAsync());

        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal("admin@x.test", mail.ToAddresses.Single().Address);
        Assert.Contains("Test Alert Email", mail.Headers["Subject"]);
    }

    [Fact]
    public async Task SendTestEmail_SaysWhatIsMissing()
    {
        var service = new EmailAlertService(Repo);
        Assert.StartsWith("SMTP is not configured", await service.SendTestEmailAsync());
        // Once SMTP is configured but no alert address is, the message points at the missing
        // recipient.
        ConfigureSmtp(FreePort());
        Assert.Equal("No alert recipient configured.", await service.SendTestEmailAsync());
    }
}
