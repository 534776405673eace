/*
 * Runs the upload subcommand: it parses flags, loads the client configuration and a protected
 * shared secret, and sends a JSON scan report to the configured webhook. Queued reports from
 * earlier runs are drained first. If the drain returns a result, or the live upload fails, the
 * current report is queued instead, and the health state is saved either way. The report file is
 * rewritten before any network call, marked as attempting, and again afterwards with the final
 * outcome. Success and deferral both return 0, while bad arguments or a missing configuration
 * value or secret file surface as exceptions.
 */
using PellaFen.Configuration;
using PellaFen.Models;
using PellaFen.Security;
using PellaFen.Transport;
using System.Text.Json;

namespace PellaFen.Commands;

internal static class UploadCommand
{
    public static int Execute(string[] args)
    {
        string? reportPath = null;
        string? clientConfigPath = null;
        string? secretPath = null;

        // Each recognised flag takes the next argument through ReadValue, which moves index past
        // it. A repeated flag overwrites its earlier value.
        for (int index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--report":
                    reportPath = ReadValue(args, ref index, "--report");
                    break;
                case "--client-config":
                    clientConfigPath = ReadValue(args, ref index, "--client-config");
                    break;
                case "--secret-path":
                    secretPath = ReadValue(args, ref index, "--secret-path");
                    break;
                // Help exits with 0 at once, so any arguments after it are never examined.
                case "--help":
                case "-h":
                    Console.WriteLine("Usage: PellaFen upload --report <path> [--client-config <path>] [--secret-path <path>]");
                    return 0;
                default:
                    // An unknown argument aborts the command before anything is read, written or
                    // sent.
                    throw new ArgumentException($"Unknown argument: {args[index]}");
            }
        }

        if (string.IsNullOrWhiteSpace(reportPath))
        {
            throw new ArgumentException("Missing required argument: --report");
        }

        string defaultClientConfig = Path.Combine("C:\\ProgramData", "SelvaLin", "config", "selvalin-client.json");
        string defaultSecretPath = Path.Combine("C:\\ProgramData", "SelvaLin", "secrets", "selvalin-upload-secret.dat");
        // Relative override paths resolve against the current working directory. The defaults are
        // absolute paths under C:\ProgramData.
        string resolvedClientConfigPath = Path.GetFullPath(clientConfigPath ?? defaultClientConfig);
        string resolvedSecretPath = Path.GetFullPath(secretPath ?? defaultSecretPath);

        ClientConfiguration configuration = ClientConfiguration.Load(resolvedClientConfigPath);
        if (string.IsNullOrWhiteSpace(configuration.N8nWebhookUrl))
        {
            throw new InvalidOperationException("Client configuration does not define n8nWebhookUrl.");
        }

        // This check runs before the report is rewritten, so a missing secret leaves the report
        // file untouched.
        if (!File.Exists(resolvedSecretPath))
        {
            throw new FileNotFoundException($"Protected upload secret file not found: {resolvedSecretPath}");
        }

        string fullReportPath = Path.GetFullPath(reportPath);
        string jsonPayload = File.ReadAllText(fullReportPath);
        string sharedSecret = ProtectedSecretStore.LoadSecret(resolvedSecretPath);

        N8nUploadClient client = new N8nUploadClient();
        UploadQueue queue = new UploadQueue(configuration.UploadQueueMaxReports);
        UploadHealth previousHealth = queue.LoadHealth();
        // The attempt time is taken once, before any network call. The success timestamp is taken
        // later, after the upload finishes.
        DateTimeOffset attemptTimeUtc = DateTimeOffset.UtcNow;

        // A JSON null literal deserializes to null. In that case the text is sent exactly as read
        // and the report file is never rewritten.
        ScanResult? parsedReport = JsonSerializer.Deserialize<ScanResult>(jsonPayload, JsonOptions.Default);
        if (parsedReport is not null)
        {
            // The report is stamped with the previous run's queue depth and last success time. The
            // re-serialized text then replaces the payload, so what is sent matches what is
            // written to disk.
            parsedReport = parsedReport with
            {
                Runtime = parsedReport.Runtime with
                {
                    UploadAttempted = true,
                    UploadStatus = "attempting",
                    QueuedReportCount = previousHealth.QueuedReportCount,
                    LastSuccessfulUploadUtc = previousHealth.LastSuccessfulUploadUtc
                }
            };

            jsonPayload = JsonSerializer.Serialize(parsedReport, JsonOptions.Default);
            File.WriteAllText(fullReportPath, jsonPayload);
        }

