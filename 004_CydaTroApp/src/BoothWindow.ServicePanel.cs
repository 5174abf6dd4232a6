using CydaTro.Hardware.Media;
using CydaTro.Infrastructure.Networking;
using System.Diagnostics;
using System.Windows;

namespace CydaTro.App;

/// <summary>Servicemenu-panel, knoptest, serviceacties en statusweergave.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Microfoontest: twee seconden opnemen op een threadpool-thread en het
    /// geluidsniveau tonen. Schrijft geen bestand.
    /// </summary>
    private async void ServiceMicrophoneTest_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        // The busy check comes first, so a second click never calls TryEnterMaintenance.
        // Maintenance is exited only in the finally of a call that entered it.
        if (fence is null || _serviceMicrophoneBusy || !_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out _)) return;
        _serviceMicrophoneBusy = true;
        // The microphone ID is read on the UI thread before switching threads.
        var micId = CurrentCameraSettings.MicrophoneId;
        try
        {
            ServiceMicrophoneStatus.Text = "Microfoon controleren...";
            var result = await Task.Run(async () =>
            {
                CydaTro.Hardware.Media.MediaFoundationMicrophone? mic = null;
                try
                {
                    mic = MediaFoundationMicrophone.Open(out var openError, micId);
                    if (mic is null) return openError ?? "Microfoon niet beschikbaar";
                    long samples = 0;
                    double sumSquares = 0;
                    var gate = new object();
                    // The callback can run on another thread, hence the lock. Samples are scaled
                    // to -1..1, so -16384 becomes -0.5 with a square of 0.25.
                    mic.Start(Stopwatch.StartNew(), (pcm, _) => { lock (gate) { samples += pcm.Length; foreach (var s in pcm) sumSquares += s / 32768.0 * (s / 32768.0); } });
                    // Stop runs in finally, so a cancelled delay still stops capture; the
                    // cancellation then reaches the outer catch.
                    try { await Task.Delay(2000, _remoteCommandLifetime.Token); } finally { mic.Stop(); }
                    // RMS is the square root of the mean square, so a constant amplitude of 16384
                    // shows 0.500. The zero check avoids dividing by zero.
                    lock (gate) return samples == 0 ? "Geen geluid ontvangen" : $"{mic.Name}: {samples} samples ontvangen, geluidsniveau {Math.Sqrt(sumSquares / samples):0.000}.";
                }
                finally { mic?.Dispose(); }
            });
            // Een wisseling tijdens het opnemen mag de regel van de nieuwe
            // booth niet overschrijven met de uitslag van de oude.
            if (IsCurrentServiceDeviceOperation(fence)) ServiceMicrophoneStatus.Text = result;
        }
        catch (Exception x) { if (IsCurrentServiceDeviceOperation(fence)) ServiceMicrophoneStatus.Text = $"Microfoontest mislukt: {x.GetType().Name}"; }
        finally
        {
            _serviceMicrophoneBusy = false;
            _activity.ExitMaintenance();
        }
    }

    /// <summary>
    /// Beschikbare microfoons op de achtergrond ophalen. Een uitslag voor een
    /// inmiddels vervangen configuratie wordt genegeerd.
    /// </summary>
    private async Task RefreshMicrophonesAsync()
    {
        // The config reference is captured: if it is replaced during the scan, the found list is
        // discarded.
        var config = _config;
        try
        {
            var found = await Task.Run(MediaFoundationMicrophone.Devices);
            if (!ReferenceEquals(config, _config)) return;
            _nativeMicrophones = found;
            PublishNativeGuestTelemetry();
        }
        catch { _nativeMicrophones = Array.Empty<(string Id, string Name)>(); }
    }

    /// <summary>Rapport van de headless servicemenu-smoke.</summary>
    internal static string? ServicePanelSmokeReport { get; set; }

    /// <summary>Testconfiguratie voor headless smoke-tests.</summary>
    internal static LocalDeviceConfig SmokeFixtureConfig(string version) =>
        new() { DesiredVersion = version, Config = new(), ApplyStatus = "applied", StoredUtc = DateTimeOffset.UtcNow };
}
