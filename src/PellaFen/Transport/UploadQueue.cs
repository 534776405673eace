/*
 * Holds unsent reports as JSON files under the common application data folder and sends them
 * again, oldest first. Each file name starts with a UTC timestamp, so an ordinal sort gives the
 * order the files arrived in. Enqueue deletes the oldest files beyond the cap. Drain uploads the
 * files in order, deletes each one only after it succeeds and stops at the first failure.
 */
using System.Text.Json;
using PellaFen.Models;

namespace PellaFen.Transport;

internal sealed class UploadQueue
{
    private static readonly string RootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaLin");
    private static readonly string QueuePath = Path.Combine(RootPath, "queue");
    private static readonly string HealthPath = Path.Combine(RootPath, "state", "upload-health.json");
    private readonly int maxReports;

    public UploadQueue(int maxReports)
    {
        this.maxReports = maxReports;
    }

    public UploadHealth LoadHealth()
    {
        return File.Exists(HealthPath)
            ? JsonSerializer.Deserialize<UploadHealth>(File.ReadAllText(HealthPath), JsonOptions.Default) ?? new UploadHealth()
            : new UploadHealth();
    }

    public void SaveHealth(UploadHealth health)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HealthPath)!);
        File.WriteAllText(HealthPath, JsonSerializer.Serialize(health, JsonOptions.Default));
    }

    public int GetQueueDepth()
    {
        return GetQueuedFiles().Count;
    }

    public int Enqueue(string json)
    {
        Directory.CreateDirectory(QueuePath);
        // The timestamp has seven digits of fractional seconds and is followed by a GUID, so names
        // stay unique and still sort by time.
        File.WriteAllText(Path.Combine(QueuePath, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}.json"), json);

        var queued = GetQueuedFiles();
        // With a cap of 10 and 12 files, dropped is 2, the two oldest files are deleted and the
        // method returns 10.
        var dropped = Math.Max(0, queued.Count - maxReports);
        foreach (var path in queued.Take(dropped))
        {
            File.Delete(path);
        }

        return queued.Count - dropped;
    }

    public UploadResult? Drain(N8nUploadClient client, string webhookUrl, string machineName, string clientVersion, string sharedSecret, int timeoutSeconds)
    {
        foreach (var path in GetQueuedFiles())
        {
            var result = client.UploadJson(webhookUrl, machineName, clientVersion, File.ReadAllText(path), sharedSecret, timeoutSeconds);
            if (!result.Success)
            {
                // Returning here leaves the failed file and every later file in the queue, in
                // their order.
                return result;
            }

            File.Delete(path);
        }

        return null;
    }

    private static List<string> GetQueuedFiles()
    {
        return Directory.Exists(QueuePath)
            ? Directory.GetFiles(QueuePath, "*.json").Order(StringComparer.Ordinal).ToList()
            : [];
    }
}
