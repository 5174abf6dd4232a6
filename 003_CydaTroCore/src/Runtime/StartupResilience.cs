/*
 * Holds the startup decisions: which configuration source to start from, which guest screen state
 * to show, and whether a failure chain counts as a transport failure. StartupStep wraps a failing
 * step with its stage name. StartupTrace collects timed stages under a lock, sanitizes their
 * details, appends each one to an optional log file and raises an event.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Runtime;

public static class StartupConfigPolicy
{
 /// <summary>An unpaired booth re-enrolls; otherwise fresh server configuration wins over the cached copy.</summary>
 public static StartupConfigDecision Decide(StartupConfigFetch fetch,bool hasServerConfig,bool hasCachedConfig)
 {
  // Unpaired wins regardless of the other flags.
  if(fetch==StartupConfigFetch.AdminUnpaired)return StartupConfigDecision.ReEnroll;
  // A successful fetch without server configuration falls through to the cache.
  if(fetch==StartupConfigFetch.Ok&&hasServerConfig)return StartupConfigDecision.StartFromServer;
  return hasCachedConfig?StartupConfigDecision.StartFromCache:StartupConfigDecision.RecoveryNoConfig;
 }
 /// <summary>
 /// Needs both a cached configuration and the status "enrolled" in any case; a null status gives
 /// false.
 /// </summary>
 public static bool StartLocalFirst(string? localEnrollmentStatus,bool hasCachedConfig)=>hasCachedConfig&&string.Equals(localEnrollmentStatus,"enrolled",StringComparison.OrdinalIgnoreCase);
}

public static class StartupPresentation
{
 public static bool BlockCloseShortcut(bool altPressed,bool f4Pressed)=>altPressed&&f4Pressed;
 /// <summary>A missing or unassigned local screen is explained instead of being left blank.</summary>
 public static GuestStartupState Screen(bool assigned,bool pending,bool missing)=>!assigned||missing?GuestStartupState.MissingScreen:pending?GuestStartupState.Starting:GuestStartupState.Hidden;
 /// <summary>
 /// Only the Hidden state lets the screen start, so a missing, unassigned or pending screen blocks
 /// it.
 /// </summary>
 public static bool ScreenMayStart(bool assigned,bool pending,bool missing)=>Screen(assigned,pending,missing)==GuestStartupState.Hidden;
 /// <summary>A booth started by button but without a configured button needs a touch fallback.</summary>
 public static bool NeedsTouchFallback(string? input,string? button,string? designStartControl)=>string.IsNullOrWhiteSpace(button)||string.Equals(button,"none",StringComparison.OrdinalIgnoreCase)?string.Equals(input,"button",StringComparison.OrdinalIgnoreCase)||string.Equals(designStartControl,"button",StringComparison.OrdinalIgnoreCase):false;
 /// <summary>One instruction for a booth that has no welcome screen assigned.</summary>
 public static string MissingScreenInstructions(string? language)=>language switch
 {
  "nl"=>"Open CydaTro Beheer. Kies deze booth, wijs een startscherm toe en stuur de configuratie naar de booth. Controleer de internetverbinding en wacht tot het startscherm lokaal is geladen. Voor hulp: tik drie keer rechtsboven en voer de service-PIN in.",
  "de"=>"Öffnen Sie CydaTro Beheer. Wählen Sie diesen Booth, weisen Sie einen Startbildschirm zu und senden Sie die Konfiguration an den Booth. Prüfen Sie die Internetverbindung und warten Sie, bis der Startbildschirm lokal geladen ist. Für Hilfe: dreimal oben rechts tippen und die Service-PIN eingeben.",
  "fr"=>"Ouvrez CydaTro Beheer. Sélectionnez cette borne, attribuez un écran d’accueil et envoyez la configuration à la borne. Vérifiez la connexion Internet et attendez le chargement local de l’écran. Pour obtenir de l’aide : touchez trois fois le coin supérieur droit et saisissez le code PIN de service.",
  _=>"Open CydaTro Beheer. Select this booth, assign a welcome screen and send the configuration to the booth. Check the internet connection and wait for the welcome screen to load locally. For help: tap the top-right corner three times and enter the service PIN.",
 };
 /// <summary>The guest is never shown service instructions or paths.</summary>
 public static string GuestHelp(string? language)=>language switch
 {
  "nl"=>"Probeer het later opnieuw.",
  "de"=>"Bitte versuchen Sie es später erneut.",
  "fr"=>"Réessayez plus tard.",
  _=>"Please try again later."
 };

 /// <summary>Maps startup stage ids to neutral presentation parts.</summary>
 public static string Element(string? stage)=>stage switch{
  "crypto_ready"=>"security",
  "database_ready"=>"storage",
  "identity_ready"=>"identity",
  "hardware_identity_ready"=>"hardware",
  "enrollment_loop_start"=>"configuration",
  _=>"interface"
 };
 /// <summary>An explicit out-of-service state always wins; a blocked booth shows starting only while it is starting.</summary>
 public static GuestStartupState Guest(bool blocked,bool startable,bool starting,bool explicitlyOutOfService)
  =>explicitlyOutOfService?GuestStartupState.OutOfService:!blocked&&startable?GuestStartupState.Hidden:starting?GuestStartupState.Starting:GuestStartupState.OutOfService;
}

public sealed class StartupStepException:Exception
{
 /// <summary>
 /// The message is "startup_step_failed:" plus the stage, and the original exception is kept as
 /// InnerException.
 /// </summary>
 public StartupStepException(string stage,Exception inner):base("startup_step_failed:"+stage,inner)=>Stage=stage;
 public string Stage{get;}
}

public static class StartupStep
{
 /// <summary>A failing local step is wrapped with its stage; cancellation and already-wrapped failures pass through.</summary>
 public static async Task Run(string stage,Func<Task> step)
 {
  // A StartupStepException is rethrown unchanged, so a nested step keeps its innermost stage name.
  try{await step().ConfigureAwait(false);}
  catch(OperationCanceledException){throw;}
  catch(StartupStepException){throw;}
  catch(Exception exception){throw new StartupStepException(stage,exception);}
 }
}

public static class StartupFailureClassifier
{
 /// <summary>True only when the chain holds a transport failure and no security, access or loading failure.</summary>
 public static bool IsTransport(Exception error)
 {
  var transport=false;
  // Only the InnerException chain is followed, not the other inner exceptions of an
  // AggregateException.
  for(Exception? current=error;current!=null;current=current.InnerException)
  {
   // Any of these types anywhere in the chain gives false, even after a transport type was already
   // seen. For example, HttpRequestException → CryptographicException gives false.
   if(current is System.Security.Cryptography.CryptographicException or System.Security.SecurityException
    or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException
    or TypeInitializationException or EntryPointNotFoundException or PlatformNotSupportedException) return false;
   // For example, StartupStepException → HttpRequestException gives true.
   if(current is HttpRequestException or System.Net.Sockets.SocketException or TimeoutException) transport=true;
  }
  return transport;
 }
}

/// <summary>Cumulative, sanitized startup timeline. It records stages only and never configuration or credentials.</summary>
public sealed class StartupTrace
{
 public sealed record Stage(string Name,long ElapsedMs,bool Ok,string? Detail);

 static readonly Regex Bearer=new(@"(?i)bearer\s+\S+",RegexOptions.Compiled);
 static readonly Regex KeyValue=new(@"(?i)\b(token|secret|password|passwd|key|signature|credential|authorization|apikey)\b\s*[=:]\s*\S+",RegexOptions.Compiled);
 /// <summary>
 /// Masks any run of 32 or more base64 or URL-safe characters, including hex hashes and GUIDs
 /// written without hyphens.
 /// </summary>
 static readonly Regex LongOpaque=new(@"[A-Za-z0-9+/_\-]{32,}={0,2}",RegexOptions.Compiled);
 /// <summary>
 /// When this is null, stages are kept in memory only.
 /// </summary>
 readonly string? _logPath;
 /// <summary>
 /// Guards _stages and CurrentStage against concurrent Record calls.
 /// </summary>
 readonly object _gate=new();
 readonly List<Stage> _stages=new();
 readonly Stopwatch _clock=Stopwatch.StartNew();
 public string? CurrentStage{get;private set;}
 /// <summary>
 /// Returns a copy, so callers can enumerate it while stages are still being recorded.
 /// </summary>
 public IReadOnlyList<Stage> Stages{get{lock(_gate)return _stages.ToArray();}}
 /// <summary>
 /// Raised on the recording thread after the file append, outside the lock.
 /// </summary>
 public event Action<Stage>? Recorded;

 public StartupTrace(string? logPath)=>_logPath=logPath;

 public void Mark(string name,string? detail=null)=>Record(name,true,detail);

 /// <summary>Records up to six levels of the exception chain.</summary>
 public void Fail(string name,Exception error)
 {
  var chain=new List<string>();
  // At most six levels are recorded, joined with " -> ", and sanitized afterwards in Record.
  for(Exception? current=error;current!=null&&chain.Count<6;current=current.InnerException)
   chain.Add(current.GetType().Name+": "+current.Message);
  Record(name,false,string.Join(" -> ",chain));
 }

 void Record(string name,bool ok,string? detail)
 {
  // The elapsed time is measured from construction of this trace.
  var stage=new Stage(name,_clock.ElapsedMilliseconds,ok,detail==null?null:Sanitize(detail));
  lock(_gate){_stages.Add(stage);CurrentStage=name;}
  // The append runs outside the lock, so two threads can append their lines in a different order
  // from the list.
  TryAppend(stage);
  Recorded?.Invoke(stage);
 }

 void TryAppend(Stage stage)
 {
  if(_logPath==null)return;
  try
  {
   // Creates the log's folder when missing.
   var directory=Path.GetDirectoryName(_logPath);if(!string.IsNullOrEmpty(directory))Directory.CreateDirectory(directory);
   File.AppendAllText(_logPath,
    $"{DateTimeOffset.UtcNow:O} pid={Environment.ProcessId} stage={stage.Name} ok={stage.Ok} t={stage.ElapsedMs}ms"+
    (stage.Detail==null?"":" detail="+stage.Detail)+Environment.NewLine);
  }catch{/* telemetry must never obstruct startup */}
 }

 public static string Sanitize(string text)
 {
  // Runs before the long-run pattern, so the word "bearer" survives and only the value is masked.
  var clean=Bearer.Replace(text,"bearer [verwijderd]");
  // Keeps the key name and normalizes the separator: "password: abc" becomes "password=" followed
  // by the placeholder.
  clean=KeyValue.Replace(clean,m=>m.Groups[1].Value+"=[verwijderd]");
  clean=LongOpaque.Replace(clean,"[verwijderd]");
  // Line breaks become spaces so that each stage stays on one log line.
  clean=clean.Replace('\r',' ').Replace('\n',' ');
  // Truncation counts the text after replacement: at most 400 characters, plus an ellipsis when
  // cut.
  return clean.Length<=400?clean:clean[..400]+"…";
 }

 /// <summary>
 /// Serializes a snapshot of the stages together with the process id and any extra object the
 /// caller passes in.
 /// </summary>
 public string ToJson(object? extra=null)=>JsonSerializer.Serialize(new{pid=Environment.ProcessId,
  stages=Stages.Select(s=>new{s.Name,s.ElapsedMs,s.Ok,s.Detail}),extra},new JsonSerializerOptions{WriteIndented=true});
}
