using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Builder;
using PribeTec.Core;
using WiLauncher.StandIn;
using Xunit;

namespace WiLauncher.Tests;

/// <summary>The stand-in on a free loopback port, shared by the account tests.</summary>
public sealed class AccountServer : IAsyncLifetime
{
    private WebApplication? app;
    public string Endpoint { get; private set; } = "";
    public string Root { get; } = Directory.CreateTempSubdirectory("wilauncher-accounts-").FullName;

    public async Task InitializeAsync()
    {
        app = StandInServer.Create(["--port", "0"]);
        await app.StartAsync();
        Endpoint = app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Passes requests to the stand-in; a test can swap the bearer token, lose the next reply after
/// the server has handled it, or answer in the server's place.
/// </summary>
internal sealed class Relay() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
{
    public string? Token;
    public string? LastToken;
    public bool LoseReply;
    public Func<HttpRequestMessage, string?>? Fake;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (Fake?.Invoke(request) is { } json)
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        LastToken = request.Headers.Authorization?.Parameter;
        var response = await base.SendAsync(request, ct);
        if (!LoseReply) return response;
        LoseReply = false;
        response.Dispose();
        throw new HttpRequestException("Połączenie przerwane.");
    }
}

public sealed class AccountTests(AccountServer server) : IClassFixture<AccountServer>
{
    private static readonly byte[] Webp = [.. "RIFF\x10\0\0\0WEBPVP8L"u8, 4, 0, 0, 0, 0x2F, 0, 0, 0];

    private AccountClient Client(HttpMessageHandler? handler = null) =>
        new(server.Endpoint, Path.Combine(server.Root, Guid.NewGuid().ToString("N")), handler);

    private async Task<(AccountClient Client, Credentials Credentials, string? Key)> Register(Relay? relay = null)
    {
        var client = Client(relay);
        var credentials = new Credentials { login = "t_" + Guid.NewGuid().ToString("N")[..10], name = "Gracz testowy", password = "Hasło testowe " + Guid.NewGuid() };
        var key = await client.Authenticate("register", credentials, true);
        return (client, credentials, key);
    }

    private static string Tag(AccountClient client) => client.Account!.profile.tag;

    private static string? Relation(AccountClient client, AccountClient other) =>
        client.Account!.friends.FirstOrDefault(f => f.profile.tag == Tag(other))?.relation;

    [Fact]
    public async Task RegisterGivesRecoveryKeyAndSignsIn()
    {
        var (client, credentials, key) = await Register();
        Assert.False(string.IsNullOrEmpty(key));
        Assert.True(client.SignedIn);
        Assert.Matches(@"\AZB-[A-F0-9]{8}\z", Tag(client));
        Assert.Equal(("online", 1L), (client.Account!.visibility, client.Account.nextSequence));

        using var other = Client();
        Assert.True(string.IsNullOrEmpty(await other.Authenticate("login", credentials, false)));
        Assert.Equal(Tag(client), Tag(other));
        // A wrong password is refused without a 401, so the signed-in client stays signed in.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            other.Authenticate("login", new Credentials { login = credentials.login, password = "Nieprawidłowe hasło" }, false));
        Assert.Equal("Nieprawidłowy login lub hasło.", error.Message);
        Assert.True(other.SignedIn);
    }

