/*
 * Gives this installation a lasting device identity: a random GUID plus an Ed25519 signing key
 * pair. GetOrCreateAsync either loads the identity recorded in the local database or creates a new
 * one. When it loads, it checks that the DPAPI-protected private key file on disk still derives
 * the stored public key. Creation writes the protected key file first, then inserts the device row
 * and the public-key setting in one transaction. Callers get only the id, the Base64 public key
 * and the creation time.
 */
using System.Data.Common;
using System.Text.Json;
using CydaTro.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using NSec.Cryptography;

namespace CydaTro.Infrastructure.Security;

public sealed class DeviceIdentityService
{
    /// <summary>
    /// Key of the app_settings row whose value_json holds the Base64 public key as a JSON string,
    /// written on creation and read back for validation.
    /// </summary>
    private const string PublicKeySetting = "device.public_signing_key";

    private readonly LocalDatabase _database;
    private readonly string _privateKeyPath;
    private readonly WindowsDpapiProtector _protector;

    public DeviceIdentityService(
        LocalDatabase database,
        string? privateKeyPath = null,
        WindowsDpapiProtector? protector = null)
    {
        _database = database;
        // Null arguments fall back to the default key path and a new protector, so only the
        // database has to be supplied.
        _privateKeyPath = privateKeyPath ?? AppPaths.DevicePrivateKeyPath;
        _protector = protector ?? new WindowsDpapiProtector();
    }

    public async Task<DeviceIdentity> GetOrCreateAsync(
        CancellationToken cancellationToken = default)
    {
        await _database.InitializeAsync(cancellationToken);

        await using var connection = await _database.OpenConnectionAsync(cancellationToken);

        var existing = await ReadExistingIdentityAsync(
            connection,
            cancellationToken);

        // A device row alone decides the path: once it exists, a missing key file, setting or
        // mismatch throws rather than creating a fresh identity.
        if (existing is not null)
        {
            if (!File.Exists(_privateKeyPath))
            {
                throw new InvalidOperationException("De private devicesleutel ontbreekt.");
            }

            var publicKeyBase64 = await ReadPublicKeyAsync(
                connection,
                cancellationToken);

            // Decrypts the stored private key and compares the public key derived from it with the
            // stored one, so a key file from a different identity fails here.
            ValidatePrivateKey(publicKeyBase64);

            return new DeviceIdentity(
                existing.Value.DeviceId,
                publicKeyBase64,
                existing.Value.CreatedUtc);
        }

        return await CreateIdentityAsync(connection, cancellationToken);
    }

    private async Task<DeviceIdentity> CreateIdentityAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var deviceId = Guid.NewGuid().ToString("D");
        var createdUtc = DateTimeOffset.UtcNow;

        var algorithm = SignatureAlgorithm.Ed25519;

        var creationParameters = new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport
        };

        // AllowPlaintextExport lets the raw private key be exported so it can be protected and
        // written to disk.
        using var key = Key.Create(algorithm, creationParameters);

        var privateKeyBytes = key.Export(KeyBlobFormat.RawPrivateKey);
        var publicKeyBytes = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);

        // The 32 raw public key bytes encode to a 44-character Base64 string, which is stored and
        // returned.
        var publicKeyBase64 = Convert.ToBase64String(publicKeyBytes);

        var protectedPrivateKey = _protector.Protect(privateKeyBytes);

        var privateKeyDirectory = Path.GetDirectoryName(_privateKeyPath)
            ?? throw new InvalidOperationException("Ongeldig devicesleutelpad.");

        Directory.CreateDirectory(privateKeyDirectory);

        // The key file is written before the transaction starts; if an insert fails there is no
        // device row, so the next call creates a new identity and overwrites this file.
        await File.WriteAllBytesAsync(
            _privateKeyPath,
            protectedPrivateKey,
            cancellationToken);

        using var transaction = connection.BeginTransaction();

        await using var insertDeviceCommand = connection.CreateCommand();

        insertDeviceCommand.Transaction = transaction;
        // New devices start as 'unpaired'; created_utc and updated_utc get the same round-trip
        // ("O") timestamp.
        insertDeviceCommand.CommandText =
            """
            INSERT INTO local_device
            (
                id,
                status,
                created_utc,
                updated_utc
            )
            VALUES
            (
                $id,
                'unpaired',
                $createdUtc,
                $updatedUtc
            );
            """;

        insertDeviceCommand.Parameters.AddWithValue("$id", deviceId);
        insertDeviceCommand.Parameters.AddWithValue("$createdUtc", createdUtc.ToString("O"));
        insertDeviceCommand.Parameters.AddWithValue("$updatedUtc", createdUtc.ToString("O"));

        await insertDeviceCommand.ExecuteNonQueryAsync(cancellationToken);

        await using var settingCommand = connection.CreateCommand();

        settingCommand.Transaction = transaction;
        settingCommand.CommandText =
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
            );
            """;

        settingCommand.Parameters.AddWithValue("$key", PublicKeySetting);
        // The Base64 text is stored as a JSON string literal with quotes, e.g. abc becomes "abc",
        // matching Deserialize<string> in ReadPublicKeyAsync.
        settingCommand.Parameters.AddWithValue(
            "$value",
            JsonSerializer.Serialize(publicKeyBase64));
        settingCommand.Parameters.AddWithValue("$updatedUtc", createdUtc.ToString("O"));

        await settingCommand.ExecuteNonQueryAsync(cancellationToken);

        // Both rows commit together, so this path never leaves a device row without its public-key
        // setting.
        await transaction.CommitAsync(cancellationToken);

        return new DeviceIdentity(
            deviceId,
            publicKeyBase64,
            createdUtc);
    }

    private static async Task<(string DeviceId, DateTimeOffset CreatedUtc)?>
        ReadExistingIdentityAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // There is no ORDER BY, so with several rows whichever one SQLite returns first is used.
        command.CommandText =
            """
            SELECT id, created_utc
            FROM local_device
            LIMIT 1;
            """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // created_utc is parsed from the round-trip text written at creation, so its offset is
        // kept.
        return
        (
            reader.GetString(0),
            DateTimeOffset.Parse(reader.GetString(1))
        );
    }

    private static async Task<string> ReadPublicKeyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT value_json
            FROM app_settings
            WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$key", PublicKeySetting);

        // A missing row gives null and a NULL column gives DBNull, which the as-cast also turns
        // into null, so both reach the missing-key exception.
        var value = await command.ExecuteScalarAsync(cancellationToken) as string;

        if (value is null)
        {
            throw new InvalidOperationException("Publieke devicesleutel ontbreekt.");
        }

        return JsonSerializer.Deserialize<string>(value)
            ?? throw new InvalidOperationException("Publieke devicesleutel is ongeldig.");
    }

    private void ValidatePrivateKey(string expectedPublicKeyBase64)
    {
        var protectedPrivateKey = File.ReadAllBytes(_privateKeyPath);
        var privateKeyBytes = _protector.Unprotect(protectedPrivateKey);

        var creationParameters = new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport
        };

        using var key = Key.Import(SignatureAlgorithm.Ed25519, privateKeyBytes, KeyBlobFormat.RawPrivateKey, creationParameters);

        var actualPublicKey = Convert.ToBase64String(
            key.PublicKey.Export(KeyBlobFormat.RawPublicKey));

        // Ordinal comparison of the two Base64 encodings; any difference means the file and the
        // database hold different key pairs.
        if (actualPublicKey != expectedPublicKeyBase64)
        {
            throw new InvalidOperationException(
                "De devicesleutels horen niet bij elkaar.");
        }
    }
}
