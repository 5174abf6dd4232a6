/*
 * Lists usable network adapters and classifies internet reachability in three stages.
 * InternetAsync resolves the cloud host with its own timeout, fetches the connectivity-test page
 * and then calls the cloud API, returning the first failing stage's state. The status and body
 * checks live in public static methods so they can be called on their own. A cancellation from the
 * caller propagates; timeouts and request errors become states.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CydaTro.Core.Network;

namespace CydaTro.Hardware.Network;

public sealed class WindowsNetworkProbe : INetworkProbe
{
    /// <summary>
    /// Redirects are off, so a captive portal's 3xx reaches ClassifyNcsi instead of being followed.
    /// The 6 s timeout surfaces as OperationCanceledException, which the catches below map to a
    /// state.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(6) };
    private readonly string _cloudHost;
    private readonly Uri _cloudBase;

    public const string NcsiUrl = "http://www.msftconnecttest.com/connecttest.txt";
    /// <summary>
    /// The exact body a working connection returns from the test URL.
    /// </summary>
    public const string NcsiBody = "Microsoft Connect Test";

    /// <summary>An API base, when given, replaces the host and its https scheme (e.g. a local stand-in).</summary>
    public WindowsNetworkProbe(string cloudHost = "app.kiosk-cloud.example", Uri? cloudBase = null)
    {
        // When cloudBase is given, DNS is checked for the same host the API call uses.
        _cloudHost = cloudBase?.DnsSafeHost ?? cloudHost;
        _cloudBase = cloudBase ?? new Uri($"https://{cloudHost}");
    }

    // Filter drivers and virtual LAN taps (WFP, QoS, virtual adapters, loopback)
    // attach a real MAC but expose no connectivity. Exclude them by matching the
    // name/description, and reject the all-zero MAC some host-only adapters report.
    public static bool IsFilterOrVirtualAdapter(string name, string description, byte[] mac)
    {
        // Addresses that are empty, non-6-byte or all zero are treated as virtual.
        if (mac.Length != 6 || mac.All(b => b == 0)) return true;
        string[] tokens = ["*", "-WFP", "-QoS", "Filter", "Virtual", "Loopback"];
        return tokens.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                               description.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<AdapterInfo> Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not NetworkInterfaceType.Loopback
                        and not NetworkInterfaceType.Tunnel)
            .Where(n => !IsFilterOrVirtualAdapter(n.Name, n.Description, n.GetPhysicalAddress().GetAddressBytes()))
            .Select(n =>
            {
                var props = n.GetIPProperties();
                // The first IPv4 address or gateway, or null when the adapter has none.
                string? ip = props.UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    ?.Address.ToString();
                string? gateway = props.GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                    ?.Address.ToString();
                // Six bytes format as "aa:bb:cc:dd:ee:ff", 17 characters; any other length yields
                // null below.
                string mac = string.Join(":", n.GetPhysicalAddress().GetAddressBytes()
                    .Select(b => b.ToString("x2")));
                string label = n.Name;
                string kind = n.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => "wifi",
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "ethernet",
                    _ => "other"
                };
                return new AdapterInfo(label, kind,
                    n.OperationalStatus == OperationalStatus.Up, ip, gateway,
                    props.DnsAddresses
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => a.ToString()).ToList(),
                    mac.Length == 17 ? mac : null);
            })
            .ToList();

    public async Task<InternetState> InternetAsync(CancellationToken cancellationToken)
    {
        // Bounded DNS lookup - a linked token adds a timeout to the caller's cancellation.
        try
        {
            using var dnsTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Only this lookup gets the 4 s limit. Its cancellation is mapped to DnsFailed only
            // when the caller's token was not cancelled.
            dnsTimeout.CancelAfter(TimeSpan.FromSeconds(4));
            var addrs = await Dns.GetHostAddressesAsync(_cloudHost, dnsTimeout.Token);
            if (addrs.Length == 0) return InternetState.DnsFailed;
        }
        catch (SocketException) { return InternetState.DnsFailed; }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return InternetState.DnsFailed;
        }

        InternetState ncsi;
        try
        {
            using var res = await Http.GetAsync(NcsiUrl, cancellationToken);
            // Non-200 responses are classified with an empty body and no read.
            string body = res.StatusCode == HttpStatusCode.OK
                ? await res.Content.ReadAsStringAsync(cancellationToken) : "";
            ncsi = ClassifyNcsi((int)res.StatusCode, body);
        }
        catch (HttpRequestException) { ncsi = InternetState.Blocked; }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        { ncsi = InternetState.Blocked; }

        // The cloud check runs only when the test page proved plain internet access.
        if (ncsi != InternetState.Reachable) return ncsi;

        try
        {
            // The leading slash replaces any path in _cloudBase.
            using var res = await Http.GetAsync(
                new Uri(_cloudBase, "/api/public/app-version"), cancellationToken);
            return ClassifyCloud((int)res.StatusCode,
                res.Content.Headers.ContentType?.MediaType);
        }
        catch (HttpRequestException) { return InternetState.CloudUnreachable; }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        { return InternetState.CloudUnreachable; }
    }

    public static InternetState ClassifyNcsi(int status, string body)
    {
        // Trim tolerates a trailing newline in the body.
        if (status == 200 && body.Trim() == NcsiBody) return InternetState.Reachable;
        // 200 with another body, any 3xx or 511 means a portal intercepts; 302 gives CaptivePortal
        // and 404 gives Blocked.
        return status is >= 300 and < 400 or 511 or 200 ? InternetState.CaptivePortal : InternetState.Blocked;
    }

    // status == OK alone would pass for an HTML captive/error page - require the JSON API body.
    public static InternetState ClassifyCloud(int status, string? mediaType)
    {
        // A null media type makes the comparison null, which is not true, so it counts as
        // unreachable.
        if (status != 200 || mediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true)
            return InternetState.CloudUnreachable;
        return InternetState.Reachable;
    }
}
