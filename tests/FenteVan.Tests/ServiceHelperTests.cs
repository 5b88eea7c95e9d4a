/*
 * Takes ServiceHelper through install, start, stop and uninstall, and Registration through
 * registering and unregistering the product's parts. FENTEVAN_STUBS_DIR points inside this test's
 * fresh folder. Failure cases are recognised by the Windows error code that appears in the result
 * message. ParseState is tested on sc-style query text.
 */
using System.ServiceProcess;
using FenteVan.Core;
using FenteVan.UI.Helpers;
using Microsoft.Win32;
using Xunit;

namespace FenteVan.Tests;

/// <summary>ServiceHelper against stubs/sc.exe (on PATH, as the README's test command puts it).</summary>
public class ServiceHelperTests : TestData
{
    public ServiceHelperTests()
    {
        // Root is unique to each test, so whatever the stubs keep in this folder starts empty.
        Environment.SetEnvironmentVariable("FENTEVAN_STUBS_DIR", Path.Combine(Root, "stubs"));
    }

    /// <summary>
    /// The executable path is passed through unchanged and later compared with the value stored in
    /// the registry.
    /// </summary>
    private static string ServiceExe =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProductInfo.ServiceExeName);

    [Fact]
    public void InstallStartStopUninstall()
    {
        // Before any install, the status is null and uninstalling fails.
        Assert.Null(ServiceHelper.GetStatus());
        Assert.False(ServiceHelper.Uninstall().Ok);

        var log = new List<string>();
        Assert.True(ServiceHelper.Install(ServiceExe, log).Ok);
        // One successful install adds exactly one log line, and that line starts with [OK].
        Assert.StartsWith("[OK]", Assert.Single(log));
        // A second install fails, and its message carries code 1073.
        Assert.Contains("1073", ServiceHelper.Install(ServiceExe, log).Message);
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetStatus());

        Assert.True(ServiceHelper.Start(30).Ok);
        Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetStatus());
        // Starting a service that is already running reports code 1056. The matching stop case
        // below reports 1062.
        Assert.Contains("1056", ServiceHelper.Start(5).Message);

        Assert.True(ServiceHelper.Stop().Ok);
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetStatus());
        Assert.Contains("1062", ServiceHelper.Stop().Message);

        // Uninstall is exercised on a running service, not just a stopped one.
        Assert.True(ServiceHelper.Start(30).Ok);
        Assert.True(ServiceHelper.Uninstall().Ok);
        Assert.False(ServiceHelper.IsInstalled());
    }

    [Fact]
    public void RegisterAndUnregister_TheProductsParts()
    {
        var log = new List<string>();
        Registration.Register(ServiceExe, log);

        // Registration logs one [OK] line per part, the service and the desktop app, and
        // unregistering does the same.
        Assert.Equal(2, log.Count(l => l.StartsWith("[OK]")));
        using (var service = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\PRIROBEX\Products\FenteVan\{ProductInfo.ServiceExeName}"))
        {
            // The tuple compares Kind and Path in one assertion.
            Assert.Equal(("service", ServiceExe), ((string)service!.GetValue("Kind"), (string)service.GetValue("Path")));
        }
        using (var ui = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\PRIROBEX\Products\FenteVan\{ProductInfo.UiExeName}"))
            Assert.Equal("desktop-app", ui!.GetValue("Kind"));

        log.Clear();
        Registration.Unregister(log);
        Assert.Equal(2, log.Count(l => l.StartsWith("[OK]")));
        using var product = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PRIROBEX\Products\FenteVan");
        // After Unregister, the product key may be gone or left empty; both pass.
        Assert.Empty(product?.GetSubKeyNames() ?? new string[0]);
    }

    [Theory]
    [InlineData("        STATE              : 4  RUNNING ",       ServiceControllerStatus.Running)]
    [InlineData("        STATE              : 1  STOPPED ",       ServiceControllerStatus.Stopped)]
    [InlineData("        STATE              : 2  START_PENDING ", ServiceControllerStatus.StartPending)]
    [InlineData("        STATE              : 3  STOP_PENDING ",  ServiceControllerStatus.StopPending)]
    public void ParseState_ReadsScsWords(string line, ServiceControllerStatus expected)
    {
        // Each case embeds the STATE line among other lines of the query output, so the parser has
        // to find that line and map the word after its number.
        Assert.Equal(expected, ServiceHelper.ParseState($"SERVICE_NAME: x\n        TYPE               : 10  WIN32_OWN_PROCESS\n{line}\n"));
    }
}
