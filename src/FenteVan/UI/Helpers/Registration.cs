/*
 * Register writes the service and desktop-app entries under the product key, and Unregister
 * deletes both subtrees again. Each part runs in its own try, so a failure for one part is logged
 * and the other part still runs. Nothing is thrown to the caller.
 */
using Microsoft.Win32;
using FenteVan.Core;
using PRIROBEX.Common;

namespace FenteVan.UI.Helpers;

/// <summary>
/// Records FenteVan's parts in the company's product register,
/// HKLM\SOFTWARE\PRIROBEX\Products\FenteVan, a subkey per part holding its kind, path and version.
/// Each entry writes one log line: "[OK] …" or the error.
/// </summary>
public static class Registration
{
    private const string ProductKey = @"SOFTWARE\PRIROBEX\Products\" + ProductInfo.Id;

    public static void Register(string servicePath, List<string> log)
    {
        Write(ProductInfo.ServiceExeName, PrirobexProductKind.Service,    servicePath,                 log);
        // The UI entry records the path of the executable that is currently running.
        Write(ProductInfo.UiExeName,      PrirobexProductKind.DesktopApp, Application.ExecutablePath, log);
    }

    public static void Unregister(List<string> log)
    {
        foreach (var part in new[] { ProductInfo.ServiceExeName, ProductInfo.UiExeName })
        {
            try
            {
                // If the product key is missing this gives null, so nothing is deleted, yet the
                // part is still logged as unregistered.
                using var product = Registry.LocalMachine.OpenSubKey(ProductKey, writable: true);
                product?.DeleteSubKeyTree(part, throwOnMissingSubKey: false);
                log.Add($"[OK] Unregistered {part}");
            }
            catch (Exception ex)
            {
                log.Add($"[ERROR] Could not unregister {part}: {ex.Message}");
            }
        }
    }

    private static void Write(string part, string kind, string path, List<string> log)
    {
        try
        {
            // CreateSubKey opens the key or creates it together with any missing parents. Writing
            // under HKLM fails without administrator rights, and that failure ends up in the error
            // line.
            using var key = Registry.LocalMachine.CreateSubKey($@"{ProductKey}\{part}");
            key.SetValue("Product", ProductInfo.Name);
            key.SetValue("Kind",    kind);
            key.SetValue("Path",    path);
            key.SetValue("Version", ProductInfo.Version);
            log.Add($"[OK] Registered {part} ({kind})");
        }
        catch (Exception ex)
        {
            log.Add($"[ERROR] Could not register {part}: {ex.Message}");
        }
    }
}
