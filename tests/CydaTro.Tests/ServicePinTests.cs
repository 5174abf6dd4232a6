/*
 * Covers the service-menu PIN end to end: a verifier JSON from the API is classified, saved to a
 * file store scoped to three values, loaded back, and checked by a guard that counts attempts. The
 * store's protect and unprotect functions are identity lambdas, so the tests exercise the file
 * format and not encryption. Attempt state moves forward only through each outcome's Next, and it
 * is saved together with the verifier so that a lockout survives a reload.
 */
using System.Security.Cryptography;
using System.Text;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Tests;

public sealed class ServicePinTests
{
    /// <summary>
    /// Builds the API body a real verifier would come in: a 32-byte PBKDF2-SHA256 hash of the PIN
    /// with a fixed salt, written as uppercase hex. The default of 100 000 iterations is accepted,
    /// while 99 999 is classified Unusable.
    /// </summary>
    private static string VerifierBody(string pin, int iterations = 100_000)
    {
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes("5a17"), iterations, HashAlgorithmName.SHA256, 32);
        return $$$"""{"ok":true,"verifier":{"algo":"pbkdf2-sha256","iterations":{{{iterations}}},"salt":"5a17","hash":"{{{Convert.ToHexString(hash)}}}"}}""";
    }

    /// <summary>
    /// Create returns null on input it rejects, hence the `!`.
    /// </summary>
    private static readonly ServicePinScope Scope = ServicePinScope.Create("d1", "t1", "kiosk")!;

    [Fact]
    public void A_fetched_verifier_is_stored_and_opens_the_menu_with_the_right_code()
    {
        using var dir = new TempDir();
        // The store's protect seam; on the booth it is DPAPI (ForCurrentUser), which this host lacks.
        var store = new ServicePinStore(dir.File("pin.bin"), b => b, b => b);
        var fetch = CydaTroServicePinApiClient.Classify(VerifierBody("4711"));
        Assert.Equal(ServicePinFetchKind.Verifier, fetch.Kind);
        store.Save(fetch.Verifier!, ServicePinAttemptState.Fresh, Scope);

        // Loading with "KIOSK" still finds the verifier saved under "kiosk", so that part of the
        // scope is matched regardless of case.
        var (verifier, attempts) = store.Load(DateTimeOffset.UtcNow, ServicePinScope.Create("d1", "t1", "KIOSK"));
        Assert.Equal(ServicePinResult.Ok, ServicePinGuard.Verify(verifier, attempts, "4711", DateTimeOffset.UtcNow).Result);
        // A different first scope value, "d2", yields no verifier rather than the stored one.
        Assert.Null(store.Load(DateTimeOffset.UtcNow, ServicePinScope.Create("d2", "t1", "kiosk")).Verifier);
    }

    [Fact]
    public void Five_wrong_codes_lock_out_even_the_right_one_and_the_lock_survives_a_restart()
    {
        using var dir = new TempDir();
        var store = new ServicePinStore(dir.File("pin.bin"), b => b, b => b);
        var verifier = CydaTroServicePinApiClient.ParseVerifier(VerifierBody("4711"))!;
        var now = DateTimeOffset.UtcNow;
        var state = ServicePinAttemptState.Fresh;
        ServicePinOutcome outcome = null!;
        // Each wrong code feeds outcome.Next into the following call; after MaxAttempts misses the
        // last result is Locked.
        for (var i = 0; i < ServicePinGuard.MaxAttempts; i++)
        {
            outcome = ServicePinGuard.Verify(verifier, state, "0000", now);
            state = outcome.Next;
        }
        Assert.Equal(ServicePinResult.Locked, outcome.Result);
        store.Save(verifier, state, Scope);

        var (reloaded, attempts) = store.Load(now.AddMinutes(1), Scope);
        // One minute after the lockout, even the correct code is still refused.
        Assert.Equal(ServicePinResult.Locked, ServicePinGuard.Verify(reloaded, attempts, "4711", now.AddMinutes(1)).Result);
        // The lock is timed from the moment of the last miss, so the correct code opens again
        // exactly at now plus Lockout.
        Assert.Equal(ServicePinResult.Ok, ServicePinGuard.Verify(reloaded, attempts, "4711", now + ServicePinGuard.Lockout).Result);
    }

    [Fact]
    public void Unusable_verifiers_and_unreadable_stores_never_open()
    {
        using var dir = new TempDir();
        Assert.Equal(ServicePinFetchKind.NotSet, CydaTroServicePinApiClient.Classify("""{"ok":false,"reason":"not_set"}""").Kind);
        Assert.Equal(ServicePinFetchKind.Unusable, CydaTroServicePinApiClient.Classify(VerifierBody("4711", 99_999)).Kind);
        // A null verifier yields NotConfigured rather than Ok.
        Assert.Equal(ServicePinResult.NotConfigured, ServicePinGuard.Verify(null, ServicePinAttemptState.Fresh, "4711", DateTimeOffset.UtcNow).Result);

        // A store that can't be read back locks rather than opening.
        File.WriteAllText(dir.File("pin.bin"), "garbage");
        var (verifier, attempts) = new ServicePinStore(dir.File("pin.bin"), b => b, b => b).Load(DateTimeOffset.UtcNow);
        Assert.Null(verifier);
        Assert.NotNull(attempts.LockedUntil);
    }
}
