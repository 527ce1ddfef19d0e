/*
 * Checks a server for a newer launcher release, then downloads, verifies, extracts and stages its
 * archive on disk. CheckAsync validates the endpoint and reads a size-capped JSON description. It
 * returns that description, stamped with the checked endpoint, the current version and the
 * loopback flag, only when the release is newer. DownloadAndStageAsync reads those stamped fields
 * back, so it expects a release returned by CheckAsync. Staging streams the archive into a freshly
 * named directory, checks its size, verifies and extracts it, and writes a stage.json receipt; on
 * any failure that directory is deleted before the exception is rethrown.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WiLauncher.Core;

public sealed class SelfUpdateClient : IDisposable
{
    private readonly HttpClient client;
    private readonly bool allowLoopbackHttp;

    public SelfUpdateClient(bool allowLoopbackHttp = false, HttpMessageHandler? handler = null)
    {
        this.allowLoopbackHttp = allowLoopbackHttp;
        // Redirects are off only on the default handler; a handler passed in keeps its own
        // redirect behaviour. The infinite timeout leaves all deadlines to the linked cancellation
        // sources below.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<LauncherUpdateRelease?> CheckAsync(Uri endpoint, string currentVersion, CancellationToken ct = default)
    {
        SelfUpdateIO.Endpoint(endpoint, allowLoopbackHttp);
        var current = SelfUpdateIO.Version(currentVersion);
        var address = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/v3/launcher/release");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        // This is tested before the general response check so that a missing route gets its own
        // message rather than a generic status failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidDataException("Serwer nie udostępnia jeszcze aktualizacji launchera.");
        }

        SelfUpdateIO.Response(response, address);
        // The description is capped at 65536 bytes and shares the 20-second deadline that began
        // with the request.
        var bytes = await SelfUpdateIO.ReadBoundedAsync(response.Content, 65536, deadline.Token).ConfigureAwait(false);
        var release = JsonSerializer.Deserialize<LauncherUpdateRelease>(bytes, SelfUpdateIO.Json)
            ?? throw new InvalidDataException("Brak opisu aktualizacji launchera.");
        SelfUpdateIO.Release(release, endpoint, allowLoopbackHttp);
        // An equal or older version yields null, which callers see as no update.
        if (SelfUpdateIO.Version(release.Version) <= current)
        {
            return null;
        }

        // The copy records the fields that DownloadAndStageAsync later parses and checks again.
        return release with
        {
            CheckedEndpoint = endpoint.AbsoluteUri,
            CurrentVersion = currentVersion,
            AllowLoopbackHttp = allowLoopbackHttp
        };
    }

    public async Task<StagedLauncherUpdate> DownloadAndStageAsync(
        LauncherUpdateRelease release,
        string updateRoot,
        IProgress<SelfUpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var endpoint = new Uri(release.CheckedEndpoint, UriKind.Absolute);
        SelfUpdateIO.Release(release, endpoint, allowLoopbackHttp);
        // The release is validated again because it may have been stored or altered between the
        // check and this call.
        if (SelfUpdateIO.Version(release.Version) <= SelfUpdateIO.Version(release.CurrentVersion))
        {
            throw new InvalidDataException("Aktualizacja nie jest nowsza od bieżącego launchera.");
        }

        updateRoot = SelfUpdateIO.AbsoluteDirectory(updateRoot);
        SelfUpdateIO.NoLinks(updateRoot);
        Directory.CreateDirectory(updateRoot);
        // A 32-hex-digit GUID gives each attempt its own directory, so stagings under the same
        // root do not share files.
        var stage = Path.Combine(updateRoot, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            var archive = Path.Combine(stage, "release.zip");
            await DownloadAsync(release, archive, progress, ct).ConfigureAwait(false);
            progress?.Report(new SelfUpdateProgress("verify", release.Bytes, release.Bytes));
            await SelfUpdateIO.VerifyArchiveAsync(archive, release, ct).ConfigureAwait(false);
            var content = Path.Combine(stage, "content");
            Directory.CreateDirectory(content);
            await SelfUpdateIO.ExtractAsync(archive, content, release, progress, ct, false).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var receipt = new StageReceipt(release, release.CheckedEndpoint, release.CurrentVersion, allowLoopbackHttp);
            SelfUpdateIO.WriteJson(Path.Combine(stage, "stage.json"), receipt);
            progress?.Report(new SelfUpdateProgress("ready", release.Bytes, release.Bytes));
            return new StagedLauncherUpdate(stage, SelfUpdateIO.Beneath(content, release.EntryPoint), release);
        }
        catch
        {
            // The bare catch also covers cancellation, so an aborted staging leaves no partial
            // directory behind.
            SelfUpdateIO.DeleteOwnedTree(stage);
            throw;
        }
    }

    private async Task DownloadAsync(LauncherUpdateRelease release, string archive, IProgress<SelfUpdateProgress>? progress, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This deadline only covers getting the response headers; the body is read with ct and a
        // per-read timer.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var address = new Uri(release.DownloadUrl);
        using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
            .ConfigureAwait(false);
        SelfUpdateIO.Response(response, address);
        // A mismatched Content-Length fails before any bytes are written. A missing header is
        // handled by the byte counting below.
        if (response.Content.Headers.ContentLength is { } announced && announced != release.Bytes)
        {
            throw new InvalidDataException("Rozmiar aktualizacji jest niezgodny z opisem wydania.");
        }

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        var buffer = new byte[65536];
        long received = 0;
        progress?.Report(new SelfUpdateProgress("download", 0, release.Bytes));
        while (true)
        {
            // Each read gets a fresh 30-second window, so a slow but steady download never times
            // out, while a stalled one does.
            using var inactivity = CancellationTokenSource.CreateLinkedTokenSource(ct);
            inactivity.CancelAfter(TimeSpan.FromSeconds(30));
            var length = await input.ReadAsync(buffer.AsMemory(), inactivity.Token).ConfigureAwait(false);
            if (length == 0)
            {
                break;
            }

            received += length;
            // The total is checked before writing, so the file never holds more than release.Bytes
            // bytes.
            if (received > release.Bytes)
            {
                throw new InvalidDataException("Aktualizacja jest większa niż zapowiedziano.");
            }

            await output.WriteAsync(buffer.AsMemory(0, length), ct).ConfigureAwait(false);
            progress?.Report(new SelfUpdateProgress("download", received, release.Bytes));
        }

        // A stream that ends early is rejected: with Bytes 1000, stopping at 900 throws here.
        if (received != release.Bytes)
        {
            throw new InvalidDataException("Pobieranie aktualizacji jest niekompletne.");
        }

        await output.FlushAsync(ct).ConfigureAwait(false);
        // Flush(true) also pushes operating-system buffers to disk before the archive is verified.
        output.Flush(true);
    }

    public void Dispose()
    {
        client.Dispose();
    }
}
