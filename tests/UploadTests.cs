/*
 * Tests uploads against an in-process HTTP listener that checks each request's SHA-256 and HMAC
 * headers with a shared secret. It answers 401 on a mismatch, 500 for bodies containing reject and
 * 200 otherwise, keeping only the bodies it accepts. Each test stores the secret, captures console
 * output, and starts and ends with no queue and no upload-health file.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PellaFen;
using PellaFen.Commands;
using PellaFen.Security;
using PellaFen.Transport;

namespace PellaFen.Tests;

public sealed class UploadTests : IDisposable
{
    private const string Secret = "shared-secret";
    /// <summary>
    /// The queue and state subfolders here live on disk beyond a test, so CleanQueue resets them.
    /// </summary>
    private static readonly string SelvaLinPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaLin");
    private readonly string root = Directory.CreateTempSubdirectory("pellafen-upload-").FullName;
    private readonly Webhook webhook = new(Secret);
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new();

    public UploadTests()
    {
        CleanQueue();
        ProtectedSecretStore.SaveSecret(Path.Combine(root, "secret.dat"), Secret);
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        webhook.Dispose();
        CleanQueue();
        Directory.Delete(root, true);
    }

    private static void CleanQueue()
    {
        if (Directory.Exists(Path.Combine(SelvaLinPath, "queue")))
        {
            Directory.Delete(Path.Combine(SelvaLinPath, "queue"), true);
        }

        Directory.CreateDirectory(Path.Combine(SelvaLinPath, "state"));
        File.Delete(Path.Combine(SelvaLinPath, "state", "upload-health.json"));
    }

    private string ClientConfig(string url)
    {
        var path = Path.Combine(root, "client.json");
        // Client settings hold only the webhook URL and a five-second upload timeout.
        File.WriteAllText(path, $$"""{ "n8nWebhookUrl": "{{url}}", "UploadTimeoutSeconds": 5 }""");
        return path;
    }

    private string Report(string machineName)
    {
        var path = Path.Combine(root, machineName + ".json");
        // MachineName is what the tests read from received bodies to tell reports apart.
        File.WriteAllText(path, JsonSerializer.Serialize(new ScanResult { MachineName = machineName, TotalEvents = 3 }, JsonOptions.Default));
        return path;
    }

    private int Upload(string report, string url, string secretPath = "secret.dat") =>
        UploadCommand.Execute(["--report", report, "--client-config", ClientConfig(url), "--secret-path", Path.Combine(root, secretPath)]);

    /// <summary>
    /// The upload command writes its outcome back into the report file, so this rereads it from
    /// disk.
    /// </summary>
    private static ScanRuntimeMetadata Runtime(string report) =>
        JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(report), JsonOptions.Default)!.Runtime;

    [Fact]
    public void Upload_PostsTheSignedReportAndRecordsTheSuccess()
    {
        var report = Report("first");

        Assert.Equal(0, Upload(report, webhook.Url));

        Assert.Contains("Upload succeeded (200)", output.ToString());
        Assert.Equal("first", JsonDocument.Parse(webhook.Received.Single()).RootElement.GetProperty("MachineName").GetString());
        Assert.Equal((true, true, "ok"), (Runtime(report).UploadAttempted, Runtime(report).UploadSucceeded, Runtime(report).UploadStatus));
        Assert.Equal("ok", new UploadQueue(10).LoadHealth().LastUploadStatus);
    }

    [Fact]
    public void ScanAndUpload_ScansThenUploadsTheReportItWrote()
    {
        var config = Path.Combine(root, "config.json");
        File.WriteAllText(config, """{ "RansomwareBetaEnabled": false }""");
        var report = Path.Combine(root, "r.json");

        var exitCode = ScanAndUploadCommand.Execute(["--config", config, "--client-config", ClientConfig(webhook.Url), "--secret-path", Path.Combine(root, "secret.dat"), "--output", report]);

        Assert.Equal(0, exitCode);
        Assert.Equal(Environment.MachineName, JsonDocument.Parse(webhook.Received.Single()).RootElement.GetProperty("MachineName").GetString());
        Assert.True(Runtime(report).UploadSucceeded);
    }

    [Theory]
    [InlineData("offline", 0)]
    [InlineData("wrong secret", 401)]
    public void Upload_QueuesAFailedReportAndSendsItFirstNextTime(string failure, int statusCode)
    {
        ProtectedSecretStore.SaveSecret(Path.Combine(root, "wrong.dat"), "wrong");
        var first = Report("first");
        // The offline case targets a port nothing listens on, giving status 0. The wrong-secret
        // case reaches the listener, which answers 401.
        var url = failure == "offline" ? $"http://127.0.0.1:{Webhook.FreePort()}/" : webhook.Url;

        Upload(first, url, failure == "offline" ? "secret.dat" : "wrong.dat");

        Assert.Contains($"Upload deferred ({statusCode})", output.ToString());
        Assert.Contains("Queued reports: 1", output.ToString());
        Assert.Equal(("queued", 1), (Runtime(first).UploadStatus, Runtime(first).QueuedReportCount));
        Assert.Equal("queued", new UploadQueue(10).LoadHealth().LastUploadStatus);
        Assert.Empty(webhook.Received);

        // The next upload, with the right secret, sends the queued first report before second and
        // empties the queue.
        Assert.Equal(0, Upload(Report("second"), webhook.Url));

        Assert.Equal(["first", "second"], webhook.Received.Select(body => JsonDocument.Parse(body).RootElement.GetProperty("MachineName").GetString()));
        Assert.Equal(0, new UploadQueue(10).GetQueueDepth());
    }

    [Fact]
    public void Upload_FailsWithoutAReportOrAWebhookUrl()
    {
        // A missing --report gives ArgumentException, and an empty webhook URL gives
        // InvalidOperationException.
        Assert.Throws<ArgumentException>(() => UploadCommand.Execute(["--client-config", ClientConfig(webhook.Url)]));
        Assert.Throws<InvalidOperationException>(() => Upload(Report("first"), string.Empty));
    }

    [Fact]
    public void UploadQueue_DropsTheOldestAndDrainsInOrderUntilTheFirstFailure()
    {
        var queue = new UploadQueue(3);
        // With capacity 3 the depths go 1, 2, 3, then stay at 3 as the fourth enqueue drops the
        // oldest, "dropped".
        var depths = new[] { "dropped", "one", "reject", "three" }.Select(name => queue.Enqueue($$"""{ "MachineName": "{{name}}" }""")).ToList();

        // "one" gets 200, then "reject" gets 500 and draining stops. "reject" and "three" stay
        // queued, and the 500 is returned.
        var failure = queue.Drain(new N8nUploadClient(), webhook.Url, "host", "1.0", Secret, 5);

        Assert.Equal([1, 2, 3, 3], depths);
        Assert.Equal(500, failure?.StatusCode);
        Assert.Equal("""{ "MachineName": "one" }""", webhook.Received.Single());
        Assert.Equal(2, queue.GetQueueDepth());
    }

    private sealed class Webhook : IDisposable
    {
        private readonly HttpListener listener = new();

        public Webhook(string secret)
        {
            Url = $"http://127.0.0.1:{FreePort()}/webhook/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serving runs in the background until Dispose closes the listener.
            _ = Task.Run(() => Serve(secret));
        }

        public string Url { get; }

        public List<string> Received { get; } = [];

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read and then released for the
            // caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => listener.Close();

        private async Task Serve(string secret)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var headers = context.Request.Headers;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
                // The signature is a lower-case hex HMAC-SHA256, keyed with the secret, over
                // timestamp, nonce and body hash joined by dots.
                var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{headers["X-SelvaLin-Timestamp"]}.{headers["X-SelvaLin-Nonce"]}.{hash}")));
                var signed = hash == headers["X-SelvaLin-Content-SHA256"] && signature == headers["X-SelvaLin-Signature"];
                // The signature is checked before the reject text, so a badly signed rejecting
                // body still gets 401.
                context.Response.StatusCode = !signed ? 401 : body.Contains("reject") ? 500 : 200;
                if (context.Response.StatusCode == 200)
                {
                    // Only accepted bodies are recorded, which is why the drain test sees just
                    // one.
                    Received.Add(body);
                }

                context.Response.Close();
            }
        }
    }
}
