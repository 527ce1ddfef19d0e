/*
 * Stand-in for the WiLauncher account service, not the real one: accounts, sessions, friends,
 * presence, game tickets and profile pictures, all kept in memory for the life of the process.
 * Tokens are 64 random hex characters, valid until logout. A wrong password is a 403, never a
 * 401, because any 401 ends the launcher's session. Commands follow the account's nextSequence, an id already applied is
 * answered again as applied, and a refused command is a 200 with ok false and the snapshot, so
 * the launcher stops resending it. A picture must be a real PNG, JPEG or WebP; the stand-in has no
 * image converter, so it keeps the bytes as sent (the launcher sends WebP). Tickets are random
 * and redeemed by nothing here. Friends see a signed-in player as online or away, an invisible
 * one as offline.
 */
using System.Security.Cryptography;

namespace WiLauncher.StandIn;

public static class AccountRoutes
{
    private const int MaxAvatarBytes = 5_242_880;
    private const string AvatarPath = "/v3/accounts/avatars/";

    private sealed class Account
    {
        public required string Tag;
        public required string Login;
        public required string Name;
        public required string Password;
        public required string RecoveryKey;
        public string Visibility = "online";
        public int Avatar;
        public string AvatarUrl = "";
        public long NextSequence = 1;
        public readonly HashSet<string> Applied = [];
        /// <summary>The other player's tag and this account's relation to them.</summary>
        public readonly Dictionary<string, string> Relations = [];
    }

