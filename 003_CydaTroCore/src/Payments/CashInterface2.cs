using System.Globalization;
using System.Threading.Channels;
using CydaTro.Core.Lighting;
using CydaTro.Core.Serial;

namespace CydaTro.Core.Payments;

/// <summary>
/// Host-side client for the Cash-Interface 2 adapter: request/reply
/// commands over a shared line-protocol session, and an unsolicited IN=
/// channel for credited coins and bills.
/// </summary>
public sealed class Ci2Client : IAsyncDisposable
{
	public const string Owner = "cash_interface2";
	public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1);
	private readonly LineProtocolSession _session;
	private Action<string>? _collector;

	/// <summary>A credited IN= line: unit count and, for the extended form,
	/// the 1-based channel. The bare IN=&lt;units&gt; form has a null
	/// channel.</summary>
	public event Action<int, int?, string>? CashIn;

	/// <summary>The underlying serial session faulted.</summary>
	public event Action<Exception>? Faulted;

	public Ci2Client(ISerialLink link)
	{
		_session = LineProtocolSession.Open(link, Owner, '\n', 512);
		_session.Unsolicited += OnLine;
		// Session shutdown: surface it to the owner.
		_session.Faulted += e => Faulted?.Invoke(e);
	}

	private void OnLine(string line)
	{
		// The collector sees every unsolicited line before the credit check, so a settings dump is
		// captured in full while credit lines still raise CashIn.
		_collector?.Invoke(line);
		if (TryParseIn(line, out var units, out var channel))
		{
			CashIn?.Invoke(units, channel, line);
		}
	}

	/// <summary>Parses a credit line: IN=&lt;units&gt; (channel null) or
	/// IN=&lt;units&gt;,&lt;channel 1..30&gt;. Units must be 1..100000; any
	/// other shape, including extra fields ("IN=1,10x", "IN=1,10,5"), is
	/// rejected.</summary>
	public static bool TryParseIn(string line, out int units, out int? channel)
	{
		units = 0;
		channel = null;
		if (!line.StartsWith("IN=", StringComparison.Ordinal))
		{
			return false;
		}
		// Split always yields at least one part, so a bare "IN=" fails on the empty parse.
		// NumberStyles.None rejects signs and spaces: "IN=250,3" gives 250 units on channel 3,
		// while "IN=+5" and "IN= 5" are rejected.
		var parts = line[3..].Split(',');
		if (parts.Length is < 1 or > 2
			|| !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out units)
			|| units is <= 0 or > 100000)
		{
			return false;
		}
		if (parts.Length == 2)
		{
			if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ch)
				|| ch is < 1 or > 30)
			{
				return false;
			}
			channel = ch;
		}
		return true;
	}

	/// <summary>
	/// Error replies also end the wait, so a refused command returns at once instead of running to
	/// the timeout.
	/// </summary>
	private static Func<string, bool> AckOrError(string prefix) =>
		l => l.StartsWith(prefix, StringComparison.Ordinal)
			|| l == "ERROR"
			|| l.StartsWith("UNKNOWN_COMMAND=", StringComparison.Ordinal);

	/// <summary>Writes a named value (e.g. COINn / BILLn) and checks the
	/// echoed NAME=value reply. False on ERROR, unknown command, a mismatched
	/// value or no reply.</summary>
	public async Task<bool> SetAsync(string name, int value, CancellationToken ct) =>
		await _session.RequestAsync(
			$"{name} {value}", "\r", AckOrError(name + "="), ReplyTimeout, ct)
		== $"{name}={value}";

	/// <summary>Keepalive: restarts the firmware watchdog countdown
	/// (fire-and-forget; no reply).</summary>
	public Task SendWatchdogResetAsync(CancellationToken ct) =>
		_session.SendAsync("CASH_WATCHDOG_RESET", "\r", ct);

	/// <summary>Reads the settings dump. A collector captures the multi-line
	/// reply while the exchange runs and is removed on every exit. Null when
	/// there is no reply or no firmware marker.</summary>
	public async Task<Ci2Settings?> ReadSettingsAsync(CancellationToken ct)
	{
		var lines = new List<string>();
		// Only one settings read may run at a time, because a second read replaces this collector.
		// The lock is needed because the session's reader adds lines while this method appends the
		// reply.
		_collector = l =>
		{
			lock (lines)
			{
				lines.Add(l);
			}
		};
		try
		{
			// BILL15= is the last line of the dump. Earlier lines arrive only through the
			// collector, so the matched line is appended here to get its value parsed.
			var reply = await _session.RequestAsync(
				"CASH_READSETTINGS", "\r",
				l => l.StartsWith("BILL15=", StringComparison.Ordinal),
				TimeSpan.FromSeconds(2), ct);
			if (reply is null)
			{
				return null;
			}
			lock (lines)
			{
				lines.Add(reply);
			}
			return Ci2Settings.Parse(lines);
		}
		finally
		{
			// Cleared so later lines are not added to a list nobody reads.
			_collector = null;
		}
	}

	public ValueTask DisposeAsync() => _session.DisposeAsync();
}

/// <summary>
/// Parsed CASH_READSETTINGS reply: firmware version taken from the
/// "CASH-Interface2 v" marker line, send channel, watchdog, and every
/// NAME=value line.
/// </summary>
public sealed record Ci2Settings(
	string Firmware, int SendChannel, int Watchdog,
	IReadOnlyDictionary<string, int> Values)
{
	public static Ci2Settings? Parse(IEnumerable<string> lines)
	{
		string? firmware = null;
		var values = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (var raw in lines)
		{
			var marker = raw.IndexOf("CASH-Interface2 v", StringComparison.Ordinal);
			if (marker >= 0)
			{
				// The "v" is kept: "CASH-Interface2 v1.4 x" gives "v1.4".
				firmware = raw[(marker + "CASH-Interface2 ".Length)..].Split(' ')[0];
				continue;
			}
			var eq = raw.IndexOf('=');
			// eq > 0 skips lines that begin with '='. NumberStyles.None means values are never
			// negative. A repeated name keeps its last value.
			if (eq > 0
				&& int.TryParse(raw[(eq + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var v))
			{
				values[raw[..eq]] = v;
			}
		}
		// A missing send channel or watchdog reads as -1.
		return firmware is null
			? null
			: new Ci2Settings(
				firmware,
				values.GetValueOrDefault("CASH_SEND_CHANNEL", -1),
				values.GetValueOrDefault("CASH_WATCHDOG", -1),
				values);
	}
}
