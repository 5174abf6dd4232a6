/*
 * Records CI2 keystroke payments as JSON rows in the local app_settings table and then books them.
 * The journal keeps one stream row per owner and source, and that row's Pending receipt makes
 * observation repeatable: later ObserveAsync calls return the same receipt until the stream is
 * saved again. Receipts are also stored under their own keys, and evidence set aside for checking
 * goes into quarantine rows keyed by content. The coordinator takes an observed receipt and
 * re-runs the caller's verify callback around each side effect. It may append a cash-book entry,
 * and it finally returns the outbox callback's answer.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using CydaTro.Core.CashBook;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
namespace CydaTro.Infrastructure.Storage;
public sealed record Ci2KeystrokeFacts(LocalDeviceConfig Owner, Ci2Config Payment,string SourceIdentity);
public sealed record Ci2KeystrokeReceipt(string Key,Ci2KeystrokeFacts Facts,int Units,long Cents,long ObservedAtMs);
public sealed record Ci2KeystrokeStream(Ci2KeystrokeFacts Facts,int Baseline,Ci2KeystrokeReceipt? Pending);
public sealed class Ci2KeystrokeJournal
{
 private LocalDatabase db;private const string Prefix="ci2.keystroke.";
 public Ci2KeystrokeJournal(LocalDatabase database){db=database;}
 /// <summary>
 /// The key changes whenever tenant, device, enrollment, keystroke source or source identity
 /// changes, so a re-enrolled device or a switched source gets a fresh stream row, which
 /// RetainForeignAsync later treats as foreign.
 /// </summary>
 public static string StreamKey(Ci2KeystrokeFacts facts)=>Prefix+"stream."+NativeGuestValidation.Hash(JsonSerializer.SerializeToElement(new{facts.Owner.OwnerTenantId,facts.Owner.OwnerDeviceId,facts.Owner.OwnerEnrollmentId,facts.Payment.KeystrokeSource,facts.SourceIdentity},Json));
 /// <summary>
 /// Yields default when the key has no row or its value is not a string.
 /// </summary>
 public async Task<T?> ReadAsync<T>(string key){await db.InitializeAsync();await using var c=await db.OpenConnectionAsync();using var q=c.CreateCommand();q.CommandText="SELECT value_json FROM app_settings WHERE key=$key";q.Parameters.AddWithValue("$key",key);return q.ExecuteScalar() is string s?JsonSerializer.Deserialize<T>(s,Json):default;}
 /// <summary>
 /// Upsert that assumes the column order key, value_json, updated_utc; it does not initialize the
 /// database itself, so public callers do that first.
 /// </summary>
 private async Task WriteAsync<T>(string key,T value){await using var c=await db.OpenConnectionAsync();using var q=c.CreateCommand();q.CommandText="INSERT INTO app_settings VALUES($key,$value,$at) ON CONFLICT(key) DO UPDATE SET value_json=$value,updated_utc=$at";q.Parameters.AddWithValue("$key",key);q.Parameters.AddWithValue("$value",JsonSerializer.Serialize(value,Json));q.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));q.ExecuteNonQuery();}
 public Task<Ci2KeystrokeStream?> StreamAsync(Ci2KeystrokeFacts facts)=>ReadAsync<Ci2KeystrokeStream>(StreamKey(facts));
 public async Task SaveStreamAsync(Ci2KeystrokeStream stream){await db.InitializeAsync();await WriteAsync(StreamKey(stream.Facts),stream);}
 public Task<Ci2KeystrokeReceipt?> ReceiptAsync(string key)=>ReadAsync<Ci2KeystrokeReceipt>(Prefix+"receipt."+key);
 public async Task<Ci2KeystrokeReceipt> ObserveAsync(Ci2KeystrokeFacts facts,int units,long cents,int baseline,Action<Ci2KeystrokeReceipt,SqliteConnection>? assertOwner=null)
 {
  // Fast path outside any transaction: an existing pending receipt is returned as is, and the new
  // units and cents are ignored.
  var existingStream=await StreamAsync(facts);if(existingStream?.Pending is{} pending)return pending;
  // Because ?: binds looser than &&, the terminal rule applies only when a keyboard path is set
  // and the source is "terminal", and then only 0 cents with 1 unit passes; otherwise cents must
  // be positive and equal PriceCents, e.g. a price of 200 accepts 200 and rejects 0 or 150.
  if(facts.Payment.TerminalKeyboardPath is not null&&facts.Payment.KeystrokeSource=="terminal"?cents!=0||units!=1:cents<=0||cents!=facts.Payment.PriceCents)throw new InvalidOperationException("cash2_receipt_price_invalid");
  var observedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();var receipt=new Ci2KeystrokeReceipt("ci2ks-owner:"+Guid.NewGuid().ToString("N"),facts,units,cents,observedAt);
  // The owner check runs on this connection before any write, so if it throws, nothing is stored.
  await using var c=await db.OpenConnectionAsync();using var t=c.BeginTransaction();using var q=c.CreateCommand();q.Transaction=t;assertOwner?.Invoke(receipt,c);
  // Re-reads the stream inside the transaction so that a receipt stored since the fast path wins;
  // returning here disposes the transaction uncommitted.
  q.CommandText="SELECT value_json FROM app_settings WHERE key=$stream";q.Parameters.AddWithValue("$stream",StreamKey(facts));if(q.ExecuteScalar() is string current)if(JsonSerializer.Deserialize<Ci2KeystrokeStream>(current,Json)?.Pending is{} durable)return durable;
  // The receipt row uses a plain INSERT, so a key clash fails the whole command, while the stream
  // row is upserted with this receipt as Pending and the given baseline.
  q.CommandText="INSERT INTO app_settings VALUES($receipt,$payload,$at); INSERT INTO app_settings VALUES($stream,$value,$at) ON CONFLICT(key) DO UPDATE SET value_json=$value,updated_utc=$at";
  q.Parameters.AddWithValue("$receipt",Prefix+"receipt."+receipt.Key);q.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(receipt,Json));q.Parameters.AddWithValue("$value",JsonSerializer.Serialize(new Ci2KeystrokeStream(facts,baseline,receipt),Json));q.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));q.ExecuteNonQuery();t.Commit();return receipt;
 }
 public async Task RetainForeignAsync(Ci2KeystrokeFacts current)
 {
  await db.InitializeAsync();
  var retained=new List<string>();
  await using(var c=await db.OpenConnectionAsync())
  {
   // Rows are buffered and this connection closed before any quarantine write opens its own.
   using var q=c.CreateCommand();q.CommandText="SELECT key,value_json FROM app_settings WHERE key LIKE 'ci2.keystroke.stream.%'";using var r=q.ExecuteReader();
   while(r.Read())if(r.GetString(0)!=StreamKey(current))retained.Add(r.GetString(1));
  }
  // A foreign stream with no pending receipt and a zero baseline is left without quarantine; a row
  // that deserializes to null stops the loop with an exception.
  foreach(var raw in retained){var stream=JsonSerializer.Deserialize<Ci2KeystrokeStream>(raw,Json)??throw new System.IO.InvalidDataException("cash2_stream_invalid");if(stream.Pending is not null||stream.Baseline!=0) await QuarantineAsync(raw,"Cash2: oude koppeling of creditsbestand bewaard voor controle");}
 }
 public async Task QuarantineAsync(string evidence,string reason)
 {
  await db.InitializeAsync();
  // Identical evidence hashes to the same key, so it is stored once and the first reason is kept.
  var key=Prefix+"quarantine."+PrintPayloadHash.Of(System.Text.Encoding.UTF8.GetBytes(evidence));
  if(await ReadAsync<JsonElement?>(key) is null)await WriteAsync(key,new{evidence,reason,at=DateTimeOffset.UtcNow});
 }
 public async Task<int> QuarantineCountAsync()
 {
  await db.InitializeAsync();await using var c=await db.OpenConnectionAsync();using var q=c.CreateCommand();q.CommandText="SELECT COUNT(*) FROM app_settings WHERE key LIKE 'ci2.keystroke.quarantine.%'";return Convert.ToInt32(q.ExecuteScalar());
 }
 public static void AssertCashOwner(Ci2KeystrokeReceipt receipt,SqliteConnection c)
 {
  using var q=c.CreateCommand();q.CommandText="SELECT value_json FROM app_settings WHERE key='device.enrollment_state'";
  var raw=q.ExecuteScalar() as string;var state=raw is null?null:JsonSerializer.Deserialize<LocalEnrollmentState>(raw,Json);
  // A missing enrollment row counts as a mismatch; all three ids must equal the receipt's owner
  // ids.
  if(state?.Status is not "enrolled"||state.TenantId!=receipt.Facts.Owner.OwnerTenantId||state.DeviceId!=receipt.Facts.Owner.OwnerDeviceId||state.EnrollmentId!=receipt.Facts.Owner.OwnerEnrollmentId)throw new InvalidOperationException("cash2_owner_changed");
 }
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
public sealed class Ci2KeystrokeBookingCoordinator
{
 private Ci2KeystrokeJournal journal;private Func<Ci2KeystrokeReceipt,Task<bool>> verify;private Func<Task<CashBookStore>> cashBook;private Func<Ci2KeystrokeReceipt,bool> outbox;private Action<Ci2KeystrokeReceipt,SqliteConnection>? assertOwner;
 public Ci2KeystrokeBookingCoordinator(Ci2KeystrokeJournal journal,Func<Ci2KeystrokeReceipt,Task<bool>> verify,Func<Task<CashBookStore>> cashBook,Func<Ci2KeystrokeReceipt,bool> outbox,Action<Ci2KeystrokeReceipt,SqliteConnection>? assertCashOwner=null){this.journal=journal;this.verify=verify;this.cashBook=cashBook;this.outbox=outbox;this.assertOwner=assertCashOwner;}
 public async Task<bool> CommitAsync(Ci2KeystrokeReceipt receipt)
 {
  if(!await verify(receipt))return await BlockAsync(receipt);
  // Only without a keyboard path and when the booking plan asks for the cash book; verify runs
  // again after the store is fetched. The entry id is derived from the receipt key, and a
  // Duplicate outcome counts as success, so retrying a receipt moves on to the outbox. Other
  // failures return false without quarantine.
  if(receipt.Facts.Payment.TerminalKeyboardPath is null&&Ci2KeystrokeBooking.Plan(receipt.Facts.Payment.ChannelSources.Values).CashBook){var store=await cashBook();if(!await verify(receipt))return await BlockAsync(receipt);var outcome=await store.AppendAsync(new CashEntryRequest("ci2:"+receipt.Key,CashEntryKind.PaymentCaptured,receipt.Cents,"EUR",receipt.Facts.Owner.OwnerDeviceId??throw new InvalidOperationException("cash2_owner_missing"),null,"cash_interface2",$"CI2 keystroke +{receipt.Units}",null),default,(SqliteConnection c)=>assertOwner?.Invoke(receipt,c));if(!outcome.Ok&&!outcome.Duplicate)return false;}
  if(!await verify(receipt))return await BlockAsync(receipt);
  return outbox(receipt);
 }
 /// <summary>
 /// Serializes with default options rather than the journal's web options, and always reports
 /// failure.
 /// </summary>
 private async Task<bool> BlockAsync(Ci2KeystrokeReceipt receipt){await journal.QuarantineAsync(JsonSerializer.Serialize(receipt),"Cash2: betaling van eerdere koppeling bewaard voor controle");return false;}
}
