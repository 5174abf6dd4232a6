namespace CydaTro.Core.Printing.Agent;

/// <summary>Discovers the installed printers as agent facts.</summary>
public interface IPrinterFactsSource
{
    PrinterFactsSnapshot Discover();
}

/// <summary>What the watchdog does about the print agent.</summary>
public enum PrintAgentWatchAction
{
    None,
    ReportStale,
    DeferBusy,
    StartViaTask
}

/// <summary>How far print-agent preparation has come.</summary>
public enum AgentPreparationAffordance
{
    Ready
}
