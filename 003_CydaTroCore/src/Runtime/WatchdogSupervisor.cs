using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Измерения наблюдателя: снимок процессов + парсинг <c>app-status.json</c>.
/// Чистый data, разделяемый side (.ps1) и state (.cs).
/// </summary>
public sealed record WatchdogObservation
{
    public required bool BoothAppProcessRunning { get; init; }
    public required bool BridgeServiceRunning { get; init; }
    public TimeSpan? BridgeHeartbeatAge { get; init; }
    public required bool HealthEndpointOk { get; init; }
    public required bool VersionSupported { get; init; }
    public bool MaintenanceLock { get; init; }
    /// <summary>
    /// A null age means freshness cannot be shown, so any parsed report is discarded.
    /// </summary>
    public TimeSpan? AppStatusAge { get; init; }
    public bool AppStartTaskValid { get; init; }
    public bool InStartupGrace { get; init; }
    public string? ExpectedAppVersion { get; init; }
}

/// <summary>
/// Собирает <see cref="WatchdogFacts"/> из наблюдения и утверждения бута.
/// Устаревшее/невалидное утверждение -> fail-open (nulls).
/// </summary>
public static class WatchdogFactsBuilder
{
    /// <summary>
    /// Both Build and Shutdown use this same lease, so both judge one report as fresh or stale
    /// alike. An age of 61 s, or any negative age, counts as stale.
    /// </summary>
    public static readonly TimeSpan AppStatusLease = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Shutdown-facts из <c>app-status.json</c> — в ТОМ ЖЕ lease, что и
    /// watchdog-таргет. Устаревший лист даёт fail-open (всё активно), как в
    /// <see cref="Build"/>: иначе спокойный после долгого игнора киоск мог бы
    /// счесть себя идлом в момент истечения и погасить breadcrumbed сессию.
    /// </summary>
    public static ShutdownState Shutdown(AppStatusReport? report, TimeSpan? age) =>
        age is { } a && a >= TimeSpan.Zero && a <= AppStatusLease
            ? Shutdown(report) : Shutdown(null);

    /// <summary>
    /// A missing or discarded report blocks shutdown by assuming both a paid session and a print
    /// job are still active. Pending uploads fall back to zero because the report is the only place
    /// they come from.
    /// </summary>
    public static ShutdownState Shutdown(AppStatusReport? report) => report is null
        ? new ShutdownState(ActivePaidSession: true, ActivePrintJob: true, PendingUploads: 0)
        : new ShutdownState(report.ActivePaidSession, report.ActivePrintJob, report.PendingUploads);

    /// <summary>
    /// A report counts only if it is at most 60 s old and not future-dated. When an expected
    /// version is set, the app_version core must also match it. For example, "1.4.2+abc" matches
    /// "1.4.2" (case-insensitive), but a report with no app_version never matches.
    /// </summary>
    public static WatchdogFacts Build(WatchdogObservation observation, AppStatusReport? report)
    {
        // Лист протух -> fail-open как нет отчёта вообще.
        var fresh = report is not null
            && observation.AppStatusAge is { } age
            && age >= TimeSpan.Zero && age <= AppStatusLease
            && (string.IsNullOrWhiteSpace(observation.ExpectedAppVersion)
                || string.Equals(VersionCore(report.AppVersion), VersionCore(observation.ExpectedAppVersion),
                    StringComparison.OrdinalIgnoreCase));
        // With no usable report, config facts read false; printer requirement, paid session and
        // print job read true, as in Shutdown; camera and printer availability stay null, meaning
        // unknown rather than absent.
        var status = fresh ? report : null;
        return new WatchdogFacts
        {
            BoothAppRunning = observation.BoothAppProcessRunning,
            BridgeServiceRunning = observation.BridgeServiceRunning,
            BridgeHeartbeatAge = observation.BridgeHeartbeatAge,
            HealthEndpointOk = observation.HealthEndpointOk,
            ConfigValid = status?.ConfigValid ?? false,
            ConfigInSync = status?.ConfigInSync ?? false,
            CameraAdapterAvailable = status?.CameraReady,
            PrinterAdapterAvailable = status?.PrinterReady,
            PrinterRequired = status?.PrintRequired ?? true,
            ActivityBusy = status?.ActivityBusy ?? false,
            OnlineEdition = status?.OnlineEdition ?? false,
            RendererBeatAge = status?.RendererBeatAgeMs is { } beat ? TimeSpan.FromMilliseconds(beat) : null,
            UploadQueueRunning = status?.UploadQueueRunning ?? false,
            ClockSkew = TimeSpan.Zero, // измерение часов в .ps1; домен его не читает
            VersionSupported = observation.VersionSupported,
            MaintenanceLock = observation.MaintenanceLock || (status?.Maintenance ?? false),
            AppStartTaskValid = observation.AppStartTaskValid,
            InStartupGrace = observation.InStartupGrace,
            AppStatusAge = observation.AppStatusAge,
            ActivePaidSession = status?.ActivePaidSession ?? true,
            ActivePrintJob = status?.ActivePrintJob ?? true,
        };
    }

