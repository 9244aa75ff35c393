/*
 * Entry point that allows one running instance through a named mutex. It loads saved settings,
 * shows the setup dialog when none are valid, and runs the tray application with that config.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace HydraBackup;

/// <summary>
/// Backup client: مزامنة النسخ الاحتياطية من السيرفر
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The using keeps the mutex for the whole of Main, so a second launch sees created false
        // and exits after the message box.
        using var mutex = new System.Threading.Mutex(true, "HydraBackupSync_Mutex", out bool created);
        if (!created)
        {
            MessageBox.Show("البرنامج يعمل بالفعل في شريط المهام", "HydraOPS Backup",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();

        var config = BackupConfig.Load();

        // Show setup form on first run
        if (config == null)
        {
            var setup = new SetupForm();
            // Cancelling setup ends the program with nothing started.
            if (setup.ShowDialog() != DialogResult.OK || setup.Result == null)
                return;
            config = setup.Result;
        }

        // Run tray app
        var tray = new TrayApp(config);
        Application.Run(tray);
    }
}
