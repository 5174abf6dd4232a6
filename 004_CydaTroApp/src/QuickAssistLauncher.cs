/*
 * Opens Windows Quick Assist on request. It tries the shell protocol first and the executable in
 * the system folder second, and logs the outcome.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;

namespace CydaTro.App;

internal static class QuickAssistLauncher
{
    public static bool TryOpen(Action<string> log)
    {
        if (!OperatingSystem.IsWindows()) return false;
        foreach (var target in new[]
        {
            // Officiële shell-protocol voor de moderne Quick Assist-app.
            "ms-quick-assist:",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "quickassist.exe")
        })
        {
            // Success means Process.Start did not throw. Only the three listed exception types
            // move on to the next target; any other propagates to the caller.
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                log("Support: Quick Assist geopend op verzoek van Beheer.");
                return true;
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
            {
                // Probeer de volgende ondergrond in dezelfde broncode-volgorde.
            }
        }

        log("Support: Quick Assist niet gevonden op deze Windows-installatie.");
        return false;
    }
}
