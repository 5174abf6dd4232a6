/*
 * Keeps the local SQLite record of kiosk sessions and everything tied to them: payment admission
 * and QR claims, capture manifests and retakes, AI jobs and reviews, guest plans and checkouts,
 * and print contexts. Most public methods open a connection through LocalDatabase and start a
 * transaction. Inside it they first check that the device is still enrolled to the caller's
 * tenant, device and enrollment (AssertEnrollment), or that the exact session row still belongs to
 * the token (AssertRetainedOwner). Only then do they read or make a conditional write whose
 * affected-row count is checked. The session row's state ('claim_pending', 'capturing',
 * 'prepared', 'committed', 'cancelled', 'review_required', 'qr_retired_*') gates nearly every
 * write. Scopes are matched by comparing their serialized JSON text, so any change to a scope
 * field makes an old row look foreign. InitializeAsync must have created the schema before the
 * methods that skip it are called.
 */
using CydaTro.Core.Payments;
using CydaTro.Core.Sessions;
using CydaTro.Core.Templates;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text;
using System.Data.Common;

namespace CydaTro.Infrastructure.Storage;

public sealed class NativeSessionStore
{
    /// <summary>
    /// Web defaults give camelCase property names, which the json_extract paths such as
    /// '$.tenantId' rely on. Scope and plan rows are also compared as serialized text, so every
    /// writer and every comparison must serialize with this one options instance or equal values
    /// stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LocalDatabase _database;

    /// <summary>
    /// Moves native_session_ai and native_ai_sources to a primary key that includes capture_id. It
    /// is called at the end of every InitializeAsync, so a new database is first created in the
    /// older shape by the CREATE statements there and then rebuilt here on the same pass. Only
    /// native_session_ai is probed for the column, but both tables are rebuilt in one batch inside
    /// one transaction. Either both gain capture_id and capture_round or neither does.
    /// </summary>
    private static async Task UpgradeAiCaptureIdentityAsync(
        SqliteConnection c,
        CancellationToken ct)
    {
        await using var tx = c.BeginTransaction();
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COUNT(*) FROM pragma_table_info('native_session_ai') WHERE name='capture_id';";
        // The column already exists, so the upgrade has run before. Committing the empty
        // transaction here makes the method idempotent on every later start.
        if (Convert.ToInt64(q.ExecuteScalar()) != 0) { tx.Commit(); return; }
        // Each table is renamed aside, recreated, refilled and the old copy dropped. Copied rows
        // get capture_id '' and capture_round 0, the same values the readers treat as a record
        // with no capture identity. The SELECT column order must match the new table's column
        // order because the INSERT names no columns.
        q.CommandText = "ALTER TABLE native_session_ai RENAME TO native_session_ai_legacy;\r\nCREATE TABLE native_session_ai(session_id TEXT NOT NULL REFERENCES native_sessions(session_id),capture_index INTEGER NOT NULL,\r\n  capture_id TEXT NOT NULL DEFAULT '',capture_round INTEGER NOT NULL DEFAULT 0,style_id TEXT NOT NULL,source_sha256 TEXT NOT NULL,\r\n  job_id TEXT,state TEXT NOT NULL,reason TEXT,result_path TEXT,result_sha256 TEXT,updated_at TEXT NOT NULL,\r\n  PRIMARY KEY(session_id,capture_index,capture_id));\r\nINSERT INTO native_session_ai SELECT session_id,capture_index,'',0,style_id,source_sha256,job_id,state,reason,result_path,result_sha256,updated_at FROM native_session_ai_legacy;\r\nDROP TABLE native_session_ai_legacy;\r\nALTER TABLE native_ai_sources RENAME TO native_ai_sources_legacy;\r\nCREATE TABLE native_ai_sources(session_id TEXT NOT NULL REFERENCES native_sessions(session_id),capture_index INTEGER NOT NULL,\r\n  capture_id TEXT NOT NULL DEFAULT '',capture_round INTEGER NOT NULL DEFAULT 0,style_id TEXT NOT NULL,source_sha256 TEXT NOT NULL,path TEXT NOT NULL,\r\n  PRIMARY KEY(session_id,capture_index,capture_id));\r\nINSERT INTO native_ai_sources SELECT session_id,capture_index,'',0,style_id,source_sha256,path FROM native_ai_sources_legacy;\r\nDROP TABLE native_ai_sources_legacy;";
        await q.ExecuteNonQueryAsync(ct);
        tx.Commit();
    }

    /// <summary>
    /// Works out which capture identity an AI job for a slot should record. The identity is the
    /// slot's newest manifest entry by round, read through CapturesAsync, which also checks
    /// ownership. A slot with no manifest entry yields ("", 0), the same identity that upgraded
    /// legacy rows carry. A changed hash, or a path that is neither the manifest path nor a
    /// matching retained copy, throws OperationCanceledException("ai_capture_changed") instead of
    /// returning an identity.
    /// </summary>
    public async Task<(string captureId, int sequence)> AiCaptureIdentityAsync(
        NativeSessionToken token,
        int slot,
        string source,
        string sha,
        CancellationToken ct)
    {
        var latest = (await CapturesAsync(token, ct))
            .Where(c => c.Slot == slot)
            .OrderByDescending(c => c.Round)
            .FirstOrDefault();
        if (latest is null) return ("", 0);
        // The bytes the caller hashed must be the bytes of the latest capture for this slot. For
        // example, a retake that stored round 1 with a new hash makes a job prepared from round
        // 0's file fail here.
        if (latest.Sha256 != sha)
            throw new OperationCanceledException("ai_capture_changed");
        // A different path is accepted only when it is the retained copy that RetainAiSourceAsync
        // recorded for this exact capture id, hash and path. The count must be exactly 1 under the
        // native_ai_sources primary key.
        if (latest.Path != source)
        {
            await using var c = await _database.OpenConnectionAsync(ct);
            await using var q = c.CreateCommand();
            q.CommandText =
                "SELECT COUNT(*) FROM native_ai_sources WHERE " +
                "session_id=$id AND capture_index=$slot AND capture_id=$capture " +
                "AND source_sha256=$sha AND path=$path;";
            q.Parameters.AddWithValue("$id", token.SessionId);
            q.Parameters.AddWithValue("$slot", slot);
            q.Parameters.AddWithValue("$capture", latest.CaptureId);
            q.Parameters.AddWithValue("$sha", sha);
            q.Parameters.AddWithValue("$path", source);
            if (Convert.ToInt64(q.ExecuteScalar()) != 1)
                throw new OperationCanceledException("ai_capture_changed");
        }
        return (latest.CaptureId, latest.Round);
    }

    /// <summary>
    /// Checks before an AI result is used that the capture it was made from is still current. An
    /// empty id marks a record without capture identity and skips every check. Otherwise the slot's
    /// newest manifest entry must carry the same id, round and hash, and no retake decision may
    /// have rejected that round. Any failure throws
    /// OperationCanceledException("ai_capture_changed").
    /// </summary>
    public async Task VerifyAiCaptureAsync(
        NativeSessionToken token,
        int slot,
        string id,
        int round,
        string sha,
        CancellationToken ct)
    {
        if (id.Length == 0) return;
        var latest = (await CapturesAsync(token, ct))
            .Where(c => c.Slot == slot)
            .OrderByDescending(c => c.Round)
            .FirstOrDefault();
        var mismatch = latest is null ||
            latest.CaptureId != id ||
            latest.Round != round ||
            latest.Sha256 != sha;
        // RejectedThroughRoundAsync returns one less than the newest retake decision round. A
        // decision for round 2 gives 1, so a capture from round 1 fails because 1 >= 1, while a
        // capture from round 2 passes. With no decisions it returns -1, so every round from 0 up
        // passes.
        if (!mismatch)
            mismatch = await RejectedThroughRoundAsync(token, ct) >= round;
        if (mismatch)
            throw new OperationCanceledException("ai_capture_changed");
    }

    /// <summary>
    /// Counts current AI job rows by state across every session of the scope's tenant, device and
    /// enrollment. A row counts when its slot has no manifest entry, or when the slot's
    /// highest-round manifest entry has the row's source hash and, for rows that carry one, its
    /// capture id. Rows for superseded captures drop out. The transaction is never committed; it
    /// only holds the enrollment check and the query together, and disposal rolls it back.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> AiStatesAsync(
        NativeSessionScope scope,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        // currentConfig: false checks enrollment only, so sessions started under an older
        // configuration snapshot are still counted.
        AssertEnrollment(c, tx, scope, currentConfig: false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            "SELECT a.state,COUNT(*) FROM native_session_ai a " +
            "JOIN native_sessions s ON s.session_id=a.session_id WHERE s.scope_json=$scope " +
            "AND (NOT EXISTS(SELECT 1 FROM native_capture_manifest m " +
            "WHERE m.session_id=a.session_id AND m.slot=a.capture_index) OR EXISTS" +
            "(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=a.session_id " +
            "AND m.slot=a.capture_index AND m.sha256=a.source_sha256 " +
            "AND (a.capture_id='' OR m.capture_id=a.capture_id) " +
            "AND m.round=(SELECT MAX(n.round) FROM native_capture_manifest n " +
            "WHERE n.session_id=m.session_id AND n.slot=m.slot))) GROUP BY a.state;";
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        // The exact scope_json comparison is swapped for a comparison on the three enrollment ids,
        // so config version and hash in the stored scope are ignored. The bound $scope is then
        // dropped with Clear. string.Replace silently changes nothing when its target text is
        // absent, so the base query must keep the literal "s.scope_json=$scope".
        q.CommandText = q.CommandText.Replace(
            "s.scope_json=$scope",
            "json_extract(s.scope_json,'$.tenantId')=$t " +
            "AND json_extract(s.scope_json,'$.deviceId')=$d " +
            "AND json_extract(s.scope_json,'$.enrollmentId')=$e");
        q.Parameters.Clear();
        q.Parameters.AddWithValue("$t", scope.TenantId);
        q.Parameters.AddWithValue("$d", scope.DeviceId);
        q.Parameters.AddWithValue("$e", scope.EnrollmentId);
        await using var r = q.ExecuteReader();
        var counts = new Dictionary<string, int>();
        while (r.Read())
            counts[r.GetString(0)] = r.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// Stores or reads the single AI registration payload for a session. The first payload saved
    /// for a session wins: INSERT OR IGNORE leaves an existing row untouched, and the stored
    /// payload, not the argument, is returned. Calling with no registration only reads it back and
    /// throws "ai_registration_missing" when none was ever saved.
    /// </summary>
    public async Task<NativeAiRegistration> AiRegistrationAsync(
        NativeSessionToken token,
        NativeAiRegistration? registration = null,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertRetainedOwner(c, tx, token);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.Parameters.AddWithValue("$id", token.SessionId);
        q.CommandText = "SELECT start_key FROM native_sessions WHERE session_id=$id;";
        // The stored start key must equal the token's. A null result, meaning the row is gone,
        // also fails, because null never equals the token's key string.
        if (q.ExecuteScalar() as string != token.StartKey)
            throw new InvalidOperationException("ai_registration_owner");
        if (registration is not null)
        {
            q.CommandText = "INSERT OR IGNORE INTO native_ai_registration(session_id,payload) VALUES($id,$payload);";
            q.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(registration, Json));
            q.ExecuteNonQuery();
        }
        q.CommandText = "SELECT payload FROM native_ai_registration WHERE session_id=$id;";
        var payload = q.ExecuteScalar() as string
            ?? throw new InvalidOperationException("ai_registration_missing");
        tx.Commit();
        return JsonSerializer.Deserialize<NativeAiRegistration>(payload, Json)
            ?? throw new InvalidOperationException("ai_registration_invalid");
    }

    /// <summary>
    /// Copies an AI source image next to the database under native-ai/&lt;session
    /// id&gt;/source-&lt;index&gt;-&lt;hash&gt;.bin and binds that path to the session slot. The
    /// file copy happens before the transaction opens. The binding is inserted only if the session
    /// row still has this token's id, start key and serialized scope. The path actually stored is
    /// returned, so a repeated call with the same inputs returns the same path.
    /// </summary>
    public async Task<string> RetainAiSourceAsync(
        NativeSessionToken token,
        int index,
        string source,
        string style,
        CancellationToken ct = default,
        string captureId = "",
        int captureRound = 0)
    {
        await InitializeAsync(ct);
        var bytes = await File.ReadAllBytesAsync(source, ct);
        var sha = NativeAiRecovery.Hash(bytes);
        var folder = Path.Combine(
            Path.GetDirectoryName(_database.DatabasePath) ?? throw new IOException(),
            "native-ai",
            token.SessionId);
        var target = Path.Combine(folder, $"source-{index}-{sha}.bin");
        // The hash is part of the file name, so different bytes for the same slot get a different
        // file rather than overwriting an earlier one.
        await NativeAiRecovery.ImmutableWrite(target, bytes, ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertRetainedOwner(c, tx, token);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            "INSERT OR IGNORE INTO native_ai_sources(session_id,capture_index,capture_id,capture_round,style_id,source_sha256,path) " +
            "SELECT session_id,$i,$capture,$round,$style,$sha,$path FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope;";
        q.Parameters.AddWithValue("$id", token.SessionId);
        q.Parameters.AddWithValue("$key", token.StartKey);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(token.Scope, Json));
        q.Parameters.AddWithValue("$i", index);
        q.Parameters.AddWithValue("$style", style);
        q.Parameters.AddWithValue("$sha", sha);
        q.Parameters.AddWithValue("$path", target);
        q.Parameters.AddWithValue("$capture", captureId);
        q.Parameters.AddWithValue("$round", captureRound);
        // INSERT OR IGNORE leaves an existing row for the same session, slot and capture id in
        // place. The next SELECT decides whether that row agrees with this call.
        q.ExecuteNonQuery();
        q.CommandText =
            "SELECT path FROM native_ai_sources WHERE session_id=$id " +
            "AND capture_index=$i AND capture_id=$capture AND style_id=$style " +
            "AND source_sha256=$sha;";
        // No row means either the session did not match the owner filter, or the slot and capture
        // id were already bound to another style or hash. For example, index 2 bound with style A
        // cannot later be bound to style B. Both cases throw "ai_source_binding_conflict" and the
        // transaction rolls back.
        var retained = q.ExecuteScalar() as string
            ?? throw new InvalidOperationException("ai_source_binding_conflict");
        tx.Commit();
        return retained;
    }

