/*
 * Carries an image path, a SHA-256 string and photo settings as one immutable record.
 */
namespace CydaTro.Core.Printing.Agent;

public sealed record AgentPhotoJob
{
    public required string ImagePath { get; init; }
    public required string ImageSha256 { get; init; }
    public required AgentPhotoSettings Settings { get; init; }
}
