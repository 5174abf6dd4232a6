/*
 * Issues single-use tickets for one virtual display action, binds each ticket to a process id, and
 * checks a redemption against expiry, action and process. The intended order is Issue, then Bind,
 * then Redeem; IsBound reports whether the binding step happened. All state lives in one
 * dictionary guarded by one lock, so concurrent calls run one at a time. Entries are never
 * removed; Revoke and redemption only mark them used.
 */
using System.Security.Cryptography;

namespace CydaTro.Core.Tools;

/// <summary>Eenmalig onderhoudsticket voor één virtuele-schermactie, geldig tot <c>ExpiresAt</c>.</summary>
public sealed record MaintenanceTicket(string Id, VirtualDisplayAction Action, DateTimeOffset ExpiresAt);

/// <summary>
/// Geeft onderhoudstickets uit, bindt ze aan één proces en laat ze precies één keer inwisselen.
/// </summary>
public sealed class MaintenanceTicketBroker
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(3);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public MaintenanceTicket Issue(VirtualDisplayAction action, DateTimeOffset now, TimeSpan? ttl = null)
    {
        // 32 random bytes become a 64-character lowercase hex id, and the ordinal dictionary
        // matches only that exact casing.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // Expiry is the caller's now plus three minutes by default. Redeem compares with a strict
        // greater-than, so a redemption at exactly ExpiresAt is still accepted.
        var ticket = new MaintenanceTicket(id, action, now + (ttl ?? DefaultTtl));
        lock (_gate)
        {
            _entries[id] = new Entry { Ticket = ticket };
        }
        return ticket;
    }

    public bool Bind(string id, int pid)
    {
        lock (_gate)
        {
            // A ticket can be bound only once, and only while unused, known, and with a positive
            // pid.
            if (!_entries.TryGetValue(id, out var entry) || entry.Used || entry.Pid.HasValue || pid <= 0)
            {
                return false;
            }
            entry.Pid = pid;
            return true;
        }
    }

    /// <summary>True once the ticket has been bound to a process; false for an unknown id.</summary>
    public bool IsBound(string id)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(id, out var entry) && entry.Pid.HasValue;
        }
    }

    public TicketRedeemResult Redeem(string id, VirtualDisplayAction action, int clientPid, DateTimeOffset now)
    {
        // An empty id is rejected before locking, and a null id never reaches TryGetValue, which
        // throws on a null key.
        if (string.IsNullOrEmpty(id))
        {
            return TicketRedeemResult.Unknown;
        }

        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
            {
                return TicketRedeemResult.Unknown;
            }
            if (entry.Used)
            {
                return TicketRedeemResult.AlreadyUsed;
            }

            // Elke inwisselpoging verbruikt het ticket, ook als ze verderop faalt.
            entry.Used = true;
            // The order of checks decides the reported reason: an expired ticket with the wrong
            // action reports Expired.
            if (now > entry.Ticket.ExpiresAt)
            {
                return TicketRedeemResult.Expired;
            }
            if (entry.Ticket.Action != action)
            {
                return TicketRedeemResult.WrongAction;
            }
            if (!entry.Pid.HasValue)
            {
                return TicketRedeemResult.NotBound;
            }
            if (entry.Pid.Value != clientPid)
            {
                return TicketRedeemResult.WrongProcess;
            }
            return TicketRedeemResult.Accepted;
        }
    }

    /// <summary>
    /// Unknown ids are ignored. For a known id, later calls to Redeem return AlreadyUsed and calls
    /// to Bind fail.
    /// </summary>
    public void Revoke(string id)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(id, out var entry))
            {
                entry.Used = true;
            }
        }
    }

    private sealed class Entry
    {
        public int? Pid;
        public bool Used;
        public required MaintenanceTicket Ticket { get; init; }
    }
}
