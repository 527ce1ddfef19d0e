using Microsoft.AspNetCore.Builder;
using WiLauncher.StandIn;
using Xunit;

namespace WiLauncher.Tests;

/// <summary>
/// One in-process stand-in on a free loopback port, serving a small test game (its WigoPoly.exe is
/// a shell script that records its arguments) and launcher 0.1.4, at a high rate.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? app;

    public string Root { get; } = Directory.CreateTempSubdirectory("wilauncher-tests-").FullName;
    public Uri Endpoint { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var game = NewDir("game");
        // The script writes each argument on its own line to args.txt beside itself, so tests can
        // read back the command line.
        File.WriteAllText(Path.Combine(game, "WigoPoly.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        Directory.CreateDirectory(Path.Combine(game, "data"));
        File.WriteAllText(Path.Combine(game, "data", "board.txt"), "plansza");
        var launcher = NewDir("launcher");
        File.WriteAllText(Path.Combine(launcher, "WiLauncher.exe"), "launcher 0.1.4");
        File.WriteAllText(Path.Combine(launcher, "WiLauncher.dll"), "library 0.1.4");
        app = StandInServer.Create(["--port", "0", "--game-dir", game, "--launcher-dir", launcher,
            "--launcher-version", "0.1.4", "--rate", "1000000000"]);
        await app.StartAsync();
        // The trailing slash makes relative URIs resolve beneath the server root instead of
        // replacing its last segment.
        Endpoint = new Uri(app.Urls.First() + "/");
    }

    /// <summary>
    /// A short GUID suffix keeps repeated names distinct, e.g. "game-1a2b3c4d".
    /// </summary>
    public string NewDir(string name) =>
        Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
