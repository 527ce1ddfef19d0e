/*
 * Validates and applies launcher self-updates: version strings, update endpoints, release
 * descriptions, HTTP responses, local paths, JSON state files and the update archive itself.
 * Release and Endpoint check a description against the endpoint it came from. VerifyArchiveAsync
 * checks the downloaded zip's size and SHA-256 against it. ExtractAsync then uses Entries to vet
 * every zip entry before unpacking under a content directory, returning a manifest of relative
 * names, sizes and hashes. Most path-touching helpers call NoLinks first, so an existing reparse
 * point anywhere along a path stops the operation with InvalidDataException.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace WiLauncher.Core;

internal static class SelfUpdateIO
{
    /// <summary>
    /// One GiB cap on the downloaded archive; MaxFileBytes caps each unpacked entry at 512 MiB.
    /// </summary>
    internal const long MaxArchiveBytes = 1024L * 1024 * 1024;
    internal const long MaxFileBytes = 512L * 1024 * 1024;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static Version Version(string value)
    {
        if (value is null || !Regex.IsMatch(
                value,
                @"^(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})$",
                RegexOptions.CultureInvariant)
            || !System.Version.TryParse(value, out Version? result))
        {
            throw new InvalidDataException("Nieprawidłowa wersja launchera.");
        }
        return result;
    }

    internal static void Endpoint(Uri endpoint, bool allowHttp)
    {
        // HTTPS is always accepted; plain HTTP only when allowHttp is set and the host is
        // loopback. Credentials, a query string or a fragment reject any URI.
        if (!endpoint.IsAbsoluteUri || endpoint.UserInfo.Length != 0
            || endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0
            || (endpoint.Scheme != Uri.UriSchemeHttps
                && (!allowHttp || endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback)))
        {
            throw new InvalidDataException(
                "Aktualizacje wymagają HTTPS; lokalne HTTP musi być jawnie włączone.");
        }
    }

    internal static void Release(LauncherUpdateRelease r, Uri endpoint, bool allowHttp)
    {
        Endpoint(endpoint, allowHttp);
        Version(r.Version);
        // The expected file name and download URL are derived from the version, so for version
        // 1.4.0 the URL must be the endpoint, without its trailing slash, followed by
        // "/v3/launcher/releases/1.4.0/WiLauncher-1.4.0-Windows.zip"; any other URL in the
        // description is rejected.
        string file = "WiLauncher-" + r.Version + "-Windows.zip";
        string download = endpoint.AbsoluteUri.TrimEnd('/')
            + "/v3/launcher/releases/" + r.Version + "/" + file;
        // Every field must match exactly: schema 1, the windows-x64 platform, the fixed entry
        // point, a size from 1 byte to MaxArchiveBytes, a 64-character hex hash in either case,
        // and notes of at most 4000 characters.
        if (r.Schema != 1 || r.Platform != "windows-x64"
            || r.File != file || r.EntryPoint != "WiLauncher/WiLauncher.exe"
            || r.Bytes <= 0 || r.Bytes > MaxArchiveBytes
            || r.Sha256 is null || !Regex.IsMatch(r.Sha256, "^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)
            || r.DownloadUrl != download || r.Notes is null || r.Notes.Length > 4000)
        {
            throw new InvalidDataException("Opis aktualizacji launchera jest nieprawidłowy.");
        }
    }

    internal static void Response(HttpResponseMessage response, Uri expected)
    {
        int code = (int)response.StatusCode;
        // Besides 3xx codes, the final request URI must equal the one asked for; when HttpClient
        // follows a redirect itself it updates RequestMessage.RequestUri, so a followed redirect
        // is caught here too.
        if ((code >= 300 && code < 400) || response.RequestMessage?.RequestUri != expected)
        {
            throw new InvalidDataException("Przekierowania aktualizacji są niedozwolone.");
        }
        response.EnsureSuccessStatusCode();
    }

    internal static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int limit,
        CancellationToken ct)
    {
        // A missing Content-Length is null, and the comparison is then false, so only the counting
        // loop below limits such bodies.
        if (content.Headers.ContentLength > limit)
        {
            throw new InvalidDataException("Opis aktualizacji jest zbyt duży.");
        }
        await using Stream input = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Counts the bytes actually read, because the declared length can be absent or wrong;
            // the check runs before writing, so output never exceeds limit.
            if (output.Length + count > limit)
            {
                throw new InvalidDataException("Opis aktualizacji jest zbyt duży.");
            }
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    internal static string AbsoluteDirectory(string path)
    {
        // Only fully qualified paths are accepted, e.g. "C:\Apps\" becomes "C:\Apps", while a bare
        // root such as "C:\" and anything starting with two backslashes, UNC and device paths
        // alike, are rejected.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException("Wymagana jest pełna ścieżka aktualizacji.");
        }
        string result = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (result == Path.GetPathRoot(result) || result.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Aktualizacja wymaga zwykłego lokalnego katalogu.");
        }
        return result;
    }

    internal static void NoLinks(string path)
    {
        // Walks from the full path up to its root, where GetDirectoryName returns null and ends
        // the loop. Components that do not exist yet are skipped, so paths about to be created can
        // be checked.
        string? r = Path.GetFullPath(path);
        while (r is not null)
        {
            try
            {
                if ((File.GetAttributes(r) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Ścieżka aktualizacji zawiera dowiązanie.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            r = Path.GetDirectoryName(r);
        }
    }

    internal static string Beneath(string root, string relative)
    {
        string result = LauncherPaths.Beneath(root, relative);
        NoLinks(result);
        return result;
    }

    internal static bool Overlap(string a, string b)
    {
        a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
        b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
        // Case-insensitive; the appended separator keeps "C:\A" and "C:\AB" apart while "C:\A" and
        // "C:\A\B" overlap in either argument order.
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
            || a.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    internal static void WriteJson<T>(string path, T data)
    {
        NoLinks(path);
        LauncherPaths.AtomicWrite(path, JsonSerializer.Serialize(data, Json));
    }

    internal static T ReadJson<T>(string path)
    {
        NoLinks(path);
        var info = new FileInfo(path);
        // State files over 128 KiB are refused before reading; a missing file throws from Length,
        // and a JSON literal null becomes an InvalidDataException below.
        if (info.Length > 128 * 1024)
        {
            throw new InvalidDataException("Plik aktualizacji jest zbyt duży.");
        }
        return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json)
            ?? throw new InvalidDataException("Niepełny plik aktualizacji.");
    }

    internal static async Task VerifyArchiveAsync(
        string archive,
        LauncherUpdateRelease r,
        CancellationToken ct)
    {
        NoLinks(archive);
        await using FileStream stream = new(
                archive,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                64 * 1024,
                FileOptions.Asynchronous);
        // FixedTimeEquals returns false when the lengths differ, and FromHexString accepts both
        // letter cases that Release allows.
        if (stream.Length != r.Bytes || !CryptographicOperations.FixedTimeEquals(
                await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false),
                Convert.FromHexString(r.Sha256)))
        {
            throw new InvalidDataException("Suma kontrolna aktualizacji jest niezgodna z wydaniem.");
        }
    }

    static List<(ZipArchiveEntry Entry, string Relative, bool Directory)> Entries(
        ZipArchive zip,
        LauncherUpdateRelease release)
    {
        // An archive needs one to 10000 entries; names ending in '/' are zip directory entries.
        if (zip.Entries.Count > 10000 || zip.Entries.Count == 0)
        {
            throw new InvalidDataException("Nieprawidłowa liczba plików aktualizacji.");
        }
        var result = new List<(ZipArchiveEntry, string, bool)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            bool directory = entry.FullName.EndsWith('/');
            string name = directory ? entry.FullName[..^1] : entry.FullName;
            string relative = LauncherPaths.SafeRelative(name).Replace('\\', '/');
            // Every entry must be the WiLauncher directory itself or lie below "WiLauncher/"; a
            // plain file named WiLauncher is rejected.
            if ((relative != "WiLauncher" || !directory)
                && !relative.StartsWith("WiLauncher/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Plik aktualizacji wykracza poza katalog WiLauncher.");
            }
            // The upper 16 bits hold the Unix mode, whose type bits must be directory 0x4000 or
            // regular file 0x8000, or 0 for archives written without Unix attributes; 0x400 is the
            // Windows reparse-point attribute.
            int type = (entry.ExternalAttributes >> 16) & 0xF000;
            int expected = directory ? 0x4000 : 0x8000;
            if ((type != 0 && type != expected) || (entry.ExternalAttributes & 0x400) != 0)
            {
                throw new InvalidDataException("Archiwum zawiera dowiązanie lub niestandardowy plik.");
            }
            // Names are compared case-insensitively, matching Windows, so "WiLauncher/A.dll" and
            // "WiLauncher/a.dll" count as duplicates.
            if (!seen.Add(relative) || entry.Length < 0 || entry.Length > MaxFileBytes
                || (directory && entry.Length != 0))
            {
                throw new InvalidDataException("Archiwum ma powtórzone nazwy lub nieprawidłowy rozmiar.");
            }
            total = checked(total + entry.Length);
            // The unpacked total may reach 150 times the archive size, at least 128 MiB and at
            // most 2 GiB: a 10 MiB archive allows 1500 MiB, a 100 KiB one 128 MiB and a 20 MiB one
            // 2 GiB. The checked sum throws OverflowException instead of wrapping.
            if (total > Math.Min(2L * 1024 * 1024 * 1024, Math.Max(128 * 1024 * 1024, release.Bytes * 150)))
            {
                throw new InvalidDataException("Rozpakowana aktualizacja jest zbyt duża.");
            }
            if (!directory)
            {
                files.Add(relative);
            }
            result.Add((entry, relative, directory));
        }
        if (!files.Contains("WiLauncher/WiLauncher.exe"))
        {
            throw new InvalidDataException("Aktualizacja nie zawiera launchera.");
        }
        // Rejects any entry whose ancestor is a file, e.g. file "WiLauncher/a" alongside
        // "WiLauncher/a/b", since both could not exist on disk.
        foreach (string item in seen)
        {
            string parent = item;
            while (parent.Contains('/'))
            {
                parent = parent[..parent.LastIndexOf('/')];
                if (files.Contains(parent))
                {
                    throw new InvalidDataException(
                        "Archiwum miesza plik i katalog o tej samej nazwie.");
                }
            }
        }
        return result;
    }

    internal static async Task<List<UpdateFile>> ExtractAsync(
        string archive,
        string content,
        LauncherUpdateRelease release,
        IProgress<SelfUpdateProgress>? progress,
        CancellationToken ct,
        bool verifyExisting = false)
    {
        NoLinks(archive);
        using var zip = ZipFile.OpenRead(archive);
        var entries = Entries(zip, release);
        // The progress total is the sum of declared entry sizes; directory entries add 0.
        long total = entries.Sum(static e => e.Entry.Length);
        long written = 0;
        List<UpdateFile> manifest = [];
        foreach ((ZipArchiveEntry entry, string relative, bool directory) in entries)
        {
            ct.ThrowIfCancellationRequested();
            string target = Beneath(content, relative);
            if (directory)
            {
                if (!verifyExisting)
                {
                    Directory.CreateDirectory(target);
                }
                continue;
            }
            if (!verifyExisting)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            }
            await using Stream input = entry.Open();
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // CreateNew makes extraction throw if a target file already exists, so it expects an
            // empty content directory.
            await using FileStream? output = verifyExisting ? null : new(
                    target,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    64 * 1024,
                    FileOptions.Asynchronous);
            byte[] buffer = new byte[64 * 1024];
            long fileBytes = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                fileBytes += count;
                // Bytes actually decompressed are counted against the declared length in both
                // directions, throwing when the stream runs long here or short after the loop.
                if (fileBytes > entry.Length)
                {
                    throw new InvalidDataException("Błędny rozmiar pliku w archiwum.");
                }
                hash.AppendData(buffer, 0, count);
                if (output is not null)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                }
                written += count;
                progress?.Report(new SelfUpdateProgress("extract", written, total));
            }
            if (fileBytes != entry.Length)
            {
                throw new InvalidDataException("Niepełny plik w archiwum.");
            }
            // Hashes are uppercase hex; the staged file is hashed the same way so the string
            // comparison is exact.
            string sha = Convert.ToHexString(hash.GetHashAndReset());
            if (verifyExisting)
            {
                await using FileStream staged = new(
                        target,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        64 * 1024,
                        FileOptions.Asynchronous);
                if (staged.Length != fileBytes || Convert.ToHexString(
                        await SHA256.HashDataAsync(staged, ct).ConfigureAwait(false)) != sha)
                {
                    throw new InvalidDataException("Przygotowane pliki aktualizacji uległy zmianie.");
                }
            }
            else if (output is not null)
            {
                await output.FlushAsync(ct).ConfigureAwait(false);
                // Flush(true) also asks the operating system to write its buffers to disk, after
                // the async flush has emptied the stream's own buffer.
                output.Flush(true);
            }
            // Manifest names drop the "WiLauncher/" prefix, so "WiLauncher/WiLauncher.exe" becomes
            // "WiLauncher.exe"; directory entries never reach the manifest.
            manifest.Add(new UpdateFile(
                relative["WiLauncher/".Length..],
                fileBytes,
                sha));
        }
        return manifest;
    }

    internal static void DeleteOwnedTree(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        try
        {
            // Each entry is link-checked before recursion, so deletion does not descend through a
            // junction; the InvalidDataException from NoLinks is not caught and stops the whole
            // delete.
            NoLinks(directory);
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                NoLinks(entry);
                if (Directory.Exists(entry))
                {
                    DeleteOwnedTree(entry);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            // Directory.Delete without recursion only removes an empty directory. IO and access
            // errors are swallowed, which can leave part of the tree in place without any error.
            Directory.Delete(directory);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
