/*
 * Holds the tool's settings and keeps them as indented JSON next to the executable. Save ignores
 * any write error. Load returns null when the file is missing, can't be read or parsed, or has
 * neither folder set, and Program treats null as a first run.
 */
using System.Text.Json;

namespace HydraBackup;

public class BackupConfig
{
    public string SourcePath { get; set; } = "";
    public string DestPath { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public int IntervalMinutes { get; set; } = 60;
    public string RelayUrl { get; set; } = "https://relay.example";
    public string AgentToken { get; set; } = "";
    public string PairCode { get; set; } = "";
    public string P2PRole { get; set; } = "";
    public string Mode { get; set; } = "cloud";
    public string LastSync { get; set; } = "";
    public long LastSyncBytes { get; set; }
    public int LastSyncFiles { get; set; }

    private static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "hydrabackup.json");

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigPath, json);
        }
        catch { }
    }

    public static BackupConfig? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var json = File.ReadAllText(ConfigPath);
            var cfg = JsonSerializer.Deserialize<BackupConfig>(json);
            // Cloud and P2P-receiver configs keep their folder in DestPath only, so a config counts
            // as absent, and sends the user back to the setup dialog, only with neither folder set.
            return cfg != null && (!string.IsNullOrEmpty(cfg.SourcePath) || !string.IsNullOrEmpty(cfg.DestPath)) ? cfg : null;
        }
        catch { return null; }
    }
}
