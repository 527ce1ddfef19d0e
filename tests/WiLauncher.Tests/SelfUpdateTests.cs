using WiLauncher.Core;
using Xunit;

namespace WiLauncher.Tests;

/// <summary>Check, download and stage through SelfUpdateClient against the stand-in, then apply.</summary>
[Collection("stand-in")]
public class SelfUpdateTests(StandInFixture server)
{
    [Theory]
    [InlineData("0.1.3", "0.1.4")]
    [InlineData("0.1.4", null)]
    [InlineData("0.2.0", null)]
    public async Task CheckOffersOnlyANewerRelease(string running, string? offered)
    {
        using var client = new SelfUpdateClient(true);
        Assert.Equal(offered, (await client.CheckAsync(server.Endpoint, running))?.Version);
    }

    [Fact]
    public async Task DownloadStagesTheRelease()
    {
        var staged = await Stage();
        Assert.True(File.Exists(Path.Combine(staged.StageDirectory, "stage.json")));
        Assert.Equal("launcher 0.1.4", File.ReadAllText(staged.WorkerExecutable));
    }

    [Theory]
    [InlineData("sha256")]
    [InlineData("bytes")]
    public async Task TamperedPackageIsNotStaged(string field)
    {
        using var client = new SelfUpdateClient(true);
        var release = (await client.CheckAsync(server.Endpoint, "0.1.3"))!;
        var updates = server.NewDir("updates");
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAndStageAsync(
            field == "sha256" ? release with { Sha256 = new string('0', 64) } : release with { Bytes = release.Bytes - 1 }, updates));
        Assert.Empty(Directory.GetFileSystemEntries(updates));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ApplyReplacesTheLauncherOrRollsBack(bool fail)
    {
        var staged = await Stage();
        var target = server.NewDir("target");
        File.WriteAllText(Path.Combine(target, "WiLauncher.exe"), "launcher 0.1.3");
        File.WriteAllText(Path.Combine(target, "WiLauncher.dll"), "library 0.1.3");
        // WiLauncher.exe goes last, so failing before the second file leaves the DLL to roll back.
        var result = await LauncherUpdateWorker.ApplyForTestsAsync(staged, target, server.NewDir("state"),
            replaced => { if (fail && replaced == 1) throw new IOException("Plik zajęty."); });
        Assert.Equal((!fail, fail), (result.Succeeded, result.RolledBack));
        var version = fail ? "0.1.3" : "0.1.4";
        Assert.Equal("launcher " + version, File.ReadAllText(Path.Combine(target, "WiLauncher.exe")));
        Assert.Equal("library " + version, File.ReadAllText(Path.Combine(target, "WiLauncher.dll")));
    }

    private async Task<StagedLauncherUpdate> Stage()
    {
        using var client = new SelfUpdateClient(true);
        var release = (await client.CheckAsync(server.Endpoint, "0.1.3"))!;
        return await client.DownloadAndStageAsync(release, server.NewDir("updates"));
    }
}
