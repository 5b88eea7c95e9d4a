using System.Net;
using System.Net.Sockets;
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using netDumbster.smtp;
using Xunit;

namespace FenteVan.Tests;

public class EmailTests : TestData
{
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal void ConfigureSmtp(int port) =>
        Repo.SetSmtpConfig(new SmtpConfig { Host = "127.0.0.1", Port = port, UseSsl = false, FromAddress = "fentevan@x.test" }, null);

    [Fact]
    public async Task SendTestEmail_ReachesTheServer()
    {
        var port = FreePort();
        using var server = SimpleSmtpServer.Start(port);
        ConfigureSmtp(port);
        Repo.SetAlertEmail("admin@x.test");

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
        ConfigureSmtp(FreePort());
        Assert.Equal("No alert recipient configured.", await service.SendTestEmailAsync());
    }
}
