/*
 * Records the last upload attempt, success, status, error and queue depth, and UploadQueue saves
 * and loads it as JSON.
 */
namespace PellaFen.Transport;

internal sealed record UploadHealth
{
    public DateTimeOffset? LastUploadAttemptUtc { get; init; }
    public DateTimeOffset? LastSuccessfulUploadUtc { get; init; }
    public string LastUploadStatus { get; init; } = string.Empty;
    public string LastUploadError { get; init; } = string.Empty;
    public int QueuedReportCount { get; init; }
}
