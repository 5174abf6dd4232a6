using System.Text.Json;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The durable queue of received remote commands: a command is saved once per id before it is
/// executed and removed when it is finished, so a restart finds what was still pending.
/// </summary>
public sealed class DeviceCommandStore(LocalDatabase database)
{
    private async Task InitializeAsync(CancellationToken ct)
    {
        await database.InitializeAsync(ct);
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            CREATE TABLE IF NOT EXISTS device_command_queue
            (
                command_id TEXT PRIMARY KEY NOT NULL,
                payload_json TEXT NOT NULL,
                created_utc TEXT NOT NULL,
                received_utc TEXT NOT NULL
            );
            """;
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Saving a command id that is already queued keeps the first copy.</summary>
    public async Task SaveAsync(DeviceCommandItem command, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            INSERT OR IGNORE INTO device_command_queue (command_id, payload_json, created_utc, received_utc)
            VALUES ($id, $payload, $created, $now);
            """;
        q.Parameters.AddWithValue("$id", command.CommandId);
        q.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(command));
        q.Parameters.AddWithValue("$created", command.CreatedAt.UtcDateTime.ToString("O"));
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The queued commands, oldest first; a row that no longer parses is skipped.</summary>
    public async Task<IReadOnlyList<DeviceCommandItem>> LoadPendingAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT payload_json FROM device_command_queue ORDER BY created_utc, command_id;";
        var commands = new List<DeviceCommandItem>();
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            try
            {
                if (JsonSerializer.Deserialize<DeviceCommandItem>(r.GetString(0)) is { } command) commands.Add(command);
            }
            catch (JsonException) { }
        }
        return commands;
    }

    public async Task RemoveAsync(string commandId, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "DELETE FROM device_command_queue WHERE command_id = $id;";
        q.Parameters.AddWithValue("$id", commandId);
        await q.ExecuteNonQueryAsync(ct);
    }
}
