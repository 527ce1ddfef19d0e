using WiLauncher.StandIn;
using Xunit;

namespace WiLauncher.Tests;

public class StandInTests
{
    [Fact]
    public async Task StartsOnLoopback()
    {
        await using var app = StandInServer.Create(["--port", "0"]);
        await app.StartAsync();
        Assert.StartsWith("http://127.0.0.1:", app.Urls.First());
    }
}
