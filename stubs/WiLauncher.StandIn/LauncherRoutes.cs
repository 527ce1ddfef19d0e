/*
 * Stand-in for the WiLauncher game server, not the real one: the game catalog and package, the
 * launcher release and package, the download-smoke failures and the self-update fixture. Both
 * packages are zipped at start-up from the folders given on the command line; every size and
 * SHA-256 is computed here. Addresses are built from the request's Host, so they match the
 * endpoint the launcher was given.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace WiLauncher.StandIn;

public static class LauncherRoutes
{
    private static readonly string[] Modes = ["current", "older", "latest", "offline", "zip-error"];

    public static void Map(WebApplication app, string[] args)
    {
        string Opt(string name, string fallback) => StandInServer.Option(args, name) ?? fallback;
        var rate = long.Parse(Opt("--rate", "393216"));
        var filler = long.Parse(Opt("--filler", "0"));
        var gameDir = StandInServer.Option(args, "--game-dir");
        var gameVersion = Opt("--game-version", "1.0.0");
        var gameEntry = Opt("--game-entry", "WigoPoly.exe");
        var gameFile = "/games/wigo-biznes-" + gameVersion + ".zip";
        var game = gameDir is null ? null : Zip(gameDir, "", filler);
        var launcherDir = StandInServer.Option(args, "--launcher-dir");
        var launcherVersion = Opt("--launcher-version", "0.1.4");
        var currentVersion = Opt("--current-version", "0.1.3");
        var launcher = launcherDir is null ? null : Zip(launcherDir, "WiLauncher/", filler);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var mode = Opt("--mode", "latest");
        if (!Modes.Contains(mode)) throw new ArgumentException("--mode must be one of: " + string.Join(", ", Modes));

        app.MapGet("/v3/launcher/catalog", (HttpRequest request) => Results.Json(new
        {
            schema = 1,
            games = game is null ? [] : new[]
            {
                new
                {
                    id = "wigo-biznes",
                    title = "WigoPoly",
                    version = gameVersion,
                    description = "Ekonomiczna gra planszowa dla 2–6 graczy (wersja z serwera zastępczego).",
                    downloadUrl = Base(request) + gameFile,
                    sha256 = game.Sha256,
                    size = game.Bytes.LongLength,
                    entryPoint = gameEntry
                }
            }
        }));
        if (game is not null) app.MapGet(gameFile, (HttpContext context) => Send(context, game.Bytes, rate));

        app.MapGet("/v3/launcher/release", (HttpRequest request) =>
        {
            if (launcher is null) return Results.NotFound();
            if (mode == "offline") return Results.StatusCode(503);
            var version = mode switch { "current" => currentVersion, "older" => "0.0.0", _ => launcherVersion };
            var file = "WiLauncher-" + version + "-Windows.zip";
            return Results.Json(new
            {
                schema = 1,
                version,
                platform = "windows-x64",
                file,
                bytes = launcher.Bytes.LongLength,
                sha256 = launcher.Sha256,
                downloadUrl = Base(request) + "/v3/launcher/releases/" + version + "/" + file,
                entryPoint = "WiLauncher/WiLauncher.exe",
                notes = "Wydanie " + version + " z serwera zastępczego."
            });
        });
        app.MapGet("/v3/launcher/releases/{version}/{file}", async (HttpContext context, string version, string file) =>
        {
            if (launcher is null || version != launcherVersion || file != "WiLauncher-" + version + "-Windows.zip")
                context.Response.StatusCode = 404;
            else if (mode is "offline" or "zip-error") context.Response.StatusCode = 503;
            else await Send(context, launcher.Bytes, rate);
        });

        app.MapGet("/failure.zip", () => Results.StatusCode(503));
        app.MapGet("/timeout.zip", async (HttpContext context) =>
        {
            // No headers for 60 s (the client gives up at 30 s), or until the client goes away.
            try { await Task.Delay(TimeSpan.FromSeconds(60), context.RequestAborted); }
            catch (OperationCanceledException) { }
            context.Abort();
        });

        app.MapGet("/__fixture/self-update", () => launcher is null ? Results.NotFound() : Results.Json(new
        {
            kind = "self-update",
            token,
            packageVersion = launcherVersion,
            currentVersion,
            bytes = launcher.Bytes.LongLength,
            sha256 = launcher.Sha256,
            pid = Environment.ProcessId
        }));
        app.MapPost("/__fixture/self-update/mode", (HttpRequest request, ModeRequest body) =>
        {
            if (request.Headers["X-Fixture-Token"] != token) return Results.StatusCode(403);
            if (!Modes.Contains(body.Mode)) return Results.BadRequest();
            mode = body.Mode!;
            return Results.NoContent();
        });
    }

    public sealed record ModeRequest(string? Mode);

    private sealed record Package(byte[] Bytes, string Sha256);

    private static string Base(HttpRequest request) => request.Scheme + "://" + request.Host;

    /// <summary>Zips every file under the folder (stored, no compression), names under the prefix.</summary>
    private static Package Zip(string folder, string prefix, long filler)
    {
        folder = Path.GetFullPath(folder);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                zip.CreateEntryFromFile(file, prefix + Path.GetRelativePath(folder, file).Replace('\\', '/'), CompressionLevel.NoCompression);
            if (filler > 0)
            {
                using var output = zip.CreateEntry(prefix + "filler.bin", CompressionLevel.NoCompression).Open();
                output.Write(RandomNumberGenerator.GetBytes(checked((int)filler)));
            }
        }
        var bytes = buffer.ToArray();
        return new Package(bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>
    /// Sends the package at about `rate` bytes per second in chunks of at most 64 KiB, so a
    /// transfer can be watched and cancelled. A client that goes away ends the transfer.
    /// </summary>
    private static async Task Send(HttpContext context, byte[] bytes, long rate)
    {
        context.Response.ContentType = "application/zip";
        context.Response.ContentLength = bytes.Length;
        var chunk = (int)Math.Clamp(rate / 10, 1, 64 * 1024);
        var clock = Stopwatch.StartNew();
        try
        {
            for (var sent = 0; sent < bytes.Length; )
            {
                var count = Math.Min(chunk, bytes.Length - sent);
                await context.Response.Body.WriteAsync(bytes.AsMemory(sent, count), context.RequestAborted);
                sent += count;
                var wait = TimeSpan.FromSeconds((double)sent / rate) - clock.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, context.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
    }
}
