/*
 * Wraps the game server's account API for the launcher: signing in, restoring a remembered
 * session, sending profile commands, player search, game tickets and profile pictures. Shared
 * state is the bearer token, the last confirmed account snapshot and at most one pending command.
 * A pending command is saved through the session vault before it is sent and cleared only when a
 * reply carries a profile snapshot. `gate` lets only one account operation run at a time. Picture
 * downloads use their own semaphore, so they do not wait behind commands. Any 401 wipes the
 * session and raises `Changed`.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WiLauncher.Core;
using PribeTec.Core;

namespace WiLauncher;

internal sealed class AccountClient : IDisposable
{
    /// <summary>
    /// `IncludeFields` lets the reply and command types bind public fields as well as properties,
    /// and case-insensitive matching accepts either casing of the server's JSON names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 5_242_880 is 5 × 1024 × 1024, the 5 MB limit named in the user messages, and it is applied
    /// to both uploads and downloads.
    /// </summary>
    private const int MaxAvatarBytes = 5_242_880;

    private readonly HttpClient http;
    /// <summary>
    /// Serializes every operation that reads or changes `token`, `Account` or `pending`, so a
    /// command cannot interleave with sign-in, logout or another command.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// A separate one-at-a-time lock for picture downloads, which only read the token and never
    /// change account state.
    /// </summary>
    private readonly SemaphoreSlim avatarReads = new(1, 1);
    private readonly SessionVault vault;
    /// <summary>
    /// The one unconfirmed profile command; it is kept, and saved when `remember` is set, until a
    /// reply with a profile snapshot arrives, so the same id and sequence are resent on retry.
    /// </summary>
    private SocialCommand? pending;
    private string token = "";
    /// <summary>
    /// When false, `Persist` deletes the stored session instead of saving it, so the session lasts
    /// only for this run.
    /// </summary>
    private bool remember;

    public string Endpoint { get; }
    public AccountView? Account { get; private set; }
    /// <summary>
    /// Stays at `MinValue` until the first reply with a confirmed profile snapshot.
    /// </summary>
    public DateTimeOffset LastSuccessfulRefreshUtc { get; private set; } = DateTimeOffset.MinValue;
    public bool SignedIn => token.Length != 0;
    public bool HasPending => pending is not null;
    public event Action? Changed;

    public AccountClient(string endpoint, string root, HttpMessageHandler? handler = null)
    {
        // Without a supplied handler, redirects are not followed, so a 3xx reply reaches `Request`
        // as a non-success status and takes the error path.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        // Trailing slashes are trimmed because every path appended later starts with "/".
        Endpoint = endpoint.TrimEnd('/');
        vault = new SessionVault(root);
    }

    public void Restore()
    {
        var stored = vault.Load();
        // A stored session for a different server is ignored, so a token is never sent to another
        // endpoint; the host comparison ignores case.
        if (stored is null || !string.Equals(stored.Endpoint, Endpoint, StringComparison.OrdinalIgnoreCase))
            return;
        token = stored.Token;
        // A session that was found was saved with "remember me" on, so later `Persist` calls keep
        // saving it.
        remember = true;
        if (!string.IsNullOrEmpty(stored.PendingJson))
            pending = JsonSerializer.Deserialize<SocialCommand>(stored.PendingJson, Json);
    }

    private void Persist()
    {
        // Saves only a remembered, signed-in session; every other state, including after logout or
        // a 401, removes what was stored.
        if (remember && SignedIn)
            vault.Save(new StoredSession
            {
                Endpoint = Endpoint,
                Token = token,
                PendingJson = pending is null ? "" : JsonSerializer.Serialize(pending, Json)
            });
        else
            vault.Delete();
    }

    private async Task<T> Request<T>(string path, object? body = null, bool authenticated = true)
    {
        // The HTTP method comes from the body: null sends a GET, anything else a POST with JSON.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Endpoint + path);
        if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        // A 401 means the token is no longer valid: local state is cleared, the stored session
        // deleted and listeners told before the call fails.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            token = "";
            Account = null;
            pending = null;
            Persist();
            Changed?.Invoke();
            throw new InvalidOperationException("Sesja wygasła. Zaloguj się ponownie w WiLauncher.");
        }
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                // A body that is not JSON is ignored, so the status-based message below is used
                // instead of a parser error.
                error = JsonSerializer.Deserialize<AccountReply>(json, Json)?.error;
            }
            catch (JsonException)
            {
            }
            throw new InvalidOperationException(
                !string.IsNullOrEmpty(error)
                    ? error
                    : response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "Zbyt wiele prób. Odczekaj minutę i spróbuj ponownie."
                        : "Serwer jest chwilowo niedostępny. Spróbuj ponownie.");
        }
        var value = JsonSerializer.Deserialize<T>(json, Json);
        // A successful status whose body deserializes to null is reported as an unreadable reply,
        // not returned.
        return value ?? throw new InvalidDataException("Nie udało się odczytać odpowiedzi serwera.");
    }

    public async Task<string?> Authenticate(string mode, Credentials credentials, bool rememberMe)
    {
        await gate.WaitAsync();
        try
        {
            // `mode` becomes the last path segment, and credentials are sent without the bearer
            // header because no token exists yet.
            var reply = await Request<AccountReply>("/v2/accounts/" + mode, credentials, false);
            // A token whose length is not exactly 64 characters is rejected like a failed sign-in,
            // leaving the previous state untouched.
            if (!reply.ok || reply.account?.profile is null || reply.token.Length != 64)
                throw new InvalidOperationException(reply.error.Length != 0 ? reply.error : "Nie udało się zalogować.");
            token = reply.token;
            Account = reply.account;
            LastSuccessfulRefreshUtc = DateTimeOffset.UtcNow;
            remember = rememberMe;
            // Any command left from an earlier session is dropped, so it is never replayed under
            // the new token.
            pending = null;
            Persist();
            Changed?.Invoke();
            // Returns the server's recovery key unchanged; it may be null.
            return reply.recoveryKey;
        }
        finally { gate.Release(); }
    }

    private async Task Flush()
    {
        if (pending is null) return;
        // Any exception from the request, a 401 aside, leaves `pending` in place for the next
        // `Flush`.
        var reply = await Request<AccountReply>("/v2/accounts/commands", pending, true);
        // Never clear a durable mutation merely because the transport returned.
        // A 200 with a malformed snapshot is still a validation failure, not
        // proof that the server applied the command.
        if (reply.account?.profile is null)
            throw new InvalidDataException("Serwer nie potwierdził stanu profilu. Ponowimy tę samą zmianę.");
        Account = reply.account;
        LastSuccessfulRefreshUtc = DateTimeOffset.UtcNow;
        // A snapshot counts as confirmation even when `ok` is false: the command is cleared and
        // saved first, and only then is the server's rejection raised.
        pending = null;
        Persist();
        Changed?.Invoke();
        if (!reply.ok) throw new InvalidOperationException(reply.error);
    }

    public async Task Refresh()
    {
        // `WaitAsync(0)` returns at once when another operation holds the gate, so a background
        // refresh is skipped rather than queued.
        if (!SignedIn || !await gate.WaitAsync(0)) return;
        try
        {
            // The queued command goes first, so the fetched profile already reflects it.
            await Flush();
            var reply = await Request<AccountReply>("/v2/accounts/me", null, true);
            if (!reply.ok || reply.account?.profile is null)
                throw new InvalidOperationException("Nie udało się odświeżyć profilu.");
            Account = reply.account;
            LastSuccessfulRefreshUtc = DateTimeOffset.UtcNow;
            Changed?.Invoke();
        }
        finally { gate.Release(); }
    }

    public async Task Command(string kind, string target = "", string value = "", int avatar = 0)
    {
        await gate.WaitAsync();
        try
        {
            // Any older pending command is resolved first, because the new one takes its sequence
            // from the latest snapshot; if that flush throws, no new command is created.
            await Flush();
            if (Account is null) throw new InvalidOperationException("Najpierw zaloguj się do konta.");
            pending = new SocialCommand
            {
                id = Guid.NewGuid().ToString(),
                sequence = Account.nextSequence,
                kind = kind,
                target = target,
                value = value,
                avatar = avatar
            };
            // The command is saved before it is sent, so it is replayed after a crash or a failed
            // send.
            Persist();
            await Flush();
        }
        finally { gate.Release(); }
    }

    public async Task<PublicProfile> Search(string tag)
    {
        await gate.WaitAsync();
        try
        {
            // The tag is trimmed and escaped into a single path segment; search leaves any pending
            // command unsent.
            var reply = await Request<AccountReply>("/v2/accounts/search/" + Uri.EscapeDataString(tag.Trim()), null, true);
            return reply.profile ?? throw new InvalidOperationException("Nie znaleziono gracza.");
        }
        finally { gate.Release(); }
    }

    public async Task<string> Ticket()
    {
        await gate.WaitAsync();
        try
        {
            // Pending profile changes are confirmed before a game ticket is requested.
            await Flush();
            var reply = await Request<TicketReply>("/v3/launcher/tickets", new { game = "wigo-biznes" });
            if (!reply.ok || string.IsNullOrWhiteSpace(reply.ticket))
                throw new InvalidOperationException(reply.error.Length == 0 ? "Nie udało się otworzyć gry online." : reply.error);
            return reply.ticket;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// `\A` and `\z` anchor the whole string, so only a site-relative path of this exact shape
    /// passes. Its last segment is 64 lowercase hex characters, the form `GetAvatar` later compares
    /// against the SHA-256 of the body.
    /// </summary>
    private static bool IsAvatarUrl(string? value) =>
        value is not null && Regex.IsMatch(
            value,
            @"\A/v3/accounts/avatars/ZB-[A-F0-9]{8}/[a-f0-9]{64}\.webp\z",
            RegexOptions.CultureInvariant);

    // Progress reports transport bytes only, not message framing. Cancellation
    // is observed at each network boundary; once a reply is accepted, the local
    // snapshot is correct and completion is reported.
    public async Task UploadAvatar(byte[] bytes, string contentType,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Size, emptiness and type are checked before taking the gate, so a bad file fails at
        // once.
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaxAvatarBytes)
            throw new InvalidOperationException("Plik jest za duży. Maksymalnie 5 MB.");
        if (bytes.Length == 0)
            throw new InvalidOperationException("Wybrany plik jest pusty.");
        if (contentType is not "image/png" and not "image/jpeg" and not "image/webp")
            throw new InvalidOperationException("Wybierz zdjęcie w formacie PNG, JPEG lub WebP.");

        await gate.WaitAsync(ct);
        try
        {
            if (!SignedIn || Account is null)
                throw new InvalidOperationException("Najpierw zaloguj się do konta.");
            // `Flush` takes no token, so cancellation is checked again after it and before the
            // upload starts.
            await Flush();
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint + "/v3/accounts/avatar")
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
                Content = new AvatarContent(bytes.ToArray(), contentType, progress)
            };
            using var response = await http.SendAsync(request, ct);
            var reply = await ReadAvatarReply(response, ct);
            // `ReadAvatarReply` has already ensured account and profile are non-null; the new URL
            // must have the expected shape and the tag must still be this account's.
            if (!IsAvatarUrl(reply.account!.profile!.avatarUrl) ||
                reply.account.profile.tag != Account?.profile.tag)
                throw new InvalidDataException("Serwer nie potwierdził zapisu zdjęcia. Spróbuj ponownie.");
            Account = reply.account;
            LastSuccessfulRefreshUtc = DateTimeOffset.UtcNow;
            Changed?.Invoke();
            // Completes the progress that `AvatarContent` stops at 0.95, only after the snapshot
            // is accepted.
            progress?.Report(1);
        }
        finally { gate.Release(); }
    }

    public async Task RemoveAvatar(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (!SignedIn || Account is null)
                throw new InvalidOperationException("Najpierw zaloguj się do konta.");
            await Flush();
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Delete, Endpoint + "/v3/accounts/avatar")
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            using var response = await http.SendAsync(request, ct);
            var reply = await ReadAvatarReply(response, ct);
            // Removal is confirmed only by an empty picture URL on the same account's profile.
            if (reply.account!.profile!.avatarUrl != "" ||
                reply.account.profile.tag != Account?.profile.tag)
                throw new InvalidDataException("Serwer nie potwierdził usunięcia zdjęcia. Spróbuj ponownie.");
            Account = reply.account;
            LastSuccessfulRefreshUtc = DateTimeOffset.UtcNow;
            Changed?.Invoke();
        }
        finally { gate.Release(); }
    }

    public async Task<byte[]> GetAvatar(string relativeUrl, CancellationToken ct = default)
    {
        // Only paths matching the expected shape are fetched, so nothing else is requested from
        // the server with the bearer token.
        if (!IsAvatarUrl(relativeUrl))
            throw new InvalidDataException("Nieprawidłowy adres zdjęcia profilu.");
        await avatarReads.WaitAsync(ct);
        try
        {
            // The token is captured before downloading, so a sign-out or account switch during the
            // read can be detected at the end.
            var session = token;
            if (session.Length == 0)
                throw new InvalidOperationException("Najpierw zaloguj się do konta.");
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint + relativeUrl)
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session) }
            };
            // Only headers are awaited here, so type and declared length are checked before any of
            // the body is read.
            using var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("Nie udało się pobrać zdjęcia profilu.",
                    null, response.StatusCode);
            // A missing `Content-Length` passes this check; the read loop below then enforces the
            // limit.
            if (response.Content.Headers.ContentType?.MediaType != "image/webp" ||
                response.Content.Headers.ContentLength is > MaxAvatarBytes)
            {
                throw new InvalidDataException("Serwer zwrócił nieprawidłowe zdjęcie profilu.");
            }
            using var buffer = new MemoryStream();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The body read gets its own 15-second limit on top of the caller's cancellation.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            var block = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(block, timeout.Token)) != 0)
            {
                // Stops before going over the limit: with 5,240,000 bytes buffered, a 16,384-byte
                // read would reach 5,256,384, which exceeds 5,242,880.
                if (buffer.Length + read > MaxAvatarBytes)
                    throw new InvalidDataException("Zdjęcie profilu jest zbyt duże.");
                buffer.Write(block, 0, read);
            }
            // Do not publish a byte stream that belongs to a previous account.
            if (token != session)
                throw new OperationCanceledException("Konto zostało zmienione.");
            var bytes = buffer.ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // The lowercase hex SHA-256 of the body must equal the file name in the URL, so a
            // truncated or altered download is rejected.
            if (!relativeUrl.EndsWith("/" + hash + ".webp", StringComparison.Ordinal))
                throw new InvalidDataException("Zdjęcie profilu jest niekompletne. Spróbuj ponownie.");
            return bytes;
        }
        finally { avatarReads.Release(); }
    }

    private async Task<AccountReply> ReadAvatarReply(HttpResponseMessage response,
        CancellationToken ct)
    {
        // Same 401 handling as `Request`, for avatar calls that send their own requests.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            token = "";
            Account = null;
            pending = null;
            Persist();
            Changed?.Invoke();
            throw new InvalidOperationException("Sesja wygasła. Zaloguj się ponownie w WiLauncher.");
        }
        var json = await response.Content.ReadAsStringAsync(ct);
        AccountReply? reply = null;
        try
        {
            reply = JsonSerializer.Deserialize<AccountReply>(json, Json);
        }
        catch (JsonException)
        {
            // The status-specific message is deliberately more useful than a
            // parser error for reverse-proxy limits.
        }
        // Fails unless the status is a success and the reply parsed with `ok` set and a non-null
        // account and profile. A server-supplied error message wins over the status-based ones.
        if (!response.IsSuccessStatusCode || reply is not { ok: true, account.profile: not null })
        {
            throw new InvalidOperationException(
                !string.IsNullOrWhiteSpace(reply?.error)
                    ? reply.error
                    : response.StatusCode == HttpStatusCode.RequestEntityTooLarge
                        ? "Plik jest za duży. Maksymalnie 5 MB."
                        : response.StatusCode == HttpStatusCode.TooManyRequests
                            ? "Zbyt wiele prób. Odczekaj minutę i spróbuj ponownie."
                            : "Serwer nie potwierdził zmiany zdjęcia. Spróbuj ponownie.");
        }
        return reply;
    }

    public async Task Logout()
    {
        await gate.WaitAsync();
        try
        {
            // The server call is made only when a token exists; if it throws with anything but a
            // 401, the lines below are skipped and the local session stays.
            if (SignedIn) await Request<AccountReply>("/v2/accounts/logout", new { }, true);
            token = "";
            Account = null;
            pending = null;
            // With the token gone, `Persist` deletes the stored session.
            Persist();
            Changed?.Invoke();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Request body that writes the picture in 16 KiB chunks and reports upload progress.
    /// </summary>
    private sealed class AvatarContent : HttpContent
    {
        private readonly byte[] bytes;
        private readonly IProgress<double>? contentProgress;

        public AvatarContent(byte[] bytes, string contentType, IProgress<double>? contentProgress)
        {
            this.bytes = bytes;
            this.contentProgress = contentProgress;
            Headers.ContentType = new MediaTypeHeaderValue(contentType);
        }

        /// <summary>
        /// The length is known up front, so the request carries a `Content-Length` header.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = bytes.Length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            Write(stream, CancellationToken.None);

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context,
            CancellationToken cancellationToken) => Write(stream, cancellationToken);

        private async Task Write(Stream stream, CancellationToken cancellationToken)
        {
            contentProgress?.Report(0);
            int position = 0;
            while (position < bytes.Length)
            {
                var length = Math.Min(16 * 1024, bytes.Length - position);
                await stream.WriteAsync(bytes.AsMemory(position, length), cancellationToken)
                    .ConfigureAwait(false);
                position += length;
                // Progress is capped at 0.95 until the server confirms. For 40,000 bytes the
                // reports are 0, then about 0.389, 0.778 and 0.95 after chunks of 16,384, 16,384
                // and 7,232 bytes.
                contentProgress?.Report(0.95 * position / bytes.Length);
            }
        }
    }

    private sealed class TicketReply
    {
        public bool ok { get; set; }
        public string ticket { get; set; } = "";
        public string error { get; set; } = "";
    }

    public void Dispose()
    {
        http.Dispose();
    }
}
