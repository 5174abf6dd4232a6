/*
 * Installs digiCamControl from its single pinned URL. It skips when CameraControl.exe already
 * exists. Otherwise it downloads into a fresh temp folder, verifies the file against
 * DccInstallerPin, runs it silently and checks again. Each step maps to a Result value, and the
 * finally block removes the temp folder on every path.
 */
using CydaTro.Core.Cameras;

namespace CydaTro.Setup;

/// <summary>digiCamControl <see cref="DccInstallerPin.Version"/>: downloaden, pin controleren, stil installeren.</summary>
internal static class SetupDigiCam
{
    internal enum Result { Installed, AlreadyInstalled, DownloadFailed, VerificationFailed, InstallerFailed, InstallUnverified }

    /// <summary>De installatiemappen waarin de booth CameraControl.exe zoekt.</summary>
    internal static bool IsInstalled() =>
        new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "digiCamControl", "CameraControl.exe"))
            .Any(File.Exists);

    internal static Result Install(Action<string> log)
    {
        if (IsInstalled())
            return Result.AlreadyInstalled;
        var directory = Directory.CreateTempSubdirectory("torrinia-dcc-");
        try
        {
            var installer = Path.Combine(directory.FullName, DccInstallerPin.FileName);
            // There is only one source, so a failed download returns DownloadFailed at once.
            if (!PinnedInstaller.Download([DccInstallerPin.Url], installer, DccInstallerPin.SizeBytes, log))
                return Result.DownloadFailed;
            var verdict = DccInstallerPin.Verify(installer);
            if (verdict != DccInstallerVerdict.Ok)
            {
                log("  digiCamControl: " + verdict);
                return Result.VerificationFailed;
            }
            // Run picks silent arguments from the detected installer framework and blocks until
            // the installer exits.
            var exit = PinnedInstaller.Run(installer);
            if (exit is not (0 or 3010))
            {
                log($"  digiCamControl exit {exit}");
                return Result.InstallerFailed;
            }
            // Installed requires CameraControl.exe in either Program Files root after the run.
            return IsInstalled() ? Result.Installed : Result.InstallUnverified;
        }
        finally
        {
            PinnedInstaller.Delete(directory);
        }
    }
}
