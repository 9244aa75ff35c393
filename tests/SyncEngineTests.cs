/*
 * Local sync through SyncEngine.Run, as TrayApp.RunSync calls it in local mode.
 */
using Xunit;

namespace HydraBackup;

public class SyncEngineTests : IDisposable
{
    /// <summary>
    /// root is not created here; CreateDirectory for src/sub makes it, and Dispose removes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "hb-local-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void CopiesNewFilesRecursivelyAndSkipsUpToDateOnes()
    {
        var src = Path.Combine(root, "src");
        var dest = Path.Combine(root, "dest");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "a.bak"), "first");
        File.WriteAllText(Path.Combine(src, "sub", "b.bak"), "second");

        // Both files are copied, and the nested one keeps its sub folder under dest.
        var first = SyncEngine.Run(src, dest);
        Assert.True(first.Success);
        Assert.Equal(2, first.FilesCopied);
        Assert.Equal("second", File.ReadAllText(Path.Combine(dest, "sub", "b.bak")));

        // Files already present and unchanged are counted as skipped, not copied again.
        var second = SyncEngine.Run(src, dest);
        Assert.Equal(0, second.FilesCopied);
        Assert.Equal(2, second.FilesSkipped);

        // A missing source gives Success false with an error rather than throwing.
        var missing = SyncEngine.Run(Path.Combine(root, "none"), dest);
        Assert.False(missing.Success);
        Assert.NotNull(missing.Error);
    }
}
