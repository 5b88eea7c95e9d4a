using System.ServiceProcess;
using FenteVan.Core;

namespace FenteVan.Service;

/// <summary>
/// The Windows service: OnStart sets the scheduler going, OnStop cancels it and waits for the runs
/// under way, which record the stop as a ServiceStopping skip.
/// </summary>
public class FenteVanService : ServiceBase
{
    private CancellationTokenSource? _stopping;
    private Task? _scheduler;

    public FenteVanService()
    {
        ServiceName = ProductInfo.ServiceName;
        CanStop     = true;
    }

    protected override void OnStart(string[] args)
    {
        _stopping  = new CancellationTokenSource();
        _scheduler = Task.Run(() => new Scheduler().RunAsync(_stopping.Token));
    }

    protected override void OnStop()
    {
        _stopping?.Cancel();
        _scheduler?.Wait();
    }
}
