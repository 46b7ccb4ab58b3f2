/*
 * Data classes that LauncherEngine and MainForm exchange: the launcher.json settings, the update
 * manifest with its launcher artifact, tracked files and news, the floating-stats answer, the
 * cabinet sign-in and session answers, sync and progress reports, and the full client install
 * manifest, options and result. JSON names match the property names case-insensitively.
 */
using System.Runtime.InteropServices;

namespace ArenaPvPLauncher;

/// <summary>Settings stored in launcher.json; a new instance holds the defaults.</summary>
public sealed class LauncherConfig
{
    /// <summary>
    /// Empty by default; the config test expects a loaded config to come back with this set to the
    /// launcher's own folder.
    /// </summary>
    public string GameDirectory { get; set; } = "";
    public string ServerHost { get; set; } = "game.example";
    public int LoginPort { get; set; } = 2106;
    public int GamePort { get; set; } = 7777;
    public string ManifestUrl { get; set; } = "https://downloads.example/manifest.json";
    public string WebsiteUrl { get; set; } = "https://downloads.example/";
    public string DiscordAppId { get; set; } = "000000000000000000";
    public string Language { get; set; } = "en";
    public bool EnableDiscordRpc { get; set; } = true;
    public bool RememberCabinet { get; set; } = true;
    public string CabinetTokenProtected { get; set; } = "";
    public string CabinetUsername { get; set; } = "";
}

/// <summary>
/// The stub's manifest.json fills every property except DiscordAppId and LaunchArgs, so against it
/// those two stay null. DeleteFiles entries are paths under the game folder, such as
/// "system/old.dat".
/// </summary>
public sealed class UpdateManifest
{
    public string ServerName { get; set; } = "";
    /// <summary>
    /// Null when the manifest has no launcher entry; the stub sends null when
    /// launcher/ArenaPvPLauncher.exe is absent.
    /// </summary>
    public LauncherArtifact? Launcher { get; set; }
    public List<string> DeleteFiles { get; set; } = [];
    public List<ManifestFile> Files { get; set; } = [];
    public List<NewsItem> News { get; set; } = [];
    public string? DiscordAppId { get; set; }
    public string? ClientInstallUrl { get; set; }
    public string? LaunchExe { get; set; }
    public string? LaunchArgs { get; set; }
}

/// <summary>
/// The self-update test expects applying an artifact whose Sha256 does not match the downloaded
/// file to throw InvalidDataException; the stub writes the hash as lowercase hex.
/// </summary>
public sealed class LauncherArtifact
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ManifestFile
{
    /// <summary>
    /// Path is relative to the game folder with forward slashes, for example "system/notes.txt";
    /// Size is in bytes.
    /// </summary>
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class NewsItem
{
    /// <summary>
    /// The stub splits each news.txt line on '|' and leaves Title and Body empty when a part is
    /// missing.
    /// </summary>
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

public sealed class TelemetryResponse
{
    public List<TelemetryWidget> Widgets { get; set; } = [];
    public int RefreshIntervalSeconds { get; set; }
}

public sealed class TelemetryWidget
{
    public string Id { get; set; } = "";
    /// <summary>
    /// This is a double even for counts such as total_accounts; the stub never sets Error.
    /// </summary>
    public double NumericValue { get; set; }
    public string? Error { get; set; }
}

/// <summary>Answer of the cabinet login and session endpoints.</summary>
public sealed class CabinetAuthResponse
{
    /// <summary>
    /// Ok and Authenticated are separate flags: the stub's failed login sends only ok false and an
    /// error, so Authenticated keeps its default of false, while a failed session check sends both
    /// as false.
    /// </summary>
    public bool Ok { get; set; }
    public bool Authenticated { get; set; }
    public string? Error { get; set; }
    public string Token { get; set; } = "";
    public CabinetAccount? Cabinet { get; set; }
    /// <summary>
    /// Null when the answer carries no list, which is not the same as an empty list.
    /// </summary>
    public List<CabinetGameAccount>? GameAccounts { get; set; }
}

public sealed class CabinetAccount
{
    public string Username { get; set; } = "";
}

/// <summary>An in-game account of the cabinet; the launcher only counts them.</summary>
public sealed class CabinetGameAccount
{
}

/// <summary>
/// The sync test expects one updated and one deleted file; the RemoteLauncher from a sync is what
/// is later passed to ApplyLauncherUpdateAsync.
/// </summary>
public sealed class SyncResult
{
    public bool Success { get; set; }
    public bool ClientMissing { get; set; }
    public bool LauncherUpdateAvailable { get; set; }
    public bool LauncherSelfUpdating { get; set; }
    public LauncherArtifact? RemoteLauncher { get; set; }
    public string Message { get; set; } = "";
    public UpdateManifest? Manifest { get; set; }
    public int CheckedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int DeletedCount { get; set; }
}

public sealed class UpdateProgressInfo
{
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    public int Percent { get; set; }
}

/// <summary>
/// The stub lists packs in ordinal file-name order.
/// </summary>
public sealed class ClientInstallManifest
{
    public List<ClientInstallPack> Packs { get; set; } = [];
}

public sealed class ClientInstallPack
{
    /// <summary>
    /// Against the stub, Id and Name are both the zip's name without extension and File is
    /// relative, such as "base.zip". Size is the compressed length, UncompressedSize sums the entry
    /// lengths, FileCount skips folder entries, and Optional is always false.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public long UncompressedSize { get; set; }
    public int FileCount { get; set; }
    public bool Optional { get; set; }
}

public sealed class ClientInstallOptions
{
    public string TargetDirectory { get; set; } = "";
    public bool SkipOptionalAudio { get; set; }
    public bool CreateDesktopShortcut { get; set; }
}

public sealed class ClientInstallResult
{
    public bool Success { get; set; }
    public int InstalledPacks { get; set; }
    public int SkippedPacks { get; set; }
    public string TargetDirectory { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>The shell's link object, created through COM and cast to IShellLinkW.</summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
