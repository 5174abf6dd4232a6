using CydaTro.Core.Printing.Agent;

namespace CydaTro.App;

/// <summary>Print-agent preparation state, as the prewarm loop reads it.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// How far the print agent is: Ready once its last health reply said so; an operator is
    /// needed when the agent reports the Windows spooler as not running.
    /// </summary>
    private sealed record AgentConnectionState(AgentPreparationAffordance? Affordance, bool RequiresOperatorAction);

    private AgentConnectionState ConnectionState
    {
        get
        {
            var health = _agentHealth;
            return new AgentConnectionState(
                health is { Ready: true } ? AgentPreparationAffordance.Ready : null,
                health is { SpoolerRunning: false });
        }
    }

    /// <summary>True when the agent is ready and holds facts for the booth printer.</summary>
    private bool PreparedPrinterIsReady =>
        _agentHealth is { Ready: true } && PrinterPrepared(EffectivePrinterName()?.Trim() ?? "");

    /// <summary>One agent prepare pass (<see cref="PreparePrintAgentAsync"/>), waited for on the calling worker thread.</summary>
    private void RefreshPreparedPrinter(bool force) => PreparePrintAgentAsync(force).GetAwaiter().GetResult();
}
