/*
 * The start-up settings that Program.Main applies before its first form: visual styles on and the
 * older GDI+ text rendering off, as a Windows Forms program sets them.
 */
namespace HydraBackup;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
