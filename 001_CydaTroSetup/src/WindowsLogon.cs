using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CydaTro.Setup;

internal static class WindowsLogon
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    public static void EnableAutoLogon(string userName, string password)
    {
        using var key = Registry.LocalMachine.CreateSubKey(WinlogonKey)!;
        key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
        key.SetValue("DefaultUserName", userName, RegistryValueKind.String);
        // The machine name as domain makes the account resolve as a local account.
        key.SetValue("DefaultDomainName", Environment.MachineName, RegistryValueKind.String);
        // Winlogon also reads the password from the LSA secret DefaultPassword, which local users
        // cannot read, unlike this key; a plain value left by an earlier install is removed.
        StoreLsaSecret("DefaultPassword", password);
        key.DeleteValue("DefaultPassword", throwOnMissingValue: false);
        // Winlogon counts AutoLogonCount down on each automatic sign-in and turns auto logon off
        // at zero, so removing it keeps auto sign-in unlimited.
        key.DeleteValue("AutoLogonCount", throwOnMissingValue: false);
    }

    public static void DisableAutoLogon()
    {
        using var key = Registry.LocalMachine.OpenSubKey(WinlogonKey, writable: true);
        if (key is null)
            return;

        key.SetValue("AutoAdminLogon", "0", RegistryValueKind.String);
        // Only the stored password is dropped; DefaultUserName stays in place.
        key.DeleteValue("DefaultPassword", throwOnMissingValue: false);
        StoreLsaSecret("DefaultPassword", null);
    }

    public static void ApplyKioskShell(string userName)
    {
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CydaTro Online Edition");
        var launcher = Path.Combine(installDir, "CydaTro.App.exe");

        // Without an installed launcher the Shell value is removed, so sign-in falls back to the
        // normal shell.
        WriteUserShell(userName, File.Exists(launcher) ? launcher : null);
    }

    public static void RemoveKioskShell(string userName)
        => WriteUserShell(userName, null);

    /// <summary>
    /// Writes the per-user `Shell` value under `HKCU\SOFTWARE\Microsoft\
    /// Windows NT\CurrentVersion\Winlogon`. Winlogon reads the user's Shell
    /// during sign-in and launches that value instead of plain explorer.exe.
    /// Passing null removes the value again.
    ///
    /// The target user's hive is addressed as `HKU\<user SID>` via
    /// `Registry.Users` instead of `Registry.CurrentUser`, which would point
    /// at the hive of the account running the setup.
    /// </summary>
    private static void WriteUserShell(string userName, string? shell)
    {
        var sid = TryResolveSid(userName);
        if (sid is null)
            return;

        // If the user's hive isn't already loaded (offline NTUSER.DAT),
        // load it manually. Registry.Users surfaces it as a root entry
        // afterwards; we unload after writing.
        var unload = false;
        var profilePath = Path.Combine(
            Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users",
            userName,
            "NTUSER.DAT");
        using (var probe = Registry.Users.OpenSubKey(sid))
        {
            // The hive is loaded only when it isn't mounted yet, and unload is true only if reg
            // load succeeded, so a hive mounted elsewhere is never unloaded here.
            if (probe is null && File.Exists(profilePath))
                unload = RunReg("load", @"HKU\" + sid, profilePath);
        }

        try
        {
            using var key = Registry.Users.CreateSubKey(
                sid + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon")!;
            if (shell is null)
            {
                key.DeleteValue("Shell", throwOnMissingValue: false);
                return;
            }

            key.SetValue("Shell", shell, RegistryValueKind.String);
        }
        finally
        {
            // Runs after the early return and after exceptions too, so a loaded hive is always
            // unloaded.
            if (unload)
                RunReg("unload", @"HKU\" + sid);
        }
    }

    /// <summary>
    /// Translates a username into its SID string. Returns null if the user
    /// doesn't exist or the translation fails, in which case nothing is written.
    /// </summary>
    private static string? TryResolveSid(string userName)
    {
        try
        {
            var account = new System.Security.Principal.NTAccount(Environment.MachineName, userName);
            var sid = (System.Security.Principal.SecurityIdentifier)account.Translate(typeof(System.Security.Principal.SecurityIdentifier));
            return sid.Value;
        }
        catch
        {
            // Any failure maps to null, and the caller then writes nothing.
            return null;
        }
    }

    /// <summary>Writes an LSA private-data secret; null deletes it.</summary>
    private static void StoreLsaSecret(string name, string? value)
    {
        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        var status = LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyCreateSecret, out var policy);
        if (status != 0)
            throw new Win32Exception(LsaNtStatusToWinError(status));
        var key = new LsaUnicodeString(name);
        var data = value is null ? (LsaUnicodeString?)null : new LsaUnicodeString(value);
        try
        {
            status = data is { } secret
                ? LsaStorePrivateData(policy, ref key, ref secret)
                : LsaStorePrivateData(policy, ref key, IntPtr.Zero);
            // Deleting a secret that was never stored is not an error.
            if (status != 0 && !(value is null && status == StatusObjectNameNotFound))
                throw new Win32Exception(LsaNtStatusToWinError(status));
        }
        finally
        {
            Marshal.FreeHGlobal(key.Buffer);
            if (data is { } secret)
                Marshal.FreeHGlobal(secret.Buffer);
            LsaClose(policy);
        }
    }

    const int PolicyCreateSecret = 0x20;
    const uint StatusObjectNameNotFound = 0xC0000034;

    [StructLayout(LayoutKind.Sequential)]
    struct LsaObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LsaUnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;

        public LsaUnicodeString(string text)
        {
            Length = (ushort)(text.Length * 2);
            MaximumLength = (ushort)(Length + 2);
            Buffer = Marshal.StringToHGlobalUni(text);
        }
    }

    [DllImport("advapi32.dll")]
    static extern uint LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes attributes, int access, out IntPtr policy);

    [DllImport("advapi32.dll")]
    static extern uint LsaStorePrivateData(IntPtr policy, ref LsaUnicodeString keyName, ref LsaUnicodeString privateData);

    [DllImport("advapi32.dll")]
    static extern uint LsaStorePrivateData(IntPtr policy, ref LsaUnicodeString keyName, IntPtr privateData);

    [DllImport("advapi32.dll")]
    static extern int LsaNtStatusToWinError(uint status);

    [DllImport("advapi32.dll")]
    static extern uint LsaClose(IntPtr policy);

    private static bool RunReg(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("reg.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo);
        if (process is null)
            return false;
        // Both streams are drained before waiting; their text is discarded, and only the exit code
        // counts.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0;
    }
}
