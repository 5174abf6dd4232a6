/*
 * Declares four immutable positional records and no logic: NativeSessionToken nests a
 * NativeSessionScope, and NativeAiRegistration carries a NativeGuestPlan.
 */
using Microsoft.Data.Sqlite;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Record equality compares the two arrays and the dictionary by reference, so two reviews built
/// from separate collections with equal contents are not equal.
/// </summary>
public sealed record NativeAiReview(
    LocalDeviceConfig Config,
    int Round,
    string StyleId,
    string StripUse,
    string[] Originals,
    string[] Inputs,
    string Strip,
    Dictionary<string,string> Assets);

public sealed record NativeAiRegistration(
    int PhotoCount,
    string TemplateId,
    string TemplateName,
    string Mode,
    NativeGuestPlan Plan);

public sealed record NativeSessionScope(
    string TenantId,
    string DeviceId,
    string EnrollmentId,
    string ConfigVersion,
    string ConfigHash,
    string EventId);

public sealed record NativeSessionToken(
    string SessionId,
    string StartKey,
    NativeSessionScope Scope,
    string CreditId,
    string IntentId,
    string State,
    string StartedAt);
