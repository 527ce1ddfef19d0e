/*
 * Runs a launcher self-update in a separate worker process so that files of the running launcher
 * can be replaced. CreateApplyProcess runs inside the current launcher. It checks the staged
 * release against its stage.json receipt, the installed version and its own executable path,
 * writes an apply job JSON into the stage directory, and returns start information for the staged
 * worker. The worker calls ApplyAsync, which checks the job again, takes the apply lock and
 * extracts the archive again. It then writes a readiness file and waits for the old launcher to
 * exit before replacing target files one at a time, keeping backups. On failure, changes are
 * rolled back in reverse order, a result JSON is written into the state root, and the old launcher
 * may be restarted.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace WiLauncher.Core;

/// <summary>Applies staged launcher files outside the running launcher process.</summary>
public static class LauncherUpdateWorker
{
    /// <summary>
    /// The name comes from the job path: for example "apply-x.json" gives "apply-x.json.ready",
    /// written by the worker after its checks and before it waits for the launcher.
    /// </summary>
    public static string ReadinessPath(string jobPath) => jobPath + ".ready";
    /// <summary>
    /// CheckCancellation looks for this file at every checkpoint and throws
    /// OperationCanceledException while it exists.
    /// </summary>
    public static string CancellationPath(string jobPath) => jobPath + ".cancel";

    /// <summary>
    /// Opened with FileShare.None for the whole apply and opened again for rollback, so only one
    /// holder can have it at a time.
    /// </summary>
    public static string ApplyLockPath(string stateRoot) => Path.Combine(SelfUpdateIO.AbsoluteDirectory(stateRoot), "launcher-update.lock");

    /// <summary>
    /// currentPid must be this process's own id, because its start time and main module path go
    /// into the job and are later used to recognise this exact launcher.
    /// </summary>
    public static ProcessStartInfo CreateApplyProcess(StagedLauncherUpdate staged, string targetDirectory, int currentPid, string stateRoot, Uri endpoint)
    {
        if (currentPid != Environment.ProcessId)
            throw new InvalidDataException("Aktualizację musi zlecić bieżący launcher.");
        targetDirectory = SelfUpdateIO.AbsoluteDirectory(targetDirectory);
        stateRoot = SelfUpdateIO.AbsoluteDirectory(stateRoot);
        var stage = SelfUpdateIO.AbsoluteDirectory(staged.StageDirectory);
        ValidateDirectories(stage, targetDirectory, stateRoot);
        var receipt = SelfUpdateIO.ReadJson<StageReceipt>(Path.Combine(stage, "stage.json"));
        if (receipt.Release is null)
            throw new InvalidDataException("Brak wydania w potwierdzeniu aktualizacji.");
        // The != check on the releases comes first; only if it reports a difference are the two
        // releases compared by their JSON serialization, so a release whose serialized content
        // matches is still accepted while a different endpoint is always rejected.
        if (receipt.Release != staged.Release || receipt.Endpoint != endpoint.AbsoluteUri)
        {
            if (JsonSerializer.Serialize(receipt.Release, SelfUpdateIO.Json) != JsonSerializer.Serialize(staged.Release, SelfUpdateIO.Json)
                || receipt.Endpoint != endpoint.AbsoluteUri)
                throw new InvalidDataException("Przygotowane wydanie nie pasuje do zlecenia.");
        }
        SelfUpdateIO.Release(receipt.Release, endpoint, receipt.AllowLoopbackHttp);
        // The default allowUnversionedFixture is false here, so the installed WiLauncher.exe must
        // carry a file version.
        ValidateVersion(receipt.CurrentVersion, receipt.Release.Version, targetDirectory);
        using var parent = Process.GetProcessById(currentPid);
        var actual = parent.MainModule?.FileName ?? throw new IOException("Nie można odczytać pliku bieżącego launchera.");
        var expected = Path.Combine(targetDirectory, "WiLauncher.exe");
        // Full paths are compared case-insensitively, so the process's main module must be
        // WiLauncher.exe directly in targetDirectory.
        if (!SamePath(actual, expected))
            throw new InvalidDataException("Katalog aktualizacji nie jest katalogiem bieżącego launchera.");
        var worker = SelfUpdateIO.Beneath(Path.Combine(stage, "content"), receipt.Release.EntryPoint);
        // The release entry point, resolved under stage/content, must be the same worker
        // executable the caller staged.
        if (!SamePath(worker, staged.WorkerExecutable))
            throw new InvalidDataException("Nieprawidłowa ścieżka procesu aktualizacji.");
        ValidatePayloadVersion(worker, receipt.Release.Version);
        // Schema is 1 and the parent start time is stored as UTC ticks, so OpenOriginalParent can
        // tell the real launcher apart from a later process that reuses its pid.
        var job = new ApplyJob(1, stage, targetDirectory, currentPid, parent.StartTime.ToUniversalTime().Ticks, actual,
            stateRoot, endpoint.AbsoluteUri, receipt.CurrentVersion, receipt.AllowLoopbackHttp);
        // A fresh GUID in "N" form keeps job names unique, and the job sits directly in the stage
        // directory because ApplyInternalAsync rejects a job file stored anywhere else.
        var jobPath = Path.Combine(stage, "apply-" + Guid.NewGuid().ToString("N") + ".json");
        SelfUpdateIO.WriteJson(jobPath, job);
        // UseShellExecute is false so ArgumentList passes the flag and the job path as separate
        // arguments.
        return new ProcessStartInfo(worker)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(worker),
            CreateNoWindow = true,
            ArgumentList = { "--apply-launcher-update", jobPath }
        };
    }

    /// <summary>
    /// Exceptions of the kinds caught in ApplyInternalAsync come back as an unsuccessful
    /// SelfUpdateResult; exceptions of other kinds still propagate.
    /// </summary>
    public static Task<SelfUpdateResult> ApplyAsync(string jobPath, CancellationToken ct = default)
        => ApplyInternalAsync(jobPath, false, null, ct);

    /// <summary>
    /// Builds a job with pid 0 and start ticks 0 and runs in test mode. That skips the worker path
    /// and payload version checks, the wait for the parent and the relaunch, and allows an
    /// unversioned installed exe. beforeReplace receives the number of files already replaced.
    /// </summary>
    internal static async Task<SelfUpdateResult> ApplyForTestsAsync(StagedLauncherUpdate staged, string target, string state, Action<int>? beforeReplace = null, CancellationToken ct = default)
    {
        var receipt = SelfUpdateIO.ReadJson<StageReceipt>(Path.Combine(staged.StageDirectory, "stage.json"));
        var job = new ApplyJob(1, staged.StageDirectory, target, 0, 0, Path.Combine(target, "WiLauncher.exe"), state,
            receipt.Endpoint, receipt.CurrentVersion, receipt.AllowLoopbackHttp);
        var jobPath = Path.Combine(staged.StageDirectory, "test-apply-" + Guid.NewGuid().ToString("N") + ".json");
        SelfUpdateIO.WriteJson(jobPath, job);
        return await ApplyInternalAsync(jobPath, true, beforeReplace, ct).ConfigureAwait(false);
    }

    private static async Task<SelfUpdateResult> ApplyInternalAsync(string jobPath, bool test, Action<int>? beforeReplace, CancellationToken ct)
    {
        // job stays null until the job file parses, and the catch block only rolls back, writes a
        // result or relaunches when it is set.
        ApplyJob? job = null;
        // Until the receipt is read, failure results carry an empty version.
        var version = "";
        var changes = new List<(string Destination, string? Backup)>();
        var createdDirectories = new List<string>();
        // mutated turns true after the first successful replacement; committed turns true only
        // after the success result is written and any relaunch has started.
        var parentExited = test;
        var mutated = false;
        var committed = false;
        FileStream? updateLock = null, instanceLock = null;
        try
        {
            jobPath = Path.GetFullPath(jobPath);
            job = SelfUpdateIO.ReadJson<ApplyJob>(jobPath);
            // The job file must lie in its own stage directory and use schema 1.
            if (job.Schema != 1 || !SamePath(Path.GetDirectoryName(jobPath)!, job.StageDirectory))
                throw new InvalidDataException("Nieprawidłowe zlecenie aktualizacji.");
            ValidateDirectories(job.StageDirectory, job.TargetDirectory, job.StateRoot);
            var receipt = SelfUpdateIO.ReadJson<StageReceipt>(Path.Combine(job.StageDirectory, "stage.json"));
            if (receipt.Release is null)
                throw new InvalidDataException("Brak wydania w potwierdzeniu aktualizacji.");
            version = receipt.Release.Version;
            // The job must agree with the receipt on endpoint, current version and loopback flag,
            // so neither file can be changed without the other.
            if (receipt.Endpoint != job.Endpoint || receipt.CurrentVersion != job.CurrentVersion || receipt.AllowLoopbackHttp != job.AllowLoopbackHttp)
                throw new InvalidDataException("Zlecenie nie pasuje do przygotowanego wydania.");
            SelfUpdateIO.Release(receipt.Release, new Uri(job.Endpoint), job.AllowLoopbackHttp);
            ValidateVersion(job.CurrentVersion, version, job.TargetDirectory, test);
            var worker = SelfUpdateIO.Beneath(Path.Combine(job.StageDirectory, "content"), receipt.Release.EntryPoint);
            // Outside tests, the running process must be the staged worker itself.
            if (!test && !SamePath(Environment.ProcessPath ?? "", worker))
                throw new InvalidDataException("Aktualizator musi działać z przygotowanego katalogu wydania.");
            if (!test) ValidatePayloadVersion(worker, version);
            if (!SamePath(job.ParentExecutable, Path.Combine(job.TargetDirectory, "WiLauncher.exe")) || !File.Exists(job.ParentExecutable))
                throw new InvalidDataException("Nieprawidłowy plik oryginalnego launchera.");
            Directory.CreateDirectory(job.StateRoot);
            var lockPath = ApplyLockPath(job.StateRoot);
            SelfUpdateIO.NoLinks(lockPath);
            // A second worker opening this lock fails with IOException, which lands in the catch
            // while nothing has changed yet.
            updateLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var archive = Path.Combine(job.StageDirectory, "release.zip");
            CheckCancellation(jobPath, ct);
            await SelfUpdateIO.VerifyArchiveAsync(archive, receipt.Release, ct).ConfigureAwait(false);
            // The returned file list drives both the preflight and the replacement loop.
            var files = await SelfUpdateIO.ExtractAsync(archive, Path.Combine(job.StageDirectory, "content"), receipt.Release, null, ct, true).ConfigureAwait(false);
            if (!test)
            {
                // This is null when the launcher has already exited or its pid now belongs to
                // another process; in that case the wait loop is skipped.
                using var parent = OpenOriginalParent(job);
                CheckCancellation(jobPath, ct);
                SelfUpdateIO.WriteJson(ReadinessPath(jobPath), new
                {
                    worker = Environment.ProcessId,
                    version,
                    utc = DateTimeOffset.UtcNow
                });
                var watch = Stopwatch.StartNew();
                // The loop polls every 100 ms, so the 120-second limit is about 1200 checks. A
                // timeout happens before any file changes, and because parentExited stays false
                // the old launcher is not restarted.
                while (parent is not null && !parent.HasExited)
                {
                    CheckCancellation(jobPath, ct);
                    if (watch.Elapsed > TimeSpan.FromSeconds(120))
                        throw new TimeoutException("Launcher nie został zamknięty. Aktualizacja nie została zastosowana.");
                    await Task.Delay(100, ct).ConfigureAwait(false);
                }
                parentExited = true;
            }
            CheckCancellation(jobPath, ct);
            // A restart may have raced this worker before it acquired the lock;
            // cancel instead of replacing the files behind the newer launcher.
            ValidateVersion(job.CurrentVersion, version, job.TargetDirectory, test);
            // This lock stays held until the files are replaced, and rollback requires the same
            // lock before restoring anything.
            var activePath = Path.Combine(job.StateRoot, "launcher.lock");
            SelfUpdateIO.NoLinks(activePath);
            instanceLock = new FileStream(activePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Any existing destination that cannot be opened exclusively, for example a file still
            // in use, fails here before any backup or replacement.
            PreflightTargets(job.TargetDirectory, files);
            var backupRoot = Path.Combine(job.StageDirectory, "backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backupRoot);
            // WiLauncher.exe goes last and the rest go in case-insensitive order. For example,
            // "b.dll", "WiLauncher.exe" and "A.dll" become A.dll, b.dll, WiLauncher.exe, so the
            // executable is only swapped after every other file succeeded.
            foreach (var file in files.OrderBy(f => f.Relative.Equals("WiLauncher.exe", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(f => f.Relative, StringComparer.OrdinalIgnoreCase))
            {
                CheckCancellation(jobPath, ct);
                beforeReplace?.Invoke(changes.Count);
                var destination = SelfUpdateIO.Beneath(job.TargetDirectory, file.Relative);
                if (Directory.Exists(destination))
                    throw new IOException("Plik aktualizacji koliduje z istniejącym katalogiem.");
                // Directories created here are recorded so rollback can remove them.
                EnsureDirectories(Path.GetDirectoryName(destination)!, job.TargetDirectory, createdDirectories);
                var source = SelfUpdateIO.Beneath(Path.Combine(job.StageDirectory, "content", "WiLauncher"), file.Relative);
                string? backup = null;
                // A null backup marks a file that did not exist before, which rollback deletes
                // instead of restoring.
                if (File.Exists(destination))
                {
                    backup = SelfUpdateIO.Beneath(backupRoot, file.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(destination, backup); // No-overwrite: a retry cannot reuse a changed backup file.
                }
                // The temporary file sits next to its destination, so the move with overwrite
                // stays within one directory.
                var incoming = destination + ".update-" + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    SelfUpdateIO.NoLinks(source);
                    SelfUpdateIO.NoLinks(incoming);
                    await CopyVerifiedAsync(source, incoming, file, ct).ConfigureAwait(false);
                    CheckCancellation(jobPath, ct);
                    SelfUpdateIO.NoLinks(destination);
                    File.Move(incoming, destination, true);
                    // A change is recorded only after the move succeeds, so rollback touches only
                    // files that were actually replaced.
                    changes.Add((destination, backup));
                    mutated = true;
                }
                finally
                {
                    // This removes the temporary file when the copy, the hash check or a
                    // cancellation stopped before the move.
                    if (File.Exists(incoming))
                    {
                        SelfUpdateIO.NoLinks(incoming);
                        File.Delete(incoming);
                    }
                }
            }
            CheckCancellation(jobPath, ct);
            var result = new SelfUpdateResult(true, false, "Launcher został zaktualizowany.", version, DateTimeOffset.UtcNow);
            // The success result is written before the locks are released and the launcher
            // restarts.
            SelfUpdateIO.WriteJson(Path.Combine(job.StateRoot, "launcher-update-result.json"), result);
            if (!test)
            {
                // Both locks are released, and set to null so finally does not dispose them twice,
                // before the new launcher starts. If StartLauncher then throws, the catch sees
                // mutated true with no lock held, takes the locks again and rolls every file back.
                instanceLock.Dispose();
                instanceLock = null;
                updateLock.Dispose();
                updateLock = null;
                StartLauncher(job);
            }
            committed = true;
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or OperationCanceledException or TimeoutException)
        {
            var restored = true;
            // Locks are taken again only when files changed and the success path had already
            // released them. If another process holds either lock, restored becomes false and no
            // file is touched.
            if (job is not null && mutated && instanceLock is null)
            {
                try
                {
                    updateLock = new FileStream(ApplyLockPath(job.StateRoot), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    instanceLock = new FileStream(Path.Combine(job.StateRoot, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception lockEx) when (lockEx is IOException or UnauthorizedAccessException)
                {
                    restored = false;
                }
            }
            // Never restore an old copied file while a newer launcher owns the tree.
            foreach (var change in changes.AsEnumerable().Reverse())
            {
                if (instanceLock is null)
                {
                    restored = false;
                    break;
                }
                try
                {
                    SelfUpdateIO.NoLinks(change.Destination);
                    if (change.Backup is null) File.Delete(change.Destination);
                    else
                    {
                        SelfUpdateIO.NoLinks(change.Backup);
                        // Do not turn a duplicate file from an attacker into a link at the final name.
                        var restore = change.Destination + ".restore-" + Guid.NewGuid().ToString("N") + ".tmp";
                        // The backup is copied to a fresh temporary name and then moved over the
                        // destination, and the temporary file is removed if the move did not
                        // happen.
                        try { File.Copy(change.Backup, restore); File.Move(restore, change.Destination, true); }
                        finally { if (File.Exists(restore)) File.Delete(restore); }
                    }
                }
                catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException) { restored = false; }
            }
            // Directories are deleted newest first without recursion, so children go before
            // parents and any directory that still has content is kept.
            foreach (var directory in createdDirectories.AsEnumerable().Reverse())
            {
                try { SelfUpdateIO.NoLinks(directory); Directory.Delete(directory, false); }
                catch (Exception deleteEx) when (deleteEx is IOException or UnauthorizedAccessException) { }
            }
            // The second argument is true only when files were changed and every one of them was
            // rolled back.
            var failure = new SelfUpdateResult(false, mutated && restored,
                restored ? "Aktualizacja nie została zastosowana. Zachowano poprzedni launcher. " + ex.Message
                    : "Nie udało się przywrócić wszystkich plików. Kopia zapasowa pozostała w katalogu aktualizacji. " + ex.Message,
                version, DateTimeOffset.UtcNow);
            if (job is not null)
            {
                try
                {
                    // The directories are checked again before the failure result is written into
                    // the state root.
                    ValidateDirectories(job.StageDirectory, job.TargetDirectory, job.StateRoot);
                    SelfUpdateIO.WriteJson(Path.Combine(job.StateRoot, "launcher-update-result.json"), failure);
                    // The old launcher is restarted only if it has exited, rollback completed and
                    // the success path did not already relaunch it.
                    if (!test && parentExited && restored && !committed)
                    {
                        instanceLock?.Dispose();
                        instanceLock = null;
                        updateLock?.Dispose();
                        updateLock = null;
                        StartLauncher(job);
                    }
                }
                catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException or InvalidDataException
                    or ArgumentException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
            return failure;
        }
        finally
        {
            instanceLock?.Dispose();
            updateLock?.Dispose();
        }
    }

    /// <summary>
    /// This throws when the job has no parent identity. It returns null when the pid is gone, the
    /// process has exited or its start time differs. A matching process with a different executable
    /// throws. The caller owns and disposes the returned Process.
    /// </summary>
    private static Process? OpenOriginalParent(ApplyJob job)
    {
        if (job.ParentPid <= 0 || job.ParentStartUtcTicks <= 0)
            throw new InvalidDataException("Brak tożsamości procesu launchera.");
        Process parent;
        try { parent = Process.GetProcessById(job.ParentPid); }
        // The no-mutation refusal is enough when the launcher quits voluntarily.
        catch (ArgumentException) { return null; }
        try
        {
            if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks != job.ParentStartUtcTicks)
            {
                parent.Dispose();
                return null;
            }
            if (!SamePath(parent.MainModule?.FileName ?? "", job.ParentExecutable))
                throw new InvalidDataException("Proces oczekujący na aktualizację ma inny plik wykonywalny.");
            return parent;
        }
        catch { parent.Dispose(); throw; }
    }

    /// <summary>
    /// Starts WiLauncher.exe with the job's endpoint and state root; the Process handle is disposed
    /// at once without waiting for the launcher.
    /// </summary>
    private static void StartLauncher(ApplyJob job)
    {
        SelfUpdateIO.NoLinks(job.ParentExecutable);
        using var relaunch = Process.Start(new ProcessStartInfo(job.ParentExecutable)
        {
            UseShellExecute = false,
            WorkingDirectory = job.TargetDirectory,
            ArgumentList = { "--server", job.Endpoint, "--state-root", job.StateRoot }
        }) ?? throw new IOException("Nie udało się ponownie uruchomić launchera.");
    }

    /// <summary>
    /// Both the worker executable and WiLauncher.dll beside it must exist and carry a file version.
    /// Their file and product versions, compared as major.minor.build, must equal the release
    /// version.
    /// </summary>
    private static void ValidatePayloadVersion(string worker, string releaseVersion)
    {
        var expected = SelfUpdateIO.Version(releaseVersion);
        foreach (var file in new[] { worker, Path.Combine(Path.GetDirectoryName(worker)!, "WiLauncher.dll") })
        {
            SelfUpdateIO.NoLinks(file);
            if (!File.Exists(file)) throw new InvalidDataException("Aktualizacja nie zawiera pełnego launchera.");
            var info = FileVersionInfo.GetVersionInfo(file);
            // Build-only "7" could normalize to the requested patch version.
            if (string.IsNullOrEmpty(info.FileVersion)
                || new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart) != expected
                || new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart) != expected)
                throw new InvalidDataException("Wersja plików launchera nie zgadza się z opisem aktualizacji.");
        }
    }

    /// <summary>
    /// With current 1.2.3 and next 1.3.0, an installed file version of 1.2.3 passes. An installed
    /// 1.3.0 fails because it differs from current, and a next version of 1.2.3 or lower fails at
    /// once.
    /// </summary>
    private static void ValidateVersion(string currentVersion, string nextVersion, string target, bool allowUnversionedFixture = false)
    {
        var current = SelfUpdateIO.Version(currentVersion);
        if (SelfUpdateIO.Version(nextVersion) <= current) throw new InvalidDataException("Aktualizacja musi być nowsza od bieżącej wersji.");
        var exe = SelfUpdateIO.Beneath(target, "WiLauncher.exe");
        if (!File.Exists(exe)) throw new InvalidDataException("Nie znaleziono dotychczasowego launchera.");
        var info = FileVersionInfo.GetVersionInfo(exe);
        if (string.IsNullOrEmpty(info.FileVersion))
        {
            // Only the test path may skip the version check when the installed exe has no version
            // resource.
            if (!allowUnversionedFixture)
                throw new InvalidDataException("Nie można potwierdzić wersji zainstalowanego launchera.");
        }
        else
        {
            var observed = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            if (observed != current || SelfUpdateIO.Version(nextVersion) <= observed)
                throw new InvalidDataException("Wersja zainstalowanego launchera zmieniła się. Sprawdź aktualizacje ponownie.");
        }
    }

    /// <summary>
    /// All three paths are made absolute first. The stage and state directories must not overlap
    /// the target, and the stage and target must exist. The state root may still be missing, since
    /// ApplyInternalAsync creates it.
    /// </summary>
    private static void ValidateDirectories(string stage, string target, string state)
    {
        stage = SelfUpdateIO.AbsoluteDirectory(stage);
        target = SelfUpdateIO.AbsoluteDirectory(target);
        state = SelfUpdateIO.AbsoluteDirectory(state);
        SelfUpdateIO.NoLinks(stage);
        SelfUpdateIO.NoLinks(target);
        SelfUpdateIO.NoLinks(state);
        if (SelfUpdateIO.Overlap(stage, target) || SelfUpdateIO.Overlap(state, target) || !Directory.Exists(stage) || !Directory.Exists(target))
            throw new InvalidDataException("Katalog aktualizacji, stan i pliki launchera nie mogą nachodzić na siebie.");
    }

    /// <summary>
    /// An empty or whitespace path never matches; otherwise the full paths are compared
    /// case-insensitively.
    /// </summary>
    private static bool SamePath(string a, string b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The token is checked before the cancellation file next to the job.
    /// </summary>
    private static void CheckCancellation(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (File.Exists(CancellationPath(path))) throw new OperationCanceledException("Anulowano restart i aktualizację launchera.");
    }

    /// <summary>
    /// Recursion creates the topmost missing ancestor first, so parents are listed before children.
    /// Reaching a missing root throws instead of recreating the launcher directory.
    /// </summary>
    private static void EnsureDirectories(string directory, string root, List<string> created)
    {
        if (Directory.Exists(directory)) { SelfUpdateIO.NoLinks(directory); return; }
        if (SamePath(directory, root)) throw new DirectoryNotFoundException("Katalog launchera został usunięty.");
        EnsureDirectories(Path.GetDirectoryName(directory)!, root, created);
        SelfUpdateIO.NoLinks(directory);
        Directory.CreateDirectory(directory);
        created.Add(directory);
    }

    /// <summary>
    /// Every existing destination is held open exclusively at the same time and then all are
    /// released together; nothing is written.
    /// </summary>
    private static void PreflightTargets(string root, IReadOnlyList<UpdateFile> files)
    {
        var streams = new List<FileStream>();
        try
        {
            foreach (var file in files)
            {
                var destination = SelfUpdateIO.Beneath(root, file.Relative);
                if (Directory.Exists(destination)) throw new IOException("Plik aktualizacji koliduje z istniejącym katalogiem.");
                if (File.Exists(destination))
                    streams.Add(new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
            }
        }
        finally { foreach (var stream in streams) stream.Dispose(); }
    }

    /// <summary>
    /// CreateNew makes the copy fail if the destination already exists. The length is checked first
    /// and the running total stops a source that grows while being read. Convert.ToHexString gives
    /// uppercase hex, so file.Sha256 must be uppercase to match. Flush(true) also flushes the
    /// operating-system buffers before the file is moved into place.
    /// </summary>
    private static async Task CopyVerifiedAsync(string source, string destination, UpdateFile file, CancellationToken ct)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        if (input.Length != file.Bytes) throw new InvalidDataException("Zmieniono rozmiar przygotowanego pliku.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > file.Bytes) throw new InvalidDataException("Zmieniono przygotowany plik.");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        if (total != file.Bytes || Convert.ToHexString(hash.GetHashAndReset()) != file.Sha256) throw new InvalidDataException("Suma przygotowanego pliku uległa zmianie.");
        await output.FlushAsync(ct).ConfigureAwait(false);
        output.Flush(true);
    }
}
