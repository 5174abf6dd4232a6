/*
 * Checks for and creates local Windows user accounts on the local machine, since every netapi32
 * call passes a null server name. Exists asks NetUserGetInfo at level 0 and frees any buffer it
 * returns. Create fills a UserInfo1 struct, passes it to NetUserAdd at level 1, and throws on any
 * non-zero status.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CydaTro.Setup;

/// <summary>Lokale Windows-accounts voor de kioskgebruiker (netapi32).</summary>
internal static class LocalAccounts
{
    const int NerrSuccess = 0;
    const int UserPrivUser = 1;
    const int UfScript = 0x0001;
    const int UfDontExpirePasswd = 0x10000;

    internal static bool Exists(string userName)
    {
        // A null or blank name is reported as missing without calling the API.
        if (string.IsNullOrWhiteSpace(userName))
            return false;
        var status = NetUserGetInfo(null, userName.Trim(), 0, out var buffer);
        // The buffer is freed whenever a pointer came back, whatever the status, so neither path
        // leaks it.
        if (buffer != IntPtr.Zero)
            NetApiBufferFree(buffer);
        return status == NerrSuccess;
    }

    /// <summary>Maakt een gewone (niet-beheerder) lokale gebruiker met een niet-verlopend wachtwoord.</summary>
    internal static void Create(string userName, string? password)
    {
        var info = new UserInfo1
        {
            Name = userName.Trim(),
            Password = password,
            Priv = UserPrivUser,
            Flags = UfScript | UfDontExpirePasswd,
        };
        // Level 1 tells NetUserAdd that the buffer has the UserInfo1 layout. The index of a faulty
        // parameter is discarded.
        var status = NetUserAdd(null, 1, ref info, out _);
        if (status != NerrSuccess)
            throw new Win32Exception(status, $"NetUserAdd {userName}: {status}");
    }

    /// <summary>
    /// Field order and the Unicode string marshalling must match the native level-1 record field
    /// for field. Reordering the fields breaks the layout. Fields that are not set go as zero or
    /// null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct UserInfo1
    {
        public string Name;
        public string? Password;
        public int PasswordAge;
        public int Priv;
        public string? HomeDir;
        public string? Comment;
        public int Flags;
        public string? ScriptPath;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserAdd(string? serverName, int level, ref UserInfo1 buffer, out int parmError);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserGetInfo(string? serverName, string userName, int level, out IntPtr buffer);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(IntPtr buffer);
}
