using System.Net.NetworkInformation;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>True when Windows reports a usable network, so an unreachable guest page is the site's fault.</summary>
    private static bool BrowserVisibleOnline => NetworkInterface.GetIsNetworkAvailable();
}

/// <summary>Limits of the guest-page renderer probes.</summary>
internal static class RendererProbes
{
    internal static class RendererHealth
    {
        /// <summary>A WebView that has no core this long after the first navigation counts as failed.</summary>
        public const int WebViewInitializationTimeoutMs = 30_000;
    }
}
