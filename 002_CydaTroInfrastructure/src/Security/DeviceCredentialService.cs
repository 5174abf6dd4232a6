/*
 * Builds the device credential by combining the installation identity with a random device key
 * kept in the local SQLite app_settings table. GetOrCreateAsync fetches the identity first. It
 * then reads the stored key over one connection and, only when that key is absent or blank,
 * generates and upserts a new one before returning. The key is stored under a fixed setting name
 * as a JSON-encoded string.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Security;

public sealed class DeviceCredentialService
{
    private const string DeviceKeySetting = "device.device_key";

    private readonly LocalDatabase _database;
    private readonly DeviceIdentityService _identityService;

    public DeviceCredentialService(
        LocalDatabase database,
        DeviceIdentityService identityService)
    {
        _database = database;
        _identityService = identityService;
    }

    public async Task<DeviceCredential> GetOrCreateAsync(
        CancellationToken cancellationToken = default)
    {
        var identity = await _identityService.GetOrCreateAsync(cancellationToken);

        await using var connection =
            await _database.OpenConnectionAsync(cancellationToken);

        var deviceKey = await ReadDeviceKeyAsync(connection, cancellationToken);

        // A missing row, a JSON null or a blank value all lead to a new key, which the upsert then
        // writes over any existing row.
        if (string.IsNullOrWhiteSpace(deviceKey))
        {
            // The 32 bytes come from the cryptographic RNG, and the raw buffer is zeroed in
            // finally whether or not encoding throws.
            byte[] bytes = RandomNumberGenerator.GetBytes(32);

            try
            {
                deviceKey = Base64Url.Encode(bytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }

            await SaveDeviceKeyAsync(
                connection,
                deviceKey,
                cancellationToken);
        }

        // The identity holds standard Base64, and decoding then re-encoding as Base64Url turns,
        // e.g., '+' and '/' into '-' and '_'.
        string publicKeyBase64Url =
            Base64Url.Encode(Convert.FromBase64String(identity.PublicKeyBase64));

        return new DeviceCredential(
            identity.InstallationId,
            deviceKey,
            publicKeyBase64Url);
    }

    private static async Task<string?> ReadDeviceKeyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = """
            SELECT value_json
            FROM app_settings
            WHERE key = $key;
            """;

        command.Parameters.AddWithValue("$key", DeviceKeySetting);

        // ExecuteScalarAsync gives null when no row matches, and the as-cast also yields null for
        // a non-string column value.
        string? json =
            await command.ExecuteScalarAsync(cancellationToken)
                as string;

        if (json is null)
            return null;

        // The stored value is a JSON string literal, so a key abc is kept as "abc" with quotes and
        // comes back unquoted.
        return JsonSerializer.Deserialize<string>(json);
    }

    private static async Task SaveDeviceKeyAsync(
        SqliteConnection connection,
        string deviceKey,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = """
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

        command.Parameters.AddWithValue(
            "$key",
            DeviceKeySetting);

        command.Parameters.AddWithValue(
            "$value",
            JsonSerializer.Serialize(deviceKey));

        // The timestamp is written in round-trip ISO 8601 format.
        command.Parameters.AddWithValue(
            "$updatedUtc",
            DateTimeOffset.UtcNow.ToString("O"));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
