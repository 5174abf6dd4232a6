/*
 * Installs the CASH-Interface2 Keystroke client from a pinned download. Install returns early when
 * IsInstalled finds the client. Otherwise it downloads into a fresh temp folder, trying the
 * primary URL and then the mirror, and verifies the file with Ci2KeystrokePin. It then runs the
 * installer silently and checks again. Each outcome maps to one Result value, and the finally
 * block removes the temp folder on every path.
 */
using CydaTro.Core.Payments;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;

namespace CydaTro.Setup;

/// <summary>CASH-Interface2 Keystroke <see cref="Ci2KeystrokePin.Version"/>: downloaden, pin controleren, stil installeren.</summary>
internal static class SetupCi2Keystroke
{
    internal enum Result { Installed, AlreadyInstalled, DownloadFailed, VerificationFailed, InstallerFailed, InstallUnverified }

    /// <summary>Geregistreerd als geïnstalleerd programma, of de keystroke-client in een van de gebruikelijke mappen.</summary>
    internal static bool IsInstalled()
    {
        // The installed-programs list is checked first. Only a detector hit for CASH-Interface2
        // with state Ok counts.
        if (ExternalToolDetector.Detect(WindowsInstalledPrograms.Read())
            .Any(t => t.Id == ToolCatalog.CashInterface2 && t.State == ToolState.Ok))
            return true;
        // As a fallback, every exe in three known folder names under both Program Files roots is
        // handed to PickExecutable.
        var files = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .SelectMany(f => new[] { @"bksoft\CI2keystroke", "CASH-Interface2", "CI2Keystroke" }
                .Select(d => Path.Combine(Environment.GetFolderPath(f), d)))
            .Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.exe"));
        return Ci2KeystrokeProgram.PickExecutable(files) is not null;
    }

    internal static Result Install(Action<string> log)
    {
        if (IsInstalled())
            return Result.AlreadyInstalled;
        var directory = Directory.CreateTempSubdirectory("torrinia-ci2-");
        try
        {
            var installer = Path.Combine(directory.FullName, Ci2KeystrokePin.FileName);
            if (!PinnedInstaller.Download(
                    [Ci2KeystrokePin.Url, Ci2KeystrokePin.MirrorUrl], installer, Ci2KeystrokePin.SizeBytes, log))
                return Result.DownloadFailed;
            var verdict = Ci2KeystrokePin.Verify(installer);
            if (verdict != Ci2InstallerVerdict.Ok)
            {
                log("  CASH-Interface2: " + verdict);
                return Result.VerificationFailed;
            }
            var exit = PinnedInstaller.Run(installer);
            // Exit codes 0 and 3010 (success, reboot required) both count as a finished run.
            if (exit is not (0 or 3010))
            {
                log($"  CASH-Interface2 exit {exit}");
                return Result.InstallerFailed;
            }
            // A clean exit that is still not detected afterwards is reported separately as
            // InstallUnverified.
            return IsInstalled() ? Result.Installed : Result.InstallUnverified;
        }
        finally
        {
            PinnedInstaller.Delete(directory);
        }
    }
}