        // Queued reports go out before the current one. The code treats any non-null result as a
        // failure, so the current report skips its own upload and goes straight to the queue
        // below.
        UploadResult? drainResult = queue.Drain(
            client,
            configuration.N8nWebhookUrl,
            Environment.MachineName,
            BuildMetadata.Version,
            sharedSecret,
            configuration.UploadTimeoutSeconds);

        if (drainResult is null)
        {
            UploadResult currentResult = client.UploadJson(
                configuration.N8nWebhookUrl,
                Environment.MachineName,
                BuildMetadata.Version,
                jsonPayload,
                sharedSecret,
                configuration.UploadTimeoutSeconds);

            // The queue depth is read after the drain, so it counts only the reports the drain
            // left behind.
            if (currentResult.Success)
            {
                UploadHealth successHealth = new UploadHealth
                {
                    LastUploadAttemptUtc = attemptTimeUtc,
                    LastSuccessfulUploadUtc = DateTimeOffset.UtcNow,
                    LastUploadStatus = "ok",
                    LastUploadError = string.Empty,
                    QueuedReportCount = queue.GetQueueDepth()
                };

                queue.SaveHealth(successHealth);
                WriteReportRuntime(fullReportPath, parsedReport, successHealth, attempted: true);

                Console.WriteLine($"Upload succeeded ({currentResult.StatusCode})");
                Console.WriteLine($"Nonce: {currentResult.Nonce}");
                Console.WriteLine($"Payload SHA256: {currentResult.PayloadSha256}");
                return 0;
            }

            // A live failure joins the drain-failure path, so both are queued and recorded the
            // same way.
            drainResult = currentResult;
        }

        UploadResult failureResult = drainResult ?? throw new InvalidOperationException("Upload failed without a result.");
        // Enqueue returns the new depth, which feeds both the health record and the console
        // output. The last success time is carried over because nothing succeeded in this run.
        int queueDepth = queue.Enqueue(jsonPayload);
        UploadHealth queuedHealth = new UploadHealth
        {
            LastUploadAttemptUtc = attemptTimeUtc,
            LastSuccessfulUploadUtc = previousHealth.LastSuccessfulUploadUtc,
            LastUploadStatus = "queued",
            LastUploadError = failureResult.Message,
            QueuedReportCount = queueDepth
        };

        queue.SaveHealth(queuedHealth);
        WriteReportRuntime(fullReportPath, parsedReport, queuedHealth, attempted: true);

        Console.WriteLine($"Upload deferred ({failureResult.StatusCode}): {failureResult.Message}");
        Console.WriteLine($"Queued reports: {queueDepth}");
        Console.WriteLine("The report will be retried automatically on the next scheduled run.");
        // A deferred upload still exits with 0. The retry relies on a later run draining the
        // queue.
        return 0;
    }

    /// <summary>
    /// Overwrites the runtime fields set earlier, such as the "attempting" status, with the final
    /// health. UploadSucceeded is true only when the status is exactly "ok", so a queued outcome
    /// writes false. Nothing is written when the report could not be deserialized.
    /// </summary>
    private static void WriteReportRuntime(string reportPath, ScanResult? report, UploadHealth health, bool attempted)
    {
        if (report is null)
        {
            return;
        }

        ScanResult updated = report with
        {
            Runtime = report.Runtime with
            {
                UploadAttempted = attempted,
                UploadSucceeded = string.Equals(health.LastUploadStatus, "ok", StringComparison.Ordinal),
                UploadStatus = health.LastUploadStatus,
                QueuedReportCount = health.QueuedReportCount,
                LastSuccessfulUploadUtc = health.LastSuccessfulUploadUtc,
                LastUploadError = health.LastUploadError
            }
        };

        string json = JsonSerializer.Serialize(updated, JsonOptions.Default);
        File.WriteAllText(reportPath, json);
    }

    /// <summary>
    /// For args ["--report"] at index 0, 0 + 1 &gt;= 1 throws. For ["--report", "a.json"] the index
    /// advances to 1 and "a.json" is returned.
    /// </summary>
    private static string ReadValue(string[] args, ref int index, string argName)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {argName}");
        }

        index++;
        return args[index];
    }
}
