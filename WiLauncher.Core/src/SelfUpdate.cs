/*
 * Immutable records carried through the launcher's self-update flow: a release description read
 * from JSON, progress reports, a staged update and the final result. Properties marked JsonIgnore
 * are never read from or written to JSON.
 */
using System.Text.Json.Serialization;

namespace WiLauncher.Core;

public sealed record LauncherUpdateRelease
{
	public int Schema { get; init; } = 1;
	public string Version { get; init; } = "";
	public string Platform { get; init; } = "";
	public string File { get; init; } = "";
	public long Bytes { get; init; }
	public string Sha256 { get; init; } = "";
	public string DownloadUrl { get; init; } = "";
	public string EntryPoint { get; init; } = "";
	public string Notes { get; init; } = "";

	[JsonIgnore]
	internal string CheckedEndpoint { get; init; } = "";

	[JsonIgnore]
	internal string CurrentVersion { get; init; } = "";

	[JsonIgnore]
	internal bool AllowLoopbackHttp { get; init; }
}

public sealed record SelfUpdateProgress(string Stage, long BytesReceived, long TotalBytes)
{
	/// <summary>
	/// For example, 512 of 2048 bytes gives 25. Values are clamped so over-counted bytes stay at
	/// 100, and a zero or unknown total gives 0 instead of dividing by zero.
	/// </summary>
	public double Percent => TotalBytes > 0 ? Math.Clamp(BytesReceived * 100d / TotalBytes, 0d, 100d) : 0d;
}

public sealed record StagedLauncherUpdate(
	string StageDirectory,
	string WorkerExecutable,
	LauncherUpdateRelease Release);

public sealed record SelfUpdateResult(
	bool Succeeded,
	bool RolledBack,
	string Message,
	string Version,
	DateTimeOffset Timestamp);