    /// <summary>14.4.15: mirror <c>ConvergenceGuard::versionCore</c>: ветка до первого '+'.</summary>
    private static string? VersionCore(string? v)
    {
        if (v is null) return null;
        var plus = v.IndexOf('+', StringComparison.Ordinal);
        // A null version stays null so that string.Equals against a non-blank expected version
        // returns false. Trim keeps stray whitespace from causing a mismatch.
        return (plus >= 0 ? v[..plus] : v).Trim();
    }
}

/// <summary>
/// Контракт <c>%ProgramData%\CydaTro\state\app-status.json</c> (§17.4).
/// Пишет только CydaTro.exe (из адаптеров состояния), читает наблюдатель.
/// </summary>
public sealed record AppStatusReport
{
    [JsonPropertyName("at_utc")] public DateTimeOffset AtUtc { get; init; }
    [JsonPropertyName("app_version")] public string? AppVersion { get; init; }
    [JsonPropertyName("camera_ready")] public bool? CameraReady { get; init; }
    [JsonPropertyName("printer_ready")] public bool? PrinterReady { get; init; }
    [JsonPropertyName("config_valid")] public bool ConfigValid { get; init; }
    [JsonPropertyName("config_in_sync")] public bool ConfigInSync { get; init; }
    [JsonPropertyName("upload_queue_running")] public bool UploadQueueRunning { get; init; }
    [JsonPropertyName("active_paid_session")] public bool ActivePaidSession { get; init; }
    [JsonPropertyName("active_print_job")] public bool ActivePrintJob { get; init; }
    [JsonPropertyName("pending_uploads")] public int PendingUploads { get; init; }
    [JsonPropertyName("maintenance")] public bool Maintenance { get; init; }
    [JsonPropertyName("online_edition")] public bool OnlineEdition { get; init; }
    /// <summary>
    /// The initializer survives deserialization when the key is absent, so an older writer still
    /// implies printing is required.
    /// </summary>
    [JsonPropertyName("print_required")] public bool PrintRequired { get; init; } = true;
    [JsonPropertyName("renderer_beat_age_ms")] public long? RendererBeatAgeMs { get; init; }
    /// <summary>14.4.16: человекочитаемая причина, почему renderer SEH-exited (forensic).</summary>
    [JsonPropertyName("renderer_detail")] public string? RendererDetail { get; init; }
    /// <summary>14.4.17: состояние машины киоска (Idle/Paying/Capturing/...). Read-only для foreman.</summary>
    [JsonPropertyName("web_state")] public string? WebState { get; init; }
    /// <summary>14.4.17: сколько мс состояние держится.</summary>
    [JsonPropertyName("web_state_age_ms")] public long? WebStateAgeMs { get; init; }
    /// <summary>
    /// Очередь ПЕРЕД spot: локальные снаряды ждут снимка и не закончились (21.6-O).
    /// На idle→work этом не забыть, иначе foreman рапортует "idle, спот", а в
    /// этот же миг киоск дёргает spot с оффсетом очереди.
    /// </summary>
    [JsonPropertyName("pending_capture")] public int PendingCapture { get; init; }
    [JsonPropertyName("pending_print")] public int PendingPrint { get; init; }
    /// <summary>
    /// Чисто производное (= pending_capture+pending_print>0): устарело уже давно,
    /// но раньше пересчёт меняв PrimaryActivity, а из него локальную протечку,
    /// должен был взять на себя КАЖДЫЙ потребитель. Значит, забытый приносил
    /// ложь статуса, ложный hard-lock на рестарт киоска и спот поверх очереди.
    /// Поступает теперь из одного места.
    /// </summary>
    [JsonPropertyName("activity_busy")] public bool ActivityBusy { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, StatusJson.Options);

    /// <summary>Битый/неполный лист -> null (наблюдатель падает в fail-open).</summary>
    public static AppStatusReport? TryParse(string? json)
    {
        // Blank input is rejected up front, since the deserializer would throw on it. A literal
        // JSON "null" also ends as a null report.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<AppStatusReport>(json, StatusJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Property-name matching ignores case, and unknown JSON fields are skipped during reading. With
/// Never, ToJson writes null-valued fields explicitly instead of omitting them.
/// </summary>
internal static class StatusJson
{
    /// <summary>Неизвестные поля НЕ ломают разбор (§5.4).</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
