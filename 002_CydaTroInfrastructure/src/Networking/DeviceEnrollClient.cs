/*
 * Holds the device API wire types and a guard that detects enrollment or config changes.
 * ConfigRequestOwner records the unpair epoch, the enrollment identity fields and the raw config
 * snapshot JSON, all read from app_settings in one transaction. Later calls to Assert or
 * VerifyAsync re-read the same values and throw if any of them has moved. The request, response
 * and command records use fixed snake_case JSON names. DeviceApiException carries the HTTP status
 * and body of a failed call.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using CydaTro.Core;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Owner-initiated baseline witness captured in the same local transaction as
/// a device-owner request. The caller must re-assert this epoch/identity
/// immediately before publishing the terminal result.
/// </summary>
public sealed record ConfigRequestOwner(
    string? Tenant,
    string? Device,
    string? Enrollment,
    string? Status,
    long Epoch,
    string? ActiveRaw)
{
    public static async Task<ConfigRequestOwner> CaptureAsync(
        Storage.LocalDatabase db,
        CancellationToken ct = default)
    {
        // The epoch is read before the transaction opens. If an unpair happens in between, the
        // Assert call below sees a newer epoch and throws instead of returning a stale witness.
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        await db.InitializeAsync(ct);
        var c = await db.OpenConnectionAsync(ct);
        try
        {
            // Both reads share this transaction. It is never committed, so disposing it only ends
            // it.
            using var tx = c.BeginTransaction();
            var e = ReadEnrollment(c, tx);
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT value_json FROM app_settings WHERE key='device.config_snapshot';";
            var o = new ConfigRequestOwner(
                e?.TenantId, e?.DeviceId, e?.EnrollmentId, e?.Status, epoch,
                cmd.ExecuteScalar() as string);
            // Within the same transaction the identity fields match by construction. This call
            // mainly confirms that the epoch has not moved since it was read.
            o.Assert(c, tx, true);
            return o;
        }
        finally { await c.DisposeAsync(); }
    }

    /// <summary>
    /// Returns null when the row is missing or its value is not a string. Otherwise it deserializes
    /// with web defaults, which means camelCase names matched case-insensitively.
    /// </summary>
    static LocalEnrollmentState? ReadEnrollment(
        Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT value_json FROM app_settings WHERE key='device.enrollment_state';";
        var raw = cmd.ExecuteScalar() as string;
        return raw is null
            ? null
            : JsonSerializer.Deserialize<LocalEnrollmentState>(raw, Json);
    }

    public void Assert(
        Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx,
        bool active)
    {
        var e = ReadEnrollment(c, tx);
        // The epoch and identity are checked before the snapshot, so an owner change is reported
        // even when the baseline also changed. A missing enrollment compares as all nulls. For
        // example, a witness captured with no row fails once a row with a tenant appears.
        if (Epoch != EnrollmentStateStore.CurrentUnpairEpoch ||
            e?.TenantId != Tenant || e?.DeviceId != Device ||
            e?.EnrollmentId != Enrollment || e?.Status != Status)
            throw new InvalidOperationException("config_request_owner_changed");
        // Passing false checks only the epoch and identity and skips the config snapshot.
        if (!active)
            return;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT value_json FROM app_settings WHERE key='device.config_snapshot';";
        // This is an ordinal string comparison of the raw JSON, so even a reformatted but
        // equivalent snapshot counts as changed. Two missing rows compare equal.
        if (cmd.ExecuteScalar() as string != ActiveRaw)
            throw new InvalidOperationException("config_request_baseline_changed");
    }

    /// <summary>
    /// Opens a separate connection and transaction, so it checks the current stored state. To check
    /// within a caller's own transaction, call Assert directly.
    /// </summary>
    public async Task VerifyAsync(
        Storage.LocalDatabase db,
        bool active = true,
        CancellationToken ct = default)
    {
        var c = await db.OpenConnectionAsync(ct);
        try
        {
            using var tx = c.BeginTransaction();
            Assert(c, tx, active);
        }
        finally { await c.DisposeAsync(); }
    }

    /// <summary>
    /// One shared options instance is reused by every deserialization in this record.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Device enrollment request body. Maps to api/contracts/openapi.yaml#DeviceEnrollRequest.
/// </summary>
public sealed record DeviceEnrollRequest
{
    /// <summary>
    /// The attribute names fix the wire format, so renaming a C# property does not change the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("device_key")]
    public required string DeviceKey { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("public_key")]
    public required string PublicKey { get; init; }

    /// <summary>
    /// Sent as "ed25519" unless the caller sets another value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("algo")]
    public string Algorithm { get; init; } = "ed25519";

    [System.Text.Json.Serialization.JsonPropertyName("installation_id")]
    public required string InstallationId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("platform")]
    public required string Platform { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("installation_role")]
    public required string InstallationRole { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("app_version")]
    public required string AppVersion { get; init; }

    /// <summary>
    /// Values are typed as object, so each one is serialized according to its runtime type.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("hardware")]
    public required IReadOnlyDictionary<string, object?> Hardware { get; init; }

    /// <summary>
    /// When null, license_code is left out of the body rather than sent as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("license_code")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LicenseCode { get; init; }
}

/// <summary>
/// Device enrollment response body.
/// Maps to api/contracts/openapi.yaml#DeviceEnrollResponse.
/// </summary>
public sealed record DeviceEnrollResponse
{
    /// <summary>
    /// Only status is required. The other fields stay null when the response omits them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public required string Status { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("enrollment_id")]
    public string? EnrollmentId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("pairing_code")]
    public string? PairingCode { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("pairing_expires_at")]
    public DateTimeOffset? PairingExpiresAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
    public string? TenantId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("license_error")]
    public string? LicenseError { get; init; }
}

/// <summary>
/// Device API exception carrying the HTTP status code and raw response body.
/// </summary>
public sealed class DeviceApiException : Exception
{
    /// <summary>
    /// The message includes only the status code. The body is kept separately in ResponseBody for
    /// callers to inspect.
    /// </summary>
    public DeviceApiException(int statusCode, string responseBody)
        : base($"CydaTro Device API gaf HTTP {statusCode}.")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public int StatusCode { get; }

    public string ResponseBody { get; }
}

/// <summary>
/// Pull-sync command item.
/// Maps to api/contracts/openapi.yaml#SyncConfirmCommandItem.
/// </summary>
public sealed record DeviceCommandItem
{
    [System.Text.Json.Serialization.JsonPropertyName("command_id")]
    public required string CommandId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public required string Type { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so a command without a params property does not leave this
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("params")]
    public Dictionary<string, JsonElement> Params { get; init; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public required DateTimeOffset ExpiresAt { get; init; }
}
