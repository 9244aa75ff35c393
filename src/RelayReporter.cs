/*
 * Posts a JSON summary of one sync result to the relay's report endpoint, with the agent token in
 * a header. A missing URL or token skips the report, and network errors are swallowed, so
 * reporting never affects a sync.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace HydraBackup;

public static class RelayReporter
{
    /// <summary>
    /// Each report waits at most 15 seconds.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static async Task Report(BackupConfig config, SyncResult result)
    {
        if (string.IsNullOrEmpty(config.RelayUrl) || string.IsNullOrEmpty(config.AgentToken)) return;

        try
        {
            // The timestamp is UTC in round-trip "o" format, while SyncResult's times come from
            // DateTime.Now.
            var payload = JsonSerializer.Serialize(new
            {
                client_id = config.ClientId,
                type = "backup_sync",
                success = result.Success,
                files_copied = result.FilesCopied,
                files_skipped = result.FilesSkipped,
                bytes_copied = result.BytesCopied,
                error = result.Error ?? "",
                source = config.SourcePath,
                dest = config.DestPath,
                timestamp = DateTime.UtcNow.ToString("o"),
            });

            var req = new HttpRequestMessage(HttpMethod.Post, config.RelayUrl + "/api/backup-sync-report");
            req.Headers.Add("X-Agent-Token", config.AgentToken);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The response status isn't read, so a rejected report looks the same as an accepted
            // one.
            await http.SendAsync(req);
        }
        catch { }
    }
}
