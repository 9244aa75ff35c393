/*
 * Starts the relay stand-in (stubs/relay, built with the solution) as its own process on a free
 * loopback port, over a new temporary folder, and stops it on Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace HydraBackup;

public sealed class RelayProcess : IDisposable
{
    public const string Token = "test-token";
    public string Dir { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hb-relay-" + Guid.NewGuid().ToString("N"))).FullName;
    public string Url { get; }
    private readonly Process process;

    public RelayProcess()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        // tests/bin/<Configuration>/net48 -> stubs/relay/bin/<Configuration>/net10.0
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "relay", "bin", bin.Parent.Name, "net10.0", "Relay.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --dir \"{Dir}\" --token {Token}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        while (process.StandardOutput.ReadLine() is { } line && !line.Contains("Now listening on")) { }
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}
