namespace WiLauncher.Core;

using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// A staged release handed to the updater, together with the endpoint it came from,
/// the version currently running, and whether loopback HTTP was allowed.
/// </summary>
internal sealed record StageReceipt(
    LauncherUpdateRelease Release,
    string Endpoint,
    string CurrentVersion,
    bool AllowLoopbackHttp);

/// <summary>
/// One regular file inside a staged release: channel-relative name, exact byte length, and
/// its full-content SHA-256.
/// </summary>
internal sealed record UpdateFile(string Relative, long Bytes, string Sha256);

/// <summary>
/// The apply contract: the staged and target directories, the identity of the parent
/// process, the state root, and the update source.
/// </summary>
internal sealed record ApplyJob(
    int Schema,
    string StageDirectory,
    string TargetDirectory,
    int ParentPid,
    long ParentStartUtcTicks,
    string ParentExecutable,
    string StateRoot,
    string Endpoint,
    string CurrentVersion,
    bool AllowLoopbackHttp);