    /// <summary>
    /// Picks the next AI source that still needs work for the enrollment. Despite the list type,
    /// LIMIT 1 returns at most one entry. Each entry carries the session token rebuilt by Read, the
    /// slot, the style and the retained source path. Sources are skipped once their job row reaches
    /// 'succeeded', 'failed' or 'uncertain', or once a newer capture for the slot supersedes them
    /// (the same filter as AiStatesAsync).
    /// </summary>
    public async Task<IReadOnlyList<(NativeSessionToken Token,int Index,string Style,string Source)>> PendingAiAsync(
        NativeSessionScope scope,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope, currentConfig: false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            "SELECT s.session_id,s.start_key,s.scope_json,s.credit_id,s.intent_id,s.state,s.started_at,a.capture_index,a.style_id,a.path FROM native_ai_sources a JOIN native_sessions s ON s.session_id=a.session_id LEFT JOIN native_session_ai j ON j.session_id=a.session_id AND j.capture_index=a.capture_index AND j.capture_id=a.capture_id WHERE s.scope_json=$scope AND s.state IN ('capturing','prepared') AND (NOT EXISTS(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=a.session_id AND m.slot=a.capture_index) OR EXISTS(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=a.session_id AND m.slot=a.capture_index AND m.sha256=a.source_sha256 AND (a.capture_id='' OR m.capture_id=a.capture_id) AND m.round=(SELECT MAX(n.round) FROM native_capture_manifest n WHERE n.session_id=m.session_id AND n.slot=m.slot))) AND (j.state IS NULL OR j.state NOT IN ('succeeded','failed','uncertain')) ORDER BY s.started_at,a.capture_index LIMIT 1;";
        // Three text replacements adjust the base query. Matching becomes by enrollment ids rather
        // than exact scope. Rows never attempted (no job row, updated_at treated as '') come
        // first, then the least recently updated. Committed sessions stay eligible only if they
        // already have a job id and an 'ordinary_final' review. Each Replace depends on its target
        // text appearing verbatim.
        q.CommandText = q.CommandText
            .Replace("s.scope_json=$scope","json_extract(s.scope_json,'$.tenantId')=$t AND json_extract(s.scope_json,'$.deviceId')=$d AND json_extract(s.scope_json,'$.enrollmentId')=$e")
            .Replace("ORDER BY s.started_at,a.capture_index","ORDER BY COALESCE(j.updated_at,''),s.started_at,a.capture_index")
            .Replace("s.state IN ('capturing','prepared')","(s.state IN ('capturing','prepared') OR (s.state='committed' AND j.job_id IS NOT NULL AND EXISTS(SELECT 1 FROM native_ai_reviews v WHERE v.session_id=s.session_id AND v.disposition='ordinary_final')))");
        q.Parameters.AddWithValue("$t",scope.TenantId);q.Parameters.AddWithValue("$d",scope.DeviceId);q.Parameters.AddWithValue("$e",scope.EnrollmentId);
        await using var r = q.ExecuteReader();var rows=new List<(NativeSessionToken,int,string,string)>();
        while(r.Read())rows.Add((Read(r),r.GetInt32(7),r.GetString(8),r.GetString(9)));
        return rows;
    }

    /// <summary>
    /// Requires the device to still be enrolled to the token's scope and exactly one session row
    /// with the token's id, start key, serialized scope, credit and intent. IS in the SQL makes a
    /// null credit or intent match only a NULL column, where = would never match NULL. Any
    /// difference, such as a credit attached after the token was read, throws
    /// "native_retained_owner_changed". It runs inside the caller's transaction so the later writes
    /// see the same state.
    /// </summary>
    private static void AssertRetainedOwner(SqliteConnection c,SqliteTransaction tx,NativeSessionToken token)
    {
        AssertEnrollment(c,tx,token.Scope,false);
        using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT COUNT(*) FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND credit_id IS $credit AND intent_id IS $intent";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        q.Parameters.AddWithValue("$credit",(object?)token.CreditId ?? DBNull.Value);q.Parameters.AddWithValue("$intent",(object?)token.IntentId ?? DBNull.Value);
        if(Convert.ToInt64(q.ExecuteScalar())!=1)throw new InvalidOperationException("native_retained_owner_changed");
    }

