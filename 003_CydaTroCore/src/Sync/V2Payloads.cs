/*
 * Records for synced data: one media item with its size, hash and share code, and one session with
 * its template, style and photo counts, each tied to a fixed schema string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CydaTro.Core.Sessions;
using CydaTro.Core.Templates;

namespace CydaTro.Core.Sync;

public sealed record MediaItemPayload(
    string SessionId, MediaRole Role, int? Index, string ContentType,
    string Path, long Bytes, string Sha256, string ShareCode)
{
    public const string Schema = "media-v1";
}

public sealed record SessionPayload(
    string SessionId, string StartedAt, string? CompletedAt, int PhotoCount, int Retakes,
    string TemplateId, string TemplateName, int? TemplateVersion,
    string StyleId, string StyleName, string StyleVersion, string Kind)
{
    public const string Schema = "session-v1";

    /// <summary>
    /// Optional extras set through init, so positional construction leaves them null.
    /// </summary>
    public IReadOnlyList<CaptureTime>? CaptureTimes { get; init; }
    public string? CaptureTimeZone { get; init; }
    public NativeGuestPlan? GuestPlan { get; init; }
    public IReadOnlyDictionary<string, JsonElement>? PostAnswers { get; init; }
}
