/*
 * Holds the watchdog settings with fixed defaults and builds them from command-line arguments,
 * each recognized switch replacing one default through a record copy.
 */
namespace CydaTro.Watchdog;

public sealed record WatchdogOptions
{
    public string BridgeServiceName { get; init; } = "CydaTroBridge";
    public string AppPath { get; init; } =
        @"C:\Program Files\CydaTro\CydaTro.App.exe";
    public string TaskName { get; init; } = "CydaTro Online Edition";
    /// <summary>
    /// Parse never sets this, so it keeps its default unless set through init.
    /// </summary>
    public string PrintAgentTaskName { get; init; } = "CydaTro PrintAgent";
    public int Port { get; init; } = 17812;
    // PC-herstart staat altijd uit.
    public bool AllowPcReboot => false;
    public bool Console { get; init; }
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Unknown arguments are skipped, and a value switch given last with no value after it is
    /// ignored.
    /// </summary>
    public static WatchdogOptions Parse(string[] args)
    {
        var o = new WatchdogOptions();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--console": o = o with { Console = true }; break;
                case "--bridge-service" when i + 1 < args.Length:
                    o = o with { BridgeServiceName = args[++i] }; break;
                case "--app" when i + 1 < args.Length:
                    o = o with { AppPath = args[++i] }; break;
                case "--task" when i + 1 < args.Length:
                    o = o with { TaskName = args[++i] }; break;
                // A non-numeric value leaves the default, and that value is then read as a switch
                // of its own.
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var p):
                    o = o with { Port = p }; i++; break;
                case "--interval" when i + 1 < args.Length && int.TryParse(args[i + 1], out var s):
                    // Intervals below five seconds are raised to five, so --interval 2 gives 5 s.
                    o = o with { Interval = TimeSpan.FromSeconds(Math.Max(5, s)) }; i++; break;
            }
        }
        return o;
    }
}
