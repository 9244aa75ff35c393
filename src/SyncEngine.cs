/*
 * Copies one folder tree into another, file by file, recursively. Run checks that the source
 * exists and creates the destination if needed, then hands off to SyncDirectory. SyncDirectory
 * walks each directory, rebuilds its relative path under the destination, and fills one shared
 * SyncResult with counters and per-item errors. Messages go through the optional log callback.
 */
namespace HydraBackup;

/// <summary>
/// Mirror-sync engine — copies newer files from source to dest.
/// No deletion of dest files (safe). Reports progress via callback.
/// </summary>
public static class SyncEngine
{
    public static SyncResult Run(string sourcePath, string destPath, Action<string>? log = null)
    {
        // CompletedAt is set only on the success path, so a failed run keeps it null.
        var result = new SyncResult { StartedAt = DateTime.Now };

        // A missing source ends the run at once with Error set and Success left false.
        if (!Directory.Exists(sourcePath))
        {
            result.Error = "مجلد المصدر غير موجود: " + sourcePath;
            log?.Invoke(result.Error);
            return result;
        }

        if (!Directory.Exists(destPath))
        {
            try { Directory.CreateDirectory(destPath); }
            catch (Exception ex) { result.Error = "فشل إنشاء مجلد الوجهة: " + ex.Message; log?.Invoke(result.Error); return result; }
        }

        try
        {
            // Success is set even when single files failed, because those failures go into Errors,
            // not Error. Only an exception that escapes SyncDirectory, such as an unreadable root,
            // marks the whole run as failed.
            SyncDirectory(sourcePath, destPath, sourcePath, result, log);
            result.Success = true;
            result.CompletedAt = DateTime.Now;
            log?.Invoke($"✅ اكتملت المزامنة — {result.FilesCopied} ملفات ({FormatSize(result.BytesCopied)}) | {result.FilesSkipped} متخطاة | {result.DirectoriesCreated} مجلدات");
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
                log?.Invoke("❌ خطأ: " + ex.Message);
        }

        return result;
    }

    private static void SyncDirectory(string sourceDir, string destBase, string sourceRoot, SyncResult result, Action<string>? log)
    {
        // Relative path from source root
        var relative = sourceDir == sourceRoot ? "" : Path.GetRelativePath(sourceRoot, sourceDir);
        var destDir = string.IsNullOrEmpty(relative) ? destBase : Path.Combine(destBase, relative);

        // Create dest directory
        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
            result.DirectoriesCreated++;
        }

        // Sync files
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            try
            {
                var fileName = Path.GetFileName(file);
                var destFile = Path.Combine(destDir, fileName);
                var sourceInfo = new FileInfo(file);

                // Check if file needs copying
                if (File.Exists(destFile))
                {
                    var destInfo = new FileInfo(destFile);
                    // Skip if same size and destination is newer or equal
                    if (destInfo.Length == sourceInfo.Length && destInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc)
                    {
                        result.FilesSkipped++;
                        continue;
                    }
                }

                // Overwrite is needed because an existing but stale copy reaches this line.
                // Destination files with no source counterpart are never touched.
                File.Copy(file, destFile, overwrite: true);
                result.FilesCopied++;
                result.BytesCopied += sourceInfo.Length;

                // Only files over 1,000,000 bytes are logged. A 1,000,001-byte file still passes
                // this check and prints as "976.6 KB", since FormatSize uses 1024-based units.
                if (sourceInfo.Length > 1_000_000) // log large files only
                    log?.Invoke($"  → {Path.Combine(relative, fileName)} ({FormatSize(sourceInfo.Length)})");
            }
            catch (Exception ex)
            {
                // A failing file is recorded and the loop moves on, so one locked file does not
                // stop the rest.
                result.Errors.Add($"{file}: {ex.Message}");
            }
        }

        // Recurse into subdirectories
        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            // A failing subtree is recorded and skipped while its siblings still sync.
            try { SyncDirectory(subDir, destBase, sourceRoot, result, log); }
            catch (Exception ex) { result.Errors.Add($"{subDir}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Uses binary units and one decimal place: 1,572,864 bytes becomes "1.5 MB", and 500 bytes
    /// stays "500 B".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}

/// <summary>
/// Error holds a single run-ending failure, and Errors lists per-file or per-folder failures that
/// did not stop the run.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    public int FilesCopied { get; set; }
    public int FilesSkipped { get; set; }
    public int DirectoriesCreated { get; set; }
    public long BytesCopied { get; set; }
    public string? Error { get; set; }
    public List<string> Errors { get; set; } = new();
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
