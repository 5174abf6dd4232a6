using System.Runtime.InteropServices;

namespace CydaTro.Setup;

/// <summary>
/// Setup is een WinForms-programma zonder eigen console. Voor <c>--console</c> hangt het zich aan
/// de console van het aanroepende proces, of opent het een nieuwe.
/// </summary>
internal static class ConsoleHost
{
    const int AttachParentProcess = -1;

    internal static void Attach()
    {
        // Fails when the process already owns a console; AllocConsole then fails too and the
        // existing console is used.
        if (!AttachConsole(AttachParentProcess))
            AllocConsole();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();
}
