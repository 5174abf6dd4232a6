using System.Security.Cryptography;

namespace CydaTro.Infrastructure.Security;

/// <summary>
/// DPAPI bound to the current Windows account: only the same user on the same machine can
/// unprotect.
/// </summary>
public class WindowsDpapiProtector
{
    protected virtual DataProtectionScope Scope => DataProtectionScope.CurrentUser;

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, Scope);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, Scope);
}

/// <summary>
/// DPAPI bound to the machine: every process on this machine can unprotect, so the user app and the
/// services share the secret.
/// </summary>
public sealed class MachineDpapiProtector : WindowsDpapiProtector
{
    protected override DataProtectionScope Scope => DataProtectionScope.LocalMachine;
}
