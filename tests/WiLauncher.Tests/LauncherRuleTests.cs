using System.IO.Compression;
using WiLauncher.Core;
using Xunit;

namespace WiLauncher.Tests;

/// <summary>The path, release and archive rules that install and self-update rest on.</summary>
public class LauncherRuleTests
{
    private static bool Accepts(Action check) => Record.Exception(check) is null;

    [Theory]
    [InlineData("data/board.txt", true)]
    [InlineData("COM10.txt", true)]
    [InlineData("../evil.exe", false)]
    [InlineData("data\\..\\..\\evil.exe", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("\\evil.exe", false)]
    [InlineData("data//board.txt", false)]
    [InlineData("./board.txt", false)]
    [InlineData("board.", false)]
    [InlineData("board ", false)]
    [InlineData("C:evil.exe", false)]
    [InlineData("a*b.txt", false)]
    [InlineData("data/con.txt", false)]
    [InlineData("LPT1", false)]
    [InlineData("CONOUT$", false)]
    public void ArchivePathsMustBeSafe(string name, bool safe) =>
        Assert.Equal(safe, Accepts(() => LauncherPaths.SafeRelative(name)));

    [Theory]
    [InlineData("wigo-biznes", "1.0.0-beta_2", true)]
    [InlineData("Wigo-biznes", "1.0.0", false)]
    [InlineData("-wigo", "1.0.0", false)]
    [InlineData("wigo_biznes", "1.0.0", false)]
    [InlineData("wigo-biznes", "1..0", false)]
    [InlineData("wigo-biznes", "1.0.", false)]
    [InlineData("wigo-biznes", ".1", false)]
    [InlineData("wigo-biznes", "1.0/../x", false)]
    public void ReleaseIdsAndVersionsAreChecked(string id, string version, bool valid) =>
        Assert.Equal(valid, Accepts(() => LauncherPaths.CheckRelease(new GameRelease
        {
            Id = id, Version = version, Size = 1, Sha256 = new string('a', 64),
            DownloadUrl = "https://gra.example/wigo.zip", EntryPoint = "WigoPoly.exe"
        })));

    [Theory]
    [InlineData("https://gra.example/", true)]
    [InlineData("http://127.0.0.1:5080/", true)]
    [InlineData("http://localhost/", true)]
    [InlineData("http://[::1]:5080/", true)]
    [InlineData("http://gra.example/", false)]
    [InlineData("https://gracz:haslo@gra.example/", false)]
    [InlineData("https://gra.example/?a=1", false)]
    [InlineData("https://gra.example/#a", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    [InlineData("gra.example", false)]
    public void EndpointsMustBeHttpsOrLoopbackHttp(string endpoint, bool valid) =>
        Assert.Equal(valid, Accepts(() => LauncherPaths.CheckEndpoint(endpoint)));

    [Theory]
    [InlineData("readme.txt")]
    [InlineData("WiLauncherX/a.dll")]
    [InlineData("wilauncher/a.dll")]
    [InlineData("Other/WiLauncher/a.dll")]
    [InlineData("WiLauncher/../evil.dll")]
    public async Task UpdateEntriesOutsideWiLauncherAreRefused(string name)
    {
        var dir = Directory.CreateTempSubdirectory("wilauncher-zip-").FullName;
        try
        {
            var archive = Path.Combine(dir, "release.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                foreach (var entry in new[] { "WiLauncher/WiLauncher.exe", name })
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("x");
            var content = Directory.CreateDirectory(Path.Combine(dir, "content")).FullName;
            var release = new LauncherUpdateRelease { Version = "0.1.4", Bytes = new FileInfo(archive).Length };
            await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdateIO.ExtractAsync(archive, content, release, null, default));
            Assert.Empty(Directory.GetFileSystemEntries(content));
        }
        finally { Directory.Delete(dir, true); }
    }
}
