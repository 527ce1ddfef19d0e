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
