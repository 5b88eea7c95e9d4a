/*
 * Runs FenteVanService under the Windows service control manager.
 */
using System.ServiceProcess;

namespace FenteVan.Service;

internal static class Program
{
    private static void Main() => ServiceBase.Run(new FenteVanService());
}
