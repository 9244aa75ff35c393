/*
 * Stand-in for the relay server, which can't be had here. It does the relay's work on what it is
 * given: it lists the files of its --dir folder to a client holding its --token, serves their
 * bytes, and records each sync report in reports.jsonl in that folder.
 * Start: dotnet run --project stubs/relay -- --urls http://127.0.0.1:PORT --dir FOLDER --token TOKEN
 */
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var dir = Path.GetFullPath(app.Configuration["dir"] ?? ".");
var token = app.Configuration["token"] ?? "";
var reports = Path.Combine(dir, "reports.jsonl");
var refused = Results.Json(new { error = "invalid token" }, statusCode: 401);

app.MapGet("/api/backup/cloud-list", (HttpRequest req) =>
{
    if (req.Headers.Authorization != $"Bearer {token}") return refused;
    var files = Directory.GetFiles(dir).Where(f => f != reports).Select(f => new FileInfo(f)).Select(f => new
    {
        name = f.Name,
        size = f.Length,
        url = $"{req.Scheme}://{req.Host}/files/{Uri.EscapeDataString(f.Name)}",
    });
    return Results.Json(new { files });
});

app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(dir, Path.GetFileName(name));
    return File.Exists(path) && path != reports ? Results.File(path) : Results.NotFound();
});

app.MapPost("/api/backup-sync-report", async (HttpRequest req) =>
{
    if (req.Headers["X-Agent-Token"] != token) return refused;
    var report = JsonSerializer.Serialize(await JsonSerializer.DeserializeAsync<JsonElement>(req.Body));
    Console.WriteLine("sync report: " + report);
    await File.AppendAllTextAsync(reports, report + "\n");
    return Results.Ok();
});

app.Run();