    [Fact]
    public async Task RecoverWithKeySetsNewPassword()
    {
        var (_, credentials, key) = await Register();
        using var client = Client();
        var recover = new Credentials { login = credentials.login, recoveryKey = key!, password = "Nowe hasło do konta 123" };
        var next = await client.Authenticate("recover", recover, false);
        Assert.True(client.SignedIn);
        Assert.False(string.IsNullOrEmpty(next));
        Assert.NotEqual(key, next);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Authenticate("login", credentials, false));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Authenticate("recover", recover, false));
        await client.Authenticate("login", new Credentials { login = credentials.login, password = recover.password }, false);
    }

    [Fact]
    public async Task FriendRequestAcceptedShowsBothOnline()
    {
        var (a, _, _) = await Register();
        var (b, _, _) = await Register();
        var found = await a.Search(Tag(b));
        await a.Command("request", found.tag);
        Assert.Equal("sent", Relation(a, b));
        await b.Refresh();
        Assert.Equal("received", Relation(b, a));
        await b.Command("accept", Tag(a));
        await a.Refresh();
        Assert.Equal(("friends", "online"), (Relation(a, b), a.Account!.friends.Single().profile.status));
        Assert.Equal("online", b.Account!.friends.Single().profile.status);
        // Invisible shows as offline to friends; away is shown as it is.
        await b.Command("visibility", "", "invisible");
        await a.Refresh();
        Assert.Equal("offline", a.Account.friends.Single().profile.status);
        await b.Command("visibility", "", "away");
        await a.Refresh();
        Assert.Equal("away", a.Account.friends.Single().profile.status);
    }

    [Fact]
    public async Task RejectCancelRemoveBlockUnblock()
    {
        var (a, _, _) = await Register();
        var (b, _, _) = await Register();
        async Task Relations(string? fromA, string? fromB)
        {
            await a.Refresh();
            await b.Refresh();
            Assert.Equal((fromA, fromB), (Relation(a, b), Relation(b, a)));
        }
        await a.Command("request", Tag(b));
        await b.Command("reject", Tag(a));
        await Relations(null, null);
        await a.Command("request", Tag(b));
        await a.Command("cancel", Tag(b));
        await Relations(null, null);
        await a.Command("request", Tag(b));
        await b.Command("accept", Tag(a));
        await a.Command("remove", Tag(b));
        await Relations(null, null);
        await a.Command("block", Tag(b));
        await Relations("blocked", null);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => b.Command("request", Tag(a)));
        Assert.Equal("Ten gracz nie przyjmuje zaproszeń.", error.Message);
        await a.Command("unblock", Tag(b));
        await Relations(null, null);
    }

    [Fact]
    public async Task ProfileAndVisibilityMoveNextSequence()
    {
        var (client, _, _) = await Register();
        await client.Command("profile", "", "Nowa nazwa", 4);
        Assert.Equal(("Nowa nazwa", 4, 2L), (client.Account!.profile.name, client.Account.profile.avatar, client.Account.nextSequence));
        await client.Command("visibility", "", "away");
        Assert.Equal(("away", 3L), (client.Account.visibility, client.Account.nextSequence));
    }

    [Fact]
    public async Task RefusedCommandSurfacesErrorAndClearsPending()
    {
        var (client, credentials, _) = await Register();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Command("request", "ZB-00000000"));
        Assert.Equal("Nie znaleziono gracza.", error.Message);
        Assert.False(client.HasPending);
        Assert.Equal(1L, client.Account!.nextSequence);

        // A second client of the same account still holds sequence 1 after the first moved it on:
        // the stale command is refused with the fresh snapshot, and the next one goes through.
        using var other = Client();
        await other.Authenticate("login", credentials, false);
        await client.Command("visibility", "", "away");
        await Assert.ThrowsAsync<InvalidOperationException>(() => other.Command("visibility", "", "invisible"));
        Assert.Equal(("away", false), (other.Account!.visibility, other.HasPending));
        await other.Command("visibility", "", "invisible");
        Assert.Equal(3L, other.Account.nextSequence);
    }

    [Fact]
    public async Task LostReplyResendsSameCommandOnce()
    {
        var relay = new Relay();
        var (client, _, _) = await Register(relay);
        relay.LoseReply = true;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.Command("profile", "", "Po powtórce", 0));
        Assert.True(client.HasPending);
        await client.Refresh();
        Assert.Equal((false, "Po powtórce", 2L), (client.HasPending, client.Account!.profile.name, client.Account.nextSequence));
    }

    [Fact]
    public async Task SearchFindsExactTagOnly()
    {
        var (a, _, _) = await Register();
        var (b, _, _) = await Register();
        Assert.Equal(Tag(b), (await a.Search(" " + Tag(b).ToLowerInvariant() + " ")).tag);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => a.Search(Tag(b)[..^1]));
        Assert.Equal("Nie znaleziono gracza.", error.Message);
        Assert.True(a.SignedIn);
    }

    [Fact]
    public async Task TicketForSignedInAccount()
    {
        var (client, _, _) = await Register();
        var ticket = await client.Ticket();
        Assert.InRange(ticket.Length, 1, 512);
    }

    [Fact]
    public async Task AvatarUploadFetchAndRemove()
    {
        var (client, _, _) = await Register();
        await client.UploadAvatar(Webp, "image/webp");
        var url = client.Account!.profile.avatarUrl!;
        Assert.StartsWith("/v3/accounts/avatars/" + Tag(client) + "/", url);
        Assert.Equal(Webp, await client.GetAvatar(url));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadAvatar([0, 1, 2, 3], "image/webp"));
        Assert.Equal("Plik nie jest zdjęciem PNG, JPEG ani WebP.", error.Message);
        Assert.Equal(url, client.Account.profile.avatarUrl);

        await client.RemoveAvatar();
        Assert.Equal("", client.Account.profile.avatarUrl);
    }

    [Fact]
    public async Task UnauthorizedClearsSession()
    {
        var relay = new Relay();
        var (client, _, _) = await Register(relay);
        var changed = false;
        client.Changed += () => changed = true;
        relay.Token = new string('0', 64);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(client.Refresh);
        Assert.StartsWith("Sesja wygasła.", error.Message);
        Assert.Equal((false, null, false, true), (client.SignedIn, client.Account, client.HasPending, changed));
    }

    [Fact]
    public async Task LogoutEndsSessionOnServer()
    {
        var relay = new Relay();
        var (client, _, _) = await Register(relay);
        await client.Logout();
        Assert.Equal((false, null), (client.SignedIn, client.Account));
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, server.Endpoint + "/v2/accounts/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", relay.LastToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task SignInWithTokenNot64LongIsRefused()
    {
        using var client = Client(new Relay { Fake = _ => """{"ok":true,"token":"krótki","account":{"profile":{"tag":"ZB-00000000","name":"x"}}}""" });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Authenticate("login", new Credentials(), true));
        Assert.Equal("Nie udało się zalogować.", error.Message);
        Assert.Equal((false, null), (client.SignedIn, client.Account));
    }

    [Fact]
    public async Task AvatarUrlOfWrongShapeIsRefused()
    {
        var relay = new Relay();
        var (client, _, _) = await Register(relay);
        var tag = Tag(client);
        relay.Fake = r => r.RequestUri!.AbsolutePath == "/v3/accounts/avatar"
            ? """{"ok":true,"account":{"profile":{"tag":"TAG","name":"x","avatarUrl":"/v3/accounts/avatars/TAG/inny.webp"}}}""".Replace("TAG", tag)
            : null;
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.UploadAvatar(Webp, "image/webp"));
        Assert.Equal("Serwer nie potwierdził zapisu zdjęcia. Spróbuj ponownie.", error.Message);
        Assert.Equal("", client.Account!.profile.avatarUrl);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetAvatar("/v3/accounts/avatars/" + tag.ToLowerInvariant() + "/" + new string('a', 64) + ".webp"));
    }

    [Fact]
    public async Task TooLargeAvatarIsRefusedBeforeSending()
    {
        var relay = new Relay { Fake = _ => throw new InvalidOperationException("Nic nie powinno zostać wysłane.") };
        using var client = Client(relay);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadAvatar(new byte[5_242_881], "image/webp"));
        Assert.Equal("Plik jest za duży. Maksymalnie 5 MB.", error.Message);
    }
}