    /// <summary>
    /// Saves the review for one capture round, but only while the session is 'capturing' and has no
    /// preparation. The review's config snapshot must match the token's scope and pass the guest
    /// snapshot check. Once a review row exists it is frozen except for one thing: a Strip value
    /// that is still null may be filled in once. A row whose disposition has moved past 'review'
    /// cannot change at all.
    /// </summary>
    public async Task SaveAiReviewAsync(NativeSessionToken token,NativeAiReview review,CancellationToken ct=default)
    {
        if(review.Config.DesiredVersion!=token.Scope.ConfigVersion||review.Config.ConfigFingerprint!=token.Scope.ConfigHash||review.Config.OwnerTenantId!=token.Scope.TenantId||review.Config.OwnerDeviceId!=token.Scope.DeviceId||review.Config.OwnerEnrollmentId!=token.Scope.EnrollmentId||!CydaTro.Infrastructure.Networking.GuestSnapshotCheck.IsValid(review.Config.GuestJson,review.Config.GuestSha256))throw new InvalidOperationException("ai_review_config_changed");
        await InitializeAsync(ct);await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT payload,disposition FROM native_ai_reviews WHERE session_id=$id AND round=$round";q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$round",review.Round);
        // The stored review, with its Strip replaced by the new one, must serialize to exactly the
        // new review, so only Strip may differ. A Strip that is already set must stay equal. For
        // example, null to "a" passes, while "a" to "b" throws "ai_review_frozen".
        await using(var existing=q.ExecuteReader())if(existing.Read()){var old=JsonSerializer.Deserialize<NativeAiReview>(existing.GetString(0),Json)??throw new IOException("ai_review_invalid");if(existing.GetString(1)!="review"||JsonSerializer.Serialize(old with{Strip=review.Strip},Json)!=JsonSerializer.Serialize(review,Json)||old.Strip is not null&&old.Strip!=review.Strip)throw new InvalidOperationException("ai_review_frozen");}
        // The insert is conditional on the session still capturing unprepared. On an existing
        // round it updates only while the disposition is 'review'. Either guard failing affects 0
        // rows, which is reported as "ai_review_already_published".
        q.CommandText="INSERT INTO native_ai_reviews(session_id,round,payload) SELECT $id,$round,$payload WHERE EXISTS(SELECT 1 FROM native_sessions WHERE session_id=$id AND state='capturing' AND preparation_json IS NULL) ON CONFLICT(session_id,round) DO UPDATE SET payload=excluded.payload WHERE native_ai_reviews.disposition='review'";q.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(review,Json));
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("ai_review_already_published");tx.Commit();
    }

    /// <summary>
    /// Returns the review of the highest round, or null when the session has none. Ownership is
    /// checked through VerifyOwnerAsync on a separate connection before the read.
    /// </summary>
    public async Task<NativeAiReview?> AiReviewAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await VerifyOwnerAsync(token,ct);await using var c=await _database.OpenConnectionAsync(ct);await using var q=c.CreateCommand();q.CommandText="SELECT payload FROM native_ai_reviews WHERE session_id=$id ORDER BY round DESC LIMIT 1";q.Parameters.AddWithValue("$id",token.SessionId);
        return q.ExecuteScalar() is string v?JsonSerializer.Deserialize<NativeAiReview>(v,Json):null;
    }

    /// <summary>
    /// Finds the oldest active ('capturing' or 'prepared') session of the enrollment that has a
    /// saved review or any capture manifest row, so a restart can resume its review. Matching uses
    /// the three enrollment ids rather than the full scope, and the config snapshot is not checked.
    /// </summary>
    public async Task<NativeSessionToken?> RecoverAiReviewAsync(NativeSessionScope owner,CancellationToken ct=default)
    {
        await InitializeAsync(ct);await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,owner,currentConfig:false);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT s.session_id,s.start_key,s.scope_json,s.credit_id,s.intent_id,s.state,s.started_at FROM native_sessions s WHERE s.state IN ('capturing','prepared') AND (EXISTS(SELECT 1 FROM native_ai_reviews a WHERE a.session_id=s.session_id) OR EXISTS(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=s.session_id)) AND json_extract(s.scope_json,'$.tenantId')=$t AND json_extract(s.scope_json,'$.deviceId')=$d AND json_extract(s.scope_json,'$.enrollmentId')=$e ORDER BY s.started_at LIMIT 1";q.Parameters.AddWithValue("$t",owner.TenantId);q.Parameters.AddWithValue("$d",owner.DeviceId);q.Parameters.AddWithValue("$e",owner.EnrollmentId);
        await using var r=q.ExecuteReader();return r.Read()?Read(r):null;
    }

    /// <summary>
    /// Marks the newest review round 'ordinary_final', meaning the session goes on without an AI
    /// result. A repeated call succeeds because 'ordinary_final' is among the accepted
    /// dispositions. It fails with "ai_fallback_not_prepared" when there is no review, when the
    /// newest one has another disposition, or when the session already has a preparation.
    /// PendingAiAsync uses this disposition to keep a committed session's started jobs eligible.
    /// </summary>
    public async Task AcceptAiFallbackAsync(NativeSessionToken token,CancellationToken ct=default)
    {await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="UPDATE native_ai_reviews SET disposition='ordinary_final' WHERE session_id=$id AND round=(SELECT MAX(round) FROM native_ai_reviews WHERE session_id=$id) AND disposition IN ('review','ordinary_final') AND EXISTS(SELECT 1 FROM native_sessions WHERE session_id=$id AND preparation_json IS NULL)";q.Parameters.AddWithValue("$id",token.SessionId);if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("ai_fallback_not_prepared");tx.Commit();}

    /// <summary>
    /// True only when the highest-round review exists and has disposition 'ordinary_final'. No
    /// review gives false.
    /// </summary>
    public async Task<bool> AiFallbackAcceptedAsync(NativeSessionToken token,CancellationToken ct=default)
    {await VerifyOwnerAsync(token,ct);await using var c=await _database.OpenConnectionAsync(ct);await using var q=c.CreateCommand();q.CommandText="SELECT disposition FROM native_ai_reviews WHERE session_id=$id ORDER BY round DESC LIMIT 1";q.Parameters.AddWithValue("$id",token.SessionId);return q.ExecuteScalar() as string=="ordinary_final";}

    /// <summary>
    /// Looks up the receipt bound to a guest plan's descriptor and offer hash. The table is created
    /// lazily by BindCash2OfferReceiptAsync, so its absence means nothing was ever bound and null
    /// is returned. A receipt held as the intent of a 'review_required' session is hidden, just as
    /// the release queries skip such intents.
    /// </summary>
    public async Task<string?> Cash2OfferReceiptAsync(
        NativeGuestPlan plan,
        CancellationToken ct = default)
    {
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_cash2_offer_receipts'";
        if (Convert.ToInt64(q.ExecuteScalar()) == 0) return null;
        q.CommandText =
            "SELECT receipt FROM native_cash2_offer_receipts " +
            "WHERE descriptor_id=$id AND offer_hash=$hash " +
            "AND NOT EXISTS(SELECT 1 FROM native_sessions s WHERE s.state='review_required' AND s.intent_id=native_cash2_offer_receipts.receipt)";
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        q.Parameters.AddWithValue("$hash", plan.OfferHash);
        return q.ExecuteScalar() as string;
    }

    /// <summary>
    /// Binds one receipt to a guest plan descriptor, once. The plan must match the scope, carry a
    /// 64-character offer hash and have a receipt accepted by Ci2GuestAdmission.IsKeystrokeIntent.
    /// Repeating the same binding succeeds. A different receipt or hash for the descriptor, or the
    /// same receipt on another descriptor (receipt is UNIQUE), leaves the stored row in place and
    /// fails the exact-match count.
    /// </summary>
    public async Task BindCash2OfferReceiptAsync(
        NativeSessionScope scope,
        NativeGuestPlan plan,
        string receipt,
        CancellationToken ct = default)
    {
        PlanMatches(scope, plan);
        if (plan.OfferHash is not { Length: 64 }
            || !Ci2GuestAdmission.IsKeystrokeIntent(receipt))
            throw new InvalidOperationException("native_cash2_offer_unconfirmed");
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        // The table is created inside the same transaction as the first insert, so no caller sees
        // it before it holds a row. Readers that never call this method check sqlite_master first.
        q.CommandText = "CREATE TABLE IF NOT EXISTS native_cash2_offer_receipts(descriptor_id TEXT PRIMARY KEY,scope_json TEXT NOT NULL,receipt TEXT NOT NULL UNIQUE,offer_hash TEXT NOT NULL);";
        q.ExecuteNonQuery();
        q.CommandText = "INSERT OR IGNORE INTO native_cash2_offer_receipts VALUES($id,$scope,$receipt,$hash)";
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        q.Parameters.AddWithValue("$receipt", receipt);
        q.Parameters.AddWithValue("$hash", plan.OfferHash);
        q.ExecuteNonQuery();
        q.CommandText = "SELECT COUNT(*) FROM native_cash2_offer_receipts WHERE descriptor_id=$id AND scope_json=$scope AND receipt=$receipt AND offer_hash=$hash";
        if (Convert.ToInt64(q.ExecuteScalar()) != 1) throw new InvalidOperationException("native_cash2_receipt_conflict");
        tx.Commit();
    }

    /// <summary>
    /// Answers synchronously, on its own read-only connection built from the database path, without
    /// InitializeAsync. It is true when some receipt's guest plan is still 'draft', 'ready' or
    /// 'bound' and no committed session of that plan's session id and scope used the receipt as its
    /// intent. Scopes are deserialized and compared on the enrollment ids in code, so config
    /// differences are ignored.
    /// </summary>
    public bool HasPendingCash2Offer(string tenant, string device, string enrollment)
    {
        using var c = new SqliteConnection("Data Source=" + _database.DatabasePath + ";Mode=ReadOnly");
        c.Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_cash2_offer_receipts'";
        // The receipts table exists only after a first binding. Without it there can be no pending
        // offer.
        if (Convert.ToInt64(q.ExecuteScalar()) == 0) return false;
        q.CommandText = """
            SELECT r.scope_json FROM native_cash2_offer_receipts r
            JOIN native_guest_plans p ON p.descriptor_id=r.descriptor_id AND p.scope_json=r.scope_json
            WHERE p.state IN ('draft','ready','bound')
              AND NOT EXISTS (
                SELECT 1 FROM native_sessions s
                WHERE s.session_id=p.session_id AND s.scope_json=r.scope_json
                  AND s.intent_id=r.receipt AND s.state='committed'
              );
            """;
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            var scope = JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(0), Json);
            if (scope?.TenantId == tenant && scope.DeviceId == device && scope.EnrollmentId == enrollment)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Synchronous, read-only check for a QR payment still awaiting its claim on this enrollment. A
    /// QR session is 'claim_pending', has no credit and has a GUID intent; PrepareQrAsync enforces
    /// the GUID rule whenever no terminal credit is given. Returns false if native_sessions has not
    /// been created yet.
    /// </summary>
    public bool HasUnresolvedQr(string tenant, string device, string enrollment)
    {
        using var c = new SqliteConnection("Data Source=" + _database.DatabasePath + ";Mode=ReadOnly");
        c.Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_sessions';";
        if (Convert.ToInt64(q.ExecuteScalar()) == 0)
            return false;
        q.CommandText = "SELECT intent_id,scope_json FROM native_sessions WHERE state='claim_pending' AND credit_id IS NULL;";
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            if (!r.IsDBNull(0) && Guid.TryParse(r.GetString(0), out _))
            {
                var scope = JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(1), Json);
                if (scope?.TenantId == tenant
                    && scope.DeviceId == device
                    && scope.EnrollmentId == enrollment)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Lists every unclaimed QR session of the enrollment, using the same selection rule as
    /// HasUnresolvedQr, ordered by start time and then session id. The deferred transaction does
    /// not take the write lock at BEGIN, which suits this read-only pass. It still puts the
    /// enrollment check and the read in one transaction. Cancellation is checked between rows.
    /// </summary>
    public async Task<IReadOnlyList<NativeSessionToken>> RetainedQrPaymentsAsync(
        NativeSessionScope owner,
        CancellationToken ct)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction(deferred: true);
        AssertEnrollment(c, tx, owner, currentConfig: false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = """
            SELECT session_id,start_key,scope_json,credit_id,intent_id,state,started_at FROM native_sessions
            WHERE state='claim_pending' AND credit_id IS NULL AND intent_id IS NOT NULL ORDER BY started_at,session_id;
            """;
        var rows = new List<NativeSessionToken>();
        await using var r = q.ExecuteReader();
        while (r.Read())
        {
            ct.ThrowIfCancellationRequested();
            var token = Read(r);
            if (Guid.TryParse(token.IntentId, out _) && SameEnrollment(token.Scope, owner))
                rows.Add(token);
        }
        return rows;
    }

    private static bool SameEnrollment(NativeSessionScope left, NativeSessionScope right) =>
        left.TenantId == right.TenantId && left.DeviceId == right.DeviceId && left.EnrollmentId == right.EnrollmentId;

    /// <summary>
    /// True when any session with this intent was retired from the QR flow or set aside for review.
    /// Such an intent is refused a new session by PrepareQrAsync.
    /// </summary>
    public async Task<bool> IsRetiredQrAsync(string intent, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM native_sessions WHERE intent_id=$intent AND (state LIKE 'qr_retired_%' OR state='review_required');";
        q.Parameters.AddWithValue("$intent", intent);
        var count = await q.ExecuteScalarAsync(ct);
        return Convert.ToInt64(count) > 0;
    }

    public NativeSessionStore(LocalDatabase database) => _database = database;

    /// <summary>
    /// Creates every core table and index if missing and then runs the capture-identity upgrade. It
    /// is safe to call before each operation, and most entry points do call it. Several tables are
    /// created lazily elsewhere (cash offer receipts, review-required reasons, print contexts).
    /// nayax_releases, outbox and app_settings are expected to exist already, since the queries
    /// here read them but nothing here creates them.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _database.InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        // The partial unique index native_active_credit lets a credit id appear on at most one
        // session that is not 'cancelled'. A second active session for the same credit fails at
        // insert. Cancelling a session in RestoreOwnedUncommittedAsync frees its credit for reuse.
        q.CommandText = """
            CREATE TABLE IF NOT EXISTS native_sessions(
                session_id TEXT PRIMARY KEY, start_key TEXT NOT NULL UNIQUE, scope_json TEXT NOT NULL,
                credit_id TEXT NULL, intent_id TEXT NULL, state TEXT NOT NULL, started_at TEXT NOT NULL,
                preparation_json TEXT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS native_active_credit ON native_sessions(credit_id)
                WHERE credit_id IS NOT NULL AND state != 'cancelled';
            CREATE TABLE IF NOT EXISTS native_capture_times(
                session_id TEXT NOT NULL REFERENCES native_sessions(session_id), capture_id TEXT NOT NULL,
                captured_at TEXT NOT NULL, PRIMARY KEY(session_id,capture_id));
            CREATE TABLE IF NOT EXISTS native_capture_manifest(
                session_id TEXT NOT NULL REFERENCES native_sessions(session_id), capture_id TEXT NOT NULL,
                slot INTEGER NOT NULL, round INTEGER NOT NULL, path TEXT NOT NULL, captured_at TEXT NOT NULL,
                replaces TEXT NULL, sha256 TEXT NULL, bytes INTEGER NULL,
                PRIMARY KEY(session_id,capture_id), UNIQUE(session_id,slot,round));
            CREATE TABLE IF NOT EXISTS native_session_ai(
                session_id TEXT NOT NULL REFERENCES native_sessions(session_id), capture_index INTEGER NOT NULL, style_id TEXT NOT NULL,
                source_sha256 TEXT NOT NULL, job_id TEXT, state TEXT NOT NULL, reason TEXT, result_path TEXT, result_sha256 TEXT, updated_at TEXT NOT NULL,
                PRIMARY KEY(session_id, capture_index));
            CREATE TABLE IF NOT EXISTS native_session_looks(
                session_id TEXT PRIMARY KEY REFERENCES native_sessions(session_id), look_json TEXT NOT NULL, chosen_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS native_ai_sources(session_id TEXT NOT NULL REFERENCES native_sessions(session_id),capture_index INTEGER NOT NULL,style_id TEXT NOT NULL,source_sha256 TEXT NOT NULL,path TEXT NOT NULL,PRIMARY KEY(session_id,capture_index));
            CREATE TABLE IF NOT EXISTS native_ai_registration(session_id TEXT PRIMARY KEY REFERENCES native_sessions(session_id),payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS native_ai_reviews(session_id TEXT NOT NULL REFERENCES native_sessions(session_id),round INTEGER NOT NULL,payload TEXT NOT NULL,disposition TEXT NOT NULL DEFAULT 'review',PRIMARY KEY(session_id,round));
            CREATE TABLE IF NOT EXISTS native_retake_decisions(session_id TEXT NOT NULL REFERENCES native_sessions(session_id),round INTEGER NOT NULL,decided_at TEXT NOT NULL,PRIMARY KEY(session_id,round));
            CREATE TABLE IF NOT EXISTS native_server_claims(session_id TEXT PRIMARY KEY REFERENCES native_sessions(session_id));
            CREATE TABLE IF NOT EXISTS native_qr_cancellations(session_id TEXT PRIMARY KEY REFERENCES native_sessions(session_id));
            CREATE TABLE IF NOT EXISTS native_guest_plans(descriptor_id TEXT PRIMARY KEY, scope_json TEXT NOT NULL,
                plan_json TEXT NOT NULL, state TEXT NOT NULL DEFAULT 'draft', session_id TEXT UNIQUE, post_json TEXT);
            """;
        await q.ExecuteNonQueryAsync(ct);
        await UpgradeAiCaptureIdentityAsync(c, ct);
    }

    /// <summary>
    /// Throws unless the device's stored enrollment state is 'enrolled' to exactly the scope's
    /// tenant, device and enrollment. With currentConfig true it also requires the stored config
    /// snapshot to match the scope's version and hash, name the same owner and pass the guest
    /// snapshot check. It then requires the scope's hash and version to be non-blank. Because it
    /// reads inside the caller's transaction, the check and the caller's writes see the same
    /// settings rows.
    /// </summary>
    private static void AssertEnrollment(
        SqliteConnection c,
        SqliteTransaction tx,
        NativeSessionScope scope,
        bool currentConfig = true)
    {
        using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT value_json FROM app_settings WHERE key='device.enrollment_state';";
        var enrollmentJson = q.ExecuteScalar() as string;
        var enrollment = enrollmentJson is null ? null
            : JsonSerializer.Deserialize<CydaTro.Infrastructure.Networking.LocalEnrollmentState>(enrollmentJson, Json);
        // A missing settings row deserializes to null, and null?.Status is not "enrolled", so an
        // unenrolled device fails here too.
        if (enrollment?.Status != "enrolled" || enrollment.TenantId != scope.TenantId
            || enrollment.DeviceId != scope.DeviceId || enrollment.EnrollmentId != scope.EnrollmentId)
            throw new InvalidOperationException("native_owner_changed");
        if (!currentConfig) return;
        using var config = c.CreateCommand();
        config.Transaction = tx;
        config.CommandText = "SELECT value_json FROM app_settings WHERE key='device.config_snapshot';";
        var localJson = config.ExecuteScalar() as string;
        var local = localJson is null ? null
            : JsonSerializer.Deserialize<CydaTro.Infrastructure.Networking.LocalDeviceConfig>(localJson, Json);
        if (local is null || local.DesiredVersion != scope.ConfigVersion
            || local.ConfigFingerprint != scope.ConfigHash
            || local.OwnerTenantId != scope.TenantId
            || local.OwnerDeviceId != scope.DeviceId
            || local.OwnerEnrollmentId != scope.EnrollmentId
            || !CydaTro.Infrastructure.Networking.GuestSnapshotCheck.IsValid(
                local.GuestJson, local.GuestSha256))
            throw new InvalidOperationException("native_config_owner_changed");
        if (string.IsNullOrWhiteSpace(scope.ConfigHash)
            || string.IsNullOrWhiteSpace(scope.ConfigVersion))
            throw new InvalidOperationException("native_config_unverified");
    }

    /// <summary>
    /// Builds a token from columns in the fixed order session_id, start_key, scope_json, credit_id,
    /// intent_id, state, started_at. Every SELECT that feeds Read must list them in this order. An
    /// unreadable scope throws "native_scope_invalid".
    /// </summary>
    private static NativeSessionToken Read(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(2), Json)
        ?? throw new InvalidOperationException("native_scope_invalid"), r.IsDBNull(3) ? null : r.GetString(3),
        r.IsDBNull(4)?null:r.GetString(4), r.GetString(5), r.GetString(6));

    /// <summary>
    /// Decides whether a session can get a plain review with no AI step, and returns the config and
    /// the bound guest plan if so. Any failed condition returns null. The conditions: a print
    /// context saved for the session, a config that matches the scope, AI and looks or backgrounds
    /// disabled, and a plan (if any) in photo mode with no filter. A guest catalog in the config
    /// requires a plan. There must be a template whose hash matches the plan's selection, and it
    /// must have no background image or image elements.
    /// </summary>
    private async Task<(CydaTro.Infrastructure.Networking.LocalDeviceConfig Config, NativeGuestPlan? Plan)?> ReadOrdinaryReviewContextAsync(
        NativeSessionToken token,
        CancellationToken ct)
    {
        var print = await PrintContextAsync(token, ct);
        if (print is null) return null;
        var config = print.Config;
        // The Looks pattern reads as Looks is ({ Enabled: true } or { BackgroundEnabled: true }),
        // so either flag disqualifies. A null Experience or Looks passes.
        if (config.DesiredVersion != token.Scope.ConfigVersion
            || config.ConfigFingerprint != token.Scope.ConfigHash
            || config.OwnerTenantId != token.Scope.TenantId
            || config.OwnerDeviceId != token.Scope.DeviceId
            || config.OwnerEnrollmentId != token.Scope.EnrollmentId
            || !CydaTro.Infrastructure.Networking.GuestSnapshotCheck.IsValid(
                config.GuestJson, config.GuestSha256)
            || config.Experience?.NativeAi?.Enabled == true
            || config.Experience?.Looks is { Enabled: true }
            or { BackgroundEnabled: true })
            return null;
        var plan = (await SessionGuestChoicesAsync(token, ct)).Plan;
        // With no plan, the filter test sees null and passes, but a config that carries a guest
        // catalog then demands a plan through the last clause.
        if (plan is not null && plan.CaptureMode != "photo"
            || plan?.Selection.Filter is not (null or "" or "none")
            || NativeGuestCatalogPresent(config) && plan is null)
            return null;
        // A plan's own template text wins. The config's template is the fallback when there is no
        // plan or the plan's template deserializes to null.
        var template = (plan is null
            ? null
            : JsonSerializer.Deserialize<CydaTro.Infrastructure.Networking.DeviceExperienceTemplate>(
                plan.Template,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)))
            ?? config.Experience?.Template;
        if (template is null || plan is not null && CydaTro.Core.Sessions.NativeGuestValidation.Hash(plan.Template) != plan.Selection.TemplateHash)
            return null;
        if (!string.IsNullOrWhiteSpace(template.BackgroundImage) || template.Elements.Any(e => e.TryGetProperty("type", out var t) && t.GetString() == "image"))
            return null;
        return (config, plan);
    }

    private static bool NativeGuestCatalogPresent(
        CydaTro.Infrastructure.Networking.LocalDeviceConfig config)
        => NativeGuestCatalog.Parse(config.GuestJson) is not null;

    /// <summary>
    /// Builds and saves the review for the current round when ReadOrdinaryReviewContextAsync allows
    /// a plain review. Every capture is re-read, checked and copied next to the database. Any
    /// missing, changed or misnumbered capture returns null without saving. Saving goes through
    /// SaveAiReviewAsync, so a session no longer capturing, or a round whose review differs in more
    /// than its strip, throws rather than returning null.
    /// </summary>
    public async Task<NativeAiReview?> ReconstructOrdinaryReviewAsync(
        NativeSessionToken token,
        CancellationToken ct = default)
    {
        var context = await ReadOrdinaryReviewContextAsync(token, ct);
        if (context is null) return null;
        var (config, plan) = context.Value;
        var round = await CurrentCaptureRoundAsync(token, ct);
        var rejected = await RejectedThroughRoundAsync(token, ct);
        // Only captures of the current round survive, and only if that round was not rejected by a
        // retake. For example, with a retake decision for round 1 the current round is 1 and
        // rounds through 0 are rejected, so only round 1 captures remain.
        var captures = (await CapturesAsync(token, ct))
            .Where(c => c.Round == round && c.Round > rejected)
            .OrderBy(c => c.Slot)
            .ToArray();
        // The slots must be exactly 0 to n-1 once each, where n is the plan's photo count, else
        // the config's, else 0. For example, with 3 photos, slots 0, 1, 2 pass and slots 0, 2, 3
        // fail.
        if (captures.Length != (plan?.PhotoCount ?? config.Experience?.Session.PhotoCount ?? 0)
            || captures.Where((c, i) => c.Slot != i).Any())
            return null;
        var retained = new List<string>();
        foreach (var capture in captures)
        {
            if (!File.Exists(capture.Path) || capture.Sha256 is null || capture.Bytes is null)
                return null;
            var bytes = await File.ReadAllBytesAsync(capture.Path, ct);
            var sha = CydaTro.Core.Printing.PrintPayloadHash.Of(bytes);
            // Hash and length must both equal what ConfirmCaptureAsync recorded, so a file changed
            // on disk after capture stops the reconstruction.
            if (sha != capture.Sha256 || bytes.LongLength != capture.Bytes.Value)
                return null;
            var folder = Path.GetDirectoryName(_database.DatabasePath)
                ?? throw new IOException();
            // The copy is named by content hash plus the original extension, so reconstructing the
            // same capture again targets the same file.
            var target = Path.Combine(folder, "native-ai", token.SessionId,
                $"input-{sha}{Path.GetExtension(capture.Path)}");
            await NativeAiRecovery.ImmutableWrite(target, bytes, ct);
            retained.Add(target);
        }
        var review = new NativeAiReview(
            config,
            round,
            "",
            "original",
            captures.Select(c => c.Path).ToArray(),
            retained.ToArray(),
            null,
            new Dictionary<string, string>());
        await SaveAiReviewAsync(token, review, ct);
        return review;
    }

    /// <summary>
    /// The current round is the highest round in either the capture manifest or the retake
    /// decisions, or 0 when both are empty. For example, captures in round 0 and a decision for
    /// round 1 give 1 before any round-1 photo exists.
    /// </summary>
    private static int CaptureRound(SqliteConnection c,SqliteTransaction tx,string session)
    {
        using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT MAX(round) FROM (SELECT round FROM native_capture_manifest WHERE session_id=$id UNION ALL SELECT round FROM native_retake_decisions WHERE session_id=$id)";q.Parameters.AddWithValue("$id",session);
        var value=q.ExecuteScalar();return value is null or DBNull?0:Convert.ToInt32(value);
    }

    /// <summary>
    /// Reads the current round after checking the token still owns the session row. The transaction
    /// is never committed and only scopes that check.
    /// </summary>
    public async Task<int> CurrentCaptureRoundAsync(NativeSessionToken token,CancellationToken ct=default)
    {await InitializeAsync(ct);await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);return CaptureRound(c,tx,token.SessionId);}

    /// <summary>
    /// Returns one less than the newest retake decision round, so every round up to and including
    /// the value is rejected. Returns -1 when no retake was decided.
    /// </summary>
    public async Task<int> RejectedThroughRoundAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await InitializeAsync(ct);await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT MAX(round) FROM native_retake_decisions WHERE session_id=$id";q.Parameters.AddWithValue("$id",token.SessionId);
        var value=q.ExecuteScalar();return value is null or DBNull?-1:Convert.ToInt32(value)-1;
    }

    /// <summary>
    /// Records the decision to retake, advancing the session to the next capture round and
    /// returning it. The caller passes the round it saw. A retry after a committed decision returns
    /// the same round instead of advancing twice. Retakes are refused once the session has left
    /// unprepared 'capturing', when the round moved, when the limit is reached, or when the old
    /// round has no confirmed capture.
    /// </summary>
    public async Task<int> BeginRetakeAsync(NativeSessionToken token,int expectedRound,int maxRetakes,CancellationToken ct=default)
    {
        await InitializeAsync(ct);await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;q.Parameters.AddWithValue("$id",token.SessionId);
        q.CommandText="SELECT COUNT(*) FROM native_sessions WHERE session_id=$id AND state='capturing' AND preparation_json IS NULL";
        if(Convert.ToInt32(q.ExecuteScalar())!=1)throw new InvalidOperationException("native_retake_already_final");
        var round=CaptureRound(c,tx,token.SessionId);
        // Idempotent retry: if a decision for expected+1 already exists the earlier call
        // succeeded. For example, expected 0, round now 1 with a decision row gives 1 again. A
        // round of expected+1 that comes only from manifest rows has no decision and falls through
        // to the check below, which then fails.
        if(round==expectedRound+1)
        {
            q.CommandText="SELECT COUNT(*) FROM native_retake_decisions WHERE session_id=$id AND round=$round";q.Parameters.AddWithValue("$round",round);
            if(Convert.ToInt32(q.ExecuteScalar())==1)return round;
        }
        // With maxRetakes 2: expected 0 at round 0 gives 1, expected 1 at round 1 gives 2, and
        // expected 2 at round 2 throws because 2 >= 2.
        if(expectedRound<0||round!=expectedRound||round>=maxRetakes)throw new InvalidOperationException("native_retake_limit_or_round_changed");
        // At least one capture of the round being replaced must have a confirmed hash and size.
        q.CommandText="SELECT COUNT(*) FROM native_capture_manifest WHERE session_id=$id AND round=$old AND sha256 IS NOT NULL AND bytes IS NOT NULL";q.Parameters.AddWithValue("$old",round);
        if(Convert.ToInt32(q.ExecuteScalar())==0)throw new InvalidOperationException("native_retake_review_missing");
        q.CommandText="INSERT INTO native_retake_decisions(session_id,round,decided_at) VALUES($id,$next,$at)";q.Parameters.AddWithValue("$next",round+1);q.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
        q.ExecuteNonQuery();tx.Commit();return round+1;
    }

    /// <summary>
    /// Sets aside a session that cannot get a plain review and has captures but no review. The
    /// session moves to 'review_required' and a reason row is written. The guest plan follows.
    /// Returns true when the session is (or already was) set aside. Returns false when a plain
    /// review is possible or the state guard does not match. Sessions in 'review_required' then
    /// block their credit and intent in the admission and release queries.
    /// </summary>
    public async Task<bool> SeparateMissingReviewAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await InitializeAsync(ct);
        // A session that still qualifies for a plain review must not be set aside.
        // ReconstructOrdinaryReviewAsync handles it instead.
        if (await ReadOrdinaryReviewContextAsync(token, ct) is not null) return false;
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="CREATE TABLE IF NOT EXISTS native_session_review_required(session_id TEXT PRIMARY KEY REFERENCES native_sessions(session_id),reason TEXT NOT NULL,recorded_at TEXT NOT NULL);";q.ExecuteNonQuery();
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$at",token.StartedAt);
        q.CommandText="SELECT state FROM native_sessions WHERE session_id=$id AND started_at=$at";
        // Already set aside: committing keeps the table creation and reports success, so repeated
        // calls agree.
        if(q.ExecuteScalar() as string=="review_required")
        {
            tx.Commit();
            return true;
        }
        // Matching started_at as well as the id ties the change to the token's own session start.
        // The session must be unprepared, 'capturing', with captures and no saved review, or
        // nothing changes and false is returned.
        q.CommandText="UPDATE native_sessions SET state='review_required' WHERE session_id=$id AND started_at=$at AND state='capturing' AND preparation_json IS NULL AND NOT EXISTS(SELECT 1 FROM native_ai_reviews WHERE session_id=$id) AND EXISTS(SELECT 1 FROM native_capture_manifest WHERE session_id=$id)";
        if(q.ExecuteNonQuery()!=1)return false;q.CommandText="INSERT INTO native_session_review_required VALUES($id,'historical_capture_design_manifest_missing',$now)";
        q.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));q.ExecuteNonQuery();
        q.CommandText="UPDATE native_guest_plans SET state='review_required' WHERE session_id=$id";q.ExecuteNonQuery();
        tx.Commit();return true;
    }

    /// <summary>
    /// Gives the enrollment ids that own a committed session's media, or null for a missing or
    /// uncommitted session. Ownership is not checked against a token here; the session id alone
    /// selects the row.
    /// </summary>
    public async Task<CydaTro.Core.Sync.MediaUploadOwner?> UploadOwnerAsync(
        string sessionId,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT scope_json FROM native_sessions WHERE session_id=$id AND state='committed';";
        q.Parameters.AddWithValue("$id", sessionId);
        var json = await q.ExecuteScalarAsync(ct) as string;
        if (json is null) return null;
        var scope = JsonSerializer.Deserialize<NativeSessionScope>(json, Json);
        return scope is null ? null : new(scope.TenantId, scope.DeviceId, scope.EnrollmentId);
    }

    /// <summary>
    /// Starts a capturing session for the scope, or returns the one already active. A paid start
    /// consumes the oldest matching unexpired payment release inside the same transaction that
    /// inserts the session. Any failure therefore leaves the release unconsumed. A non-positive
    /// exact amount, no eligible release, or losing the consume race returns null (through null!)
    /// despite the non-nullable return type.
    /// </summary>
    public async Task<NativeSessionToken> AdmitAsync(
        NativeSessionScope scope, bool paid, string? exactIntentId = null,
        CancellationToken ct = default,
        int? exactAmountCents = null)
    {
        if (exactAmountCents is <= 0)
            return null!;
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        var scopeJson = JsonSerializer.Serialize(scope, Json);
        await using (var q = c.CreateCommand()) {
            q.Transaction = tx;
            // An existing 'claim_pending', 'capturing' or 'prepared' session for this exact scope
            // is returned rather than starting a second one. If the caller named an intent, it
            // must be that session's intent.
            q.CommandText = "SELECT session_id,start_key,scope_json,credit_id,intent_id,state,started_at FROM native_sessions WHERE scope_json=$scope AND state IN ('claim_pending','capturing','prepared') ORDER BY started_at LIMIT 1;";
            q.Parameters.AddWithValue("$scope", scopeJson);
            await using var r = q.ExecuteReader();
            if (r.Read())
            {
                var retainedToken = Read(r);
                if (exactIntentId is not null && retainedToken.IntentId != exactIntentId)
                    throw new InvalidOperationException("native_intent_changed");
                return retainedToken;
            }
        }
        string? credit = null, intent = null;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (paid)
        {
            await using (var q = c.CreateCommand()) {
                q.Transaction = tx;
                // Releases are matched on tenant and device only, and times are Unix milliseconds.
                // For example, with now at 1000 a release expiring at 1500 is eligible and one at
                // 1000 is not. A null intent or amount parameter disables that filter. Releases
                // held by a 'review_required' session are skipped.
                q.CommandText = """
                    SELECT credit_id,intent_key FROM nayax_releases
                    WHERE tenant_id=$tenant AND device_id=$device AND consumed_at_ms IS NULL
                      AND expires_at_ms>$now AND ($intent IS NULL OR intent_key=$intent)
                      AND ($amount IS NULL OR amount_cents=$amount)
                      AND NOT EXISTS(SELECT 1 FROM native_sessions s WHERE s.state='review_required' AND (s.credit_id=nayax_releases.credit_id OR s.intent_id=nayax_releases.intent_key))
                    ORDER BY created_at_ms LIMIT 1;
                    """;
                q.Parameters.AddWithValue("$tenant", scope.TenantId);
                q.Parameters.AddWithValue("$device", scope.DeviceId);
                q.Parameters.AddWithValue("$now", now);
                q.Parameters.AddWithValue("$intent", (object?)exactIntentId ?? DBNull.Value);
                q.Parameters.AddWithValue("$amount", (object?)exactAmountCents ?? DBNull.Value);
                await using (var r = q.ExecuteReader())
                {
                    if (!r.Read()) return null!;
                    credit = r.GetString(0);
                    intent = r.GetString(1);
                }
                q.Parameters.Clear();
                // The consume repeats every selection condition and must touch exactly one row. If
                // another writer consumed it first, 0 rows change and the method returns null,
                // rolling back.
                q.CommandText = "UPDATE nayax_releases SET consumed_at_ms=$now WHERE credit_id=$credit AND tenant_id=$tenant AND device_id=$device AND intent_key=$intent AND consumed_at_ms IS NULL AND expires_at_ms>$now;";
                q.Parameters.AddWithValue("$credit", credit);
                q.Parameters.AddWithValue("$now", now);
                q.Parameters.AddWithValue("$tenant", scope.TenantId);
                q.Parameters.AddWithValue("$device", scope.DeviceId);
                q.Parameters.AddWithValue("$intent", intent);
                if (q.ExecuteNonQuery() != 1) return null!;
            }
        }
        // Fresh GUIDs serve as session id and start key. An unpaid session has null credit and
        // intent. Inserting a credit already held by another non-cancelled session violates
        // native_active_credit and throws, which also undoes the consume.
        var token = new NativeSessionToken(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
            scope, credit, intent, "capturing", DateTimeOffset.UtcNow.ToString("O"));
        await using (var q = c.CreateCommand()) {
            q.Transaction = tx;
            q.CommandText = "INSERT INTO native_sessions(session_id,start_key,scope_json,credit_id,intent_id,state,started_at) VALUES($id,$key,$scope,$credit,$intent,'capturing',$at);";
            q.Parameters.AddWithValue("$id", token.SessionId);
            q.Parameters.AddWithValue("$key", token.StartKey);
            q.Parameters.AddWithValue("$scope", scopeJson);
            q.Parameters.AddWithValue("$credit", (object?)credit ?? DBNull.Value);
            q.Parameters.AddWithValue("$intent", (object?)intent ?? DBNull.Value);
            q.Parameters.AddWithValue("$at", token.StartedAt);
            q.ExecuteNonQuery();
        }
        tx.Commit();
        return token;
    }

    /// <summary>
    /// Finds, without consuming, the oldest unexpired release at exactly this price whose intent
    /// key has one of the three listed ci2 prefixes. A price of 0 is matched only for releases from
    /// source 'usb-terminal-key', and a negative price returns null. FindTerminalReleaseAsync
    /// excludes exactly these prefixes for its 'ci2' source.
    /// </summary>
    public async Task<string?> FindCash2ReleaseAsync(
        NativeSessionScope scope,
        int priceCents,
        CancellationToken ct = default)
    {
        if (priceCents < 0) return null;
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            "SELECT intent_key FROM nayax_releases " +
            "WHERE tenant_id=$tenant AND device_id=$device AND consumed_at_ms IS NULL " +
            "  AND expires_at_ms>$now AND amount_cents=$price " +
            "  AND ($price>0 OR source='usb-terminal-key') " +
            "  AND (intent_key LIKE 'ci2:ci2kk:%' OR intent_key LIKE 'ci2:ci2ks:%' OR intent_key LIKE 'ci2:ci2ks-owner:%') " +
            "  AND NOT EXISTS(SELECT 1 FROM native_sessions s WHERE s.state='review_required' AND (s.credit_id=nayax_releases.credit_id OR s.intent_id=nayax_releases.intent_key)) " +
            "ORDER BY created_at_ms,credit_id LIMIT 1;";
        q.Parameters.AddWithValue("$tenant", scope.TenantId);
        q.Parameters.AddWithValue("$device", scope.DeviceId);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        q.Parameters.AddWithValue("$price", priceCents);
        return q.ExecuteScalar() as string;
    }

    /// <summary>
    /// Returns the oldest active session for the exact scope, including current config, or null. It
    /// reads the same rows AdmitAsync would resume.
    /// </summary>
    public async Task<NativeSessionToken?> RecoverAsync(NativeSessionScope scope, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT session_id,start_key,scope_json,credit_id,intent_id,state,started_at FROM native_sessions WHERE scope_json=$scope AND state IN ('claim_pending','capturing','prepared') ORDER BY started_at LIMIT 1;";q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(scope,Json));
        await using var r=q.ExecuteReader();return r.Read()?Read(r):null;
    }

    /// <summary>
    /// Finds, without consuming, the oldest unexpired release at a positive price for one terminal
    /// source. 'payter_psp' takes 'payter:' keys. 'ci2' takes 'ci2:' keys minus the prefixes
    /// FindCash2ReleaseAsync owns. 'hid' takes only keys listed in resolvedKeys. Any other source,
    /// or a price of 0 or less, returns null.
    /// </summary>
    public async Task<string?> FindTerminalReleaseAsync(
        NativeSessionScope scope,
        int price, string source,
        CancellationToken ct = default,
        IReadOnlyList<string>? resolvedKeys = null)
    {
        if (price <= 0 || source is not ("payter_psp" or "ci2" or "hid")) return null;
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText =
            "SELECT intent_key FROM nayax_releases WHERE tenant_id=$tenant AND device_id=$device\n" +
            "AND consumed_at_ms IS NULL AND expires_at_ms>$now AND amount_cents=$price\n" +
            "AND NOT EXISTS(SELECT 1 FROM native_sessions s WHERE s.state='review_required' AND (s.credit_id=nayax_releases.credit_id OR s.intent_id=nayax_releases.intent_key))\n" +
            "AND (($source='payter_psp' AND intent_key LIKE 'payter:%')\n" +
            "  OR ($source='ci2' AND intent_key LIKE 'ci2:%' AND intent_key NOT LIKE 'ci2:ci2kk:%' AND intent_key NOT LIKE 'ci2:ci2ks:%' AND intent_key NOT LIKE 'ci2:ci2ks-owner:%')\n" +
            "  OR ($source='hid' AND intent_key IN (SELECT value FROM json_each($keys))))\n" +
            "AND ($keys IS NULL OR intent_key IN (SELECT value FROM json_each($keys))) ORDER BY created_at_ms,credit_id LIMIT 1;";
        q.Parameters.AddWithValue("$tenant", scope.TenantId);
        q.Parameters.AddWithValue("$device", scope.DeviceId);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        q.Parameters.AddWithValue("$price", price);
        q.Parameters.AddWithValue("$source", source);
        // resolvedKeys travels as a JSON array read by json_each. When it is null, json_each
        // yields no rows, so 'hid' finds nothing, and the final clause stops restricting the other
        // sources.
        q.Parameters.AddWithValue("$keys", (object?)(resolvedKeys is null ? null : JsonSerializer.Serialize(resolvedKeys)) ?? DBNull.Value);
        return q.ExecuteScalar() as string;
    }


    /// <summary>
    /// Creates a 'claim_pending' session for a QR intent (a GUID) or for a terminal credit, or
    /// returns the matching active session. The new session also gets a native_server_claims row,
    /// which RestoreOwnedUncommittedAsync later treats as a reason not to hand its credit back. An
    /// intent or credit already retired or under review throws
    /// "native_retired_intent_requires_reconcile".
    /// </summary>
    public async Task<NativeSessionToken> PrepareQrAsync(NativeSessionScope scope,string intent,CancellationToken ct=default, string? terminalCredit = null)
    {
        if (terminalCredit is null && !Guid.TryParse(intent, out _))
            throw new InvalidOperationException("native_intent_invalid");
        if (terminalCredit is not null && string.IsNullOrWhiteSpace(terminalCredit))
            throw new InvalidOperationException("native_credit_invalid");
        // RecoverAsync runs in its own transaction, so the busy check below repeats the
        // active-session test inside this one before inserting.
        var recovered=await RecoverAsync(scope,ct);
        if(recovered is not null){
            if(recovered.IntentId!=intent || terminalCredit is not null && recovered.CreditId!=terminalCredit)
                throw new InvalidOperationException("native_intent_changed");
            return recovered;
        }
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,scope);
        await using var q=c.CreateCommand();q.Transaction=tx;
        // A null $credit makes the credit clause false, so only the intent is checked when no
        // terminal credit is given.
        q.CommandText="SELECT COUNT(*) FROM native_sessions WHERE (intent_id=$intent OR ($credit IS NOT NULL AND credit_id=$credit)) AND (state LIKE 'qr_retired_%' OR state='review_required');";q.Parameters.AddWithValue("$intent",intent);q.Parameters.AddWithValue("$credit",(object?)terminalCredit??DBNull.Value);
        if(Convert.ToInt64(q.ExecuteScalar())!=0)throw new InvalidOperationException("native_retired_intent_requires_reconcile");
        q.Parameters.Clear();q.CommandText="SELECT COUNT(*) FROM native_sessions WHERE scope_json=$scope AND state IN ('claim_pending','capturing','prepared');";q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(scope,Json));
        if(Convert.ToInt64(q.ExecuteScalar())!=0)throw new InvalidOperationException("native_start_busy");
        var token=new NativeSessionToken(Guid.NewGuid().ToString(),Guid.NewGuid().ToString(),scope,terminalCredit,intent,"claim_pending",DateTimeOffset.UtcNow.ToString("O"));
        q.CommandText="INSERT INTO native_sessions(session_id,start_key,scope_json,credit_id,intent_id,state,started_at) VALUES($id,$key,$scope,$credit,$intent,'claim_pending',$at);";
        q.Parameters.AddWithValue("$credit",(object?)terminalCredit??DBNull.Value);
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        q.Parameters.AddWithValue("$intent",intent);q.Parameters.AddWithValue("$at",token.StartedAt);
        q.ExecuteNonQuery();
        q.CommandText="INSERT INTO native_server_claims(session_id) VALUES($id)";q.ExecuteNonQuery();
        tx.Commit();return token;
    }

    /// <summary>
    /// Records a cancellation request for a session still awaiting its QR claim. INSERT OR IGNORE
    /// makes repeats harmless. A session with a credit, another state or a different owner records
    /// nothing, and no error is raised.
    /// </summary>
    public async Task RequestQrCancellationAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT OR IGNORE INTO native_qr_cancellations(session_id) SELECT session_id FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND state='claim_pending' AND credit_id IS NULL;";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        q.ExecuteNonQuery();tx.Commit();
    }

    /// <summary>
    /// True when a cancellation was requested for the session id, whether through
    /// RequestQrCancellationAsync or carried over by BindGuestPlanAsync. No ownership check is
    /// made.
    /// </summary>
    public async Task<bool> QrCancellationRequestedAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var q=c.CreateCommand();q.CommandText="SELECT COUNT(*) FROM native_qr_cancellations WHERE session_id=$id;";q.Parameters.AddWithValue("$id",token.SessionId);
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct))==1;
    }

    /// <summary>
    /// Moves an unclaimed QR session to a retired state once NativeQrMonitor.CanRetire accepts the
    /// server status. A paid status gives 'qr_retired_review'. Otherwise the status text is
    /// appended to 'qr_retired_'. Any guest plan bound to that session becomes 'retired'. Returns
    /// false without change when the status has no intent, is not retirable, or no unclaimed row
    /// matches.
    /// </summary>
    public async Task<bool> RetireQrAsync(
        NativeSessionScope scope,
        CydaTro.Infrastructure.Networking.NativeQrIntent status,
        CancellationToken ct = default)
    {
        var intent = status.IntentId;
        if (intent is null
            || !CydaTro.Infrastructure.Networking.NativeQrMonitor.CanRetire(status, intent))
            return false;
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope, currentConfig: false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "UPDATE native_sessions SET state=$state WHERE scope_json=$scope AND intent_id=$intent AND state='claim_pending' AND credit_id IS NULL;";
        q.Parameters.AddWithValue("$state", status.Paid ? "qr_retired_review" : "qr_retired_" + status.Status);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        q.Parameters.AddWithValue("$intent", intent);
        if (q.ExecuteNonQuery() != 1) return false;
        q.CommandText =
            "UPDATE native_guest_plans SET state='retired' WHERE scope_json=$scope " +
            "AND state='bound' AND session_id IN " +
            "(SELECT session_id FROM native_sessions WHERE scope_json=$scope AND intent_id=$intent AND state=$state)";
        q.ExecuteNonQuery();
        tx.Commit();
        return true;
    }
    /// <summary>
    /// Attaches the claimed credit and moves the session to 'capturing'. A repeat with the same
    /// credit matches the second branch and succeeds. A different credit on an already capturing
    /// session affects 0 rows and throws "native_claim_owner_conflict". The returned token is the
    /// input with credit and state replaced; the other fields are not re-read.
    /// </summary>
    public async Task<NativeSessionToken> ConfirmQrAsync(NativeSessionToken token,string credit,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(credit))throw new InvalidOperationException("native_credit_invalid");
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="UPDATE native_sessions SET credit_id=$credit,state='capturing' WHERE session_id=$id AND start_key=$key AND intent_id=$intent AND scope_json=$scope AND (state='claim_pending' OR (state='capturing' AND credit_id=$credit));";
        q.Parameters.AddWithValue("$credit",credit);q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$intent",token.IntentId);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_claim_owner_conflict");
        tx.Commit();return token with{CreditId=credit,State="capturing"};
    }

    /// <summary>
    /// Looks up, without consuming, the credit of an unexpired release for this exact intent and
    /// price. The same price rule as FindCash2ReleaseAsync applies: 0 only for 'usb-terminal-key'.
    /// Releases held by a 'review_required' session are skipped.
    /// </summary>
    public async Task<string?> TerminalCreditAsync(NativeSessionScope scope,string intent,int price,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT credit_id FROM nayax_releases WHERE tenant_id=$t AND device_id=$d AND intent_key=$i AND amount_cents=$p AND ($p>0 OR source='usb-terminal-key') AND consumed_at_ms IS NULL AND expires_at_ms>$now AND NOT EXISTS(SELECT 1 FROM native_sessions s WHERE s.state='review_required' AND (s.credit_id=nayax_releases.credit_id OR s.intent_id=nayax_releases.intent_key))";
        q.Parameters.AddWithValue("$t",scope.TenantId);q.Parameters.AddWithValue("$d",scope.DeviceId);q.Parameters.AddWithValue("$i",intent);q.Parameters.AddWithValue("$p",price);q.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return q.ExecuteScalar() as string;
    }

    /// <summary>
    /// Marks the session's release consumed, keeping the earliest consumption time through
    /// COALESCE, so repeats succeed. Exactly one release must match the credit, intent, tenant and
    /// device, or "native_terminal_receipt_missing" is thrown.
    /// </summary>
    public async Task ConsumeTerminalReceiptAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="UPDATE nayax_releases SET consumed_at_ms=COALESCE(consumed_at_ms,$now) WHERE credit_id=$c AND intent_key=$i AND tenant_id=$t AND device_id=$d";q.Parameters.AddWithValue("$c",token.CreditId);q.Parameters.AddWithValue("$i",token.IntentId);q.Parameters.AddWithValue("$t",token.Scope.TenantId);q.Parameters.AddWithValue("$d",token.Scope.DeviceId);q.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_terminal_receipt_missing");
        tx.Commit();
    }

    /// <summary>
    /// An empty session id means no session yet, so only enrollment and current config are checked.
    /// Otherwise the full session row must still match the token. The transaction is never
    /// committed, so disposal rolls it back and nothing is written.
    /// </summary>
    public async Task VerifyOwnerAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();
        if(token.SessionId.Length==0)AssertEnrollment(c,tx,token.Scope);else AssertRetainedOwner(c,tx,token);
    }

    /// <summary>
    /// Returns the session's manifest ordered by round and then slot. Hash and size stay null until
    /// ConfirmCaptureAsync records them.
    /// </summary>
    public async Task<IReadOnlyList<NativeCapture>> CapturesAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await VerifyOwnerAsync(token,ct);await using var c=await _database.OpenConnectionAsync(ct);await using var q=c.CreateCommand();
        q.CommandText="SELECT capture_id,slot,round,path,captured_at,replaces,sha256,bytes FROM native_capture_manifest WHERE session_id=$id ORDER BY round,slot;";
        q.Parameters.AddWithValue("$id",token.SessionId);await using var r=q.ExecuteReader();var values=new List<NativeCapture>();while(r.Read())values.Add(new(r.GetString(0),r.GetInt32(1),r.GetInt32(2),r.GetString(3),r.GetString(4),r.IsDBNull(5)?null:r.GetString(5),r.IsDBNull(6)?null:r.GetString(6),r.IsDBNull(7)?null:r.GetInt64(7)));return values;
    }

    /// <summary>
    /// Registers a planned capture before its file is confirmed. Slots run 0 to 9, matching the
    /// ten-capture limit in SelectAutomaticTemplateAsync. The capture id must be a GUID and the
    /// time must parse. The row is written only while the session is 'capturing' with the token's
    /// start key. A reused capture id, or a second capture for the same slot and round, violates
    /// the manifest's keys and throws SqliteException rather than the owner-conflict message.
    /// </summary>
    public async Task PlanCaptureAsync(NativeSessionToken token,NativeCapture capture,CancellationToken ct=default)
    {
        if(capture.Slot is < 0 or >9||capture.Round<0||!Guid.TryParse(capture.CaptureId,out _)||!DateTimeOffset.TryParse(capture.CapturedAt,out _))throw new InvalidOperationException("native_capture_invalid");
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="INSERT INTO native_capture_manifest(session_id,capture_id,slot,round,path,captured_at,replaces) SELECT session_id,$capture,$slot,$round,$path,$at,$replaces FROM native_sessions WHERE session_id=$id AND start_key=$key AND state='capturing';";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        q.Parameters.AddWithValue("$capture",capture.CaptureId);q.Parameters.AddWithValue("$slot",capture.Slot);q.Parameters.AddWithValue("$round",capture.Round);
        q.Parameters.AddWithValue("$path",capture.Path);q.Parameters.AddWithValue("$at",capture.CapturedAt);q.Parameters.AddWithValue("$replaces",(object?)capture.Replaces??DBNull.Value);
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_capture_owner_conflict");tx.Commit();
    }

    /// <summary>
    /// Records a capture's hash and byte count once. A repeat with the same values still matches
    /// one row and succeeds. Different values, a wrong path, or a session no longer capturing
    /// throws "native_capture_manifest_conflict".
    /// </summary>
    public async Task ConfirmCaptureAsync(NativeSessionToken token,NativeCapture capture,string sha,long bytes,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="UPDATE native_capture_manifest SET sha256=$sha,bytes=$bytes WHERE session_id=$id AND capture_id=$capture AND path=$path AND (sha256 IS NULL OR (sha256=$sha AND bytes=$bytes)) AND EXISTS(SELECT 1 FROM native_sessions WHERE session_id=$id AND start_key=$key AND state='capturing');";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        q.Parameters.AddWithValue("$capture",capture.CaptureId);q.Parameters.AddWithValue("$path",capture.Path);
        q.Parameters.AddWithValue("$sha",sha);q.Parameters.AddWithValue("$bytes",bytes);
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_capture_manifest_conflict");tx.Commit();
    }

    /// <summary>
    /// Stores the preparation and moves the session to 'prepared'. Saving the same preparation
    /// again succeeds. A different preparation after the first throws. From then on the review,
    /// retake and fallback writes that require a null preparation refuse the session.
    /// </summary>
    public async Task SavePreparationAsync(NativeSessionToken token,string preparation,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="UPDATE native_sessions SET state='prepared',preparation_json=$data WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND state IN ('capturing','prepared') AND (preparation_json IS NULL OR preparation_json=$data);";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));q.Parameters.AddWithValue("$data",preparation);
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_preparation_conflict");tx.Commit();
    }

    /// <summary>
    /// Stores a capture's time once. The stored time must equal the argument afterwards, so a
    /// repeat succeeds and a conflicting time throws. CaptureTimeFormatter.Format returning an
    /// empty string marks an unusable time and is rejected up front.
    /// </summary>
    public async Task RecordCaptureTimeAsync(NativeSessionToken token,CaptureTime capture,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(capture.CaptureId)||CaptureTimeFormatter.Format(capture.CapturedAt).Length==0)throw new InvalidOperationException("native_capture_time_invalid");
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="INSERT OR IGNORE INTO native_capture_times(session_id,capture_id,captured_at) SELECT session_id,$capture,$at FROM native_sessions WHERE session_id=$id AND start_key=$key AND state='capturing';";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        q.Parameters.AddWithValue("$capture",capture.CaptureId);q.Parameters.AddWithValue("$at",capture.CapturedAt);q.ExecuteNonQuery();
        q.CommandText="SELECT captured_at FROM native_capture_times WHERE session_id=$id AND capture_id=$capture;";
        if(q.ExecuteScalar() as string!=capture.CapturedAt)throw new InvalidOperationException("native_capture_time_conflict");tx.Commit();
    }

    /// <summary>
    /// The first look chosen for an active session is kept. A later call gets back the stored look,
    /// which may differ from lookJson. Throws when no look is stored, for example when the session
    /// was not active at the first call.
    /// </summary>
    public async Task<string> SaveLookChoiceAsync(NativeSessionToken token,string lookJson,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="INSERT OR IGNORE INTO native_session_looks(session_id,look_json,chosen_at) SELECT session_id,$look,$at FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND state IN ('capturing','prepared');";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));q.Parameters.AddWithValue("$look",lookJson);q.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
        q.ExecuteNonQuery();
        q.CommandText="SELECT look_json FROM native_session_looks WHERE session_id=$id;";
        var actual=q.ExecuteScalar() as string??throw new InvalidOperationException("native_look_owner_conflict");
        tx.Commit();return actual;
    }

    /// <summary>
    /// Writes the state of one AI job for a slot and capture identity and returns the row as
    /// stored. A capture id must name the slot's current manifest entry. An existing row's style,
    /// source hash and round may not change, and its job id may only be set, not replaced. Rows
    /// already 'succeeded', 'failed' or 'uncertain' are kept as they are: the upsert skips them,
    /// and the stored terminal row is returned instead.
    /// </summary>
    public async Task<NativeAiRecord> SaveAiAsync(NativeSessionToken token,NativeAiRecord record,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT 1 FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope;";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        if(q.ExecuteScalar()is null)throw new InvalidOperationException("native_ai_owner_conflict");
        if(record.CaptureId.Length>0){
            // The named capture must be the slot's highest-round manifest entry with this id,
            // round and hash. A retake in between throws
            // OperationCanceledException("ai_capture_changed").
            q.CommandText="SELECT COUNT(*) FROM native_capture_manifest m WHERE m.session_id=$id AND m.slot=$slot AND m.capture_id=$capture AND m.round=$round AND m.sha256=$source AND m.round=(SELECT MAX(n.round) FROM native_capture_manifest n WHERE n.session_id=m.session_id AND n.slot=m.slot);";
            q.Parameters.AddWithValue("$slot",record.CaptureIndex);q.Parameters.AddWithValue("$capture",record.CaptureId);q.Parameters.AddWithValue("$round",record.CaptureRound);q.Parameters.AddWithValue("$source",record.SourceSha256);
            if(Convert.ToInt64(q.ExecuteScalar())!=1)throw new OperationCanceledException("ai_capture_changed");
        }
        q.CommandText="SELECT style_id, source_sha256, job_id,capture_round FROM native_session_ai WHERE session_id=$id AND capture_index=$i AND capture_id=$capture;";
        q.Parameters.AddWithValue("$i",record.CaptureIndex);
        // $capture and $round are bound once per call: in the block above when a capture id is
        // given, here when it is empty, so the reader and the insert both have them.
        if(record.CaptureId.Length==0){
            q.Parameters.AddWithValue("$capture",record.CaptureId);
            q.Parameters.AddWithValue("$round",record.CaptureRound);
        }
        // For example, a stored job "j1" with incoming "j2" conflicts. An incoming null job id, or
        // a stored NULL, passes, and the COALESCE in the upsert keeps the stored id.
        await using(var r=q.ExecuteReader())if(r.Read()&&(r.GetString(0)!=record.StyleId||r.GetString(1)!=record.SourceSha256||r.GetInt32(3)!=record.CaptureRound||!r.IsDBNull(2)&&record.JobId!=null&&r.GetString(2)!=record.JobId))throw new InvalidOperationException("native_ai_binding_conflict");
        q.CommandText="INSERT INTO native_session_ai(session_id,capture_index,capture_id,capture_round,style_id,source_sha256,job_id,state,reason,result_path,result_sha256,updated_at) VALUES($id,$i,$capture,$round,$style,$sha,$job,$state,$reason,$path,$rsha,$at) ON CONFLICT(session_id,capture_index,capture_id) DO UPDATE SET job_id=COALESCE(excluded.job_id,native_session_ai.job_id), state=excluded.state, reason=excluded.reason, result_path=excluded.result_path, result_sha256=excluded.result_sha256, updated_at=excluded.updated_at WHERE native_session_ai.state NOT IN ('succeeded','failed','uncertain');";
        q.Parameters.AddWithValue("$style",record.StyleId);q.Parameters.AddWithValue("$sha",record.SourceSha256);q.Parameters.AddWithValue("$job",(object?)record.JobId??DBNull.Value);
        q.Parameters.AddWithValue("$state",record.State);q.Parameters.AddWithValue("$reason",(object?)record.Reason??DBNull.Value);q.Parameters.AddWithValue("$path",(object?)record.ResultPath??DBNull.Value);
        q.Parameters.AddWithValue("$rsha",(object?)record.ResultSha256??DBNull.Value);q.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));q.ExecuteNonQuery();tx.Commit();
        // The row is re-read through AiRecordsAsync on a new connection after commit.
        // includeSuperseded keeps a row visible even if its capture was superseded meanwhile.
        var rows=await AiRecordsAsync(token,ct,includeSuperseded:true);
        return rows.Single(x=>x.CaptureIndex==record.CaptureIndex&&x.CaptureId==record.CaptureId);
    }

    /// <summary>
    /// Reads the session's AI job rows by slot and round after the owner check. By default rows
    /// whose capture has been replaced by a newer round for the slot are left out, using the same
    /// filter as AiStatesAsync. includeSuperseded returns every row.
    /// </summary>
    public async Task<IReadOnlyList<NativeAiRecord>> AiRecordsAsync(
        NativeSessionToken token,
        CancellationToken ct = default,
        bool includeSuperseded = false) {
        await using var c=await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertRetainedOwner(c, tx, token);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT a.capture_index,a.style_id,a.source_sha256,a.job_id,a.state,a.reason,a.result_path,a.result_sha256,a.capture_id,a.capture_round FROM native_session_ai a JOIN native_sessions s ON s.session_id=a.session_id WHERE s.session_id=$id AND s.start_key=$key AND s.scope_json=$scope" +
            (includeSuperseded ? "" :
             " AND (NOT EXISTS(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=a.session_id AND m.slot=a.capture_index) OR EXISTS(SELECT 1 FROM native_capture_manifest m WHERE m.session_id=a.session_id AND m.slot=a.capture_index AND m.sha256=a.source_sha256 AND (a.capture_id='' OR m.capture_id=a.capture_id) AND m.round=(SELECT MAX(n.round) FROM native_capture_manifest n WHERE n.session_id=m.session_id AND n.slot=m.slot)))") +
            " ORDER BY a.capture_index,a.capture_round;";
        q.Parameters.AddWithValue("$id",token.SessionId);
        q.Parameters.AddWithValue("$key",token.StartKey);
        q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        await using var r = q.ExecuteReader();
        var records = new List<NativeAiRecord>();
        while (r.Read()) {
            records.Add(new(r.GetInt32(0),r.GetString(1),r.GetString(2),
                r.IsDBNull(3)?null:r.GetString(3),r.GetString(4),
                r.IsDBNull(5)?null:r.GetString(5),
                r.IsDBNull(6)?null:r.GetString(6),
                r.IsDBNull(7)?null:r.GetString(7),
                r.GetString(8),r.GetInt32(9)));
        }
        return records;
    }

    /// <summary>
    /// Returns the stored look for the token's session, or null when none was chosen.
    /// </summary>
    public async Task<string?> LookChoiceAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT l.look_json FROM native_session_looks l JOIN native_sessions s ON s.session_id=l.session_id WHERE s.session_id=$id AND s.start_key=$key AND s.scope_json=$scope;";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        return q.ExecuteScalar() as string;
    }


    /// <summary>
    /// Returns the stored preparation, or null while the session is still capturing.
    /// </summary>
    public async Task<string?> PreparationAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertRetainedOwner(c,tx,token);
        await using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="SELECT preparation_json FROM native_sessions WHERE session_id=$id AND start_key=$key AND scope_json=$scope;";q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        return q.ExecuteScalar() as string;
    }

    /// <summary>
    /// Commits the session inside a transaction the caller owns: 'prepared' becomes 'committed',
    /// and an already committed session passes again. Nothing is committed here. The caller must
    /// commit its transaction, and any other writes in it share the outcome.
    /// </summary>
    public static void CommitInTransaction(SqliteConnection c,SqliteTransaction tx,NativeSessionToken token)
    {
        AssertRetainedOwner(c,tx,token);using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="UPDATE native_sessions SET state='committed' WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND state IN ('prepared','committed');";q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_commit_owner_conflict");
    }

    /// <summary>
    /// Cancels a capturing session that produced nothing, returning any consumed payment release to
    /// the pool. Returns false, changing nothing, when the session has a server claim, its release
    /// is not recorded exactly once, it is not 'capturing', or a 'Session' outbox entry exists.
    /// After success its credit is free again under native_active_credit and the release can be
    /// admitted again.
    /// </summary>
    public async Task<bool> RestoreOwnedUncommittedAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await using var c=await _database.OpenConnectionAsync(ct);await using var tx=c.BeginTransaction();AssertEnrollment(c,tx,token.Scope);await using var q=c.CreateCommand();q.Transaction=tx;
        if(token.CreditId is not null)
        {
            q.CommandText="SELECT COUNT(*) FROM native_server_claims WHERE session_id=$id";q.Parameters.AddWithValue("$id",token.SessionId);
            // A server claim marks a session started from a QR or guest checkout intent. Its
            // credit is not handed back here.
            if(Convert.ToInt64(q.ExecuteScalar())!=0)return false;q.Parameters.Clear();
            q.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='nayax_releases';";
            if(Convert.ToInt64(q.ExecuteScalar())!=1)return false;
            q.CommandText="SELECT COUNT(*) FROM nayax_releases WHERE credit_id=$credit AND tenant_id=$tenant AND device_id=$device AND intent_key=$intent;";
            q.Parameters.AddWithValue("$credit",token.CreditId);q.Parameters.AddWithValue("$tenant",token.Scope.TenantId);q.Parameters.AddWithValue("$device",token.Scope.DeviceId);q.Parameters.AddWithValue("$intent",token.IntentId);
            if(Convert.ToInt64(q.ExecuteScalar())!=1)return false;q.Parameters.Clear();
        }
        q.CommandText="UPDATE native_sessions SET state='cancelled' WHERE session_id=$id AND start_key=$key AND scope_json=$scope AND state='capturing' AND NOT EXISTS(SELECT 1 FROM outbox WHERE session_id=$id AND kind='Session');";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);q.Parameters.AddWithValue("$scope",JsonSerializer.Serialize(token.Scope,Json));
        if(q.ExecuteNonQuery()!=1)return false;
        q.CommandText="UPDATE native_guest_plans SET state='discarded' WHERE session_id=$id AND scope_json=$scope AND state='bound'";
        q.ExecuteNonQuery();
        if(token.CreditId is not null)
        {
            // Clearing consumed_at_ms undoes the consume made by AdmitAsync. If the release was
            // never consumed, 0 rows change and the throw rolls back the cancellation too.
            q.Parameters.Clear();q.CommandText="UPDATE nayax_releases SET consumed_at_ms=NULL WHERE credit_id=$credit AND tenant_id=$tenant AND device_id=$device AND intent_key=$intent AND consumed_at_ms IS NOT NULL;";
            q.Parameters.AddWithValue("$credit",token.CreditId);q.Parameters.AddWithValue("$tenant",token.Scope.TenantId);q.Parameters.AddWithValue("$device",token.Scope.DeviceId);q.Parameters.AddWithValue("$intent",token.IntentId);
            if(q.ExecuteNonQuery()!=1)throw new InvalidOperationException("native_restore_conflict");
        }
        tx.Commit();return true;
    }

    /// <summary>
    /// Throws unless the token still owns the session and the session is 'committed'.
    /// </summary>
    public async Task AssertCommittedAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await VerifyOwnerAsync(token,ct);await using var c=await _database.OpenConnectionAsync(ct);await using var q=c.CreateCommand();q.CommandText="SELECT state FROM native_sessions WHERE session_id=$id AND start_key=$key;";q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        if(q.ExecuteScalar() as string!="committed")throw new InvalidOperationException("native_result_not_committed");
    }

    /// <summary>
    /// Discards an unbound 'draft' or 'ready' guest plan. Returns false when a receipt is bound to
    /// the descriptor or no such plan exists.
    /// </summary>
    public async Task<bool> DiscardGuestDraftAsync(
        NativeSessionScope scope, string descriptor, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_cash2_offer_receipts'";
        if (Convert.ToInt64(q.ExecuteScalar()) != 0) {
            q.CommandText = "SELECT COUNT(*) FROM native_cash2_offer_receipts WHERE descriptor_id=$id";
            q.Parameters.AddWithValue("$id", descriptor);
            // A descriptor with a bound receipt keeps its plan, since HasPendingCash2Offer and
            // Cash2OfferReceiptAsync find receipts through it.
            if (Convert.ToInt64(q.ExecuteScalar()) != 0) return false;
            q.Parameters.Clear();
        }
        q.CommandText = "UPDATE native_guest_plans SET state='discarded' WHERE descriptor_id=$id AND scope_json=$scope " +
            "AND state IN ('draft','ready') AND session_id IS NULL";
        q.Parameters.AddWithValue("$id", descriptor);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        var changed = q.ExecuteNonQuery() == 1;
        tx.Commit();
        return changed;
    }

    /// <summary>
    /// Synchronous, read-only check for a guest checkout still open or awaiting cancellation on
    /// this enrollment. Returns false when native_guest_plans does not exist yet.
    /// </summary>
    public bool HasPendingGuestCheckout(string tenant, string device, string enrollment)
    {
        using var c = new SqliteConnection("Data Source=" + _database.DatabasePath + ";Mode=ReadOnly");
        c.Open();
        using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_guest_plans'";
        if (Convert.ToInt64(q.ExecuteScalar()) == 0) return false;
        q.CommandText = "SELECT scope_json FROM native_guest_plans WHERE state IN ('checkout_pending','checkout_cancel_pending')";
        using var r = q.ExecuteReader();
        while (r.Read()) {
            var scope = JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(0), Json);
            if (scope?.TenantId == tenant && scope.DeviceId == device && scope.EnrollmentId == enrollment) return true;
        }
        return false;
    }

    /// <summary>
    /// Lists unbound guest checkouts still open or awaiting cancellation for the enrollment, oldest
    /// first by rowid. A row whose scope does not deserialize, whose plan does not deserialize, or
    /// whose plan fails PlanMatches throws instead of being skipped. Rows of other enrollments are
    /// skipped.
    /// </summary>
    public async Task<IReadOnlyList<(NativeSessionScope Scope, NativeGuestPlan Plan)>> RetainedGuestCheckoutsAsync(
        NativeSessionScope owner, CancellationToken ct)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction(deferred: true);
        AssertEnrollment(c, tx, owner, false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = """
            SELECT scope_json,plan_json FROM native_guest_plans
            WHERE state IN ('checkout_pending','checkout_cancel_pending') AND session_id IS NULL ORDER BY rowid;
            """;
        var rows = new List<(NativeSessionScope, NativeGuestPlan)>();
        await using var r = q.ExecuteReader();
        while (r.Read()) {
            ct.ThrowIfCancellationRequested();
            var scope = JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(0), Json)
                ?? throw new InvalidOperationException("native_scope_invalid");
            if (!SameEnrollment(scope, owner)) continue;
            var plan = JsonSerializer.Deserialize<NativeGuestPlan>(r.GetString(1), Json)
                ?? throw new InvalidOperationException("native_choice_not_durable");
            PlanMatches(scope, plan);
            rows.Add((scope, plan));
        }
        return rows;
    }

    /// <summary>
    /// Boolean form of RetireGuestCheckoutWithReasonAsync: true only when the reason is null.
    /// </summary>
    public async Task<bool> RetireGuestCheckoutAsync(
        NativeSessionScope scope, NativeGuestPlan plan, CydaTro.Infrastructure.Networking.NativeQrIntent status,
        CancellationToken ct) =>
        await RetireGuestCheckoutWithReasonAsync(scope, plan, status, ct) is null;

    /// <summary>
    /// Retires an unbound checkout. A checkout the server reports as unused passes directly.
    /// Otherwise NativeQrMonitor.CanRetire must accept the status and intent, or
    /// "server_not_confirmed" is returned. The remaining reasons come from
    /// RetireRetainedCheckoutAsync, and null means retired.
    /// </summary>
    public async Task<string?> RetireGuestCheckoutWithReasonAsync(
        NativeSessionScope scope, NativeGuestPlan plan,
        CydaTro.Infrastructure.Networking.NativeQrIntent status, CancellationToken ct)
    {
        PlanMatches(scope, plan);
        if (!CydaTro.Infrastructure.Networking.NativeQrMonitor.IsUnusedCheckout(status)) {
            var intent = status.IntentId;
            if (intent is null
                || !CydaTro.Infrastructure.Networking.NativeQrMonitor.CanRetire(status, intent))
                return "server_not_confirmed";
        }
        return await RetireRetainedCheckoutAsync(scope, plan, unshownOnly: false, ct);
    }

    public async Task<bool> RetireUnshownGuestCheckoutAsync(
        NativeSessionScope scope, NativeGuestPlan plan, CancellationToken ct) =>
        await RetireUnshownGuestCheckoutWithReasonAsync(scope, plan, ct) is null;

    /// <summary>
    /// Retires a checkout with no server status. A priced plan is refused when a session with its
    /// session id or start key already carries an intent or credit.
    /// </summary>
    public async Task<string?> RetireUnshownGuestCheckoutWithReasonAsync(
        NativeSessionScope scope, NativeGuestPlan plan, CancellationToken ct)
    {
        PlanMatches(scope, plan);
        return await RetireRetainedCheckoutAsync(scope, plan, unshownOnly: true, ct);
    }

    /// <summary>
    /// A price from the server wins over the catalog's price for the selected product. A missing
    /// product leaves null, which is not 0, so the plan counts as priced.
    /// </summary>
    public static bool IsZeroPricePlan(NativeGuestPlan plan) =>
        (plan.ServerPriceCents ?? plan.Catalog.Products
            .FirstOrDefault(p => p.Id == plan.Selection.ProductId)?.PriceCents) == 0;

    /// <summary>
    /// Shared retirement path. It returns "not_pending", "unreadable", "owner_changed",
    /// "plan_changed" or "session_has_payment", and null once the state is 'retired'. The stored
    /// plan must agree with the caller's on descriptor, session id, start key and server hash;
    /// other plan fields may differ.
    /// </summary>
    private async Task<string?> RetireRetainedCheckoutAsync(
        NativeSessionScope scope,
        NativeGuestPlan plan,
        bool unshownOnly,
        CancellationToken ct)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope, false);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = """
            SELECT scope_json,plan_json FROM native_guest_plans
            WHERE descriptor_id=$descriptor AND state IN ('checkout_pending','checkout_cancel_pending') AND session_id IS NULL;
            """;
        q.Parameters.AddWithValue("$descriptor", plan.DescriptorId);
        NativeSessionScope? owner = null;
        NativeGuestPlan? retained = null;
        await using (var r = q.ExecuteReader()) {
            if (!r.Read()) return "not_pending";
            try {
                owner = JsonSerializer.Deserialize<NativeSessionScope>(r.GetString(0), Json);
                retained = JsonSerializer.Deserialize<NativeGuestPlan>(r.GetString(1), Json);
            } catch (JsonException) {
                return "unreadable";
            }
        }
        if (owner is null || retained is null || !SameEnrollment(owner, scope)) return "owner_changed";
        if (retained.DescriptorId != plan.DescriptorId || retained.SessionId != plan.SessionId
            || retained.StartKey != plan.StartKey || retained.ServerHash != plan.ServerHash)
            return "plan_changed";
        q.Parameters.AddWithValue("$session", plan.SessionId);
        q.Parameters.AddWithValue("$key", plan.StartKey);
        if (unshownOnly && !IsZeroPricePlan(retained)) {
            q.CommandText = """
                SELECT COUNT(*) FROM native_sessions
                WHERE (session_id=$session OR start_key=$key) AND (intent_id IS NOT NULL OR credit_id IS NOT NULL);
                """;
            if (Convert.ToInt64(q.ExecuteScalar()) != 0) return "session_has_payment";
        }
        q.CommandText = """
            UPDATE native_guest_plans SET state='retired'
            WHERE descriptor_id=$descriptor AND state IN ('checkout_pending','checkout_cancel_pending') AND session_id IS NULL;
            """;
        // The update repeats the pending filter, so a checkout bound or retired by another writer
        // since the read gives 0 rows and "not_pending".
        if (q.ExecuteNonQuery() != 1) return "not_pending";
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Moves a 'ready' plan to 'checkout_pending'. It needs a 64-character server hash and the
    /// stored plan JSON equal to this plan. A repeat succeeds. A plan already in
    /// 'checkout_cancel_pending' keeps that state, so a cancellation request is not undone.
    /// </summary>
    public async Task MarkGuestCheckoutPendingAsync(
        NativeSessionScope scope, NativeGuestPlan plan, CancellationToken ct = default)
    {
        PlanMatches(scope, plan);
        if (plan.ServerHash is not { Length: 64 }) throw new InvalidOperationException("native_choice_server_confirmation_required");
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "UPDATE native_guest_plans SET state=CASE WHEN state='checkout_cancel_pending' THEN state ELSE 'checkout_pending' END WHERE descriptor_id=$id AND scope_json=$scope AND plan_json=$plan " +
            "AND state IN ('ready','checkout_pending','checkout_cancel_pending') AND session_id IS NULL";
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        q.Parameters.AddWithValue("$plan", JsonSerializer.Serialize(plan, Json));
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_choice_checkout_conflict");
        tx.Commit();
    }

    /// <summary>
    /// Flags an open checkout for cancellation. Repeats succeed. A plan not in a checkout state
    /// throws. BindGuestPlanAsync later copies the flag into native_qr_cancellations.
    /// </summary>
    public async Task RequestGuestCheckoutCancellationAsync(
        NativeSessionScope scope, string descriptor, CancellationToken ct = default)
    {
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "UPDATE native_guest_plans SET state='checkout_cancel_pending' WHERE descriptor_id=$id AND scope_json=$scope " +
            "AND state IN ('checkout_pending','checkout_cancel_pending')";
        q.Parameters.AddWithValue("$id", descriptor);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_choice_cancellation_conflict");
        tx.Commit();
    }

    /// <summary>
    /// Picks a template for a draft plan and stores the updated plan. The stored draft must equal
    /// the given plan, and the final update also requires it unchanged (compare-and-swap), so a
    /// concurrent edit throws "native_choice_write_conflict". In 'random' mode the index comes from
    /// a cryptographic random number. Otherwise it rotates by how many other plans in the scope
    /// already picked a template.
    /// </summary>
    public async Task<NativeGuestPlan> SelectAutomaticTemplateAsync(
        NativeSessionScope scope, NativeGuestPlan plan, string[] eligible, CancellationToken ct = default)
    {
        if (eligible.Length == 0) throw new InvalidOperationException("native_template_unavailable");
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT plan_json FROM native_guest_plans WHERE descriptor_id=$id AND scope_json=$scope AND state='draft'";
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        var current = q.ExecuteScalar() as string;
        if (current != JsonSerializer.Serialize(plan, Json)) throw new InvalidOperationException("native_choice_write_conflict");
        q.CommandText = "SELECT COUNT(*) FROM native_guest_plans WHERE scope_json=$scope AND descriptor_id!=$id AND json_extract(plan_json,'$.selection.templateId') IS NOT NULL";
        var count = Convert.ToInt64(q.ExecuteScalar());
        // For example, with 3 eligible templates and 4 earlier selections, index is 4 % 3 = 1.
        var index = plan.Catalog.TemplateMode == "random"
            ? System.Security.Cryptography.RandomNumberGenerator.GetInt32(eligible.Length)
            : (int)(count % eligible.Length);
        var id = eligible[index];
        // Single throws unless exactly one catalog template has the chosen id.
        var template = plan.Catalog.Templates.Single(
            t => NativeGuestCatalog.Id(t) == id);
        var capture = SlotCaptureMap.Analyze(
            template.TryGetProperty("slots", out var slots)
                ? slots.EnumerateArray().Select(
                    s => s.TryGetProperty("photo", out var v) && v.TryGetDouble(out var d)
                        ? (double?)d : null).ToArray()
                : Array.Empty<double?>());
        // The capture count is one more than the highest photo number SlotCaptureMap maps. For
        // example, a map of [0, 1, 1] needs 2 captures. An empty map falls back to the catalog
        // photo count. Counts outside 1 to 10 are refused, matching the slot range
        // PlanCaptureAsync accepts.
        var requiredCaptures = capture.Map.Length == 0
            ? plan.Catalog.PhotoCount
            : capture.Map.Max() + 1;
        if (requiredCaptures is < 1 or > 10)
            throw new InvalidOperationException("native_capture_count_unavailable");
        var selected = plan with {
            Template = template,
            PhotoCount = requiredCaptures,
            Selection = plan.Selection with {
                TemplateId = id,
                TemplateHash = NativeGuestValidation.Hash(template)
            }
        };
        q.CommandText = "UPDATE native_guest_plans SET plan_json=$selected WHERE descriptor_id=$id AND scope_json=$scope AND state='draft' AND plan_json=$old";
        q.Parameters.AddWithValue("$old", current);
        q.Parameters.AddWithValue("$selected", JsonSerializer.Serialize(selected, Json));
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_choice_write_conflict");
        tx.Commit();
        return selected;
    }

    /// <summary>
    /// Throws "native_choice_owner_changed" unless the plan names the scope's tenant, device,
    /// enrollment, config version and hash, and its descriptor, session id and start key all parse
    /// as GUIDs.
    /// </summary>
    private static void PlanMatches(NativeSessionScope scope, NativeGuestPlan plan)
    {
        if (plan.TenantId != scope.TenantId || plan.DeviceId != scope.DeviceId || plan.EnrollmentId != scope.EnrollmentId
            || plan.ConfigVersion != scope.ConfigVersion || plan.ConfigHash != scope.ConfigHash
            || !Guid.TryParse(plan.DescriptorId, out _) || !Guid.TryParse(plan.SessionId, out _) || !Guid.TryParse(plan.StartKey, out _))
            throw new InvalidOperationException("native_choice_owner_changed");
    }

    /// <summary>
    /// Returns the newest plan in the scope that is still in progress or bound to an active
    /// session, or null. The plan is checked against the scope before returning.
    /// </summary>
    public async Task<NativeGuestPlan?> GuestPlanAsync(NativeSessionScope scope, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = """
            SELECT plan_json FROM native_guest_plans AS p WHERE scope_json=$scope
            AND (state IN ('draft','ready','checkout_pending','checkout_cancel_pending')
                OR (state='bound' AND EXISTS (
                    SELECT 1 FROM native_sessions AS s WHERE s.session_id=p.session_id
                    AND s.state IN ('claim_pending','capturing','prepared')
                )))
            ORDER BY rowid DESC LIMIT 1;
            """;
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        var json = q.ExecuteScalar() as string;
        var plan = json is null ? null : JsonSerializer.Deserialize<NativeGuestPlan>(json, Json);
        if (plan is not null) PlanMatches(scope, plan);
        return plan;
    }

    /// <summary>
    /// Creates or updates a guest plan. A plan with a server hash is stored as 'ready', otherwise
    /// as 'draft'. Once a plan leaves 'draft' only an identical resave is accepted and its state is
    /// kept. Retired, discarded and 'review_required' plans cannot be saved again. A plan owned by
    /// another scope throws.
    /// </summary>
    public async Task SaveGuestPlanAsync(NativeSessionScope scope, NativeGuestPlan plan, CancellationToken ct = default)
    {
        PlanMatches(scope, plan);
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT plan_json,state,scope_json FROM native_guest_plans WHERE descriptor_id=$id";
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        var json = JsonSerializer.Serialize(plan, Json);
        await using (var r = q.ExecuteReader()) {
            if (r.Read()) {
                if (r.GetString(2) != JsonSerializer.Serialize(scope, Json)) throw new InvalidOperationException("native_choice_owner_changed");
                if (r.GetString(1) is "retired" or "discarded" or "review_required")
                    throw new InvalidOperationException("native_choices_retired");
                if (r.GetString(1) != "draft" && r.GetString(0) != json)
                    throw new InvalidOperationException("native_choices_frozen");
            }
        }
        // The upsert repeats the read's rules so a concurrent change between read and write
        // affects 0 rows and throws rather than overwriting.
        q.CommandText = "INSERT INTO native_guest_plans(descriptor_id,scope_json,plan_json,state) VALUES($id,$scope,$plan,$state) " +
            "ON CONFLICT(descriptor_id) DO UPDATE SET plan_json=excluded.plan_json,state=CASE WHEN native_guest_plans.state='draft' THEN excluded.state ELSE native_guest_plans.state END " +
            "WHERE native_guest_plans.scope_json=excluded.scope_json AND (native_guest_plans.state='draft' OR native_guest_plans.plan_json=excluded.plan_json)";
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        q.Parameters.AddWithValue("$plan", json);
        q.Parameters.AddWithValue("$state", plan.ServerHash is null ? "draft" : "ready");
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_choices_write_conflict");
        tx.Commit();
    }

    /// <summary>
    /// Binds a stored plan to its session, creating that session if there is none. Without an
    /// intent the new session starts 'capturing'. With an intent it starts 'claim_pending' with a
    /// server claim. A repeat finds the same session and succeeds. A different active session in
    /// the scope, a mismatched intent or credit, or any 'review_required' session sharing the id,
    /// key, intent or credit throws.
    /// </summary>
    public async Task<NativeSessionToken> BindGuestPlanAsync(
        NativeSessionScope scope, NativeGuestPlan plan,
        string? intent, string? credit = null, CancellationToken ct = default)
    {
        PlanMatches(scope, plan);
        if (intent is not null && plan.ServerHash is null) throw new InvalidOperationException("native_choice_server_confirmation_required");
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT plan_json FROM native_guest_plans WHERE descriptor_id=$descriptor AND scope_json=$scope AND state IN ('draft','ready','checkout_pending','checkout_cancel_pending','bound')";
        q.Parameters.AddWithValue("$descriptor", plan.DescriptorId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        if (q.ExecuteScalar() as string != JsonSerializer.Serialize(plan, Json))
            throw new InvalidOperationException("native_choices_not_durable");
        q.CommandText = "SELECT session_id,start_key,scope_json,credit_id,intent_id,state,started_at FROM native_sessions WHERE scope_json=$scope AND state IN ('claim_pending','capturing','prepared')";
        NativeSessionToken? retained = null;
        await using (var r = q.ExecuteReader())
            if (r.Read()) retained = Read(r);
        // Only one active session per scope is allowed, so an existing one must be this plan's
        // own, with the same intent and, when a credit is given, the same credit.
        if (retained is not null && (retained.SessionId != plan.SessionId || retained.StartKey != plan.StartKey
            || retained.IntentId != intent || credit is not null && retained.CreditId != credit))
            throw new InvalidOperationException("native_choice_session_conflict");
        var token = retained ?? new NativeSessionToken(plan.SessionId, plan.StartKey, scope,
            credit, intent, intent is null ? "capturing" : "claim_pending", plan.StartedAt);
        q.Parameters.AddWithValue("$session", plan.SessionId);
        q.Parameters.AddWithValue("$key", plan.StartKey);
        q.Parameters.AddWithValue("$intent", (object?)intent ?? DBNull.Value);
        q.Parameters.AddWithValue("$credit", (object?)credit ?? DBNull.Value);
        q.CommandText = "SELECT COUNT(*) FROM native_sessions WHERE state='review_required' AND (session_id=$session OR start_key=$key OR (intent_id IS NOT NULL AND intent_id=$intent) OR (credit_id IS NOT NULL AND credit_id=$credit))";
        if (Convert.ToInt64(q.ExecuteScalar()) != 0) throw new InvalidOperationException("native_review_required_right_retained");
        q.Parameters.AddWithValue("$state", token.State); q.Parameters.AddWithValue("$at", plan.StartedAt);
        // INSERT OR IGNORE keeps an existing row. The following count confirms the row now present
        // is this plan's session with this intent; IS lets a null intent match NULL.
        q.CommandText = "INSERT OR IGNORE INTO native_sessions(session_id,start_key,scope_json,credit_id,intent_id,state,started_at) VALUES($session,$key,$scope,$credit,$intent,$state,$at)";
        q.ExecuteNonQuery();
        q.CommandText = "SELECT COUNT(*) FROM native_sessions WHERE session_id=$session AND start_key=$key AND scope_json=$scope AND intent_id IS $intent";
        if (Convert.ToInt64(q.ExecuteScalar()) != 1) throw new InvalidOperationException("native_choice_session_conflict");
        if (intent is not null) {
            q.CommandText = "INSERT OR IGNORE INTO native_server_claims(session_id) VALUES($session)";
            q.ExecuteNonQuery();
        }
        // A cancellation requested during checkout carries over to the new session, where
        // QrCancellationRequestedAsync will see it.
        q.CommandText = "INSERT OR IGNORE INTO native_qr_cancellations(session_id) SELECT $session FROM native_guest_plans WHERE descriptor_id=$descriptor AND scope_json=$scope AND state='checkout_cancel_pending'";
        q.ExecuteNonQuery();
        q.CommandText = "UPDATE native_guest_plans SET session_id=$session,state='bound' WHERE descriptor_id=$descriptor AND scope_json=$scope";
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_choice_bind_conflict");
        tx.Commit();
        return token;
    }

    /// <summary>
    /// Stores post-session survey answers after NativeGuestValidation.ValidateSurvey accepts them.
    /// complete selects 'post_complete', otherwise 'bound'. Once complete, only the same answers
    /// may be saved again. The session must still be 'capturing' or 'prepared' with the token's
    /// start key.
    /// </summary>
    public async Task SavePostAnswersAsync(
        NativeSessionToken token, NativeGuestPlan plan,
        Dictionary<string, JsonElement> answers, bool complete, CancellationToken ct = default)
    {
        NativeGuestValidation.ValidateSurvey(plan.Catalog.Post, answers, complete);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertRetainedOwner(c, tx, token);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "UPDATE native_guest_plans SET post_json=$answers,state=$state WHERE session_id=$session AND descriptor_id=$id " +
            "AND state IN ('bound','post_complete') " +
            "AND EXISTS(SELECT 1 FROM native_sessions WHERE session_id=$session AND start_key=$key " +
            "AND state IN ('capturing','prepared')) " +
            "AND (state='bound' OR post_json=$answers)";
        q.Parameters.AddWithValue("$answers", JsonSerializer.Serialize(answers, Json));
        q.Parameters.AddWithValue("$state", complete ? "post_complete" : "bound");
        q.Parameters.AddWithValue("$session", token.SessionId);
        q.Parameters.AddWithValue("$id", plan.DescriptorId);
        q.Parameters.AddWithValue("$key", token.StartKey);
        if (q.ExecuteNonQuery() != 1) throw new InvalidOperationException("native_post_answer_conflict");
        tx.Commit();
    }

    /// <summary>
    /// Returns the plan bound to the token's session, its answers and whether they are complete.
    /// With no bound plan it returns a null plan, empty answers and false.
    /// </summary>
    public async Task<(NativeGuestPlan? Plan,Dictionary<string,JsonElement> Answers,bool Complete)> SessionGuestChoicesAsync(NativeSessionToken token,CancellationToken ct=default)
    {
        await VerifyOwnerAsync(token,ct);await using var c=await _database.OpenConnectionAsync(ct);
        await using var q=c.CreateCommand();q.CommandText="SELECT p.plan_json,p.post_json,p.state FROM native_guest_plans p JOIN native_sessions s ON s.session_id=p.session_id WHERE s.session_id=$id AND s.start_key=$key";
        q.Parameters.AddWithValue("$id",token.SessionId);q.Parameters.AddWithValue("$key",token.StartKey);
        await using var r=q.ExecuteReader();if(!r.Read())return(null,new(),false);
        var plan=JsonSerializer.Deserialize<NativeGuestPlan>(r.GetString(0),Json);
        var answers=r.IsDBNull(1)?new():JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(r.GetString(1),Json)??new();
        return (plan,answers,r.GetString(2)=="post_complete");
    }

    /// <summary>
    /// Freezes the print settings for a guest descriptor, or under "noninteractive" when there is
    /// none. The context's config must match the scope, and an active context needs a queue, a
    /// driver signature and a media name. The first context saved under a key is kept, and a
    /// different one later throws "print_context_frozen". The noninteractive context may still be
    /// replaced while the scope has no active session.
    /// </summary>
    public async Task SavePrintContextAsync(NativeSessionScope scope, string? descriptor, NativePrintContext context, CancellationToken ct = default)
    {
        if (context.Config.DesiredVersion != scope.ConfigVersion || context.Config.ConfigFingerprint != scope.ConfigHash
            || context.Config.OwnerTenantId != scope.TenantId || context.Config.OwnerDeviceId != scope.DeviceId || context.Config.OwnerEnrollmentId != scope.EnrollmentId
            || !CydaTro.Infrastructure.Networking.GuestSnapshotCheck.IsValid(context.Config.GuestJson,context.Config.GuestSha256))
            throw new InvalidOperationException("print_context_owner_changed");
        if (context.Active && (string.IsNullOrWhiteSpace(context.Queue) || string.IsNullOrWhiteSpace(context.DriverSignature) || context.Settings?.MediaName is not { Length: > 0 }))
            throw new InvalidOperationException("print_context_not_ready");
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertEnrollment(c, tx, scope);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "CREATE TABLE IF NOT EXISTS native_print_contexts(context_key TEXT NOT NULL,scope_json TEXT NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(context_key,scope_json));";
        q.ExecuteNonQuery();
        q.CommandText = "INSERT OR IGNORE INTO native_print_contexts VALUES($key,$scope,$payload)";
        q.Parameters.AddWithValue("$key", descriptor ?? "noninteractive");
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, Json));
        q.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(context, Json));
        q.ExecuteNonQuery();
        // Once a session is active, its noninteractive settings stay as they were, and
        // BindPrintContextAsync copies them under the session's own id.
        if (descriptor is null) { q.CommandText = "UPDATE native_print_contexts SET payload=$payload WHERE context_key=$key AND scope_json=$scope AND NOT EXISTS(SELECT 1 FROM native_sessions WHERE scope_json=$scope AND state IN ('claim_pending','capturing','prepared'))"; q.ExecuteNonQuery(); }
        q.CommandText = "SELECT payload FROM native_print_contexts WHERE context_key=$key AND scope_json=$scope";
        if (q.ExecuteScalar() as string != JsonSerializer.Serialize(context, Json)) throw new InvalidOperationException("print_context_frozen");
        tx.Commit();
    }

    /// <summary>
    /// Reads the print context for a session. The key is the descriptor of its bound guest plan, or
    /// else the session id under which BindPrintContextAsync copied the noninteractive context.
    /// Returns null when the table or the row is missing.
    /// </summary>
    public async Task<NativePrintContext?> PrintContextAsync(NativeSessionToken token, CancellationToken ct = default)
    {
        await VerifyOwnerAsync(token, ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_print_contexts'";
        if (Convert.ToInt64(q.ExecuteScalar()) == 0) return null;
        q.CommandText = "SELECT payload FROM native_print_contexts WHERE scope_json=$scope AND context_key=COALESCE((SELECT descriptor_id FROM native_guest_plans WHERE session_id=$id),$id)";
        q.Parameters.AddWithValue("$id", token.SessionId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(token.Scope, Json));
        return q.ExecuteScalar() is string v ? JsonSerializer.Deserialize<NativePrintContext>(v, Json) : null;
    }

    /// <summary>
    /// Copies the scope's noninteractive print context under this session's id when the session has
    /// no guest plan. Later noninteractive changes then do not reach this session. INSERT OR IGNORE
    /// keeps an earlier copy. Returns without commit when no print context was ever saved.
    /// </summary>
    public async Task BindPrintContextAsync(NativeSessionToken token, CancellationToken ct = default)
    {
        await VerifyOwnerAsync(token, ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var tx = c.BeginTransaction();
        AssertRetainedOwner(c, tx, token);
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='native_print_contexts'";
        if (Convert.ToInt64(q.ExecuteScalar()) == 0) return;
        q.CommandText = "INSERT OR IGNORE INTO native_print_contexts SELECT $id,scope_json,payload FROM native_print_contexts WHERE scope_json=$scope AND context_key='noninteractive' AND NOT EXISTS(SELECT 1 FROM native_guest_plans WHERE session_id=$id)";
        q.Parameters.AddWithValue("$id", token.SessionId);
        q.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(token.Scope, Json));
        q.ExecuteNonQuery();
        tx.Commit();
    }
}
