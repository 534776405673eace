/*
 * Posts one JSON report to a webhook with headers that let the receiver check where it came from
 * and whether it was changed. The signature is an HMAC-SHA256 keyed with the shared secret. It
 * covers "timestamp.nonce.sha256", where the hash is taken over the UTF-8 payload. All three parts
 * travel as headers beside the body. Request failures and timeouts come back as an UploadResult
 * with status 0 instead of as exceptions.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PellaFen.Models;

namespace PellaFen.Transport;

internal sealed class N8nUploadClient
{
    public UploadResult UploadJson(string webhookUrl, string machineName, string clientVersion, string jsonPayload, string sharedSecret, int timeoutSeconds)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // The 16 random bytes become 32 hex characters, so two signatures differ even for the same
        // payload sent in the same second.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var payloadSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(jsonPayload)));
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(sharedSecret),
            Encoding.UTF8.GetBytes($"{timestamp}.{nonce}.{payloadSha256}")));

        try
        {
            // Once the timeout passes, the client throws TaskCanceledException, and the catch
            // below turns it into a result.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            using var request = new HttpRequestMessage(HttpMethod.Post, webhookUrl)
            {
                Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-SelvaLin-Machine", machineName);
            request.Headers.Add("X-SelvaLin-Client-Version", clientVersion);
            request.Headers.Add("X-SelvaLin-Timestamp", timestamp);
            request.Headers.Add("X-SelvaLin-Nonce", nonce);
            request.Headers.Add("X-SelvaLin-Content-SHA256", payloadSha256);
            request.Headers.Add("X-SelvaLin-Signature", signature);

            using var response = http.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Message is the trimmed response body, or the reason phrase when the body is blank.
            return new UploadResult
            {
                Success = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Message = string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase ?? string.Empty : body.Trim(),
                Nonce = nonce,
                PayloadSha256 = payloadSha256
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new UploadResult
            {
                StatusCode = 0,
                Message = exception.Message,
                Nonce = nonce,
                PayloadSha256 = payloadSha256
            };
        }
    }
}
