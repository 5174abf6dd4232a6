/*
 * Persists one LocalEnrollmentState as web-style JSON under a single fixed key in the app_settings
 * table. SaveAsync upserts that row, LoadAsync returns null when there is no row, and ClearAsync
 * deletes it. A static unpair epoch is shared by every instance in the process. A poll reads
 * CurrentUnpairEpoch before its request and passes the value to SaveResponseAsync, which then
 * drops an "enrolled" response that comes back after an unpair. Each database method awaits
 * InitializeAsync before opening its own connection.
 */
using System.Text.Json;
using CydaTro.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Networking;

// Slaat de koppelstatus op in de `app_settings` tabel (key/value JSON), gebundeld
// aan de `LocalDatabase`. Single-row store; één koppeling per installatie.
public sealed class EnrollmentStateStore
{
    /// <summary>
    /// This key is fixed, so every instance reads and overwrites the same single row.
    /// </summary>
    private const string SettingKey = "device.enrollment_state";
    private readonly LocalDatabase _database;

    // Genereert een monotoon oplopend versienummer voor een ongedaan-maken actie.
    // Een enroll-poll die vóór die actie is gestart, ziet achteraf een hoger
    // getal en mag zijn resultaat niet meer wegschrijven.
    private static long s_unpairEpoch;
    /// <summary>
    /// Interlocked keeps the 64-bit read and increment atomic on every platform. Example: a poll
    /// captures 3, an unpair raises the value to 4, and the poll's later save sees 3 != 4.
    /// </summary>
    public static long CurrentUnpairEpoch => Interlocked.Read(ref s_unpairEpoch);
    public static long BeginUnpairEpoch() => Interlocked.Increment(ref s_unpairEpoch);

    // We schrijven de state terug als 'unpaired' ipv te verwijderen.
    public async Task MarkUnpairedAsync(CancellationToken cancellationToken = default)
    {
        // The epoch is raised before the write, so a poll holding the old value is already
        // rejected while this save is still running.
        BeginUnpairEpoch();
        LocalEnrollmentState unpaired = new(
            Status: "unpaired",
            EnrollmentId: null,
            PairingCode: null,
            PairingExpiresAt: null,
            DeviceId: null,
            TenantId: null,
            UpdatedUtc: DateTimeOffset.UtcNow);
        await SaveAsync(unpaired, cancellationToken);
    }
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching. Read and write share these
    /// options so stored JSON round-trips.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public EnrollmentStateStore(LocalDatabase database)
    {
        _database = database;
    }

    // LoadAsync leest de opgeslagen enrollment-status.
    public async Task<LocalEnrollmentState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _database.InitializeAsync(cancellationToken);

        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT value_json
            FROM app_settings
            WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$key", SettingKey);

        // `as string` turns both "no row" (null) and a DBNull value into null. Deserialize can
        // also return null when the stored JSON is the literal null.
        string? json = await command.ExecuteScalarAsync(cancellationToken) as string;
        return json is null
            ? null
            : JsonSerializer.Deserialize<LocalEnrollmentState>(json, _jsonOptions);
    }

    public async Task SaveAsync(LocalEnrollmentState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        await _database.InitializeAsync(cancellationToken);

        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO app_settings
            (
                key,
                value_json,
                updated_utc
            )
            VALUES
            (
                $key,
                $value,
                $updatedUtc
            )
            ON CONFLICT(key)
            DO UPDATE SET
                value_json = excluded.value_json,
                updated_utc = excluded.updated_utc;
            """;
        command.Parameters.AddWithValue("$key", SettingKey);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(state, _jsonOptions));
        // The "O" round-trip format stores the timestamp as ISO 8601 text with its offset.
        command.Parameters.AddWithValue("$updatedUtc", state.UpdatedUtc.ToString("O"));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<bool> SaveResponseAsync(
        DeviceEnrollResponse response,
        CancellationToken cancellationToken = default,
        long? requestEpoch = null)
    {
        // Only "enrolled" is checked, compared case-insensitively. A stale "pending" or other
        // status is still saved. With no requestEpoch the check is skipped entirely.
        ArgumentNullException.ThrowIfNull(response);
        // Een 'enrolled'-respons niet opslaan als de unpair-epoch in tussentijd
        // is opgehoogd terwijl deze response onderweg was: unpair heeft
        // expliciet 'niet gekoppeld' teruggezet.
        if (requestEpoch is long capturedEpoch
            && capturedEpoch != CurrentUnpairEpoch
            && string.Equals(response.Status, "enrolled", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // UpdatedUtc is the moment of saving, not a value taken from the response.
        LocalEnrollmentState state = new(
            Status: response.Status,
            EnrollmentId: response.EnrollmentId,
            PairingCode: response.PairingCode,
            PairingExpiresAt: response.PairingExpiresAt,
            DeviceId: response.DeviceId,
            TenantId: response.TenantId,
            UpdatedUtc: DateTimeOffset.UtcNow);
        await SaveAsync(state, cancellationToken);
        // true means the state was written. false means it was discarded because of the epoch.
        return true;
    }

    /// <summary>
    /// Removes the row, so LoadAsync returns null afterwards. By contrast, MarkUnpairedAsync keeps
    /// a row with status "unpaired" and raises the epoch; this method does neither.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _database.InitializeAsync(cancellationToken);

        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM app_settings
            WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$key", SettingKey);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
