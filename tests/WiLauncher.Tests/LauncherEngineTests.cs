using WiLauncher.Core;
using Xunit;

namespace WiLauncher.Tests;

/// <summary>Catalog, install and offline launch through LauncherEngine against the stand-in.</summary>
[Collection("stand-in")]
public class LauncherEngineTests(StandInFixture server)
{
    private const string GameId = "wigo-biznes";

    [Fact]
    public async Task CatalogListsTheGame()
    {
        using var engine = new LauncherEngine(server.NewDir("root"));
        var game = Assert.Single((await engine.GetCatalogAsync(server.Endpoint)).Games);
        Assert.Equal((GameId, "WigoPoly", "WigoPoly.exe"), (game.Id, game.Title, game.EntryPoint));
        Assert.Equal(server.Endpoint.Authority, new Uri(game.DownloadUrl).Authority);
    }

    [Fact]
    public async Task InstallDownloadsVerifiesAndExtracts()
    {
        using var engine = new LauncherEngine(server.NewDir("root"));
        var release = (await engine.GetCatalogAsync(server.Endpoint)).Games[0];
        var installed = await engine.InstallAsync(release);
        Assert.Equal(installed, engine.GetInstalled(GameId));
        Assert.Equal((release.Version, release.Sha256), (installed.Version, installed.Sha256));
        Assert.Equal("plansza", File.ReadAllText(Path.Combine(installed.ContentDirectory, "data", "board.txt")));
        Assert.True(Directory.Exists(installed.SavesDirectory));
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task OfflineLaunchAddsSaveRootAndOfflineFlag()
    {
        using var engine = new LauncherEngine(server.NewDir("root"));
        var installed = await engine.InstallAsync((await engine.GetCatalogAsync(server.Endpoint)).Games[0]);
        File.SetUnixFileMode(installed.ExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var process = await engine.LaunchOfflineAsync(GameId, ["--lang=pl"]);
        await process.WaitForExitAsync();
        Assert.Equal(["--lang=pl", "--save-root", installed.SavesDirectory, "--launcher-offline"],
            File.ReadAllLines(Path.Combine(installed.ContentDirectory, "args.txt")));
    }

    [Theory]
    [InlineData("sha256")]
    [InlineData("size")]
    public async Task TamperedDownloadKeepsThePreviousVersion(string field)
    {
        using var engine = new LauncherEngine(server.NewDir("root"));
        var release = (await engine.GetCatalogAsync(server.Endpoint)).Games[0];
        var before = await engine.InstallAsync(release);
        var tampered = new GameRelease
        {
            Id = release.Id, Title = release.Title, Version = "2.0.0", DownloadUrl = release.DownloadUrl,
            EntryPoint = release.EntryPoint,
            Sha256 = field == "sha256" ? new string('0', 64) : release.Sha256,
            Size = field == "size" ? release.Size - 1 : release.Size
        };
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.InstallAsync(tampered));
        Assert.Equal(before, engine.GetInstalled(GameId));
        Assert.Single(Directory.GetDirectories(Path.Combine(engine.Root, "installed", GameId, "versions")));
    }
}
