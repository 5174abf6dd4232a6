using System.IO;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;

public sealed class LocalDatabase
{
    /// <summary>
    /// Set once in the constructor and used both as the SQLite data source and to find the folder
    /// to create.
    /// </summary>
    private readonly string _databasePath;

    public LocalDatabase(string? databasePath = null)
    {
        // A null argument falls back to AppPaths.DatabasePath; an empty string is kept as given.
        _databasePath = databasePath ?? AppPaths.DatabasePath;
    }

    public string DatabasePath => _databasePath;

    /// <summary>
    /// Rebuilt on each access, but it always yields the same text for this instance, so all opens
    /// share one connection pool.
    /// </summary>
    private string ConnectionString
    {
        get
        {
            // ReadWriteCreate creates the database file if it is missing, which is why
            // InitializeAsync only has to create the directory.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = true
            };

            return builder.ToString();
        }
    }

    /// <summary>
    /// Initializes the local device database.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // For a bare file name such as "local.db" this returns an empty string, and for a root
        // path it returns null; both fall back to the working directory below.
        var directory = Path.GetDirectoryName(_databasePath);

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Environment.CurrentDirectory;
        }

        // Does nothing if the folder already exists; SQLite cannot create the file inside a
        // missing folder.
        Directory.CreateDirectory(directory);

        // Opened through the same method as every other caller, so the migration runs with foreign
        // keys, WAL and FULL sync already confirmed.
        await using var connection = await OpenConnectionAsync(cancellationToken);

        try
        {
            // Must come before MigrationExistsAsync, whose query would fail on a new file with no
            // schema_migrations table.
            await CreateMigrationTableAsync(connection, cancellationToken);

            // Migration 1 uses plain CREATE TABLE, so it relies on a missing version-1 row meaning
            // none of its tables exist yet.
            if (!await MigrationExistsAsync(connection, 1, cancellationToken))
            {
                await ApplyMigration1Async(connection, cancellationToken);
            }
        }
        catch
        {
            // Drops pooled connections for this connection string, so the next attempt does not
            // reuse one from the failed run; the connection itself is still disposed by the await
            // using.
            SqliteConnection.ClearPool(connection);
            throw;
        }
    }

    public async Task<SqliteConnection> OpenConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(ConnectionString);

        try
        {
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();

            // Durability pragmas are per-connection and must execute before
            // every query/write, including the first migration statements.
            // WAL is persistent; synchronous=FULL is not, because Microsoft.Data.Sqlite
            // pools and reuses connections.
            command.CommandText =
            """
            PRAGMA foreign_keys = ON;
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = FULL;
            PRAGMA busy_timeout = 5000;
            """;

            await command.ExecuteNonQueryAsync(cancellationToken);

            command.CommandText = "PRAGMA journal_mode;";
            // SQLite returns the active mode as lowercase text, for example "wal"; the compare
            // ignores case anyway.
            var journalMode = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken));

            command.CommandText = "PRAGMA synchronous;";
            // SQLite reports synchronous as a number, and FULL is 2, which the check below
            // requires.
            var synchronous = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));

            command.CommandText = "PRAGMA foreign_keys;";
            var foreignKeys = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));

            // Any mismatch, for example journal_mode reading "delete" on a file system where WAL
            // cannot be enabled, causes a throw instead of returning a connection with weaker
            // guarantees.
            if (!string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase) ||
                synchronous != 2 ||
                foreignKeys != 1)
            {
                throw new InvalidOperationException(
                    "Local database could not confirm durable storage settings.");
            }

            // Ownership passes to the caller, who must dispose the connection.
            return connection;
        }
        catch
        {
            // On any failure the pool is cleared and the connection disposed, so no handle with
            // unconfirmed settings is kept or returned to the pool.
            SqliteConnection.ClearPool(connection);
            await connection.DisposeAsync();
            throw;
        }
    }

    private static async Task CreateMigrationTableAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using (var command = connection.CreateCommand())
        {
            // IF NOT EXISTS makes this step safe to repeat on every start.
            command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS schema_migrations
            (
                version INTEGER PRIMARY KEY NOT NULL,
                name TEXT NOT NULL,
                applied_utc TEXT NOT NULL
            );
            """;

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    private static async Task<bool> MigrationExistsAsync(
        SqliteConnection connection,
        int version,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        command.CommandText =
        """
        SELECT EXISTS(
            SELECT 1
            FROM schema_migrations
            WHERE version = $version
        );
        """;

        command.Parameters.AddWithValue("$version", version);

        var value = await command.ExecuteScalarAsync(cancellationToken);

        // EXISTS yields 0 or 1, so this is true only when a row for the given version is present.
        return Convert.ToInt32(value) == 1;
    }

    private static async Task ApplyMigration1Async(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // If any statement fails, the transaction is disposed without commit and rolled back, so
        // neither the tables nor the migration row are left half-created.
        using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();

        // Microsoft.Data.Sqlite requires a command to be given the connection's open transaction
        // before it can run.
        command.Transaction = transaction;

        // ON DELETE SET NULL and CASCADE below are enforced only because OpenConnectionAsync
        // turned on foreign_keys; deleting a session removes its captures but keeps its print jobs
        // and payments with session_id set to null.
        command.CommandText =
        """
        CREATE TABLE local_device
        (
            id TEXT PRIMARY KEY NOT NULL,
            remote_device_id TEXT NULL,
            tenant_id TEXT NULL,
            name TEXT NULL,
            status TEXT NOT NULL DEFAULT 'unpaired',
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            last_sync_utc TEXT NULL
        );

        CREATE TABLE app_settings
        (
            key TEXT PRIMARY KEY NOT NULL,
            value_json TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );

        CREATE TABLE events
        (
            id TEXT PRIMARY KEY NOT NULL,
            remote_id TEXT NULL UNIQUE,
            name TEXT NOT NULL,
            starts_utc TEXT NULL,
            ends_utc TEXT NULL,
            status TEXT NOT NULL,
            config_json TEXT NULL,
            revision INTEGER NOT NULL DEFAULT 0,
            is_deleted INTEGER NOT NULL DEFAULT 0,
            updated_utc TEXT NOT NULL
        );

        CREATE TABLE templates
        (
            id TEXT PRIMARY KEY NOT NULL,
            remote_id TEXT NULL UNIQUE,
            event_id TEXT NULL,
            name TEXT NOT NULL,
            version INTEGER NOT NULL DEFAULT 1,
            aspect_ratio TEXT NOT NULL,
            layout_json TEXT NOT NULL,
            asset_manifest_json TEXT NULL,
            revision INTEGER NOT NULL DEFAULT 0,
            is_deleted INTEGER NOT NULL DEFAULT 0,
            updated_utc TEXT NOT NULL,

            FOREIGN KEY(event_id)
                REFERENCES events(id)
                ON DELETE SET NULL
        );

        CREATE TABLE sessions
        (
            id TEXT PRIMARY KEY NOT NULL,
            event_id TEXT NULL,
            template_id TEXT NULL,
            status TEXT NOT NULL,
            started_utc TEXT NOT NULL,
            completed_utc TEXT NULL,

            FOREIGN KEY(event_id)
                REFERENCES events(id)
                ON DELETE SET NULL,

            FOREIGN KEY(template_id)
                REFERENCES templates(id)
                ON DELETE SET NULL
        );

        CREATE TABLE captures
        (
            id TEXT PRIMARY KEY NOT NULL,
            session_id TEXT NOT NULL,
            media_type TEXT NOT NULL,
            file_path TEXT NOT NULL,
            thumbnail_path TEXT NULL,
            sha256 TEXT NULL,
            byte_size INTEGER NULL,
            status TEXT NOT NULL,
            captured_utc TEXT NOT NULL,

            FOREIGN KEY(session_id)
                REFERENCES sessions(id)
                ON DELETE CASCADE
        );

        CREATE TABLE print_jobs
        (
            id TEXT PRIMARY KEY NOT NULL,
            session_id TEXT NULL,
            capture_id TEXT NULL,
            printer_name TEXT NULL,
            copies INTEGER NOT NULL DEFAULT 1,
            status TEXT NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            next_attempt_utc TEXT NULL,
            last_error TEXT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,

            FOREIGN KEY(session_id)
                REFERENCES sessions(id)
                ON DELETE SET NULL,

            FOREIGN KEY(capture_id)
                REFERENCES captures(id)
                ON DELETE SET NULL
        );

        CREATE TABLE upload_jobs
        (
            id TEXT PRIMARY KEY NOT NULL,
            entity_type TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            local_path TEXT NULL,
            destination_key TEXT NULL,
            status TEXT NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            next_attempt_utc TEXT NULL,
            last_error TEXT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );

        CREATE TABLE payments
        (
            id TEXT PRIMARY KEY NOT NULL,
            session_id TEXT NULL,
            provider TEXT NOT NULL,
            external_payment_id TEXT NULL,
            amount_cents INTEGER NOT NULL,
            currency TEXT NOT NULL,
            status TEXT NOT NULL,
            offline_reference TEXT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,

            FOREIGN KEY(session_id)
                REFERENCES sessions(id)
                ON DELETE SET NULL
        );

        CREATE TABLE sync_state
        (
            scope TEXT PRIMARY KEY NOT NULL,
            remote_cursor TEXT NULL,
            last_success_utc TEXT NULL,
            last_attempt_utc TEXT NULL,
            last_error TEXT NULL
        );

        CREATE INDEX idx_events_status
            ON events(status);

        CREATE INDEX idx_templates_event
            ON templates(event_id);

        CREATE INDEX idx_sessions_event
            ON sessions(event_id);

        CREATE INDEX idx_sessions_status
            ON sessions(status);

        CREATE INDEX idx_captures_session
            ON captures(session_id);

        CREATE INDEX idx_print_jobs_status
            ON print_jobs(status, next_attempt_utc);

        CREATE INDEX idx_upload_jobs_status
            ON upload_jobs(status, next_attempt_utc);

        CREATE INDEX idx_payments_session
            ON payments(session_id);

        CREATE INDEX idx_payments_status
            ON payments(status);
        """;

        await command.ExecuteNonQueryAsync(cancellationToken);

        // The version row is written in the same transaction as the tables, so a recorded version
        // 1 always means its schema exists.
        await using var migrationCommand = connection.CreateCommand();

        migrationCommand.Transaction = transaction;

        migrationCommand.CommandText =
        """
        INSERT INTO schema_migrations
        (
            version,
            name,
            applied_utc
        )
        VALUES
        (
            1,
            'initial_offline_schema',
            $appliedUtc
        );
        """;

        // The "O" format stores the UTC time as round-trip ISO 8601 text with its offset, matching
        // the TEXT type of applied_utc.
        migrationCommand.Parameters.AddWithValue(
            "$appliedUtc",
            DateTimeOffset.UtcNow.ToString("O"));

        await migrationCommand.ExecuteNonQueryAsync(cancellationToken);

        // Until this commit, nothing in the migration is visible to other connections or saved in
        // the database file.
        await transaction.CommitAsync(cancellationToken);
    }
}
