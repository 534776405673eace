/*
 * Carries the outcome of one upload: a success flag, status code, message, nonce and payload
 * SHA-256.
 */
namespace PellaFen.Models;

internal sealed record UploadResult
{
    public bool Success { get; init; }

    public int StatusCode { get; init; }

    public string Message { get; init; } = string.Empty;

    public string Nonce { get; init; } = string.Empty;

    public string PayloadSha256 { get; init; } = string.Empty;
}
