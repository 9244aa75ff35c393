/*
 * Downloads each file in the relay's cloud listing into the destination folder and records the
 * outcome in a SyncResult. Run first checks the token and creates the folder if needed. It then
 * fetches the list with a bearer token and, for each entry, confines the name to DestPath with
 * ResolveInside. Files whose local size already matches are skipped and the rest are streamed from
 * their URL. A failure on one file is added to Errors and the loop goes on. A failure fetching or
 * parsing the list sets Error and leaves Success false.
 */
using System.Net.Http;
using System.Text.Json;

namespace HydraBackup;

/// <summary>
/// Cloud sync mode: downloads the backups listed by the relay into the destination folder.
/// </summary>
public static class CloudSync
{
    /// <summary>
    /// One static client serves every run; the 30-minute timeout applies to each request to the
    /// relay or to a file URL.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public static async Task<SyncResult> Run(BackupConfig config, Action<string>? log = null)
    {
        var result = new SyncResult { StartedAt = DateTime.Now };

        // Without a token the relay can't be queried, so Run returns at once with Success still
        // false.
        if (string.IsNullOrEmpty(config.AgentToken))
        {
            result.Error = "لم يتم الربط مع السيرفر — أعد الإعداد";
            log?.Invoke(result.Error);
            return result;
        }

        // Destination must exist
        if (!Directory.Exists(config.DestPath))
        {
            try { Directory.CreateDirectory(config.DestPath); }
            catch (Exception ex) { result.Error = $"فشل إنشاء مجلد الوجهة: {ex.Message}"; return result; }
        }

        try
        {
            // Get backup list from relay
            log?.Invoke("جاري جلب قائمة النسخ الاحتياطية...");

            var listReq = new HttpRequestMessage(HttpMethod.Get, config.RelayUrl + "/api/backup/cloud-list");
            listReq.Headers.Add("Authorization", $"Bearer {config.AgentToken}");
            var listResp = await http.SendAsync(listReq);
            var listBody = await listResp.Content.ReadAsStringAsync();
            // Any response body is parsed as JSON. A body with no "files" property takes the
            // no-backups branch below, and a body that isn't JSON throws to the outer catch.
            var listData = JsonSerializer.Deserialize<JsonElement>(listBody);

            if (!listData.TryGetProperty("files", out var filesArr) || filesArr.GetArrayLength() == 0)
            {
                result.Error = "لا توجد نسخ احتياطية على السحابة";
                log?.Invoke(result.Error);
                return result;
            }

            var localFiles = new HashSet<string>(
                Directory.GetFiles(config.DestPath).Select(Path.GetFileName),
                StringComparer.OrdinalIgnoreCase);

            int downloaded = 0;
            long totalBytes = 0;

            foreach (var item in filesArr.EnumerateArray())
            {
                var name = item.GetProperty("name").GetString() ?? "";
                // An entry with no size counts as 0, so an existing local copy is then skipped
                // only if it is empty.
                var size = item.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                var url = item.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";

                // Entries missing a name or URL are dropped without adding anything to Errors.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url)) continue;

                // The name comes from the server. ResolveInside returns null for names such as
                // "..\x" that would land outside DestPath.
                var localPath = ResolveInside(config.DestPath, name);
                if (localPath == null)
                {
                    result.Errors.Add($"{name}: invalid file name");
                    log?.Invoke($"  ❌ {name}");
                    continue;
                }

                // Skip if exists with same size
                if (File.Exists(localPath))
                {
                    var localSize = new FileInfo(localPath).Length;
                    // Size is the only check: a local file of 2048 bytes against a listed size of
                    // 2048 is skipped even if the contents differ.
                    if (localSize == size)
                    {
                        result.FilesSkipped++;
                        continue;
                    }
                }

                log?.Invoke($"جاري تحميل: {name} ({SyncEngine.FormatSize(size)})...");

                try
                {
                    using var stream = await http.GetStreamAsync(url);
                    // File.Create truncates any existing local copy, so a size mismatch leads to a
                    // full download over it.
                    using var fs = File.Create(localPath);
                    await stream.CopyToAsync(fs);
                    downloaded++;
                    // The byte total counts what was written to the file, buffered bytes included,
                    // not the size in the listing.
                    totalBytes += fs.Length;
                    log?.Invoke($"  ✅ {name}");
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{name}: {ex.Message}");
                    log?.Invoke($"  ❌ {name}: {ex.Message}");
                }
            }

            result.FilesCopied = downloaded;
            result.BytesCopied = totalBytes;
            // Success means the list was processed; failed downloads stay in Errors and don't
            // clear it.
            result.Success = true;
            result.CompletedAt = DateTime.Now;

            log?.Invoke(downloaded > 0 ? $"✅ تم تحميل {downloaded} ملفات ({SyncEngine.FormatSize(totalBytes)})" : "✅ لا توجد ملفات جديدة");
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            log?.Invoke($"❌ خطأ: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Returns the full path of name under baseDir, or null if it resolves anywhere else, and an
    /// empty baseDir means the current directory. The trailing separator in the prefix stops a
    /// sibling folder from matching: with base "C:\Backups", the path "C:\Backups2\a" fails while
    /// "C:\Backups\a" passes. A name that resolves to the base itself, such as ".", also fails
    /// because it lacks the separator.
    /// </summary>
    private static string? ResolveInside(string baseDir, string name)
    {
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(baseFull, name));
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }
}
