/*
 * Keeps two JSON snapshots of tenant device configuration in the app_settings table, an active row
 * and a staged row, each written as an upsert under a fixed key. A delivered candidate is written
 * to the staged row. PromoteStagedAsync then copies it over the active row in one transaction,
 * after matching its version, its owner and, optionally, its Payload fingerprint. To undo a
 * promotion, a caller reads the active row beforehand with ReadActiveRawAsync and later passes
 * that raw text to RestoreActiveRawAsync, which refuses if the active row has since moved on.
 * LoadAsync returns the active snapshot only when it still belongs to the current enrollment and
 * its guest JSON matches its hash.
 */
using System.Text.Json;
using CydaTro.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Cached tenant desired state.
/// </summary>
public sealed record LocalDeviceConfig
{
    /// <summary>
    /// The three owner fields hold the request owner's tenant, device and enrollment only when that
    /// owner's status was enrolled at write time. Otherwise they are null, and null owners can only
    /// match an enrollment state whose IDs are also null.
    /// </summary>
    public string? OwnerTenantId { get; init; }

    public string? OwnerDeviceId { get; init; }

    public string? OwnerEnrollmentId { get; init; }

    public required string DesiredVersion { get; init; }

    public required BoothDesiredState Config { get; init; }

    public string? ConfigFingerprint { get; init; }

    /// <summary>
    /// Not part of Payload, so snapshots that differ only here, in the owner fields or in the
    /// timestamps produce equal payloads.
    /// </summary>
    public required string ApplyStatus { get; init; }

    public DevicePrinterConfig? Printer { get; init; }

    public DeviceExperiencePackage? Experience { get; init; }

    public DeviceRemoteTools? RemoteTools { get; init; }

    public JsonElement? Lighting { get; init; }

    public JsonElement? Camera { get; init; }

    public JsonElement? CashInterface2 { get; init; }

    public JsonElement? PayterPsp { get; init; }

    /// <summary>
    /// Guest JSON and its SHA-256 hex digest must be both present or both absent for
    /// GuestSnapshotCheck to accept them.
    /// </summary>
    public string? GuestJson { get; init; }

    public string? GuestSha256 { get; init; }

    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Set to the current UTC time when WriteAsync builds the snapshot, and also written as the
    /// row's updated_utc.
    /// </summary>
    public DateTimeOffset StoredUtc { get; init; }
}

