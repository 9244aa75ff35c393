/*
 * Cloud sync, sync reports and P2P pairing against the relay stand-in, called as TrayApp calls them.
 */
using Xunit;

namespace HydraBackup;

/// <summary>
/// The RelayProcess fixture is one relay shared by every test in this class, while each test
/// instance gets its own dest path, removed by Dispose.
/// </summary>
public class RelayTests : IClassFixture<RelayProcess>, IDisposable
{
    private readonly RelayProcess relay;
    private readonly string dest = Path.Combine(Path.GetTempPath(), "hb-cloud-" + Guid.NewGuid().ToString("N"));

    public RelayTests(RelayProcess relay) => this.relay = relay;

    public void Dispose()
    {
        // The check matters because a test may end before anything is written under dest, and
        // Directory.Delete throws on a missing folder.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
    }

    /// <summary>
    /// The token argument lets a test send the wrong value, which the relay answers with 401.
    /// </summary>
    private BackupConfig Config(string token) =>
        new() { Mode = "cloud", ClientId = "acme", AgentToken = token, DestPath = dest, RelayUrl = relay.Url };

    [Fact]
    public async Task CloudSyncDownloadsListedFilesThenSkipsThem()
    {
        // These 5000 bytes cycle through 0 to 255, so a shifted or cut-short download would not
        // match; with the 3-byte site.zip the run copies 5003 bytes.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        // Files written to relay.Dir are what cloud-list returns; reports.jsonl in the same folder
        // is left out of that list.
        File.WriteAllBytes(Path.Combine(relay.Dir, "db.bak"), bytes);
        File.WriteAllText(Path.Combine(relay.Dir, "site.zip"), "zip");

        var first = await CloudSync.Run(Config(RelayProcess.Token));
        Assert.True(first.Success, first.Error);
        Assert.Equal((2, 5003L), (first.FilesCopied, first.BytesCopied));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dest, "db.bak")));
        Assert.Equal("zip", File.ReadAllText(Path.Combine(dest, "site.zip")));

        // A second run into the same dest copies nothing and counts both files as skipped.
        var second = await CloudSync.Run(Config(RelayProcess.Token));
        Assert.Equal(0, second.FilesCopied);
        Assert.Equal(2, second.FilesSkipped);
    }

    [Fact]
    public async Task CloudSyncWithWrongTokenFails()
    {
        // The refused list call comes back as a result with Success false and an error message,
        // not as an exception.
        var result = await CloudSync.Run(Config("wrong"));
        Assert.False(result.Success);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public async Task SyncReportReachesRelay()
    {
        await RelayReporter.Report(Config(RelayProcess.Token), new SyncResult { Success = true, FilesCopied = 3 });

        var report = File.ReadAllText(Path.Combine(relay.Dir, "reports.jsonl"));
        Assert.Contains("\"client_id\":\"acme\"", report);
        Assert.Contains("\"success\":true", report);
        Assert.Contains("\"files_copied\":3", report);
    }

    [Fact]
    public async Task P2PSenderSendsItsFolderToTheReceiver()
    {
        var from = Directory.CreateDirectory(Path.Combine(dest, "sender")).FullName;
        var to = Path.Combine(dest, "receiver");
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(Path.Combine(from, "db.bak"), bytes);
        // site.zip holds the bitwise complement of db.bak, so two swapped files would fail the
        // byte checks.
        var other = bytes.Select(b => (byte)~b).ToArray();
        File.WriteAllBytes(Path.Combine(from, "site.zip"), other);
        File.WriteAllText(Path.Combine(from, "tiny.txt"), "under 1024 bytes");
        // Folders stand where blocked.bak and late.bak's temp file would go; each still gets an
        // answer, so the sender goes on.
        foreach (var name in new[] { "blocked.bak", "late.bak" })
            File.WriteAllBytes(Path.Combine(from, name), bytes);
        Directory.CreateDirectory(Path.Combine(to, "blocked.bak"));
        Directory.CreateDirectory(Path.Combine(to, "late.bak.tmp"));
        // A ConcurrentQueue is used because the sender logs from its own tasks while this test
        // reads the log.
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();

        // Both sides register with the same pair code, so the relay pairs them; only the sender's
        // log lines are kept.
        using var sender = new P2PSync(new BackupConfig { Mode = "p2p", P2PRole = "sender", PairCode = "ABC234", SourcePath = from, RelayUrl = relay.Url }, log.Enqueue, _ => { });
        using var receiver = new P2PSync(new BackupConfig { Mode = "p2p", P2PRole = "receiver", PairCode = "ABC234", DestPath = to, RelayUrl = relay.Url }, _ => { }, _ => { });
        // Start is not awaited; the test polls the sender's log instead.
        _ = Task.Run(() => sender.Start());
        _ = Task.Run(() => receiver.Start());
        bool Logged(string text) => log.Any(line => line.Contains(text));
        // Polls every 100 ms for up to 300 rounds, about 30 seconds, until lines naming db.bak,
        // site.zip and tiny.txt appear and one error phrase has shown up twice, once per blocked
        // file.
        for (var i = 0; i < 300 && !(Logged("أكد استلام: db.bak") && Logged("أكد استلام: site.zip") && Logged("(صغير جداً): tiny.txt")
            && log.Count(line => line.Contains("خطأ من المستقبل")) == 2); i++)
            await Task.Delay(100);

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(to, "db.bak")));
        Assert.Equal(other, File.ReadAllBytes(Path.Combine(to, "site.zip")));
        // GetFiles lists no folders, so the two blocking folders do not appear; tiny.txt never
        // arrives, and blocked.bak.tmp stays because its final name is taken.
        Assert.Equal(new[] { "blocked.bak.tmp", "db.bak", "site.zip" }, Directory.GetFiles(to).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(2, log.Count(line => line.Contains("خطأ من المستقبل")));
    }
}
