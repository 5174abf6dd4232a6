using System.Runtime.InteropServices;

namespace CydaTro.App;

/// <summary>One line the elevated helper writes to the kiosk's ticket pipe.</summary>
internal sealed record TicketRequest(string Ticket, string Action);

/// <summary>
/// The kiosk's one-line answer on the ticket pipe: whether the ticket was redeemed, and the
/// activity facts the helper weighs before it acts.
/// </summary>
internal sealed record TicketReply(
    bool Ok,
    string? Reason,
    bool SessionActive,
    int PendingCapture,
    int PendingPrint,
    int PendingPayment,
    bool Allowed);

/// <summary>Process ids of the two ends of a named pipe (kernel32).</summary>
internal static class PipeNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
}
