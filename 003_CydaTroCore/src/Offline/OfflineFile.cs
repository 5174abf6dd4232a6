using System.Text.Json.Serialization;

namespace CydaTro.Core.Offline;

/// <summary>One file of the offline set, checked by its size and SHA-256.</summary>
public sealed record OfflineFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
}
