/*
 * Installs an embedded Windows Installer package, through either a console question-and-answer
 * flow or a separate wizard, then checks and configures the result. Main picks the mode from the
 * arguments. The console path Run reads earlier choices from the machine registry to fill in
 * defaults, asks each question, and packs the answers into a SetupChoices record. It hands that
 * record to Execute, which the wizard also calls with its own log callback. Execute checks
 * prerequisites, creates the account, runs msiexec, and only after a successful exit code verifies
 * binaries and services, then writes the registry and applies logon, shell and optional extras.
 * The static _lang field is shared state: T reads it, and Run and Execute overwrite it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace CydaTro.Setup;

/// <summary>
/// CydaTro installatie: console- en wizardmodus. Installeert het ingesloten MSI-pakket,
/// controleert de geïnstalleerde bestanden en services en legt de keuzes vast in het register.
/// </summary>
static class Program
{
    /// <summary>
    /// Manifest resource name of the embedded package; ExtractPayload throws when the assembly does
    /// not contain it.
    /// </summary>
    const string PayloadResource = "CydaTro.Payload.msi";
    /// <summary>
    /// HKLM key read by the Current* helpers and ReadInstalledSettings, and written by Execute only
    /// after every post-install check passed; Execute also reads InstallFolder from it after
    /// msiexec returns.
    /// </summary>
    const string RegistryRoot = @"SOFTWARE\TORRINIA Tech\CydaTro";

    internal const string GreenscreenBetaValue = "GreenscreenBeta";

    /// <summary>GreenScreenPro beta-opt-in uit het register.</summary>
    internal static bool CurrentGreenscreenBeta()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryRoot);
            // True only for a DWORD (int) equal to 1; a missing key, a missing value, any other
            // type or an exception while reading all give false, so the console question then
            // defaults to No.
            return key?.GetValue(GreenscreenBetaValue) is int v && v == 1;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal const string NativePilotValue = "NativePilot";

    /// <summary>Native pilot-opt-in uit het register.</summary>
    internal static bool CurrentNativePilot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryRoot);
            // Same rule as the greenscreen flag: only an int 1 counts; anything else, including
            // read errors, is false.
            return key?.GetValue(NativePilotValue) is int v && v == 1;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the Current* helpers this has no try/catch, so registry errors reach the caller; Run
    /// calls it first, so such an error ends in Main's handler.
    /// </summary>
    internal static InstalledSettings ReadInstalledSettings()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryRoot);
        using var winlogon = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
        var user = key?.GetValue("KioskUser") as string;
        var autoWinlogon = winlogon?.GetValue("DefaultUserName") as string;
        // Autologon counts as active only when all three hold, e.g. KioskUser "Booth", Winlogon
        // DefaultUserName "booth" and AutoAdminLogon "1" give true; AutoAdminLogon "0", a
        // different user or a blank KioskUser give false.
        var autologon = !string.IsNullOrWhiteSpace(user)
                        && string.Equals(user, autoWinlogon, StringComparison.OrdinalIgnoreCase)
                        && winlogon?.GetValue("AutoAdminLogon") as string == "1";
        // Kiosk stays null when no int KioskMode value exists, so Run can fall back to its own
        // default of Yes instead of treating a missing value as No.
        return new InstalledSettings(
            user,
            key?.GetValue("KioskMode") is int kiosk ? kiosk == 1 : null,
            autologon,
            key?.GetValue("InstallLanguage") as string,
            key?.GetValue("InstallationRole") as string);
    }

    /// <summary>
    /// Lets a reinstall keep the existing Winlogon autologon for the same user without asking for
    /// the password again; the user name match is case-insensitive.
    /// </summary>
    internal static bool CanKeepAutoLogon(string user)
    {
        var current = ReadInstalledSettings();
        return current.Autologon
               && string.Equals(current.User, user, StringComparison.OrdinalIgnoreCase);
    }

    [STAThread]
    static int Main(string[] args)
    {
        // SingleOrDefault throws if the smoke argument appears twice; the slice keeps the text
        // after '=', e.g. "--completion-smoke=abc" passes "abc". This match is case-sensitive,
        // while the two flags below are not.
        var smokeLeg = args
            .SingleOrDefault(a => a.StartsWith("--completion-smoke=", StringComparison.Ordinal));
        if (smokeLeg is not null)
            return SetupWizard.RunCompletionSmoke(smokeLeg["--completion-smoke=".Length..]);

        // Checked before --console, so this flag only restores tuning and returns 0 even when
        // --console is also given.
        if (args.Any(a => a.Equals("--restore-booth-tuning", StringComparison.OrdinalIgnoreCase)))
        {
            SetupBoothTuning.Restore(Console.WriteLine);
            return 0;
        }

        if (!args.Any(a => a.Equals("--console", StringComparison.OrdinalIgnoreCase)))
            return SetupWizard.RunWizard();

        // The console is attached before any output; UTF-8 output keeps accented strings such as
        // "Français" intact.
        ConsoleHost.Attach();
        Console.OutputEncoding = Encoding.UTF8;
        // Any exception from the console flow is shown in red with the localized failure prefix
        // and waits for Enter before exit code 1; user cancellations inside Run return 2 instead.
        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(T("failed") + ": " + ex.Message);
            Console.ResetColor();
            Wait();
            return 1;
        }
    }

    /// <summary>
    /// Starts as "nl" and is replaced by Run and Execute; every T lookup reads whatever value was
    /// set last.
    /// </summary>
    static string _lang = "nl";

    internal static string Lang
    {
        get => _lang;
        set => _lang = value;
    }
    internal static string T(string key) => Strings.Get(_lang, key);

    /// <summary>
    /// Edition precedence is the TORRINIA_SETUP_EDITION environment variable, then the recorded
    /// InstallationRole, then the build default. The language is first set from the registry or
    /// build default so the header and language menu appear in the earlier language; the answer
    /// then replaces it.
    /// </summary>
    static int Run(string[] args)
    {
        var installed = ReadInstalledSettings();
        var edition = Environment.GetEnvironmentVariable("TORRINIA_SETUP_EDITION")
                      ?? installed.Edition
                      ?? BuildInfo.Edition;
        _lang = installed.Language ?? BuildInfo.DefaultLanguage;
        Console.Title = "CydaTro";
        // Header clears the screen, so it is redrawn after each choice to show the title in the
        // newly chosen language.
        Header();
        _lang = AskLanguage();
        Header();
        edition = AskEdition(edition);
        Header();
        Console.WriteLine(T("edition") + ": " + EditionName(edition));
        Console.WriteLine();

        var account = AskAccount(installed.User);
        // Kiosk mode defaults to Yes when no earlier KioskMode value exists.
        var kiosk = AskYesNo(T("kioskQuestion"), installed.Kiosk ?? true);

        Console.WriteLine(T("vddExplain"));
        var virtualDisplay = AskYesNo(T("vddQuestion"), false);
        // OpenRGB: alleen vragen als deze build OpenRGB bevat (standaard Nee).
        var openRgb = false;
        if (BuildInfo.IncludesOpenRgb)
        {
            Console.WriteLine(T("openRgbExplain"));
            openRgb = AskYesNo(T("openRgbQuestion"), false);
        }

        var digiCam = false;
        // TV-scherm en deelzuil krijgen geen camerasoftware; alleen vragen als DigiCam nog ontbreekt.
        var wantsCamera = edition != "display" && edition != "share_station" && !SetupDigiCam.IsInstalled();
        if (wantsCamera)
        {
            Console.WriteLine(T("dccExplain"));
            digiCam = AskYesNo(T("dccQuestion"), false) && AcceptLicense(ThirdPartyLicenses.DigiCamControl);
        }

        var ci2 = false;
        // Same rule as the camera option: skipped for the two non-photo roles or when already
        // installed, and Yes needs the license accepted.
        var wantsCi2 = edition != "display" && edition != "share_station" && !SetupCi2Keystroke.IsInstalled();
        if (wantsCi2)
        {
            Console.WriteLine(T("ci2Explain"));
            ci2 = AskYesNo(T("ci2Question"), false) && AcceptLicense(ThirdPartyLicenses.CashInterface2);
        }

        var greenscreenBeta = false;
        var nativePilot = false;
        // Booth-only opt-ins need two Yes answers. The first defaults to the current registry
        // value but the confirmation defaults to No, so pressing Enter twice on an enabled option
        // turns it off. Other roles keep both false.
        if (edition == "booth")
        {
            Console.WriteLine(T("gsExplain"));
            greenscreenBeta = AskYesNo(T("gsQuestion"), CurrentGreenscreenBeta()) && AskYesNo(T("gsConfirm"), false);
            Console.WriteLine(T("npExplain"));
            nativePilot = AskYesNo(T("npQuestion"), CurrentNativePilot()) && AskYesNo(T("npConfirm"), false);
        }
        // When the runtime is not present, the user must agree to installing it; refusing ends
        // with exit code 2 before anything changes. Whenever Run continues past here, consent is
        // true.
        var vc = SetupCryptoRuntime.Detect();
        var vcConsent = vc.State == Core.Tools.VcRuntimeState.Present;
        if (!vcConsent)
        {
            Console.WriteLine();
            Console.WriteLine(T("vcMissing") + " (" + vc.Detail + ")");
            Console.WriteLine(
                "  https://visualstudio.microsoft.com/license-terms/vs2022-cruntime/");
            if (!AskYesNo(T("vcQuestion"), true))
            {
                Console.WriteLine(T("vcRequired"));
                Wait();
                return 2;
            }
            vcConsent = true;
        }

        var autologon = false;
        string? password = null;
        // Example: reinstalling for existing user "booth" whose autologon is already active sets
        // preserve to true, so autologon defaults to Yes and no password is asked. Execute later
        // sees the null password and leaves Winlogon as is.
        var preserveAutologon = !account.Create && CanKeepAutoLogon(account.UserName);
        if (AskYesNo(T("autologonQuestion"), preserveAutologon || account.Created))
        {
            autologon = true;
            Console.WriteLine(T("autologonWarn"));
            // A new account reuses the password typed when creating it; otherwise the user's
            // password is asked for, because Execute refuses autologon without one unless it can
            // be kept.
            if (!preserveAutologon)
                password = account.Password ?? AskSecret(T("accountPassword") + " (" + account.UserName + "): ");
        }

        Console.WriteLine();
        Console.WriteLine("--- " + T("summary") + " ---");
        Console.WriteLine("  " + T("edition") + ": " + EditionName(edition));
        // The language prompt text ends in a colon, which is trimmed so the summary line reads as
        // a label.
        Console.WriteLine("  " + T("chooseLanguage").TrimEnd(':') + " " + _lang);
        Console.WriteLine("  " + T("accountQuestion") + " " + account.UserName);
        Console.WriteLine("  " + T("kioskQuestion") + " " + (kiosk ? T("yes") : T("no")));
        Console.WriteLine("  " + T("autologonQuestion") + " " + (autologon ? T("yes") : T("no")));
        Console.WriteLine("  " + T("vddQuestion") + " " + (virtualDisplay ? T("yes") : T("no")));
        if (BuildInfo.IncludesOpenRgb)
            Console.WriteLine("  " + T("openRgbQuestion") + " " + (openRgb ? T("yes") : T("no")));
        if (wantsCamera)
            Console.WriteLine("  " + T("dccQuestion") + " " + (digiCam ? T("yes") : T("no")));
        if (wantsCi2)
            Console.WriteLine("  " + T("ci2Question") + " " + (ci2 ? T("yes") : T("no")));
        Console.WriteLine();
        // Productvoorwaarden vóór de bevestiging tonen.
        Console.WriteLine(T("productTerms"));
        Console.WriteLine(ProductTerms.Text);
        Console.WriteLine("https://vendor.example/voorwaarden/");
        Console.WriteLine();
        // Confirmation defaults to Yes; cancelling returns 2 before Execute runs, so nothing has
        // been installed yet.
        if (!AskYesNo(T("confirm"), true))
        {
            Console.WriteLine(T("cancelled"));
            Wait();
            return 2;
        }

        var choices = new SetupChoices(_lang, edition, account, kiosk, virtualDisplay, openRgb,
            digiCam, ci2, vc, vcConsent, autologon, password, greenscreenBeta, nativePilot);
        // Exceptions from Execute are not caught here; they reach Main's handler and give exit
        // code 1.
        Execute(choices, Console.WriteLine);
        // Restart defaults to No; a failed restart is only printed and setup still returns 0.
        if (AskYesNo(T("setupRestartNow"), false))
        {
            try
            {
                RestartAfterInstall();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        return 0;
    }

    /// <summary>
    /// Gedeelde installatiekern voor de console- en de wizard-modus. <paramref name="log"/> is de
    /// modusspecifieke uitvoerregel (Console.WriteLine of de wizard-voortgang).
    /// </summary>
    internal static void Execute(SetupChoices c, Action<string> log)
    {
        // Sets the language from the choices so wizard calls also log and throw in the chosen
        // language. The x64 check comes before any change to the machine.
        _lang = c.Lang;
        if (RuntimeInformation.OSArchitecture != Architecture.X64)
            throw new PlatformNotSupportedException(T("windowsX64Required"));

        // Existing autologon is kept only when autologon is wanted, no password was given, the
        // account is not new and the registry shows autologon active for this user. In every other
        // autologon case a password is required, and its absence throws before installation
        // starts.
        var keepAutologon = c.Autologon && c.AutologonPassword == null && !c.Account.Create
                            && CanKeepAutoLogon(c.Account.UserName);
        if (c.Autologon && !keepAutologon && string.IsNullOrEmpty(c.AutologonPassword))
            throw new InvalidOperationException(T("wizAutologonPassword"));

        // WebView2-runtime vóór de installatie controleren.
        log(T("webView2Checking"));
        // Blocks on the asynchronous WebView2 check; its returned version is only logged.
        var webView2Version = Prerequisites.EnsureWebView2Async().GetAwaiter().GetResult();
        log("  WebView2 Evergreen " + webView2Version);
        // VcBefore is the detection made before setup; only a non-present result triggers
        // installation. A result that Usable rejects throws with its reasons before msiexec runs.
        if (c.VcBefore.State != Core.Tools.VcRuntimeState.Present)
        {
            log(T("vcInstalling"));
            var vc2017 = SetupCryptoRuntime.Install(c.VcConsent);
            log($"  {vc2017.Status}: {vc2017.Detail}");
            if (!SetupCryptoRuntime.Usable(vc2017))
                throw new InvalidOperationException(
                    $"{T("vcFailed")} [{string.Join(", ", vc2017.Reasons)}] {vc2017.Detail}");
        }

        // The account is created before msiexec, so it exists by the time its name is passed as
        // TORRINIA_KIOSK_USER.
        if (c.Account.Create && !LocalAccounts.Exists(c.Account.UserName))
            LocalAccounts.Create(c.Account.UserName, c.Account.Password);

        log(T("installing"));
        // The package is copied to a temp file that the finally block deletes whatever msiexec
        // returned. The verbose log path is fixed, so each run overwrites it, and it is named in
        // later error messages.
        var msi = ExtractPayload();
        var msiLog = Path.Combine(Path.GetTempPath(), "cydatro-install.log");
        int exit;
        try
        {
            // /i installs, /qb! shows basic progress UI without a cancel button, /norestart
            // suppresses reboots, /l*v writes the verbose log. The properties hand the user,
            // language, role and RGB flag ("1" or "0") to the package.
            exit = RunMsiexec(
                new[] { "/i", msi, "/qb!", "/norestart", "/l*v", msiLog },
                new[]
                {
                    ("TORRINIA_KIOSK_USER", c.Account.UserName),
                    ("TORRINIA_INSTALL_LANGUAGE", _lang),
                    ("TORRINIA_INSTALLATION_ROLE", c.Edition),
                    ("TORRINIA_INSTALL_OPENRGB", c.OpenRgb ? "1" : "0"),
                });
        }
        finally
        {
            try
            {
                File.Delete(msi);
            }
            catch (IOException)
            {
                // %TEMP% has already been removed or locked; never turn this cleanup
                // into a false installation failure after msiexec has returned.
            }
            catch (UnauthorizedAccessException)
            {
                // Protected host security policy may retain an inspected temp file.
            }
        }

        // 0 is success and 3010 is success with a reboot required; any other code throws with the
        // code and log path, and then nothing below runs.
        switch (exit)
        {
            case 0 or 3010:
                // OpenRGB-pakket na installatie verifiëren.
                if (c.OpenRgb)
                {
                    // The RGB package counts as installed only if InstallFolder is a string and
                    // the verifier's verdict is Ok; otherwise the install is reported as failed.
                    using var openRgbKey = Registry.LocalMachine.OpenSubKey(RegistryRoot);
                    if (openRgbKey?.GetValue("InstallFolder") is not string openRgbRoot ||
                        Core.Tools.OpenRgbPackageVerifier.Verify(
                            openRgbRoot,
                            new Core.Tools.Windows.WindowsPackageFileInspector())
                            .Verdict != Core.Tools.PackageVerdict.Ok)
                        throw new InvalidOperationException(
                            $"{T("openRgbFailed")} Log: {msiLog}");
                    log(T("openRgbInstalled"));
                }
                // Runtimecontrole na installatie: een controle die de geïnstalleerde payload
                // niet kan bewijzen, is geen geslaagde installatie.
                log(T("cryptoChecking"));
                // A probe that cannot prove the installed payload works aborts setup. The evidence
                // path is appended only when the probe supplies one.
                var probe = SetupCryptoRuntime.ProbeInstalledPayload();
                log("  " + probe.Detail);
                if (!probe.Ok)
                    throw new InvalidOperationException(
                        $"{T("cryptoFailed")} {probe.Detail}" +
                        (probe.EvidencePath is null ? "" : $" ({probe.EvidencePath})"));
                // Geïnstalleerde executables en hun versie controleren.
                log(T("verifying"));
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryRoot))
                {
                    var folder = key?.GetValue("InstallFolder") as string;
                    if (string.IsNullOrWhiteSpace(folder))
                        throw new InvalidOperationException(T("failed") + " (" + msiLog + ")");
                    foreach (var binary in new[]
                        {
                            "CydaTro.App.exe",
                            "CydaTro.Bridge.exe",
                            "CydaTro.Watchdog.exe",
                            "CydaTro.PrintAgent.exe",
                        })
                    {
                        var path = Path.Combine(folder, binary);
                        if (!File.Exists(path))
                            throw new FileNotFoundException(binary + " (" + msiLog + ")", path);
                        var installedVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                        var actualBinaryVersion =
                            $"{installedVersion.FileMajorPart}.{installedVersion.FileMinorPart}."
                            + installedVersion.FileBuildPart;
                        if (actualBinaryVersion != BuildInfo.Version)
                            throw new InvalidOperationException(
                                $"{binary}: {installedVersion.FileVersion} / {BuildInfo.Version} "
                                + $"({msiLog})");
                        log("  " + binary + " " + BuildInfo.Version);
                    }
                }

                // Each service gets up to 30 seconds to reach Running. A timeout or an unknown
                // service throws out of Execute, so the registry settings below are never written.
                foreach (var service in new[] { "CydaTroBridge", "CydaTroWatchdog" })
                {
                    using var controller = new ServiceController(service);
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    log("  " + service + ": " + T("serviceOk"));
                }
                // Alleen Booth print.
                if (c.Edition == "booth")
                    CheckPrintSpooler(log);

                // Choices are stored only after all verification passed. CreateSubKey opens or
                // creates the key, and both opt-ins are written as 0 for any role other than
                // booth, whatever the flags say.
                log(T("configuring"));
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryRoot))
                {
                    key.SetValue("InstallLanguage", c.Lang, RegistryValueKind.String);
                    key.SetValue("KioskUser", c.Account.UserName, RegistryValueKind.String);
                    key.SetValue("KioskMode", c.Kiosk ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("AutoLogon", c.Autologon ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("InstallationRole", c.Edition, RegistryValueKind.String);
                    key.SetValue(GreenscreenBetaValue,
                        c.Edition == "booth" && c.GreenscreenBeta ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(NativePilotValue,
                        c.Edition == "booth" && c.NativePilot ? 1 : 0, RegistryValueKind.DWord);
                }
                // Three cases: a supplied password enables autologon; autologon with a null
                // password is the keep case and leaves Winlogon untouched; autologon off disables
                // it.
                if (c.Autologon && c.AutologonPassword != null)
                {
                    WindowsLogon.EnableAutoLogon(c.Account.UserName, c.AutologonPassword);
                }
                else if (!c.Autologon)
                {
                    WindowsLogon.DisableAutoLogon();
                }
                // The kiosk shell is applied or removed for the chosen user on every run, so
                // rerunning setup with kiosk off undoes an earlier kiosk setup.
                if (c.Kiosk)
                    WindowsLogon.ApplyKioskShell(c.Account.UserName);
                else
                    WindowsLogon.RemoveKioskShell(c.Account.UserName);
                if (c.VirtualDisplay)
                    log(SetupVirtualDisplay.Install(T));

                // Failures of the camera and CI2 installers are only logged and do not fail the
                // install; CI2 also has a separate message for an install that could not be
                // verified.
                if (c.DigiCam)
                {
                    log(T("dccInstalling"));
                    var result = SetupDigiCam.Install(log);
                    log(result is SetupDigiCam.Result.Installed or SetupDigiCam.Result.AlreadyInstalled
                        ? T("dccInstalled")
                        : $"{T("dccFailed")} ({result})");
                }
                if (c.Ci2)
                {
                    log(T("ci2Installing"));
                    var result = SetupCi2Keystroke.Install(log);
                    log(result is SetupCi2Keystroke.Result.Installed or SetupCi2Keystroke.Result.AlreadyInstalled
                        ? T("ci2Installed")
                        : result == SetupCi2Keystroke.Result.InstallUnverified
                            ? T("ci2Unverified")
                            : $"{T("ci2Failed")} ({result})");
                }
                // Booth-tuning niet voor TV-scherm en deelzuil.
                if (c.Edition != "display" && c.Edition != "share_station")
                    SetupBoothTuning.Apply(log);

                // Vereisten detecteren en rapporteren.
                log("");
                log("--- Prerequisites (CydaTro Online Edition) ---");
                // Detection results are logged in columns (key padded to 16, state to 21, left
                // aligned); blocking prerequisites are listed but do not throw.
                var prereq = Prerequisites.DetectAndWrite();
                foreach (var item in prereq.Items)
                    log($"  {item.Key,-16} {item.State,-21} {item.Detail}");
                if (prereq.Blocks.Count > 0)
                    log("  blocked: " + string.Join(", ", prereq.Blocks));

                log("");
                log(T("done"));
                break;
            default:
                throw new InvalidOperationException($"msiexec exit {exit}. Log: {msiLog}");
        }
    }

    /// <summary>
    /// Runs shutdown.exe from the System folder with an immediate restart (/t 0) and the given /d
    /// reason argument; a non-zero exit code throws with that code.
    /// </summary>
    internal static void RestartAfterInstall()
    {
        // Geplande herstart via de Windows shutdown-tool (/d p:4:2).
        var exit = RunProcess(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"),
            new[] { "/r", "/t", "0", "/d", "p:4:2" });
        if (exit != 0)
            throw new InvalidOperationException($"{T("setupRestartFailed")} ({exit})");
    }

    /// <summary>
    /// The spooler is started only when it is not disabled and is stopped, and a pending start gets
    /// 20 seconds. A disabled spooler is left alone and only its state is logged.
    /// </summary>
    static void CheckPrintSpooler(Action<string> log)
    {
        using var spooler = new ServiceController("Spooler");
        try
        {
            if (spooler.StartType != ServiceStartMode.Disabled &&
                spooler.Status == ServiceControllerStatus.Stopped)
                spooler.Start();
            if (spooler.Status == ServiceControllerStatus.StartPending)
                spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            log($"  Windows Print Spooler: {spooler.Status} ({spooler.StartType})");
        }
        catch (Exception ex) when (ex is InvalidOperationException or
                                          System.ServiceProcess.TimeoutException)
        {
            // A spooler that cannot be started does not abort an otherwise
            // complete installation; it is only reported.
            log("  Windows Print Spooler: " + ex.Message);
        }
    }

    static void Header()
    {
        // Clearing the console removes all earlier output, so any text meant to stay visible must
        // be written after Header.
        Console.Clear();
        Console.WriteLine("==============================================");
        Console.WriteLine("  " + T("title") + "  " + BuildInfo.Version);
        Console.WriteLine("==============================================");
        Console.WriteLine();
    }

    /// <summary>Weergavenaam van een installatierol (payload Edition-token); onbekend/oude
    /// waarde valt veilig terug op de Photobooth-naam.</summary>
    internal static string EditionName(string edition) => edition switch
    {
        "display" => "CydaTro TV-scherm",
        "share_station" => "CydaTro Deelzuil",
        _ => "CydaTro Photobooth",
    };

    /// <summary>
    /// Accepts Enter for the preset, a menu number from 1 to 3, or the role token in any case. "2"
    /// gives share_station, "DISPLAY" gives display, and "4" reprompts. End of input (null) also
    /// returns the preset.
    /// </summary>
    static string AskEdition(string preset)
    {
        string[] editions = { "booth", "share_station", "display" };
        Console.WriteLine(T("editionQuestion"));
        Console.WriteLine("  [1] " + T("editionBooth"));
        Console.WriteLine("  [2] " + T("editionShareStation"));
        Console.WriteLine("  [3] " + T("editionDisplay"));
        Console.WriteLine($"  ({T("default")}: {EditionName(preset)})");
        while (true)
        {
            Console.Write("> ");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(answer))
                return preset;
            if (int.TryParse(answer, out var n) && n >= 1 && n <= editions.Length)
                return editions[n - 1];
            if (editions.Contains(answer))
                return answer;
            Console.WriteLine(T("invalid"));
        }
    }

    /// <summary>
    /// Enter or end of input returns the build default, not the earlier installed language. The
    /// codes and names arrays must stay aligned by index.
    /// </summary>
    static string AskLanguage()
    {
        string[] codes = { "nl", "en", "de", "fr" };
        string[] names = { "Nederlands", "English", "Deutsch", "Français" };
        Console.WriteLine(T("chooseLanguage"));
        for (var i = 0; i < codes.Length; i++)
            Console.WriteLine($"  [{i + 1}] {names[i]}");
        while (true)
        {
            Console.Write("> ");
            var answer = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(answer))
                return BuildInfo.DefaultLanguage;
            if (int.TryParse(answer, out var n) && n >= 1 && n <= codes.Length)
                return codes[n - 1];
            // answer cannot be null here because null already returned above, so the lowercase
            // match accepts codes such as "EN".
            if (codes.Contains(answer.ToLowerInvariant()))
                return answer.ToLowerInvariant();
            Console.WriteLine(T("invalid"));
        }
    }

    /// <summary>
    /// Option 1, also chosen by Enter, uses the registered kiosk user or else the current Windows
    /// user. Option 2 requires an existing local account. Option 3 defaults the name to "cydatro"
    /// and needs a password of at least 8 characters; any rejection reprints the prompt and asks
    /// again.
    /// </summary>
    static AccountChoice AskAccount(string? installedUser)
    {
        Console.WriteLine();
        Console.WriteLine(T("accountQuestion"));
        var current = string.IsNullOrWhiteSpace(installedUser) ? Environment.UserName : installedUser;
        Console.WriteLine($"  [1] {T("accountCurrent")} ({current})");
        Console.WriteLine("  [2] " + T("accountExisting"));
        Console.WriteLine("  [3] " + T("accountNew"));
        while (true)
        {
            Console.Write("> ");
            var answer = Console.ReadLine()?.Trim();
            if (answer is "" or "1")
                return new AccountChoice(current, false, null);
            if (answer is "2")
            {
                var existing = AskText(T("accountName") + ": ");
                if (!LocalAccounts.Exists(existing))
                {
                    Console.WriteLine(T("invalid"));
                    continue;
                }
                return new AccountChoice(existing, false, null);
            }
            if (answer is "3")
            {
                var name = AskText(T("accountName") + " [cydatro]: ");
                if (string.IsNullOrWhiteSpace(name))
                    name = "cydatro";
                var password = AskSecret(T("accountPassword") + ": ");
                if (password.Length < 8)
                {
                    Console.WriteLine(T("invalid"));
                    continue;
                }
                return new AccountChoice(name, true, password);
            }
            Console.WriteLine(T("invalid"));
        }
    }

    static string AskText(string prompt)
    {
        Console.Write(prompt);
        return (Console.ReadLine() ?? string.Empty).Trim();
    }

    /// <summary>
    /// Reads keys without echo. Backspace removes the last character, other control keys are
    /// ignored, and Enter ends input; typing "ab", Backspace, "c" returns "ac".
    /// </summary>
    static string AskSecret(string prompt)
    {
        Console.Write(prompt);
        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter)
                break;
            if (key.Key == ConsoleKey.Backspace)
            {
                if (builder.Length > 0)
                    builder.Length--;
                continue;
            }
            if (!char.IsControl(key.KeyChar))
                builder.Append(key.KeyChar);
        }
        Console.WriteLine();
        return builder.ToString();
    }

    static bool AskYesNo(string question, bool preset)
    {
        // The default answer is shown in brackets, and Enter returns that preset.
        var suffix = preset ? "[" + T("yes") + "]/" + T("no") : T("yes") + "/[" + T("no") + "]";
        while (true)
        {
            Console.Write(question + " " + suffix + " > ");
            var answer = (Console.ReadLine() ?? string.Empty).Trim().ToLowerInvariant();
            if (answer.Length == 0)
                return preset;
            // Accepts yes/no words in Dutch, English, French and German ("ja" covers both Dutch
            // and German); any other input repeats the question.
            if (answer is "j" or "ja" or "y" or "yes" or "o" or "oui")
                return true;
            if (answer is "n" or "nee" or "no" or "nein" or "non")
                return false;
            Console.WriteLine(T("invalid"));
        }
    }

    static string ExtractPayload()
    {
        // The GUID "N" format gives a unique 32-hex-digit temp name. Both streams are disposed on
        // return, so the file is closed before msiexec opens it; the caller is responsible for
        // deleting it.
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
                             ?? throw new InvalidOperationException(
                                 "CydaTro.Payload.msi ontbreekt in dit installatiebestand.");
        var file = Path.Combine(Path.GetTempPath(), $"cydatro-{Guid.NewGuid():N}.msi");
        using var output = File.Create(file);
        resource.CopyTo(output);
        return file;
    }

    /// <summary>Bouwt de msiexec-opdrachtregel uit switches en eigenschap=waarde-paren: switches
    /// die met een slash beginnen blijven onaangehaald, andere onderdelen en alle waarden worden
    /// aangehaald met verdubbelde embedded quotes.</summary>
    internal static string MsiexecCommandLine(
        IEnumerable<string> switches, IEnumerable<(string Name, string Value)> properties)
    {
        // Example: switches "/i" and @"C:\T\a b.msi" with property ("P", "x\"y") give: /i "C:\T\a
        // b.msi" P="x""y". A null value becomes "", and the order of switches and properties is
        // kept.
        static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        var parts = new List<string>();
        foreach (var s in switches)
            parts.Add(s.StartsWith('/') ? s : Quote(s));
        foreach (var (name, value) in properties)
            parts.Add(name + "=" + Quote(value ?? string.Empty));
        return string.Join(' ', parts);
    }

    static int RunMsiexec(IEnumerable<string> switches, IEnumerable<(string Name, string Value)> properties)
    {
        // The whole command line is built by MsiexecCommandLine, unlike RunProcess, which quotes
        // each argument separately through ArgumentList.
        var startInfo = new ProcessStartInfo(
            "msiexec.exe", MsiexecCommandLine(switches, properties))
        {
            UseShellExecute = false,
        };
        using var process = Process.Start(startInfo)
                             ?? throw new InvalidOperationException("msiexec.exe kon niet starten.");
        // Blocks until msiexec exits, so Execute's checks run only after the installation has
        // finished.
        process.WaitForExit();
        return process.ExitCode;
    }

    static int RunProcess(string fileName, IEnumerable<string> arguments)
    {
        // ArgumentList quotes each argument on its own, so values with spaces need no manual
        // quoting.
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)
                             ?? throw new InvalidOperationException(fileName + " kon niet starten.");
        process.WaitForExit();
        return process.ExitCode;
    }

    internal static bool ServiceRunning(string name)
    {
        // Any exception, such as asking for a service that does not exist, results in false
        // instead of an error.
        try
        {
            using var service = new ServiceController(name);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    static void Wait()
    {
        Console.WriteLine();
        Console.WriteLine(T("pressEnter"));
        Console.ReadLine();
    }

    /// <summary>
    /// Derde-partij-licentiegate: toon product, versie, uitgever, licentie en URL en vraag expliciete
    /// toestemming vóór installatie. Weigering slaat de optie over.
    /// </summary>
    static bool AcceptLicense(ThirdPartyLicense l)
    {
        Console.WriteLine();
        Console.WriteLine(T("wizLicenses"));
        Console.WriteLine("  " + l.Product + " " + l.Version);
        Console.WriteLine("  " + T("licVendor") + ": " + l.Vendor);
        Console.WriteLine($"  {T("licLicense")}: {l.License} - {l.Url}");
        // NoteKey is optional; when set, it is a localization key looked up through T, not literal
        // text.
        if (l.NoteKey is not null)
            Console.WriteLine("  " + T(l.NoteKey));
        Console.WriteLine("  " + T("licVendorNote"));
        // Defaults to No, so pressing Enter declines and the option is skipped.
        var accepted = AskYesNo(string.Format(T("licAccept"), l.Product), false);
        if (!accepted)
            Console.WriteLine(T("licDeclined"));
        return accepted;
    }

    /// <summary>
    /// Null fields mean nothing was recorded, so callers fall back to their own defaults; Edition
    /// comes from the InstallationRole value.
    /// </summary>
    internal sealed record InstalledSettings(
        string? User,
        bool? Kiosk,
        bool Autologon,
        string? Language,
        string? Edition);

    /// <summary>
    /// VcBefore is the runtime detection made before setup and decides whether Execute installs it.
    /// Autologon true with a null AutologonPassword means keep the existing autologon, which
    /// Execute allows only when CanKeepAutoLogon agrees.
    /// </summary>
    internal sealed record SetupChoices(
        string Lang,
        string Edition,
        AccountChoice Account,
        bool Kiosk,
        bool VirtualDisplay,
        bool OpenRgb,
        bool DigiCam,
        bool Ci2,
        Core.Tools.VcRuntimeVerdict VcBefore,
        bool VcConsent,
        bool Autologon,
        string? AutologonPassword,
        // Opt-in, alleen Booth.
        bool GreenscreenBeta = false,
        // Opt-in, alleen Booth.
        bool NativePilot = false);

    /// <summary>
    /// Password is set only for new accounts (Create true); Created returns the same value as
    /// Create.
    /// </summary>
    internal sealed record AccountChoice(string UserName, bool Create, string? Password)
    {
        public bool Created => Create;
    }
}
