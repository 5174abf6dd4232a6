/*
 * Runs a test on one light channel while the booth is held in maintenance. The channel comes from
 * the clicked button's Tag, and the result is shown only if the service operation captured at the
 * start is still current.
 */
using CydaTro.Core.Lighting;
using System.Windows;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async void ServiceLightTest_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // Both early returns come before the try, so maintenance is only exited after it was
        // actually entered.
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var reason))
        {
            ServiceLightResultText.Text = $"Niet nu: {reason ?? "booth bezig"}.";
            return;
        }
        SetLightButtons(false);
        try
        {
            var channel = (sender as FrameworkElement)?.Tag as string;
            ServiceLightResultText.Text = "Bezig…";
            var result = await LightServiceTest.RunAsync(
                _lighting.Controller, channel, NextServiceTestSequence)
                .ConfigureAwait(true);
            // If the service operation changed during the await, the outcome is discarded, but the
            // finally block still runs.
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceLightResultText.Text = result.Ok
                ? $"Gelukt in {result.Elapsed.TotalMilliseconds:0} ms."
                : $"Mislukt: {result.Error}";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence)) ServiceLightResultText.Text = $"Mislukt: {ex.GetType().Name}";
        }
        finally
        {
            // Maintenance is left, the buttons are re-enabled and the lighting view is refreshed
            // on every path, including failures.
            _activity.ExitMaintenance();
            SetLightButtons(true);
            RefreshLightingService();
        }
    }
}
