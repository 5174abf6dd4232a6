/*
 * Runs an endless loop that resends pending outbox pulses whose source is not "hid" and pauses
 * between passes.
 */
using System.Windows;
using CydaTro.Core.Runtime;


namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async Task ConsumeNayaxPulseOutboxAsync()
    {
        var delay = TimeSpan.FromSeconds(15);
        while (true)
        {
            try
            {
                var queued = PulseOutbox().Pending()
                    .Where(p => p.Source != "hid")
                    .ToList();
                foreach (var item in queued)
                    await SendNayaxPulseAsync(item, true, false);
                // An empty queue resets the wait to 30s, and otherwise it doubles (15→30→60…),
                // capped at 300s.
                delay = queued.Count == 0 ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(Math.Min(300, delay.TotalSeconds * 2));
            }
            catch
            {
                // Retry on the next pass.
            }
            // A pass that throws keeps the previous delay.
            await Task.Delay(delay);
        }
    }
}