    public sealed record CredentialsBody(string? Login, string? Name, string? Password, string? RecoveryKey);
    public sealed record CommandBody(string? Id, long Sequence, string? Kind, string? Target, string? Value, int Avatar);
    public sealed record TicketBody(string? Game);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, Account>(StringComparer.Ordinal);
        var avatars = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        Account? Auth(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var account) ? account : null;
        }

        object Profile(Account account, string status) => new
        {
            tag = account.Tag,
            name = account.Name,
            status,
            avatarUrl = account.AvatarUrl,
            avatar = account.Avatar,
            level = 1
        };

        // Presence is shown to friends only; everyone else sees offline.
        string Presence(Account account) =>
            account.Visibility != "invisible" && tokens.ContainsValue(account) ? account.Visibility : "offline";

        object Snapshot(Account account) => new
        {
            profile = Profile(account, account.Visibility),
            visibility = account.Visibility,
            nextSequence = account.NextSequence,
            friends = account.Relations.Select(r => new
            {
                relation = r.Value,
                profile = Profile(accounts[r.Key], r.Value == "friends" ? Presence(accounts[r.Key]) : "offline")
            }).ToArray(),
            invites = Array.Empty<object>(),
            // Nothing here plays games, so every player stays a new one with the starting pawn.
            progress = new { level = 1, games = 0, wins = 0, intoLevel = 0, toNext = 100, equipped = "classic", unlocked = new[] { "classic" } }
        };

        IResult Reply(Account account, string error = "") =>
            Results.Json(new { ok = error.Length == 0, error, account = Snapshot(account) });
        IResult Error(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
        IResult Expired() => Error(401, "Sesja wygasła.");

        IResult SignedIn(Account account, string? recoveryKey = null)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            tokens[token] = account;
            return Results.Json(new { ok = true, error = "", token, recoveryKey = recoveryKey ?? "", account = Snapshot(account) });
        }

        app.MapPost("/v2/accounts/{mode}", (string mode, CredentialsBody body) =>
        {
            var login = body.Login?.Trim() ?? "";
            var password = body.Password ?? "";
            lock (gate)
            {
                var account = accounts.Values.FirstOrDefault(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
                switch (mode)
                {
                    case "register":
                        var name = body.Name?.Trim() ?? "";
                        if (login.Length is 0 or > 20) return Error(400, "Login musi mieć od 1 do 20 znaków.");
                        if (name.Length is 0 or > 24) return Error(400, "Nazwa gracza musi mieć od 1 do 24 znaków.");
                        if (password.Length is < 15 or > 128) return Error(400, "Hasło musi mieć od 15 do 128 znaków.");
                        if (account is not null) return Error(409, "Ten login jest już zajęty.");
                        string tag;
                        do tag = "ZB-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                        while (accounts.ContainsKey(tag));
                        var key = NewRecoveryKey();
                        account = new Account { Tag = tag, Login = login, Name = name, Password = password, RecoveryKey = key };
                        accounts[tag] = account;
                        return SignedIn(account, key);
                    case "login":
                        if (account is null || password != account.Password)
                            return Error(403, "Nieprawidłowy login lub hasło.");
                        return SignedIn(account);
                    case "recover":
                        if (account is null || body.RecoveryKey != account.RecoveryKey)
                            return Error(403, "Nieprawidłowy login lub klucz odzyskiwania.");
                        if (password.Length is < 15 or > 128) return Error(400, "Hasło musi mieć od 15 do 128 znaków.");
                        // The used key is replaced, and the new one is shown to the player.
                        var next = NewRecoveryKey();
                        account.Password = password;
                        account.RecoveryKey = next;
                        return SignedIn(account, next);
                    default:
                        return Results.NotFound();
                }
            }
        });

        app.MapPost("/v2/accounts/commands", (HttpRequest request, CommandBody command) =>
        {
            lock (gate)
            {
                if (Auth(request) is not { } account) return Expired();
                if (command.Id is { } id && account.Applied.Contains(id)) return Reply(account);
                if (command.Sequence != account.NextSequence)
                    return Reply(account, "Profil zmienił się w międzyczasie. Spróbuj ponownie.");
                var error = Apply(account, command);
                if (error.Length != 0) return Reply(account, error);
                if (command.Id is not null) account.Applied.Add(command.Id);
                account.NextSequence++;
                return Reply(account);
            }
        });

        string Apply(Account account, CommandBody command)
        {
            if (command.Kind == "profile")
            {
                var name = command.Value?.Trim() ?? "";
                if (name.Length is 0 or > 24) return "Nazwa gracza musi mieć od 1 do 24 znaków.";
                if (command.Avatar < 0) return "Nieprawidłowy avatar.";
                account.Name = name;
                account.Avatar = command.Avatar;
                return "";
            }
            if (command.Kind == "visibility")
            {
                if (command.Value is not ("online" or "away" or "invisible")) return "Nieznany status.";
                account.Visibility = command.Value;
                return "";
            }
            if (command.Kind is not ("request" or "accept" or "reject" or "cancel" or "remove" or "block" or "unblock"))
                return "Nieznane polecenie.";
            if (!accounts.TryGetValue(command.Target ?? "", out var other)) return "Nie znaleziono gracza.";
            if (other == account) return "To jest Twoje konto.";
            var mine = account.Relations.GetValueOrDefault(other.Tag);
            var theirs = other.Relations.GetValueOrDefault(account.Tag);
            // Drops both sides of a relation; the other player's block stays.
            void Drop()
            {
                account.Relations.Remove(other.Tag);
                if (theirs != "blocked") other.Relations.Remove(account.Tag);
            }
            switch (command.Kind)
            {
                case "request":
                    if (mine == "blocked") return "Najpierw odblokuj tego gracza.";
                    if (theirs == "blocked") return "Ten gracz nie przyjmuje zaproszeń.";
                    if (mine == "friends") return "Jesteście już znajomymi.";
                    if (mine == "sent") return "Zaproszenie zostało już wysłane.";
                    // A request to someone who already invited you makes you friends.
                    account.Relations[other.Tag] = mine == "received" ? "friends" : "sent";
                    other.Relations[account.Tag] = mine == "received" ? "friends" : "received";
                    return "";
                case "accept":
                    if (mine != "received") return "Brak zaproszenia od tego gracza.";
                    account.Relations[other.Tag] = other.Relations[account.Tag] = "friends";
                    return "";
                case "reject":
                case "cancel":
                case "remove":
                    if (mine != command.Kind switch { "reject" => "received", "cancel" => "sent", _ => "friends" })
                        return command.Kind == "remove" ? "Ten gracz nie jest Twoim znajomym." : "Brak takiego zaproszenia.";
                    Drop();
                    return "";
                case "block":
                    Drop();
                    account.Relations[other.Tag] = "blocked";
                    return "";
                default:
                    if (mine != "blocked") return "Ten gracz nie jest zablokowany.";
                    account.Relations.Remove(other.Tag);
                    return "";
            }
        }

        app.MapGet("/v2/accounts/me", (HttpRequest request) =>
        {
            lock (gate) return Auth(request) is { } account ? Reply(account) : Expired();
        });

        app.MapGet("/v2/accounts/search/{tag}", (HttpRequest request, string tag) =>
        {
            lock (gate)
            {
                if (Auth(request) is null) return Expired();
                return accounts.TryGetValue(tag.Trim(), out var found)
                    ? Results.Json(new { ok = true, error = "", profile = Profile(found, "offline") })
                    : Error(404, "Nie znaleziono gracza.");
            }
        });

        app.MapPost("/v2/accounts/logout", (HttpRequest request) =>
        {
            lock (gate)
            {
                if (Auth(request) is null) return Expired();
                tokens.Remove(request.Headers.Authorization.ToString()[7..]);
                return Results.Json(new { ok = true, error = "" });
            }
        });

        app.MapPost("/v3/launcher/tickets", (HttpRequest request, TicketBody body) =>
        {
            lock (gate)
            {
                if (Auth(request) is null) return Expired();
                if (body.Game != "wigo-biznes") return Results.Json(new { ok = false, ticket = "", error = "Nieznana gra." });
                return Results.Json(new { ok = true, ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), error = "" });
            }
        });

        app.MapPost("/v3/accounts/avatar", async (HttpRequest request) =>
        {
            lock (gate)
                if (Auth(request) is null) return Expired();
            if (request.ContentLength > MaxAvatarBytes) return Error(413, "Plik jest za duży. Maksymalnie 5 MB.");
            using var buffer = new MemoryStream();
            var block = new byte[16 * 1024];
            int read;
            while ((read = await request.Body.ReadAsync(block)) != 0)
            {
                if (buffer.Length + read > MaxAvatarBytes) return Error(413, "Plik jest za duży. Maksymalnie 5 MB.");
                buffer.Write(block, 0, read);
            }
            var bytes = buffer.ToArray();
            var span = bytes.AsSpan();
            var webp = bytes.Length >= 16 && span[..4].SequenceEqual("RIFF"u8) && span[8..12].SequenceEqual("WEBP"u8) && span[12..15].SequenceEqual("VP8"u8);
            if (!webp && !span.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) && !span.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
                return Error(415, "Plik nie jest zdjęciem PNG, JPEG ani WebP.");
            lock (gate)
            {
                // The account is looked up again: the session may have ended during the upload.
                if (Auth(request) is not { } account) return Expired();
                var url = AvatarPath + account.Tag + "/" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + ".webp";
                avatars[url] = bytes;
                account.AvatarUrl = url;
                return Reply(account);
            }
        });

        app.MapDelete("/v3/accounts/avatar", (HttpRequest request) =>
        {
            lock (gate)
            {
                if (Auth(request) is not { } account) return Expired();
                account.AvatarUrl = "";
                return Reply(account);
            }
        });

        // Any signed-in player may read any picture: friends and search results show them.
        app.MapGet(AvatarPath + "{tag}/{file}", (HttpRequest request, string tag, string file) =>
        {
            lock (gate)
            {
                if (Auth(request) is null) return Expired();
                return avatars.TryGetValue(AvatarPath + tag + "/" + file, out var bytes)
                    ? Results.Bytes(bytes, "image/webp")
                    : Results.NotFound();
            }
        });
    }

    /// <summary>Six groups of four uppercase hex digits.</summary>
    private static string NewRecoveryKey() =>
        string.Join("-", Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).Chunk(4).Select(c => new string(c)));
}
