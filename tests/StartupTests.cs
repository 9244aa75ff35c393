/*
 * The setup dialog, the saved config that later starts load, and the tray's menu items. The
 * dialog and the tray write hydrabackup.json beside the test assembly, so no test runs in parallel.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HydraBackup;

/// <summary>
/// Tests share hydrabackup.json beside the test assembly, so Dispose deletes it along with root,
/// and the next test starts with no saved config.
/// </summary>
public class StartupTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hb-start-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Directory.Delete(root, true);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "hydrabackup.json"));
    }

    /// <summary>
    /// Field reads a private instance field by name; if no such field exists, or its value is null,
    /// the call throws.
    /// </summary>
    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Checks the named radio buttons, fills the named boxes and clicks the start button.
    /// </summary>
    private static (BackupConfig? Result, string Status) Submit(params (string Name, string Text)[] input)
    {
        // Each Submit call uses a new form, so no choice from an earlier call carries over.
        using var form = new SetupForm();
        form.Show();
        foreach (var (name, text) in input)
        {
            // A radio button's name only selects it and its text is ignored; any other name must
            // be a TextBox.
            if (Field(form, name) is RadioButton button) button.Checked = true;
            else ((TextBox)Field(form, name)).Text = text;
        }
        // Single throws unless the form has exactly one Button among its top-level controls.
        form.Controls.OfType<Button>().Single().PerformClick();
        // Result stays null when the input is refused, and lblStatus holds the message shown.
        return (form.Result, ((Label)Field(form, "lblStatus")).Text);
    }

    [Fact]
    public void SetupRefusesBadInputAndSavesALocalConfig()
    {
        using (var first = new SetupForm())
        {
            first.Show();
            // A new form opens with the P2P panel showing and the cloud panel hidden.
            Assert.Equal((true, false), (((Panel)Field(first, "panelP2P")).Visible, ((Panel)Field(first, "panelCloud")).Visible));
        }
        var dest = Path.Combine(root, "dest");
        Assert.Equal((null, "حدد مجلد الوجهة"), Submit(("rbLocal", ""), ("txtSource", root)));
        // A trailing space on dest still counts as the same folder as the source.
        Assert.Equal((null, "المصدر والوجهة لا يمكن أن يكونا نفس المجلد"), Submit(("rbLocal", ""), ("txtSource", root), ("txtDest", root + " ")));
        Assert.Equal((null, "أدخل رمز الربط"), Submit(("rbCloud", ""), ("txtClientName", "Acme"), ("txtDestCloud", root)));
        // With no radio button named, the default P2P choice stands, and a five-letter code is
        // refused.
        Assert.Equal((null, "كود الربط يجب أن يكون 6 أحرف"), Submit(("txtPairCode", "ABCDE"), ("txtP2PFolder", root)));

        // A valid local submit both returns the config and saves it, as Load then reads it back.
        var local = Submit(("rbLocal", ""), ("txtSource", root), ("txtDest", dest)).Result;
        Assert.Equal("local", local?.Mode);
        Assert.Equal(dest, BackupConfig.Load()?.DestPath);
    }

    [Fact]
    public void SavedCloudAndReceiverConfigsLoadBack()
    {
        Submit(("rbCloud", ""), ("txtClientName", "Acme"), ("txtToken", "tok"), ("txtDestCloud", root));
        Assert.Equal("tok", BackupConfig.Load()?.AgentToken);

        // A receiver keeps its P2P folder as DestPath.
        Submit(("rbReceiver", ""), ("txtPairCode", "ABC234"), ("txtP2PFolder", root));
        var receiver = BackupConfig.Load();
        Assert.Equal(("receiver", root), (receiver?.P2PRole, receiver?.DestPath));
    }

    [Fact]
    public void TrayMenuSyncsNowAndOpensTheDestination()
    {
        File.WriteAllText(Path.Combine(root, "a.bak"), "data");
        var dest = Path.Combine(root, "dest");
        var config = new BackupConfig { Mode = "local", SourcePath = root, DestPath = dest };
        // An explorer.exe of the test's own, first on PATH, records the folder it is asked to open.
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        // The fake is a shell script made runnable with chmod, so this test needs a Unix-like
        // host; it writes its first argument to explorer.exe.out beside itself.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > \"$0.out\"\n");
        Process.Start("chmod", $"+x \"{bin}/explorer.exe\"")!.WaitForExit();
        // Putting bin first places the fake ahead of any other explorer.exe, for the rest of this
        // test process.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        using var tray = new TrayApp(config);
        var icon = (NotifyIcon)Field(tray, "trayIcon");
        var items = icon.ContextMenuStrip.Items.Cast<ToolStripItem>();
        items.Single(i => i.Text.Contains("مزامنة الآن")).PerformClick();
        // Polls up to 1000 times at 10 ms, about 10 seconds, pumping messages with DoEvents so
        // work queued to this thread can run, until the sync sets LastSync on this same config
        // object.
        for (var i = 0; i < 1000 && config.LastSync == ""; i++) { Application.DoEvents(); Thread.Sleep(10); }
        items.Single(i => i.Text.Contains("الوجهة")).PerformClick();
        // Hiding the icon keeps it from staying in the tray once the test ends.
        icon.Visible = false;

        Assert.Equal("data", File.ReadAllText(Path.Combine(dest, "a.bak")));
        Assert.NotEqual("", BackupConfig.Load()?.LastSync);
        var opened = Path.Combine(bin, "explorer.exe.out");
        // The fake runs as a separate process, so the test waits up to about 5 seconds for its
        // output file.
        for (var i = 0; i < 500 && !File.Exists(opened); i++) Thread.Sleep(10);
        Assert.Equal(dest, File.ReadAllText(opened).Trim());
    }
}