/// <summary>
/// Guest-ready tenant snapshot integrity check.
/// </summary>
public static class GuestSnapshotCheck
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes, measured on the UTF-8 encoding rather than the character
    /// count. A string of 2,100,000 characters that each take two UTF-8 bytes is 4,200,000 bytes
    /// and fails.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    public static bool IsValid(string? json, string? sha256)
    {
        // Having no guest snapshot at all counts as valid.
        if (json is null && sha256 is null)
        {
            return true;
        }

        // A pair with exactly one side present is treated as corrupt.
        if (json is null || sha256 is null)
        {
            return false;
        }

        // The size check runs before hashing, so oversized input is rejected without computing
        // SHA-256 over it.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
        {
            return false;
        }

        string computed = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

        // The computed digest is 64 lowercase hex characters. The comparison ignores case, so a
        // stored uppercase digest of the same bytes also matches.
        return string.Equals(
            computed,
            sha256,
            StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Persists the latest applied device configuration snapshot.
/// </summary>
public sealed class DeviceConfigStore
{
    /// <summary>
    /// Key of the active snapshot row, which LoadAsync and ReadActiveRawAsync read.
    /// </summary>
    private const string SettingKey = "device.config_snapshot";
    /// <summary>
    /// Key of the staged candidate row. Promotion copies it to the active key but leaves this row
    /// in place.
    /// </summary>
    private const string StagedKey = "device.config_staged";

    private readonly LocalDatabase _database;
    /// <summary>
    /// Web defaults write camelCase property names and read names case-insensitively. Every stored
    /// snapshot is written and read with these options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions =
        new(JsonSerializerDefaults.Web);

    public DeviceConfigStore(LocalDatabase database) => _database = database;

    /// <summary>Writes the last known applied tenant configuration.</summary>
    public Task SaveAsync(
        DeviceConfigResponse response,
        CancellationToken cancellationToken = default)
    {
        return WriteAsync(SettingKey, response, cancellationToken);
    }

    /// <summary>Writes a delivered candidate without changing the active desired state.</summary>
    public Task SaveStagedAsync(
        DeviceConfigResponse response,
        CancellationToken cancellationToken = default)
    {
        return WriteAsync(StagedKey, response, cancellationToken);
    }

    /// <summary>
    /// Returns null when nothing has been staged. Unlike LoadAsync, it applies no owner or guest
    /// hash check.
    /// </summary>
    public Task<LocalDeviceConfig?> LoadStagedAsync(CancellationToken cancellationToken = default)
    {
        return ReadAsync(StagedKey, cancellationToken);
    }

    /// <summary>Atomically makes the matching staged row active.</summary>
    public async Task PromoteStagedAsync(
        string expectedVersion,
        CancellationToken cancellationToken = default,
        ConfigRequestOwner? owner = null,
        string? expectedPayload = null)
    {
        await _database.InitializeAsync(cancellationToken);
        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken);
        await using (SqliteTransaction tx = connection.BeginTransaction())
        await using (SqliteCommand command = connection.CreateCommand())
        {
            // The owner check runs on the same connection and transaction as the read and copy
            // that follow, before either of them.
            owner?.Assert(connection, tx, true);
            command.Transaction = tx;
            command.CommandText = "SELECT value_json FROM app_settings WHERE key=$staged;";
            command.Parameters.AddWithValue("$staged", StagedKey);
            string? staged = await command.ExecuteScalarAsync() as string;
            LocalDeviceConfig? stagedConfig = staged is null
                ? null
                : JsonSerializer.Deserialize<LocalDeviceConfig>(staged, _jsonOptions);
            // A missing staged row, a different version, or, when an owner is given, any differing
            // tenant, device or enrollment ID all raise the same owner-mismatch error. A missing
            // row yields a null version, which differs from any non-null expected version.
            if (stagedConfig?.DesiredVersion != expectedVersion ||
                (owner is not null &&
                    (stagedConfig.OwnerTenantId != owner.Tenant ||
                     stagedConfig.OwnerDeviceId != owner.Device ||
                     stagedConfig.OwnerEnrollmentId != owner.Enrollment)))
            {
                throw new InvalidDataException("config_promote_owner_mismatch");
            }

            // expectedPayload is compared as text, so it must come from Payload applied to the
            // intended snapshot. Any change to a fingerprinted field, such as Printer, yields a
            // different string.
            if (expectedPayload is not null && Payload(stagedConfig) != expectedPayload)
            {
                throw new InvalidDataException("config_promote_payload_mismatch");
            }
            // Clearing the parameters lets the reused command take the second statement's $staged
            // without a duplicate parameter.
            command.Parameters.Clear();
            // INSERT ... SELECT copies the staged value_json and updated_utc verbatim, so the
            // active row keeps the staged write time. If the staged row has vanished, the SELECT
            // yields no row and zero rows are affected.
            command.CommandText = """
                INSERT INTO app_settings (key, value_json, updated_utc)
                SELECT $current, value_json, updated_utc FROM app_settings WHERE key = $staged
                ON CONFLICT(key) DO UPDATE SET
                    value_json = excluded.value_json,
                    updated_utc = excluded.updated_utc;
                """;
            command.Parameters.AddWithValue("$current", SettingKey);
            command.Parameters.AddWithValue("$staged", StagedKey);
            if (await command.ExecuteNonQueryAsync(cancellationToken) < 1)
            {
                throw new InvalidDataException("config_promote_failed");
            }
            // The commit happens before the readback, so a readback failure below is thrown with
            // the active row already replaced.
            tx.Commit();
            // ReadAsync opens its own connection and so reads the committed row. Only
            // DesiredVersion is compared, ordinally.
            LocalDeviceConfig? active = await ReadAsync(SettingKey, cancellationToken);
            if (active is null ||
                !string.Equals(active.DesiredVersion, expectedVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("config_promote_readback_mismatch");
            }

            return;
        }
    }

    /// <summary>
    /// Fingerprints a snapshot's content as a JSON array in fixed order, using default serializer
    /// options rather than the Web options. Owner IDs, ApplyStatus, IssuedAt and StoredUtc are left
    /// out, so re-stamping or re-owning a snapshot leaves the result unchanged.
    /// </summary>
    public static string Payload(LocalDeviceConfig l) =>
        JsonSerializer.Serialize(new object?[]
        {
            l.DesiredVersion,
            l.Config,
            l.ConfigFingerprint,
            l.Printer,
            l.Experience,
            l.RemoteTools,
            l.Lighting,
            l.Camera,
            l.CashInterface2,
            l.PayterPsp,
            l.GuestJson,
            l.GuestSha256
        });

    private async Task WriteAsync(
        string settingKey,
        DeviceConfigResponse response,
        CancellationToken cancellationToken)
    {
        // A null response fails before the database is touched.
        ArgumentNullException.ThrowIfNull(response);

        await _database.InitializeAsync(cancellationToken);
        // The response's own request owner takes precedence; the current owner is captured from
        // the database only when the response has none.
        ConfigRequestOwner owner = response.RequestOwner ??
            await ConfigRequestOwner.CaptureAsync(_database, cancellationToken);
        LocalDeviceConfig snapshot = new()
        {
            OwnerTenantId = owner.Status == "enrolled" ? owner.Tenant : null,
            OwnerDeviceId = owner.Status == "enrolled" ? owner.Device : null,
            OwnerEnrollmentId = owner.Status == "enrolled" ? owner.Enrollment : null,
            DesiredVersion = response.DesiredVersion,
            Config = response.Config,
            ConfigFingerprint = response.ConfigFingerprint,
            ApplyStatus = response.ApplyStatus,
            Printer = response.Printer,
            Experience = response.Experience,
            RemoteTools = response.RemoteTools,
            Lighting = response.Lighting,
            Camera = response.Camera,
            CashInterface2 = response.CashInterface2,
            PayterPsp = response.PayterPsp,
            GuestJson = response.GuestJson,
            GuestSha256 = response.GuestSha256,
            IssuedAt = response.IssuedAt,
            StoredUtc = DateTimeOffset.UtcNow
        };

        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        await using (SqliteTransaction tx = connection.BeginTransaction())
        {
            // Checked inside the write transaction before the upsert, with the same flag that
            // PromoteStagedAsync passes.
            owner.Assert(connection, tx, true);
            command.Transaction = tx;
            // An upsert on key: a second write to the same key replaces value and time, so each
            // key holds only the latest snapshot.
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
            command.Parameters.AddWithValue("$key", settingKey);
            command.Parameters.AddWithValue(
                "$value",
                JsonSerializer.Serialize(snapshot, _jsonOptions));
            // The round-trip O format keeps the offset and sub-second precision of StoredUtc.
            command.Parameters.AddWithValue(
                "$updatedUtc",
                snapshot.StoredUtc.ToString("O"));

            await command.ExecuteNonQueryAsync(cancellationToken);
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns the active row's exact stored text, or null when there is none. Callers keep it to
    /// pass unchanged to RestoreActiveRawAsync.
    /// </summary>
    public async Task<string?> ReadActiveRawAsync(CancellationToken cancellationToken = default)
    {
        await _database.InitializeAsync(cancellationToken);
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM app_settings WHERE key = $key;";
        command.Parameters.AddWithValue("$key", SettingKey);
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    public async Task RestoreActiveRawAsync(
        string? raw,
        CancellationToken cancellationToken = default,
        ConfigRequestOwner? owner = null,
        string? promotedPayload = null)
    {
        await _database.InitializeAsync(cancellationToken);
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken);
        await using (SqliteTransaction tx = connection.BeginTransaction())
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = tx;
            // The owner check passes false here, whereas PromoteStagedAsync and WriteAsync pass
            // true.
            owner?.Assert(connection, tx, false);
            if (promotedPayload is not null)
            {
                command.CommandText = "SELECT value_json FROM app_settings WHERE key=$key;";
                command.Parameters.AddWithValue("$key", SettingKey);
                string? current = await command.ExecuteScalarAsync() as string;
                LocalDeviceConfig? stored = current is null ? null : JsonSerializer.Deserialize<LocalDeviceConfig>(current, _jsonOptions);
                // The rollback proceeds only if the active row already equals raw, or still holds
                // the promoted content according to Payload. Any other content means a newer write
                // replaced it. For example, with raw A, promoted B and a later write C, the
                // current row is C rather than A, and Payload(C) differs from B's, so the restore
                // throws.
                if (!string.Equals(current, raw, StringComparison.Ordinal) &&
                    (stored is null || Payload(stored) != promotedPayload))
                {
                    throw new InvalidOperationException("config_rollback_superseded");
                }
                // Cleared so the $key added below does not duplicate the one used by the check.
                command.Parameters.Clear();
            }

            // A null raw means there was no active row before, so restoring deletes it.
            if (raw is null)
            {
                command.CommandText = "DELETE FROM app_settings WHERE key = $key;";
            }
            else
            {
                command.CommandText = "INSERT INTO app_settings (key, value_json, updated_utc) VALUES ($key, $value, $updatedUtc)\nON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json, updated_utc = excluded.updated_utc;";
                command.Parameters.AddWithValue("$value", raw);
                command.Parameters.AddWithValue("$updatedUtc", DateTimeOffset.UtcNow.ToString("O"));
            }
            // Added after the branch so that both the DELETE and the upsert receive it.
            command.Parameters.AddWithValue("$key", SettingKey);
            await command.ExecuteNonQueryAsync(cancellationToken);
            tx.Commit();
        }

        // Read back after commit on a fresh connection. For a delete, both sides are null and
        // match.
        if (!string.Equals(await ReadActiveRawAsync(cancellationToken), raw, StringComparison.Ordinal))
        {
            throw new InvalidDataException("config_restore_readback_mismatch");
        }
    }

    /// <summary>Loads the last applied configuration, if present.</summary>
    public async Task<LocalDeviceConfig?> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        LocalDeviceConfig? config = await ReadAsync(SettingKey, cancellationToken);
        LocalEnrollmentState? identity = await new EnrollmentStateStore(_database).LoadAsync(cancellationToken);
        // With no enrollment state stored, the snapshot is returned as is, without owner or guest
        // hash checks.
        if (identity is null)
        {
            return config;
        }
        // With an enrollment state, the snapshot is returned only if that state is enrolled and
        // all three owner IDs match.
        if (identity.Status != "enrolled" ||
            config is null || config.OwnerTenantId != identity.TenantId || config.OwnerDeviceId != identity.DeviceId || config.OwnerEnrollmentId != identity.EnrollmentId)
        {
            return null;
        }
        // 손상된 구성 스냅샷은 없는 것으로 취급한다.
        return GuestSnapshotCheck.IsValid(config.GuestJson, config.GuestSha256) ? config : null;
    }

    private async Task<LocalDeviceConfig?> ReadAsync(
        string settingKey,
        CancellationToken cancellationToken)
    {
        // Each read initializes the database first and uses its own connection, without a
        // transaction.
        await _database.InitializeAsync(cancellationToken);

        await using SqliteConnection connection =
            await _database.OpenConnectionAsync(cancellationToken);

        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT value_json
            FROM app_settings
            WHERE key = $key;
            """;
        command.Parameters.AddWithValue("$key", settingKey);

        string? value = await command.ExecuteScalarAsync(cancellationToken) as string;
        // A missing row gives null. Malformed JSON makes Deserialize throw rather than return
        // null.
        if (value is null)
        {
            return null;
        }

        return JsonSerializer.Deserialize<LocalDeviceConfig>(value, _jsonOptions);
    }
}
