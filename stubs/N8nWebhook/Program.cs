// Stand-in for the n8n webhook workflow that receives PellaFen's reports. It listens on 127.0.0.1 only, checks each POST's
// signature headers (as N8nUploadClient makes them) against the shared secret and the body's SHA-256, saves the body in
// the --out folder and answers 200 when they hold, 401 when they don't. With --secret-file it first writes the secret as a
// protected secret file, the way a deployment provisions it for `upload --secret-path`.
// Usage: dotnet run --project stubs/N8nWebhook -- --port <port> --secret <shared secret> --out <folder> [--secret-file <path>]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using PellaFen.Security;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

if (!options.TryGetValue("--secret", out var secret) || !options.TryGetValue("--port", out var port))
{
    Console.Error.WriteLine("Usage: N8nWebhook --port <port> --secret <shared secret> --out <folder> [--secret-file <path>]");
    return 2;
}

var outputDirectory = Directory.CreateDirectory(options.GetValueOrDefault("--out", "received")).FullName;
if (options.TryGetValue("--secret-file", out var secretFile))
{
    ProtectedSecretStore.SaveSecret(secretFile, secret);
    Console.WriteLine($"Protected secret written to {Path.GetFullPath(secretFile)}");
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"n8n webhook stand-in listening on http://127.0.0.1:{port}/, saving reports to {outputDirectory}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    using var body = new MemoryStream();
    request.InputStream.CopyTo(body);
    var payload = body.ToArray();
    var payloadSha256 = Convert.ToHexStringLower(SHA256.HashData(payload));
    var expectedSignature = Convert.ToHexStringLower(HMACSHA256.HashData(
        Encoding.UTF8.GetBytes(secret),
        Encoding.UTF8.GetBytes($"{request.Headers["X-SelvaLin-Timestamp"]}.{request.Headers["X-SelvaLin-Nonce"]}.{payloadSha256}")));
    var valid = request.HttpMethod == "POST" &&
        payloadSha256 == request.Headers["X-SelvaLin-Content-SHA256"] &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedSignature), Encoding.ASCII.GetBytes(request.Headers["X-SelvaLin-Signature"] ?? string.Empty));

    var answer = "invalid signature";
    context.Response.StatusCode = valid ? 200 : 401;
    if (valid)
    {
        var file = Path.Combine(outputDirectory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{request.Headers["X-SelvaLin-Nonce"]}.json");
        File.WriteAllBytes(file, payload);
        answer = $"accepted from {request.Headers["X-SelvaLin-Machine"]}";
    }

    Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {context.Response.StatusCode} {answer}");
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
