/*
 * Downloads, verifies, installs and starts games under a root folder, and tracks whether each game
 * is still running. GetCatalogAsync fetches a size-capped JSON catalog. InstallAsync takes a
 * per-game semaphore and an exclusive operation.lock file, then works in a staging folder: it
 * downloads while hashing, checks every archive entry before extracting, writes a receipt, moves
 * the stage into versions and finally points active.json at it. GetInstalled reads active.json
 * back to find the executable, which LaunchAsync starts. LaunchAsync records the process in
 * running.json and, in online mode, passes the endpoint and ticket over a one-shot named pipe.
 * IsRunning combines the in-memory process map with running.json, so EnsureStopped can refuse
 * updates or relaunches even for a game started by another launcher instance.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace WiLauncher.Core;

public sealed class LauncherEngine : IDisposable
{
    /// <summary>
    /// Has no overall timeout when created here; each call sets its own cancellation timer instead,
    /// so long downloads are limited only per read.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// True only when the client was created here, so a caller's client is never disposed by
    /// Dispose.
    /// </summary>
    private readonly bool ownsClient;
    /// <summary>
    /// One semaphore per game id, shared by InstallAsync and LaunchAsync so the two never overlap
    /// for one game within this process; entries are never removed, only disposed in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Most recent process started per game id; IsRunning drops and disposes entries whose process
    /// has exited.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> processes = new(StringComparer.Ordinal);

    public LauncherEngine(string? root = null, HttpClient? client = null)
    {
        Root = Path.GetFullPath(root ?? LauncherPaths.DefaultRoot);
        // With redirects turned off, a 3xx reply is not followed and fails
        // EnsureSuccessStatusCode.
        this.client = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = Timeout.InfiniteTimeSpan };
        ownsClient = client is null;
    }

    public string Root { get; }

    public async Task<GameCatalog> GetCatalogAsync(Uri endpoint, CancellationToken ct = default)
    {
        LauncherPaths.CheckEndpoint(endpoint.AbsoluteUri);
        var url = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/v3/launcher/catalog");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 20-second budget covers both the headers and the body read, because the same token
        // is used for both.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        ValidateResponseAddress(response, url);
        // The header check fails early, but the loop below still counts real bytes because
        // Content-Length may be missing or wrong.
        if (response.Content.Headers.ContentLength > 128 * 1024) throw new InvalidDataException("Katalog gier jest zbyt duży.");
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        for (int read; (read = await stream.ReadAsync(bytes, timeout.Token).ConfigureAwait(false)) > 0; )
        {
            // The limit is 131072 bytes: with 126000 bytes buffered and a read of 8192, the total
            // 134192 exceeds it and nothing more is written.
            if (buffer.Length + read > 128 * 1024) throw new InvalidDataException("Katalog gier jest zbyt duży.");
            buffer.Write(bytes, 0, read);
        }
        var catalog = JsonSerializer.Deserialize<GameCatalog>(buffer.ToArray(), LauncherJson.Options)
            ?? throw new InvalidDataException("Brak katalogu gier.");
        // Only schema 1 with a non-null list of at most 100 games is accepted.
        if (catalog.Schema != 1 || catalog.Games is null || catalog.Games.Count > 100)
            throw new InvalidDataException("Nieobsługiwany katalog gier.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var release in catalog.Games)
        {
            LauncherPaths.CheckRelease(release);
            // Ids are compared ordinally, so "Game" and "game" count as different games.
            if (!ids.Add(release.Id)) throw new InvalidDataException("Katalog zawiera powtórzoną grę.");
        }
        return catalog;
    }

    public InstalledGame? GetInstalled(string gameId)
    {
        LauncherPaths.CheckId(gameId);
        var home = GameHome(gameId);
        var active = Path.Combine(home, "active.json");
        if (!File.Exists(active)) return null;
        try
        {
            LauncherPaths.RejectLinks(Root, active);
            var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(active), LauncherJson.Options);
            // The folder name must follow from the receipt itself: version "1.2" with a hash
            // starting "ABCDEF012345" must have Folder "1.2-abcdef012345".
            if (receipt is null || receipt.GameId != gameId || receipt.Sha256.Length != 64 ||
                receipt.Folder != receipt.Version + "-" + receipt.Sha256[..12].ToLowerInvariant()) return null;
            var content = Path.Combine(LauncherPaths.Beneath(Path.Combine(home, "versions"), receipt.Folder), "content");
            var executable = LauncherPaths.Beneath(content, receipt.EntryPoint);
            LauncherPaths.RejectLinks(Root, executable);
            // The entry point must exist and end in ".exe" in any letter case.
            if (!File.Exists(executable) || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            return new InstalledGame(gameId, receipt.Version, content, executable, Saves(gameId))
            { Sha256 = receipt.Sha256 };
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or ArgumentException) { return null; }
    }

    public bool IsRunning(string gameId)
    {
        LauncherPaths.CheckId(gameId);
        // The in-memory handle is checked first; HasExited throws InvalidOperationException for a
        // handle with no process, which is treated as exited.
        if (processes.TryGetValue(gameId, out var known))
        {
            try { if (!known.HasExited) return true; }
            catch (InvalidOperationException) { }
            processes.TryRemove(gameId, out _);
            known.Dispose();
        }
        // running.json covers games started by another launcher instance or before this engine was
        // created.
        var state = Path.Combine(GameHome(gameId), "running.json");
        if (!File.Exists(state)) return false;
        try
        {
            var running = JsonSerializer.Deserialize<RunningGame>(File.ReadAllText(state), LauncherJson.Options);
            if (running is null) return false;
            using var process = Process.GetProcessById(running.Pid);
            // Comparing the exact start ticks stops a reused PID from another process from being
            // taken for the game.
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != running.StartUtcTicks) return false;
            // Reading MainModule can throw Win32Exception when access is denied; the catch below
            // turns that into "not running".
            var executable = process.MainModule?.FileName;
            if (executable is null || !string.Equals(Path.GetFullPath(executable), running.Executable,
                StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or JsonException or Win32Exception)
        {
            return false;
        }
    }

    public async Task<InstalledGame> InstallAsync(GameRelease release, IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        LauncherPaths.CheckRelease(release);
        var gate = gates.GetOrAdd(release.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        string? stage = null;
        try
        {
            // Checked before and again after taking the file lock, because another instance may
            // start the game while this one waits for the lock.
            EnsureStopped(release.Id);
            var home = GameHome(release.Id);
            LauncherPaths.RejectLinks(Root, home);
            Directory.CreateDirectory(home);
            // Held with FileShare.None until the method returns, so another launcher instance
            // cannot install or launch this game meanwhile.
            await using var operationLock = OpenOperationLock(home);
            EnsureStopped(release.Id);
            var current = GetInstalled(release.Id);
            // The same version and hash are already active, so nothing is downloaded; stage stays
            // null and finally only releases the gate.
            if (current is not null && current.Version == release.Version &&
                string.Equals(current.Sha256, release.Sha256, StringComparison.OrdinalIgnoreCase)) return current;
            var versions = Path.Combine(home, "versions");
            LauncherPaths.RejectLinks(Root, versions);
            Directory.CreateDirectory(versions);
            // A random name inside versions lets Directory.Move later rename within one folder and
            // keeps parallel stages apart.
            stage = Path.Combine(versions, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            var archive = Path.Combine(stage, "download.zip");
            // Only the archive size is checked here; ExtractAsync checks space again for the
            // unpacked size.
            EnsureSpace(stage, release.Size);
            await DownloadAsync(release, archive, progress, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var content = Path.Combine(stage, "content");
            Directory.CreateDirectory(content);
            await ExtractAsync(archive, content, release, progress, ct).ConfigureAwait(false);
            if (!File.Exists(LauncherPaths.Beneath(content, release.EntryPoint)))
                throw new InvalidDataException("Pobrana gra nie zawiera pliku startowego.");
            // The archive is removed before the move, so a version folder holds only content and
            // install.json.
            File.Delete(archive);
            var receipt = new InstallReceipt
            {
                GameId = release.Id,
                Version = release.Version,
                Sha256 = release.Sha256.ToLowerInvariant(),
                EntryPoint = LauncherPaths.SafeRelative(release.EntryPoint),
                Folder = release.Version + "-" + release.Sha256[..12].ToLowerInvariant()
            };
            // This copy of the receipt is what a later install compares against when the version
            // folder already exists.
            LauncherPaths.AtomicWrite(Path.Combine(stage, "install.json"), JsonSerializer.Serialize(receipt, LauncherJson.Options));
            var final = LauncherPaths.Beneath(versions, receipt.Folder);
            ct.ThrowIfCancellationRequested();
            EnsureStopped(release.Id);
            // The folder can exist from an earlier install that is no longer active; it is reused
            // only if its receipt and entry file match, otherwise the install fails and the stage
            // is deleted.
            if (Directory.Exists(final))
            {
                LauncherPaths.RejectLinks(Root, final);
                var existing = JsonSerializer.Deserialize<InstallReceipt>(
                    File.ReadAllText(Path.Combine(final, "install.json")), LauncherJson.Options);
                if (existing is null || existing.Sha256 != receipt.Sha256 || existing.EntryPoint != receipt.EntryPoint ||
                    !File.Exists(LauncherPaths.Beneath(Path.Combine(final, "content"), receipt.EntryPoint)))
                    throw new InvalidDataException("Katalog tej wersji gry jest niespójny.");
            }
            else { Directory.Move(stage, final); stage = null; }
            // active.json is written last, so any earlier failure leaves the previous version
            // active.
            LauncherPaths.AtomicWrite(Path.Combine(home, "active.json"), JsonSerializer.Serialize(receipt, LauncherJson.Options));
            LauncherPaths.RejectLinks(Root, Saves(release.Id));
            Directory.CreateDirectory(Saves(release.Id));
            progress?.Report(new InstallProgress("Gotowe", release.Size, release.Size));
            // Reading back through GetInstalled applies the same checks a later launch will apply.
            return GetInstalled(release.Id) ?? throw new IOException("Nie udało się odczytać zainstalowanej gry.");
        }
        finally
        {
            // Deletes the stage after failure or when an existing folder was reused; delete errors
            // are swallowed so the original exception propagates, and the gate is released last.
            if (stage is not null && Directory.Exists(stage))
            {
                LauncherPaths.RejectLinks(Root, stage);
                try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            gate.Release();
        }
    }

    private async Task DownloadAsync(GameRelease release, string archive, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var url = LauncherPaths.CheckEndpoint(release.DownloadUrl);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // This 30-second timer applies only to SendAsync and the headers; body reads use the
        // per-read timer below.
        using (var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            headerTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            ValidateResponseAddress(response, url);
            var length = response.Content.Headers.ContentLength;
            // A missing Content-Length is allowed, because the byte count below enforces the size
            // anyway.
            if (length is not null && length != release.Size)
                throw new InvalidDataException("Rozmiar pobranego pliku nie zgadza się z katalogiem.");
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long received = 0;
            progress?.Report(new InstallProgress("Pobieranie", 0, release.Size));
            while (true)
            {
                // A fresh 30-second timer for each read cancels a stalled connection, while a slow
                // but steady download never times out.
                using var inactivity = CancellationTokenSource.CreateLinkedTokenSource(ct);
                inactivity.CancelAfter(TimeSpan.FromSeconds(30));
                var read = await source.ReadAsync(buffer, inactivity.Token).ConfigureAwait(false);
                if (read == 0) break;
                received += read;
                // Stops as soon as the byte count exceeds the catalog size, before the extra bytes
                // are hashed or written.
                if (received > release.Size) throw new InvalidDataException("Pobrany plik jest większy niż zapowiedziano.");
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                progress?.Report(new InstallProgress("Pobieranie", received, release.Size));
            }
            if (received != release.Size) throw new InvalidDataException("Weryfikacja pobranej gry nie powiodła się. Dotychczasowa wersja została zachowana.");
            ct.ThrowIfCancellationRequested();
            progress?.Report(new InstallProgress("Sprawdzanie", received, release.Size));
            ct.ThrowIfCancellationRequested();
            // The hash is compared in constant time; FromHexString accepts the catalog hash in
            // either letter case.
            if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("Weryfikacja pobranej gry nie powiodła się. Dotychczasowa wersja została zachowana.");
            await target.FlushAsync(ct).ConfigureAwait(false);
            // Flush(true) also asks the OS to write to disk, so the archive is durable before
            // extraction opens it.
            target.Flush(true);
        }
    }

    private static async Task ExtractAsync(string archivePath, string content, GameRelease release,
        IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        // An archive must have between 1 and 50000 entries.
        if (archive.Entries.Count == 0 || archive.Entries.Count > 50_000)
            throw new InvalidDataException("Archiwum ma nieprawidłową liczbę plików.");
        // Every entry is validated first and written only afterwards, so a rejected archive leaves
        // no extracted files.
        var planned = new List<(ZipArchiveEntry Entry, string Relative, bool Directory)>();
        // Names are compared ignoring case, so "A.txt" and "a.txt" count as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var directory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var relative = LauncherPaths.SafeRelative(directory ? entry.FullName[..^1] : entry.FullName);
            // The high 16 bits hold a Unix mode when one is present; masking with 0xF000 keeps the
            // file type, and only none (0), regular file (0x8000) and directory (0x4000) are
            // accepted, so symlinks fail. 0x400 is the Windows reparse-point attribute.
            var type = entry.ExternalAttributes >> 16 & 0xF000;
            if (type is not (0 or 0x8000 or 0x4000) || (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("Archiwum zawiera niedozwolone dowiązanie lub typ pliku.");
            if (!names.Add(relative)) throw new InvalidDataException("Archiwum zawiera powtórzoną nazwę pliku.");
            if (!directory) files.Add(relative);
            // Each file is limited to 4 GiB, and directory entries must have zero length.
            if (entry.Length < 0 || entry.Length > 4L * 1024 * 1024 * 1024 || directory && entry.Length != 0)
                throw new InvalidDataException("Archiwum zawiera nieprawidłowy rozmiar pliku.");
            // checked throws OverflowException instead of letting the total wrap around.
            expanded = checked(expanded + entry.Length);
            // The limit is 150 times the download size, at least 100 MiB and at most 16 GiB: a 100
            // KiB archive may expand to 100 MiB, 10 MiB to 1500 MiB, and 200 MiB to only 16 GiB.
            if (expanded > Math.Min(16L * 1024 * 1024 * 1024, Math.Max(100L * 1024 * 1024, release.Size * 150)))
                throw new InvalidDataException("Archiwum po rozpakowaniu jest zbyt duże.");
            planned.Add((entry, relative, directory));
        }
        // Rejects an archive where "data" is a file and "data/x" also exists, which could not be
        // created on disk.
        foreach (var item in planned)
            for (var parent = Path.GetDirectoryName(item.Relative); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                if (files.Contains(parent)) throw new InvalidDataException("Archiwum miesza pliki i katalogi o tej samej nazwie.");
        EnsureSpace(content, expanded);
        long written = 0; var buffer = new byte[64 * 1024];
        foreach (var item in planned)
        {
            ct.ThrowIfCancellationRequested();
            var target = LauncherPaths.Beneath(content, item.Relative);
            if (item.Directory) { Directory.CreateDirectory(target); continue; }
            // Parent folders are created even when the archive lists no directory entry for them.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = item.Entry.Open();
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                64 * 1024, FileOptions.Asynchronous);
            long fileBytes = 0;
            for (int read; (read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0; )
            {
                fileBytes += read; written += read;
                // The declared sizes were only used for planning; here the real decompressed bytes
                // must not exceed each entry's length or the planned total.
                if (fileBytes > item.Entry.Length || written > expanded) throw new InvalidDataException("Archiwum zawiera błędny rozmiar danych.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                progress?.Report(new InstallProgress("Instalowanie", written, expanded));
            }
            // A file shorter than its declared length is rejected as truncated.
            if (fileBytes != item.Entry.Length) throw new InvalidDataException("Plik w archiwum jest niekompletny.");
            await output.FlushAsync(ct).ConfigureAwait(false);
        }
    }

    public Task<Process> LaunchOfflineAsync(string gameId, CancellationToken ct = default) =>
        LaunchAsync(gameId, null, null, [], ct);

    public Task<Process> LaunchOfflineAsync(string gameId, IReadOnlyList<string> gameArguments, CancellationToken ct = default) =>
        LaunchAsync(gameId, null, null, gameArguments, ct);

    public Task<Process> LaunchOnlineAsync(string gameId, string endpoint, string ticket, CancellationToken ct = default)
    {
        LauncherPaths.CheckEndpoint(endpoint);
        // The ticket must be non-blank and at most 512 characters.
        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > 512)
            throw new ArgumentException("Brak biletu uruchomienia gry.", nameof(ticket));
        return LaunchAsync(gameId, endpoint, ticket, [], ct);
    }

    public Task<Process> LaunchOnlineAsync(string gameId, string endpoint, string ticket,
        IReadOnlyList<string> gameArguments, CancellationToken ct = default)
    {
        LauncherPaths.CheckEndpoint(endpoint);
        if (string.IsNullOrWhiteSpace(ticket) || ticket.Length > 512)
            throw new ArgumentException("Brak biletu uruchomienia gry.", nameof(ticket));
        return LaunchAsync(gameId, endpoint, ticket, gameArguments, ct);
    }

    private async Task<Process> LaunchAsync(string gameId, string? endpoint, string? ticket,
        IReadOnlyList<string> gameArguments, CancellationToken ct)
    {
        LauncherPaths.CheckId(gameId);
        ArgumentNullException.ThrowIfNull(gameArguments);
        // At most 64 arguments of 2048 characters with no NUL. Reserved flags are rejected even in
        // "=" form: "--Save-Root=C:\x" splits to "--Save-Root", which matches ignoring case.
        if (gameArguments.Count > 64 || gameArguments.Any(argument =>
            argument is null || argument.Length > 2048 || argument.Contains('\0') ||
            new[] { "--wilauncher-pipe", "--save-root", "--launcher-offline" }.Contains(argument.Split('=')[0],
                StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("Dodatkowe argumenty nie mogą zmieniać połączenia launchera ani katalogu zapisów.");
        var gate = gates.GetOrAdd(gameId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureStopped(gameId);
            // Launching requires a valid active install; the message asks the user to install
            // first.
            var installed = GetInstalled(gameId) ?? throw new InvalidOperationException("Najpierw zainstaluj grę.");
            // The file lock is held only until the process is started and the pipe handoff is
            // done.
            await using var operationLock = OpenOperationLock(GameHome(gameId));
            EnsureStopped(gameId);
            LauncherPaths.RejectLinks(Root, installed.SavesDirectory);
            Directory.CreateDirectory(installed.SavesDirectory);
            var start = new ProcessStartInfo(installed.ExecutablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(installed.ExecutablePath),
                UseShellExecute = false
            };
            // Caller arguments come first and the launcher's own flags are appended after them.
            foreach (var gameArgument in gameArguments) start.ArgumentList.Add(gameArgument);
            start.ArgumentList.Add("--save-root");
            start.ArgumentList.Add(installed.SavesDirectory);
            NamedPipeServerStream? pipe = null;
            if (ticket is not null)
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WiLauncher uruchamia tę wersję gry na Windows.");
                // 24 random bytes give a 48-character hex name; the pipe allows one client, sends
                // outward only, and CurrentUserOnly limits it to the current user.
                var name = "wilauncher-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                start.ArgumentList.Add("--wilauncher-pipe");
                start.ArgumentList.Add(name);
            }
            else start.ArgumentList.Add("--launcher-offline");
            Process? process = null;
            try
            {
                ct.ThrowIfCancellationRequested();
                process = Process.Start(start) ?? throw new IOException("Nie udało się uruchomić gry.");
                // Registered before running.json is written, so IsRunning sees the game at once.
                processes[gameId] = process;
                var statePath = Path.Combine(GameHome(gameId), "running.json");
                // PID, start time and executable path are exactly the three values IsRunning
                // checks to recognise this process later.
                LauncherPaths.AtomicWrite(statePath, JsonSerializer.Serialize(new RunningGame
                {
                    Pid = process.Id,
                    StartUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                    Executable = installed.ExecutablePath
                }, LauncherJson.Options));
                if (pipe is not null)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The game has 35 seconds to connect and receive the message; otherwise the
                    // catch below kills it.
                    timeout.CancelAfter(TimeSpan.FromSeconds(35));
                    await pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
                    // One newline-terminated JSON line carrying the endpoint and ticket; the byte
                    // buffer is zeroed after sending.
                    var message = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { endpoint, ticket }, LauncherJson.Options) + "\n");
                    await pipe.WriteAsync(message, timeout.Token).ConfigureAwait(false);
                    await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
                    Array.Clear(message);
                }
                return process;
            }
            catch
            {
                if (process is not null)
                {
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    processes.TryRemove(gameId, out _);
                    process.Dispose();
                }
                throw;
            }
            finally
            {
                // The pipe is disposed on every path; on success the game has already connected
                // and read its message.
                if (pipe is not null) await pipe.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Installs live under "installed/&lt;id&gt;" and saves under "Saves/&lt;id&gt;", so changing
    /// versions does not touch saves.
    /// </summary>
    private string GameHome(string id) => LauncherPaths.Beneath(Root, "installed/" + id);
    private string Saves(string id) => LauncherPaths.Beneath(Root, "Saves/" + id);
    private void EnsureStopped(string id)
    {
        if (IsRunning(id)) throw new InvalidOperationException("Zamknij grę przed aktualizacją lub ponownym uruchomieniem.");
    }

    /// <summary>
    /// A second open of the lock file fails with IOException, which is reported as another launcher
    /// window working on the game; other IO errors get the same message.
    /// </summary>
    private static FileStream OpenOperationLock(string home)
    {
        try
        {
            return new FileStream(Path.Combine(home, "operation.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Inne okno launchera wykonuje operację na tej grze.", ex);
        }
    }

    /// <summary>
    /// When the response carries no request message, the requested URI is used, so the check passes
    /// unless CheckEndpoint rejects it.
    /// </summary>
    private static void ValidateResponseAddress(HttpResponseMessage response, Uri requested)
    {
        var actual = response.RequestMessage?.RequestUri ?? requested;
        LauncherPaths.CheckEndpoint(actual.AbsoluteUri);
        // Scheme, host and port must match the request exactly, ignoring case for scheme and host.
        if (!string.Equals(actual.Scheme, requested.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(actual.Host, requested.Host, StringComparison.OrdinalIgnoreCase) ||
            actual.Port != requested.Port)
            throw new InvalidDataException("Serwer przekierował pobieranie poza zaufany adres.");
    }

    /// <summary>
    /// Requires 32 MiB beyond the needed size; the check is skipped when there is no path root or
    /// the drive is not ready.
    /// </summary>
    private static void EnsureSpace(string path, long required)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (root is null) return;
        var drive = new DriveInfo(root);
        if (drive.IsReady && drive.AvailableFreeSpace < required + 32L * 1024 * 1024)
            throw new IOException("Na dysku jest za mało miejsca na tę wersję gry.");
    }

    /// <summary>
    /// Releases handles only; started games keep running after the engine is disposed.
    /// </summary>
    public void Dispose()
    {
        if (ownsClient) client.Dispose();
        foreach (var process in processes.Values) process.Dispose();
        foreach (var gate in gates.Values) gate.Dispose();
    }

    /// <summary>
    /// Shape of running.json, written by LaunchAsync and read by IsRunning.
    /// </summary>
    private sealed class RunningGame
    {
        public int Pid { get; set; }
        public long StartUtcTicks { get; set; }
        public string Executable { get; set; } = "";
    }
}
