/*
 * Decides whether a request to the local bridge is allowed, returning the first failing check as
 * the deny reason. Verify runs cheap request checks first, then the shared per-minute rate window,
 * then token, timestamp, HMAC-SHA256 signature and nonce. The signature covers the canonical
 * string built by CanonicalString, so a client must sign method, path, timestamp, nonce and body
 * hash exactly as that method joins them. The rate window and nonce table are shared by all
 * callers and guarded by one lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.Bridge;

/// <summary>
/// De toegangstoets van de lokale brug: loopback, methode, pad, origin, grootte, tempo, token,
/// tijdstempel, nonce en HMAC-SHA256-handtekening, in die volgorde.
/// </summary>
public sealed class LocalBridgeSecurity(LocalBridgeOptions options)
{
    private readonly object _gate = new();
    /// <summary>
    /// Nonces seen in accepted requests, keyed to the time they were accepted, used to refuse
    /// replays.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _nonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Times of requests that entered the rate window, oldest first, so pruning only inspects the
    /// head.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recent = new();

    /// <summary>METHOD, path, timestamp, nonce and the lowercase SHA-256 hex of the body, one per line.</summary>
    public static string CanonicalString(string method, string path, string timestamp, string nonce, string body) =>
        string.Join('\n', method.ToUpperInvariant(), path, timestamp, nonce,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body ?? ""))).ToLowerInvariant());

    /// <summary>HMAC-SHA256 of the canonical string, as lowercase hex.</summary>
    public static string Sign(byte[] key, string canonical) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();

    public BridgeVerdict Verify(BridgeRequest request) => Verify(request, DateTimeOffset.UtcNow);

    public BridgeVerdict Verify(BridgeRequest request, DateTimeOffset now)
    {
        if (!request.IsLoopback) return BridgeVerdict.Deny(BridgeDenyReason.NotLoopback);
        // The method is upper-cased first, so "post" matches only an upper-case "POST" entry in
        // AllowedMethods.
        if (!options.AllowedMethods.Contains(request.Method.ToUpperInvariant(), StringComparer.Ordinal))
            return BridgeVerdict.Deny(BridgeDenyReason.MethodNotAllowed);
        // Paths match exactly and case-sensitively; no trailing-slash or query normalization
        // happens here.
        if (!options.AllowedPaths.Contains(request.Path, StringComparer.Ordinal))
            return BridgeVerdict.Deny(BridgeDenyReason.PathNotAllowed);
        // No Origin header means a local (non-browser) caller.
        if (!string.IsNullOrEmpty(request.Origin) && !options.AllowedOrigins.Contains(request.Origin, StringComparer.Ordinal))
            return BridgeVerdict.Deny(BridgeDenyReason.OriginNotAllowed);
        if (Encoding.UTF8.GetByteCount(request.Body) > options.MaxBodyBytes)
            return BridgeVerdict.Deny(BridgeDenyReason.BodyTooLarge);
        lock (_gate)
        {
            while (_recent.Count > 0 && now - _recent.Peek() >= TimeSpan.FromMinutes(1)) _recent.Dequeue();
            // Sliding one-minute window: with a limit of 3 and requests at 0s, 10s and 20s, one at
            // 30s is denied and one at 60s passes because the 0s entry is dropped. A request is
            // counted here before its token is checked, so denied requests still use up the
            // budget.
            if (_recent.Count >= options.MaxRequestsPerMinute) return BridgeVerdict.Deny(BridgeDenyReason.RateLimited);
            _recent.Enqueue(now);
        }
        if (request.Token is null || request.Signature is null || request.Timestamp is null || string.IsNullOrEmpty(request.Nonce))
            return BridgeVerdict.Deny(BridgeDenyReason.MissingHeaders);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token), Encoding.UTF8.GetBytes(options.Token)))
            return BridgeVerdict.Deny(BridgeDenyReason.BadToken);
        if (ParseTimestamp(request.Timestamp) is not { } at || (now - at).Duration() > options.ClockSkew)
            return BridgeVerdict.Deny(BridgeDenyReason.StaleTimestamp);
        var expected = Sign(options.SigningKey, CanonicalString(request.Method, request.Path, request.Timestamp, request.Nonce, request.Body));
        // The sent signature is lower-cased, so upper-case hex is accepted; a signature of the
        // wrong length never matches.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(request.Signature.ToLowerInvariant())))
            return BridgeVerdict.Deny(BridgeDenyReason.BadSignature);
        lock (_gate)
        {
            // A nonce is remembered for as long as its timestamp could still pass.
            foreach (var old in _nonces.Where(n => now - n.Value > options.ClockSkew * 2).Select(n => n.Key).ToList())
                _nonces.Remove(old);
            // Nonces are recorded only after the signature passes, so unsigned requests cannot
            // fill the table. With a ClockSkew of 5 minutes a nonce is kept for 10.
            if (!_nonces.TryAdd(request.Nonce, now)) return BridgeVerdict.Deny(BridgeDenyReason.ReplayedNonce);
        }
        return BridgeVerdict.Ok;
    }

    /// <summary>Unix seconds or an ISO 8601 timestamp.</summary>
    private static DateTimeOffset? ParseTimestamp(string value)
    {
        // NumberStyles.None accepts digits only, and the upper bound keeps FromUnixTimeSeconds
        // within its accepted range; anything else falls through to the ISO parse.
        if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            && seconds is > 0 and < 253402300799)
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;
    }
}
