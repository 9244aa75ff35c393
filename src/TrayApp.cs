/*
 * Runs the app as a tray icon with no main window, working from a BackupConfig it was given. In
 * P2P mode it starts P2PSync on a background task and shows that object's status in the icon
 * tooltip. Otherwise a WinForms timer and a one-shot 10-second start timer both call RunSync.
 * RunSync does a cloud or local sync, updates the tooltip, saves last-sync figures on success and
 * reports the result through RelayReporter.
 */
using System.Diagnostics;

namespace HydraBackup;

public class TrayApp : ApplicationContext
{
    private readonly NotifyIcon trayIcon;
    private readonly BackupConfig config;
    private readonly System.Windows.Forms.Timer syncTimer;

    /// <summary>
    /// The timer, the start timer and the "sync now" item all run on the UI thread, so this flag
    /// makes any overlapping RunSync call return at once.
    /// </summary>
    private bool isSyncing;
    private P2PSync? _p2pSync;

    public TrayApp(BackupConfig cfg)
    {
        config = cfg;

        var menu = new ContextMenuStrip();
        // Menu labels are built once here, so the last-sync item shows only the value present at
        // startup.
        menu.Items.Add("📁 المصدر: " + Shorten(config.SourcePath), null, (_, _) => OpenFolder(config.SourcePath));
        menu.Items.Add("💾 الوجهة: " + Shorten(config.DestPath), null, (_, _) => OpenFolder(config.DestPath));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("🔄 مزامنة الآن", null, async (_, _) => await RunSync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add($"⏱️ كل {config.IntervalMinutes} دقيقة", null).Enabled = false;
        if (!string.IsNullOrEmpty(config.LastSync))
            menu.Items.Add($"📅 آخر مزامنة: {config.LastSync}", null).Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("❌ إغلاق", null, (_, _) => { trayIcon.Visible = false; Application.Exit(); });

        trayIcon = new NotifyIcon
        {
            Text = "HydraOPS Backup Sync",
            Icon = SystemIcons.Shield,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // For a P2P sender the folder of interest is the source, so double-clicking opens it.
        // Every other setup opens the destination.
        trayIcon.DoubleClick += (_, _) => OpenFolder(config.Mode == "p2p" && config.P2PRole == "sender" ? config.SourcePath : config.DestPath);

        syncTimer = new System.Windows.Forms.Timer();

        // Start P2P sync if in P2P mode
        if (config.Mode == "p2p")
        {
            // The first callback discards messages, and the second mirrors status text into the
            // tooltip.
            _p2pSync = new P2PSync(config, _ => {}, status => 
            {
                // The tooltip text is cut to its first 63 characters, and any exception from
                // setting it is swallowed.
                try { trayIcon.Text = ("HydraBackup — " + status).Substring(0, Math.Min(63, ("HydraBackup — " + status).Length)); }
                catch {}
            });
            // Start runs on a thread-pool task so the UI thread is not blocked.
            Task.Run(() => _p2pSync.Start());
        }
        else
        {
            // Minutes become milliseconds: 60 gives 3,600,000, and the setup maximum of 1440 gives
            // 86,400,000, which fits in an int.
            syncTimer.Interval = config.IntervalMinutes * 60 * 1000;
            syncTimer.Tick += async (_, _) => await RunSync();
            syncTimer.Start();

            // Gives a first sync 10 seconds after launch instead of waiting a full interval. The
            // timer stops itself on its first tick.
            var startTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            startTimer.Tick += async (_, _) => { startTimer.Stop(); await RunSync(); };
            startTimer.Start();
        }
    }

    private async Task RunSync()
    {
        if (isSyncing) return;
        isSyncing = true;
        trayIcon.Text = "HydraOPS Backup — جاري المزامنة...";

        try
        {
            SyncResult result;

            if (config.Mode == "cloud")
            {
                // Cloud mode — download from the relay
                result = await CloudSync.Run(config, msg => {});
            }
            else
            {
                // Local mode — sync folder
                result = await Task.Run(() =>
                    SyncEngine.Run(config.SourcePath, config.DestPath, msg => { /* status updates */ })
                );
            }

            // The last-sync figures are saved only on success, so a failed run leaves the previous
            // ones in place.
            if (result.Success)
            {
                trayIcon.Text = $"HydraOPS Backup — {result.FilesCopied} ملفات ({SyncEngine.FormatSize(result.BytesCopied)})";
                if (result.FilesCopied > 0)
                    trayIcon.ShowBalloonTip(3000, "HydraOPS Backup", $"تمت المزامنة — {result.FilesCopied} ملفات جديدة", ToolTipIcon.Info);

                config.LastSync = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                config.LastSyncBytes = result.BytesCopied;
                config.LastSyncFiles = result.FilesCopied;
                config.Save();
            }
            else
            {
                // Shows at most the first 50 characters of the error. A null Error leaves only the
                // prefix.
                trayIcon.Text = "HydraOPS Backup — خطأ: " + result.Error?[..Math.Min(50, result.Error?.Length ?? 0)];
                trayIcon.ShowBalloonTip(5000, "HydraOPS Backup", "فشلت المزامنة: " + result.Error, ToolTipIcon.Error);
            }

            // Always report to ops relay
            await RelayReporter.Report(config, result);
        }
        catch (Exception ex)
        {
            trayIcon.Text = "HydraOPS Backup — خطأ";
            trayIcon.ShowBalloonTip(5000, "HydraOPS Backup", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            isSyncing = false;
        }
    }

    /// <summary>
    /// Paths over 35 characters keep their first 15 and last 18 characters around "...", so a
    /// 60-character path shows as 36 characters.
    /// </summary>
    private static string Shorten(string path)
    {
        if (path.Length <= 35) return path;
        return path[..15] + "..." + path[^18..];
    }

    private static void OpenFolder(string path)
    {
        // Opens the folder in Explorer and ignores any failure to start it.
        try { Process.Start("explorer.exe", path); }
        catch { }
    }
}
