/*
 * Runs an Ed25519 sign-and-verify round trip through NSec and reports which libsodium and VC++
 * runtime modules the process has loaded. TryRunSelfTest looks for the self-test argument, calls
 * Run, writes the Result with the base directory and process architecture as indented JSON to the
 * given path, and turns the outcome into an exit code. Run routes every outcome through Finish,
 * which adds the module paths, including exceptions that Describe formats.
 */
using System.Text.Json;
using NSec.Cryptography;

namespace CydaTro.Infrastructure.Security;

/// <summary>
/// Diagnosemodus voor installatie-problemen bij de klant. Activeren via
/// `CydaTro.App.exe --crypto-selftest=C:\pad\resultaat.json`. Voert een
/// Ed25519-roundtrip uit (genereren, ondertekenen, verifiëren en na manipulatie
/// afwijzen) en schrijft het resultaat weg zonder de reguliere app te starten.
/// </summary>
public static class CryptoRuntimeProbe
{
    public const string SelfTestArg = "--crypto-selftest=";

    public static Result Run()
    {
        try
        {
            var algorithm = SignatureAlgorithm.Ed25519;
            // The key is created non-exportable, because only its public half is needed to verify,
            // and it is disposed when Run returns.
            using var key = Key.Create(algorithm,
                new KeyCreationParameters { ExportPolicy = KeyExportPolicies.None });

            var data = "CydaTro crypto self-test"u8.ToArray();
            var signature = algorithm.Sign(key, data);

            if (!algorithm.Verify(key.PublicKey, data, signature))
                return Finish(false, "Ed25519-verificatie mislukte");

            // Foutpositief moet worden afgewezen.
            data[0] ^= 0x01;
            // Flipping the lowest bit of the first byte must make the unchanged signature fail,
            // and acceptance here counts as a failed test.
            if (algorithm.Verify(key.PublicKey, data, signature))
                return Finish(false, "Ed25519 accepteerde gemanipuleerde gegevens");

            return Finish(true, null);
        }
        catch (Exception error)
        {
            return Finish(false, Describe(error));
        }
    }

    public static string Describe(Exception error)
    {
        var parts = new List<string>();
        // Collects at most six exceptions down the InnerException chain, outermost first, e.g.
        // "TypeInitializationException: ... -> DllNotFoundException: ...".
        for (var current = error; current is not null && parts.Count < 6; current = current.InnerException)
            parts.Add($"{current.GetType().Name}: {current.Message}");
        var text = string.Join(" -> ", parts);

        // The text match spans all collected levels, but the type test checks only the outermost
        // exception.
        bool nativeIssue = text.Contains("libsodium", StringComparison.OrdinalIgnoreCase)
                           || text.Contains("platform", StringComparison.OrdinalIgnoreCase)
                           || error is DllNotFoundException or BadImageFormatException;
        if (nativeIssue)
            text += " | Controleer dat libsodium.dll (x64) naast CydaTro.App.exe staat en dat " +
                    "de Microsoft Visual C++ x64 Redistributable geïnstalleerd is (voer CydaTro " +
                    "Setup opnieuw uit).";
        return text;
    }

    private static Result Finish(bool ok, string? error)
    {
        string? libsodium = null;
        string? vcRuntime = null;
        try
        {
            // Keeps the full path of each wanted module, and if a name appears twice the last one
            // enumerated wins.
            foreach (System.Diagnostics.ProcessModule module
                     in System.Diagnostics.Process.GetCurrentProcess().Modules)
            {
                string name = module.ModuleName ?? "";
                if (name.Equals("libsodium.dll", StringComparison.OrdinalIgnoreCase))
                    libsodium = module.FileName;
                if (name.Equals("vcruntime140.dll", StringComparison.OrdinalIgnoreCase))
                    vcRuntime = module.FileName;
            }
        }
        catch { /* best effort */ }

        return new Result(ok, error, libsodium, vcRuntime);
    }

    public static int? TryRunSelfTest(IEnumerable<string> args)
    {
        // Only the first argument with the prefix counts, compared case-insensitively, and null
        // means no self-test was requested.
        var arg = args.FirstOrDefault(a => a.StartsWith(SelfTestArg, StringComparison.OrdinalIgnoreCase));
        if (arg is null) return null;

        // Everything after the prefix is the output path, with quote characters at either end
        // trimmed.
        var path = arg[SelfTestArg.Length..].Trim('"');
        var result = Run();
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                result.Ok,
                result.Error,
                result.LibsodiumPath,
                result.VcRuntimePath,
                BaseDirectory = AppContext.BaseDirectory,
                Architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* diagnose mag de app nooit laten falen */ }

        // Write failures are swallowed, so the exit code reflects only the test: 0 on success, 4
        // otherwise.
        return result.Ok ? 0 : 4;
    }

    public sealed record Result(bool Ok, string? Error, string? LibsodiumPath, string? VcRuntimePath);
}
