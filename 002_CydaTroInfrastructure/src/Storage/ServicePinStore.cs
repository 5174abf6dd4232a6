/*
 * Holds the verifier and attempt counters as one JSON payload, encrypted and decrypted by the
 * functions passed to the constructor. Load returns the verifier only when its stored scope equals
 * the requested scope and the verifier reports itself usable. It returns the attempt counters
 * either way. Save serializes, protects and writes a temporary file, then moves it over the
 * target.
 */
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;
using CydaTro.Core.Runtime;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Persist de servicecode-verifier (versleuteld via de opgegeven beschermfunctie, standaard DPAPI
/// voor het huidige Windows-account) en de pogingenteller met lockout.
/// </summary>
public sealed class ServicePinStore
{
    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public ServicePinStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    public static ServicePinStore ForCurrentUser(string path)
    {
        var protector = new WindowsDpapiProtector();
        return new ServicePinStore(path, protector.Protect, protector.Unprotect);
    }

    public (ServicePinVerifier? Verifier, ServicePinAttemptState Attempts) Load(DateTimeOffset now, ServicePinScope? scope = null)
    {
        // With no file, there is no verifier and the attempt state starts fresh.
        if (!File.Exists(_path)) return (null, ServicePinAttemptState.Fresh);
        try
        {
            var body = Encoding.UTF8.GetString(_unprotect(File.ReadAllBytes(_path)));
            var payload = JsonSerializer.Deserialize<Payload>(body) ?? throw new InvalidDataException("leeg");
            // Equals on the scopes means a null requested scope matches only a payload saved
            // without a scope.
            var verifier = Equals(payload.Scope, scope) && payload.Verifier is { IsUsable: true } ? payload.Verifier : null;
            // Negative stored counts are clamped to 0.
            return (verifier, new ServicePinAttemptState(Math.Max(0, payload.FailedAttempts), payload.LockedUntil));
        }
        catch { return (null, new ServicePinAttemptState(0, now + ServicePinGuard.Lockout)); }
    }

    public void Save(ServicePinVerifier verifier, ServicePinAttemptState attempts, ServicePinScope? scope = null)
    {
        var folder = Path.GetDirectoryName(_path);
        // A bare file name has no folder part, so no directory is created.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var json = JsonSerializer.Serialize(new Payload(verifier, attempts.FailedAttempts, attempts.LockedUntil, scope));
        var protectedBody = _protect(Encoding.UTF8.GetBytes(json));
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, protectedBody);
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// A payload lacking a Scope property deserializes as unscoped.
    /// </summary>
    private sealed record Payload(ServicePinVerifier? Verifier, int FailedAttempts, DateTimeOffset? LockedUntil, ServicePinScope? Scope = null);
}
