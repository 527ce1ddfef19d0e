using System.Text.Json.Serialization;

namespace WiLauncher.Core;

public sealed class GameRelease
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string EntryPoint { get; set; } = "";
}

public sealed class GameCatalog
{
    public int Schema { get; set; }
    public List<GameRelease> Games { get; set; } = new();
}

internal sealed class InstallReceipt
{
    public string GameId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Folder { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class StoredSession
{
    public string Endpoint { get; set; } = "";
    public string Token { get; set; } = "";
    public string PendingJson { get; set; } = "";
}

/// <summary>
/// Web defaults read and write camelCase property names and match them case-insensitively, so the
/// JSON files must use those names.
/// </summary>
internal static class LauncherJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}

/// <summary>
/// The active installed copy of a game, as GetInstalled reads it from the install receipt.
/// Two reads of the same receipt compare equal.
/// </summary>
public sealed record InstalledGame(
    string GameId,
    string Version,
    string ContentDirectory,
    string ExecutablePath,
    string SavesDirectory)
{
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// One install step with its byte counts; Percent runs from 0 to 100, as in SelfUpdateProgress.
/// </summary>
public sealed record InstallProgress(string Stage, long BytesReceived, long TotalBytes)
{
    public double Percent => TotalBytes > 0 ? Math.Clamp(BytesReceived * 100d / TotalBytes, 0d, 100d) : 0d;
}
