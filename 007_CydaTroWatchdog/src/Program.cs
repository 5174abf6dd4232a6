using System.ServiceProcess;

namespace CydaTro.Watchdog;

/// <summary>
/// Starts the watchdog as the Windows service <c>CydaTroWatchdog</c>, or in the foreground with
/// <c>--console</c> (Ctrl+C stops it).
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var options = WatchdogOptions.Parse(args);
        if (!options.Console)
        {
            ServiceBase.Run(new WatchdogService(options));
            return;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        new WatchdogLoop(options, Console.WriteLine).RunAsync(cts.Token).GetAwaiter().GetResult();
    }
}

/// <summary>The service shell: runs <see cref="WatchdogLoop"/> between start and stop.</summary>
internal sealed class WatchdogService : ServiceBase
{
    private readonly WatchdogOptions _options;
    private CancellationTokenSource? _cts;
    private Task? _run;

    public WatchdogService(WatchdogOptions options)
    {
        _options = options;
        ServiceName = "CydaTroWatchdog";
    }

    protected override void OnStart(string[] args)
    {
        _cts = new CancellationTokenSource();
        _run = Task.Run(() => new WatchdogLoop(_options, Log).RunAsync(_cts.Token));
    }

    protected override void OnStop()
    {
        _cts?.Cancel();
        // A round that is still restarting a service gets a short while to finish.
        _run?.Wait(TimeSpan.FromSeconds(20));
    }

    private void Log(string message)
    {
        try
        {
            EventLog.WriteEntry(message);
        }
        catch (Exception)
        {
        }
    }
}
