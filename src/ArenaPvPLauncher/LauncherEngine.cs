/*
 * Loads, migrates and saves the JSON settings file beside the executable, calls a web account API
 * over one shared HttpClient, and keeps the bearer token encrypted with Windows DPAPI.
 * CheckAndSyncAsync fetches an update manifest and decides whether the launcher itself needs
 * replacing. When the game folder passes IsFullClientInstalled, it deletes listed files, hashes
 * every tracked file and downloads only the mismatches. InstallFullClientAsync takes the pack list
 * from FetchClientInstallManifestAsync, downloads each pending pack with resume and retry,
 * extracts it, and records its hash in a state file so later runs skip it. Manifest and archive
 * paths go through TryResolveSafePath, and file downloads land in a .part file that is
 * hash-checked before being moved into place. Progress goes out through
 * IProgress<UpdateProgressInfo>, with percentages split into ranges for each step.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArenaPvPLauncher;

/// <summary>
/// Core launcher engine: manifest-driven incremental update, cabinet auth, telemetry,
/// and full first-time client installation.
/// </summary>
public sealed partial class LauncherEngine
{
    /// <summary>
    /// One options instance serves every read and write. Case-insensitive names let server and file
    /// JSON use any property casing, and indentation keeps the saved settings and pack state files
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A single client is reused for every request. Its 15-minute timeout is only an outer cap,
    /// because the short calls link their own 5, 10 or 15 second limits onto the caller's token.
    /// </summary>
    private readonly HttpClient _http;

    // --- Windows DPAPI for secure token storage ---
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// Reverses CryptProtectData. Both calls return false on failure. On success they hand back an
    /// output blob allocated by the system, which must be released with LocalFree rather than
    /// Marshal.FreeHGlobal.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr, nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// Releases the output buffers that the two crypt32 calls allocate; ProtectToken and
    /// UnprotectToken call it from their finally blocks.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Mirrors the native byte-blob struct field for field, so the sequential layout and the
    /// int-then-pointer order must stay as they are. cbData is the byte count and pbData points at
    /// unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>Launcher version read from the executing assembly.</summary>
    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// The launcher's own exe (under Mono the process path is the mono binary). The self-update
    /// names (.new, .old) and the config location are all built from this value.
    /// </summary>
    public static string ExecutablePath => typeof(LauncherEngine).Assembly.Location;
    public static string ExecutableDirectory => Path.GetDirectoryName(ExecutablePath) ?? AppContext.BaseDirectory;
    /// <summary>
    /// Settings live beside the executable rather than in a per-user folder, so every account that
    /// runs this copy shares one file.
    /// </summary>
    public static string ConfigFilePath => Path.Combine(ExecutableDirectory, "launcher.json");

    public LauncherEngine()
    {
        // Every request carries the three-part launcher version in its User-Agent.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ArenaPvPLauncher/" + CurrentVersion);
    }

    /// <summary>
    /// Returns settings from launcher.json, repairing them along the way, or fresh defaults. Each
    /// migration step copies values from a new LauncherConfig and saves at once, so a repaired file
    /// can be written up to three times in one call; a failed save keeps the repaired settings for
    /// this run. Any other exception, such as malformed JSON, discards the file's contents and falls
    /// back to defaults, which are not saved here.
    /// </summary>
    public LauncherConfig LoadConfig()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                var json = File.ReadAllText(ConfigFilePath);
                var cfg = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions);
                if (cfg is not null)
                {
                    // An empty game folder means the executable's own folder.
                    if (string.IsNullOrWhiteSpace(cfg.GameDirectory))
                    {
                        cfg.GameDirectory = ExecutableDirectory;
                    }
                    // Migrate old hardcoded local configs to current defaults
                    if (string.Equals(cfg.ServerHost, "192.168.1.135", StringComparison.OrdinalIgnoreCase) ||
                        cfg.ManifestUrl.Contains("192.168.1.135", StringComparison.OrdinalIgnoreCase))
                    {
                        // A config pointing at one particular old host, either as ServerHost or
                        // inside ManifestUrl, gets all five connection fields reset together so
                        // that hosts, ports and URLs stay consistent with each other.
                        var defaultCfg = new LauncherConfig();
                        cfg.ManifestUrl = defaultCfg.ManifestUrl;
                        cfg.WebsiteUrl = defaultCfg.WebsiteUrl;
                        cfg.ServerHost = defaultCfg.ServerHost;
                        cfg.LoginPort = defaultCfg.LoginPort;
                        cfg.GamePort = defaultCfg.GamePort;
                        SaveConfigToDirectory(ExecutableDirectory, cfg);
                    }

                    // Migrate legacy :41819 website urls or fix empty website url
                    if (string.IsNullOrWhiteSpace(cfg.WebsiteUrl) ||
                        cfg.WebsiteUrl.Contains(":41819", StringComparison.OrdinalIgnoreCase))
                    {
                        // A blank website URL, or one that still carries the legacy port, is
                        // replaced by the default and saved.
                        cfg.WebsiteUrl = new LauncherConfig().WebsiteUrl;
                        SaveConfigToDirectory(ExecutableDirectory, cfg);
                    }

                    if (string.IsNullOrWhiteSpace(cfg.DiscordAppId))
                    {
                        // An empty app id is filled from the defaults and saved, so older files
                        // gain the value without user action.
                        cfg.DiscordAppId = new LauncherConfig().DiscordAppId;
                        SaveConfigToDirectory(ExecutableDirectory, cfg);
                    }

                    return cfg;
                }
            }
        }
        catch
        {
            // fall through to defaults
        }

        // Without a readable config, the default folder is the executable's own. The exception is
        // when that folder lacks a full client and the fixed fallback folder has one. For example,
        // a launcher run from a downloads folder then picks up a client already installed in the
        // fallback location.
        var defaultGameDir = ExecutableDirectory;
        if (!IsFullClientInstalled(defaultGameDir) && IsFullClientInstalled(@"C:\Games\ArenaPVP"))
        {
            defaultGameDir = @"C:\Games\ArenaPVP";
        }

        return new LauncherConfig { GameDirectory = defaultGameDir };
    }

    /// <summary>
    /// Writes the whole config over launcher.json beside the executable. Unlike
    /// SaveConfigToDirectory, IO errors propagate to the caller.
    /// </summary>
    public void SaveConfig(LauncherConfig config)
    {
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(ConfigFilePath, json);
    }

    /// <summary>
    /// Writes a launcher.json into another folder, creating the folder first. Any failure is
    /// swallowed, so the caller gets no signal that nothing was written.
    /// </summary>
    public void SaveConfigToDirectory(string directory, LauncherConfig config)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(config, JsonOptions);
            File.WriteAllText(Path.Combine(directory, "launcher.json"), json);
        }
        catch
        {
            // silent fallback
        }
    }

    /// <summary>
    /// Reports whether a TCP connection to host:port opens within timeoutMs. Refusal, name
    /// resolution failure and timeout all return false. The token source cancels the pending
    /// connect when the timeout elapses, and disposing the client closes the connection straight
    /// away, so only reachability is tested.
    /// </summary>
    public static async Task<bool> CheckTcpPortAsync(string host, int port, int timeoutMs = 1500)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<UpdateManifest> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        // Appends the current Unix seconds as a t parameter, using & when the URL already has a
        // query. The URL then changes every second, so caches keyed on the full URL don't return
        // an old manifest.
        var finalUrl = manifestUrl.Contains('?') ? $"{manifestUrl}&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" : $"{manifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        // Reading headers first lets the JSON deserialize straight from the network stream. A
        // non-success status throws HttpRequestException here, and network errors propagate too,
        // since this method catches nothing.
        using var response = await _http.GetAsync(finalUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonOptions, ct);
        // A body of JSON null deserializes to null and becomes InvalidDataException; malformed
        // JSON throws JsonException instead.
        return manifest ?? throw new InvalidDataException("Empty manifest received from update server.");
    }

    /// <summary>
    /// Best-effort stats fetch with a 5-second limit linked to the caller's token. A non-success
    /// status, any error and any cancellation, including by the caller, return null instead of
    /// throwing, so callers must read null as "no data".
    /// </summary>
    public async Task<TelemetryResponse?> FetchTelemetryAsync(string websiteUrl, CancellationToken ct)
    {
        try
        {
            // TrimEnd avoids a double slash when the configured URL ends with one.
            var baseUrl = websiteUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/floating-stats?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var stream = await response.Content.ReadAsStreamAsync(timeoutCts.Token);
            return await JsonSerializer.DeserializeAsync<TelemetryResponse>(stream, JsonOptions, timeoutCts.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Posts the credentials as JSON. The server's response is returned only when the status is
    /// success, Ok is true and Cabinet is present. Every other outcome becomes a fresh failure
    /// response carrying the server's error text or a status-based message. Network errors and the
    /// 15-second timeout are not caught and propagate as exceptions.
    /// </summary>
    public async Task<CabinetAuthResponse> LoginCabinetAsync(string websiteUrl, string identifier, string password, CancellationToken ct)
    {
        var baseUrl = websiteUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/launcher/login";

        // The device label joins the machine and account names; for example, machine "PC1" and
        // user "player" give "PC1 (player)".
        var loginBody = new
        {
            identifier = identifier,
            password = password,
            deviceLabel = Environment.MachineName + " (" + Environment.UserName + ")"
        };

        // This is serialized without JsonOptions, so the property names go out exactly as written
        // above, in camelCase.
        var json = JsonSerializer.Serialize(loginBody);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

        using var response = await _http.SendAsync(req, timeoutCts.Token);
        // The body is read whatever the status, so error responses can still supply an error
        // message.
        var content = await response.Content.ReadAsStringAsync(timeoutCts.Token);

        CabinetAuthResponse? result = null;
        try
        {
            // A body that isn't JSON, such as an HTML error page, leaves result null instead of
            // throwing.
            result = JsonSerializer.Deserialize<CabinetAuthResponse>(content, JsonOptions);
        }
        catch
        {
            // fallback
        }

        if (response.IsSuccessStatusCode && result is not null && result.Ok && result.Cabinet is not null)
        {
            return result;
        }

        var errorMsg = result?.Error;
        if (string.IsNullOrWhiteSpace(errorMsg))
        {
            // For example, a 502 with an empty body yields "Sign-in failed (HTTP 502)."
            errorMsg = $"Sign-in failed (HTTP {(int)response.StatusCode}).";
        }

        return new CabinetAuthResponse
        {
            Ok = false,
            Authenticated = false,
            Error = errorMsg
        };
    }

    /// <summary>
    /// Checks a saved bearer token against the session endpoint; an empty token fails without any
    /// request. Success needs a success status, Authenticated true and a Cabinet, and then the
    /// response's Token is overwritten with the token that was sent. As with login, transport
    /// errors and the 10-second timeout propagate, while bad JSON or a rejected token produce a
    /// failure response.
    /// </summary>
    public async Task<CabinetAuthResponse> ValidateCabinetSessionAsync(string websiteUrl, string token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new CabinetAuthResponse { Ok = false, Authenticated = false, Error = "No saved session." };
        }

        var baseUrl = websiteUrl.TrimEnd('/');
        var url = $"{baseUrl}/api/launcher/session?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

        using var response = await _http.SendAsync(req, timeoutCts.Token);
        var content = await response.Content.ReadAsStringAsync(timeoutCts.Token);

        CabinetAuthResponse? result = null;
        try
        {
            result = JsonSerializer.Deserialize<CabinetAuthResponse>(content, JsonOptions);
        }
        catch
        {
            // fallback
        }

        if (response.IsSuccessStatusCode && result is not null && result.Authenticated && result.Cabinet is not null)
        {
            result.Token = token; // persist active token
            return result;
        }

        // The expiry message is used whenever the server gave no error text, including when the
        // body could not be parsed.
        return new CabinetAuthResponse
        {
            Ok = false,
            Authenticated = false,
            Error = string.IsNullOrWhiteSpace(result?.Error) ? "Cabinet session expired. Please sign in again." : result.Error
        };
    }

    /// <summary>
    /// Asks the server to end the session, with its own 5-second limit independent of any caller
    /// token. The response is never inspected and every error is swallowed, so this method
    /// completes without throwing. An empty token returns at once.
    /// </summary>
    public async Task LogoutCabinetAsync(string websiteUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            var baseUrl = websiteUrl.TrimEnd('/');
            var url = $"{baseUrl}/api/launcher/logout";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var resp = await _http.SendAsync(req, cts.Token);
        }
        catch
        {
            // silent
        }
    }

    /// <summary>
    /// Encrypts the token with DPAPI and returns the encrypted blob as Base64. Empty input and any
    /// failure both return "", so callers can't tell "nothing to store" from "encryption failed".
    /// The input copy comes from AllocHGlobal and is freed with FreeHGlobal; the output blob comes
    /// from the system and is freed with LocalFree. Both are freed in finally, so neither leaks on
    /// an early return.
    /// </summary>
    public static string ProtectToken(string plainToken)
    {
        if (string.IsNullOrWhiteSpace(plainToken))
        {
            return "";
        }

        var bytes = Encoding.UTF8.GetBytes(plainToken);
        var buffer = new DATA_BLOB { cbData = bytes.Length, pbData = Marshal.AllocHGlobal(bytes.Length) };
        DATA_BLOB output = default;

        try
        {
            Marshal.Copy(bytes, 0, buffer.pbData, bytes.Length);
            // The description string is stored inside the blob and does not affect whether
            // decryption succeeds.
            if (!CryptProtectData(ref buffer, "ArenaPvPCabinet", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, out output))
            {
                return "";
            }

            var encrypted = new byte[output.cbData];
            Marshal.Copy(output.pbData, encrypted, 0, output.cbData);
            return Convert.ToBase64String(encrypted);
        }
        catch
        {
            return "";
        }
        finally
        {
            if (buffer.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer.pbData);
            }
            if (output.pbData != IntPtr.Zero)
            {
                LocalFree(output.pbData);
            }
        }
    }

    /// <summary>
    /// Reverses ProtectToken. Invalid Base64, a failed decryption or any other error all yield "",
    /// which ValidateCabinetSessionAsync rejects without a request as "No saved session."
    /// </summary>
    public static string UnprotectToken(string protectedBase64)
    {
        if (string.IsNullOrWhiteSpace(protectedBase64))
        {
            return "";
        }

        byte[] encrypted;
        try
        {
            encrypted = Convert.FromBase64String(protectedBase64);
        }
        catch
        {
            return "";
        }

        var buffer = new DATA_BLOB { cbData = encrypted.Length, pbData = Marshal.AllocHGlobal(encrypted.Length) };
        DATA_BLOB output = default;

        try
        {
            Marshal.Copy(encrypted, 0, buffer.pbData, encrypted.Length);
            if (!CryptUnprotectData(ref buffer, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, out output))
            {
                return "";
            }

            var decrypted = new byte[output.cbData];
            Marshal.Copy(output.pbData, decrypted, 0, output.cbData);
            // The bytes are decoded as UTF-8 because ProtectToken encoded them that way.
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return "";
        }
        finally
        {
            if (buffer.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer.pbData);
            }
            if (output.pbData != IntPtr.Zero)
            {
                LocalFree(output.pbData);
            }
        }
    }

    /// <summary>
    /// Downloads the launcher named by the manifest entry to the executable's path plus .new, then
    /// swaps it in and starts the new copy. remote.Url resolves against the manifest URL, so a
    /// relative entry lands in the manifest's folder and an absolute URL is used as is. The
    /// returned SyncResult sets LauncherSelfUpdating because by then a new process has already been
    /// started.
    /// </summary>
    public async Task<SyncResult> ApplyLauncherUpdateAsync(LauncherConfig config, LauncherArtifact remote, IProgress<UpdateProgressInfo> progress, CancellationToken ct)
    {
        var baseUri = new Uri(config.ManifestUrl);
        var remoteUri = new Uri(baseUri, remote.Url).ToString();
        var stagedPath = ExecutablePath + ".new";

        progress.Report(new UpdateProgressInfo
        {
            Status = $"Downloading Arena PVP Launcher v{remote.Version}...",
            Detail = "Verifying SHA-256 package integrity",
            Percent = 5
        });

        // This single download gets the whole 0–100 range. A hash mismatch or network error throws
        // before anything is replaced, and its .part file is removed.
        await DownloadFileWithProgressAsync(
            remoteUri,
            stagedPath,
            remote.Size,
            remote.Sha256,
            $"ArenaPvPLauncher v{remote.Version}",
            0,
            100,
            progress,
            ct);

        progress.Report(new UpdateProgressInfo
        {
            Status = $"Applying Launcher v{remote.Version}...",
            Detail = "Restarting launcher...",
            Percent = 100
        });

        // Exceptions from the swap propagate, after the backup has been moved back where possible.
        ReplaceExecutableAndRestart(ExecutablePath, stagedPath);

        return new SyncResult
        {
            Success = true,
            LauncherSelfUpdating = true,
            Message = $"Updating launcher to v{remote.Version}..."
        };
    }

    /// <summary>
    /// Removes the .old copy left by ReplaceExecutableAndRestart. The old process may still be
    /// running from that file, so a failed delete is ignored and the file is left for a later call.
    /// </summary>
    public static void CleanupPreviousUpdateBackup()
    {
        try
        {
            var oldPath = ExecutablePath + ".old";
            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Compares the local client with the update manifest and brings it in line. The order matters.
    /// The manifest fetch and launcher check run first, so even a missing-client result carries
    /// RemoteLauncher. Then listed deletions run, every tracked file is checked (0–45%), and
    /// mismatched files are downloaded (45–100%). An unsafe tracked path aborts the whole sync with
    /// InvalidDataException, and a download failure propagates, leaving files already replaced in
    /// place.
    /// </summary>
    public async Task<SyncResult> CheckAndSyncAsync(LauncherConfig config, IProgress<UpdateProgressInfo> progress, CancellationToken ct)
    {
        progress.Report(new UpdateProgressInfo
        {
            Status = "Connecting to update server...",
            Detail = config.ManifestUrl,
            Percent = 0
        });

        var manifest = await FetchManifestAsync(config.ManifestUrl, ct);
        var baseUri = new Uri(config.ManifestUrl);

        bool launcherUpdateAvailable = false;
        LauncherArtifact? remoteLauncher = null;

        if (manifest.Launcher is not null)
        {
            var launcher = manifest.Launcher;
            // Without both a hash and a URL the entry is ignored, so the version alone can never
            // trigger an update.
            if (string.IsNullOrWhiteSpace(launcher.Sha256) || string.IsNullOrWhiteSpace(launcher.Url))
            {
                // skip launcher update safely if fields are missing
            }
            else
            {
                launcherUpdateAvailable = await NeedsLauncherUpdateAsync(launcher, ct);
                if (launcherUpdateAvailable)
                {
                    remoteLauncher = launcher;
                }
            }
        }

        // GetFullPath resolves a relative GameDirectory against the current working directory.
        var gameDir = string.IsNullOrWhiteSpace(config.GameDirectory) ? ExecutableDirectory : Path.GetFullPath(config.GameDirectory);
        // The missing-client case returns Success with ClientMissing set and hands back the
        // manifest, without touching the disk.
        if (!IsFullClientInstalled(gameDir))
        {
            progress.Report(new UpdateProgressInfo
            {
                Status = "Full H5 Client Not Detected",
                Detail = "Click INSTALL CLIENT to download (~5.5 GB), or select your existing folder.",
                Percent = 0
            });

            return new SyncResult
            {
                Success = true,
                ClientMissing = true,
                LauncherUpdateAvailable = launcherUpdateAvailable,
                RemoteLauncher = remoteLauncher,
                Message = "Click INSTALL CLIENT to download the full H5 client, or select your existing folder.",
                Manifest = manifest
            };
        }

        // This is usually a no-op, since IsFullClientInstalled already required the folder to
        // exist.
        Directory.CreateDirectory(gameDir);

        // 1) Apply manifest-driven deletions (explicit removals only)
        var deletedCount = 0;
        foreach (var rel in manifest.DeleteFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Only files inside the game folder are removed. Unsafe or absent entries are skipped
            // silently rather than aborting, unlike the tracked files below.
            if (TryResolveSafePath(gameDir, rel, out var target) && File.Exists(target))
            {
                File.Delete(target);
                deletedCount++;
            }
        }

        // 2) Compute manifest hashes and queue files that are missing / mismatched
        var totalFiles = manifest.Files.Count;
        var filesToDownload = new List<ManifestFile>();

        for (var i = 0; i < totalFiles; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];

            // The check phase fills 0–45%. For example, with 200 files, file 100 reports (100 ×
            // 45) / 200 = 22%.
            progress.Report(new UpdateProgressInfo
            {
                Status = $"Checking files ({i + 1}/{totalFiles})...",
                Detail = entry.Path,
                Percent = totalFiles == 0 ? 50 : (int)(((i + 1) * 45.0) / totalFiles)
            });

            if (!TryResolveSafePath(gameDir, entry.Path, out var localPath))
            {
                throw new InvalidDataException("Unsafe file path in manifest: " + entry.Path);
            }

            var matches = false;
            if (File.Exists(localPath))
            {
                var fi = new FileInfo(localPath);
                // The size check skips hashing when the length already differs. A manifest size of
                // zero or less means unknown, so such a file is always hashed.
                if (entry.Size <= 0 || fi.Length == entry.Size)
                {
                    var hash = await ComputeSha256Async(localPath, ct);
                    matches = string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (!matches)
            {
                filesToDownload.Add(entry);
            }
        }

        // 3) Stream-download only mismatched files
        var totalBytes = filesToDownload.Sum(f => Math.Max(f.Size, 1));
        // Each file weighs its manifest size, or 1 byte when the size is unknown. This keeps
        // totalBytes above zero and lets unknown files still move the bar.
        long downloadedBytesSoFar = 0;

        for (var i = 0; i < filesToDownload.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = filesToDownload[i];

            if (!TryResolveSafePath(gameDir, entry.Path, out var destinationPath))
            {
                throw new InvalidDataException("Unsafe file path in manifest: " + entry.Path);
            }

            var dirName = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            var fileUri = new Uri(baseUri, entry.Url).ToString();
            // The download phase maps cumulative bytes onto 45–100%. Example: with 1000 bytes
            // queued, 250 done and a 250-byte file next, the file spans 45 + 13 = 58% to 45 + 27 =
            // 72%. The offsets come from 250 × 55 / 1000 = 13.75 and 500 × 55 / 1000 = 27.5, both
            // truncated.
            var startPct = 45 + (int)(downloadedBytesSoFar * 55.0 / Math.Max(totalBytes, 1));
            var endPct = 45 + (int)(((downloadedBytesSoFar + Math.Max(entry.Size, 1)) * 55.0) / Math.Max(totalBytes, 1));

            await DownloadFileWithProgressAsync(
                fileUri,
                destinationPath,
                entry.Size,
                entry.Sha256,
                $"({i + 1}/{filesToDownload.Count}) {entry.Path}",
                startPct,
                endPct,
                progress,
                ct);

            // This advances by the same weight used for totalBytes, so consecutive files' ranges
            // meet end to end.
            downloadedBytesSoFar += Math.Max(entry.Size, 1);
        }

        var detail = filesToDownload.Count == 0
            ? $"All {totalFiles} tracked files are up to date."
            : $"Updated {filesToDownload.Count} of {totalFiles} files. Ready to play!";

        progress.Report(new UpdateProgressInfo
        {
            Status = "Ready to Play",
            Detail = detail,
            Percent = 100
        });

        return new SyncResult
        {
            Success = true,
            LauncherUpdateAvailable = launcherUpdateAvailable,
            RemoteLauncher = remoteLauncher,
            CheckedCount = totalFiles,
            UpdatedCount = filesToDownload.Count,
            DeletedCount = deletedCount,
            Message = detail,
            Manifest = manifest
        };
    }

    /// <summary>
    /// Launcher self-update: version comparison, then SHA-256 comparison against manifest launcher entry.
    /// </summary>
    private async Task<bool> NeedsLauncherUpdateAsync(LauncherArtifact remote, CancellationToken ct)
    {
        // Versions decide first and are compared part by part numerically, so remote "1.4.10"
        // beats current "1.4.2". An older remote never triggers an update even if the hashes
        // differ. Equal or unparsable versions fall through to comparing the running executable's
        // SHA-256 with the manifest's, which catches a rebuilt binary published under the same
        // version.
        if (Version.TryParse(CurrentVersion, out var current) && Version.TryParse(remote.Version, out var target))
        {
            if (target > current)
            {
                return true;
            }
            if (target < current)
            {
                return false;
            }
        }

        // Without the executable on disk or a remote hash there is nothing to compare, so no
        // update is reported.
        if (!File.Exists(ExecutablePath) || string.IsNullOrWhiteSpace(remote.Sha256))
        {
            return false;
        }

        var localHash = await ComputeSha256Async(ExecutablePath, ct);
        return !string.Equals(localHash, remote.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Streams a file with percentage progress, computes SHA-256, and verifies.</summary>
    private async Task DownloadFileWithProgressAsync(
        string url,
        string destinationPath,
        long expectedSize,
        string expectedSha256,
        string label,
        int startPct,
        int endPct,
        IProgress<UpdateProgressInfo> progress,
        CancellationToken ct)
    {
        // Bytes go to a .part file beside the destination and replace the destination only after
        // the hash check, so a failed or cancelled download never leaves a half-written target.
        // FileMode.Create discards any earlier .part, because this path does not resume.
        var tempPath = destinationPath + ".part";
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the manifest size is used. If both are zero,
            // progress sits halfway through this file's range.
            var contentLength = response.Content.Headers.ContentLength ?? expectedSize;
            using var remoteStream = await response.Content.ReadAsStreamAsync(ct);
            using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            long totalRead = 0;
            var sw = Stopwatch.StartNew();
            long lastReportMs = 0;

            int bytesRead;
            while ((bytesRead = await remoteStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;

                // Progress is reported at most every 100 ms, plus once at the final byte when the
                // length is known, so a fast download doesn't flood the progress receiver.
                if (sw.ElapsedMilliseconds - lastReportMs >= 100 || totalRead == contentLength)
                {
                    lastReportMs = sw.ElapsedMilliseconds;
                    var fileFraction = contentLength > 0 ? Math.Clamp((double)totalRead / contentLength, 0.0, 1.0) : 0.5;
                    // For example, a 58–72% range half downloaded reports 58 + (int)(14 × 0.5) =
                    // 65%.
                    var percent = startPct + (int)((endPct - startPct) * fileFraction);
                    var speedMbPerSec = sw.Elapsed.TotalSeconds > 0.05 ? (totalRead / 1024.0 / 1024.0) / sw.Elapsed.TotalSeconds : 0;

                    progress.Report(new UpdateProgressInfo
                    {
                        Status = "Downloading " + label,
                        Detail = $"{FormatBytes(totalRead)} / {FormatBytes(Math.Max(contentLength, totalRead))}  ({speedMbPerSec:F1} MB/s)",
                        Percent = Math.Clamp(percent, 0, 100)
                    });
                }
            }

            // Flushes and closes the FileShare.None handle before the file is reopened for hashing
            // and moved; the later using dispose then does nothing.
            await fileStream.DisposeAsync();

            // An empty expected hash skips verification entirely.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                var downloadedHash = await ComputeSha256Async(tempPath, ct);
                if (!string.Equals(downloadedHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"SHA-256 mismatch for {label}. Expected {expectedSha256}, got {downloadedHash}.");
                }
            }

            File.Move(tempPath, destinationPath, overwrite: true);
        }
        catch
        {
            // On any failure, cancellation included, the .part file is removed and the original
            // exception rethrown. A delete error here is ignored so it cannot hide the original.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
            throw;
        }
    }

    /// <summary>Windows does not allow deleting a running EXE; on-the-fly backup rotation routine.</summary>
    private static void ReplaceExecutableAndRestart(string currentExe, string stagedExe)
    {
        // Windows lets a running executable be renamed but not deleted, so the live file is moved
        // to .old and the staged file is moved into its name. A stale .old from an earlier update
        // is deleted first; if that delete fails, the overwriting move below still tries.
        var backupPath = currentExe + ".old";

        try
        {
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
        }
        catch
        {
            // ignore
        }

        // If this move fails, nothing has changed yet and the exception propagates.
        File.Move(currentExe, backupPath, overwrite: true);

        try
        {
            File.Move(stagedExe, currentExe, overwrite: true);
        }
        catch
        {
            // If the staged file can't take the executable's name, the backup is moved back so the
            // launcher stays runnable, and the original error is rethrown. A failed restore leaves
            // only the .old file.
            try
            {
                File.Move(backupPath, currentExe, overwrite: true);
            }
            catch
            {
                // failed
            }

            throw;
        }

        // Starting through the shell launches the new copy as a separate process; this method does
        // not end the current one.
        var startInfo = new ProcessStartInfo
        {
            FileName = currentExe,
            WorkingDirectory = Path.GetDirectoryName(currentExe) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    /// <summary>
    /// Maps a manifest or archive path under rootDir and rejects anything that resolves outside it.
    /// Forward slashes become the platform separator and leading separators are stripped, so
    /// "/Maps/a.map" and "Maps/a.map" resolve alike. After GetFullPath collapses "..", the result
    /// must start with the root plus a separator. Under C:\Game, "Maps/a.map" gives
    /// C:\Game\Maps\a.map, while "../x.dll" gives C:\x.dll and is refused. Empty paths and paths
    /// resolving to the root itself are refused too.
    /// </summary>
    public static bool TryResolveSafePath(string rootDir, string relativePath, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Trimming trailing separators first keeps the prefix at exactly one separator, whether
        // rootDir was given as C:\Game or C:\Game\.
        var root = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = root + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(prefix, relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar)));

        // The ordinal case-insensitive match suits Windows paths. A drive-qualified entry such as
        // D:\x replaces the root inside Path.Combine and fails this check as well.
        if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = combined;
        return true;
    }

    /// <summary>
    /// Returns the hash as lowercase hex; every comparison in this class ignores case, so manifests
    /// may use either. The file is opened with FileShare.Read, so opening fails while another
    /// process holds it open for writing.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await Task.Run(() => sha.ComputeHash(stream), ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// A folder counts as a full client only when it holds all four named subfolders, matched
    /// case-insensitively, each with at least one entry. A missing folder or an empty string fails
    /// at once. The check looks only at structure and reads no file contents.
    /// </summary>
    public static bool IsFullClientInstalled(string gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir))
        {
            return false;
        }

        var requiredDirs = new[] { "Maps", "SysTextures", "Textures", "Animations" };
        foreach (var req in requiredDirs)
        {
            var actual = Directory.EnumerateDirectories(gameDir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), req, StringComparison.OrdinalIgnoreCase));
            if (actual is null || !Directory.EnumerateFileSystemEntries(actual).Any())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the current game folder if it holds a full client, else the executable's folder if
    /// that does, else a fixed fallback folder.
    /// </summary>
    public static string SuggestDefaultInstallDirectory(string currentGameDir)
    {
        if (IsFullClientInstalled(currentGameDir))
        {
            return Path.GetFullPath(currentGameDir);
        }

        var exeDir = ExecutableDirectory;
        if (IsFullClientInstalled(exeDir))
        {
            return exeDir;
        }

        var lowerExeDir = exeDir.ToLowerInvariant();
        if (lowerExeDir.Contains(@"\downloads") || lowerExeDir.Contains(@"\desktop") || lowerExeDir.Contains(@"\temp") || lowerExeDir.Contains(@"program files"))
        {
            return @"C:\Games\ArenaPVP";
        }

        return @"C:\Games\ArenaPVP";
    }

    /// <summary>
    /// Fetches the pack list with the same per-second t parameter as FetchManifestAsync. A null
    /// manifest or one with no packs throws InvalidDataException, so InstallFullClientAsync can
    /// count on at least one pack.
    /// </summary>
    public async Task<ClientInstallManifest> FetchClientInstallManifestAsync(string installManifestUrl, CancellationToken ct)
    {
        var finalUrl = installManifestUrl.Contains('?') ? $"{installManifestUrl}&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" : $"{installManifestUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        using var response = await _http.GetAsync(finalUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        var manifest = await JsonSerializer.DeserializeAsync<ClientInstallManifest>(stream, JsonOptions, ct);
        if (manifest is null || manifest.Packs.Count == 0)
        {
            throw new InvalidDataException("Empty client install manifest received from CDN.");
        }

        return manifest;
    }

    /// <summary>
    /// Installs the base client pack by pack into TargetDirectory. A state file there maps pack id
    /// to SHA-256, and packs recorded with their current hash are skipped, so an interrupted or
    /// repeated install picks up where it stopped. A pack whose manifest hash changed is installed
    /// again. Each pack is downloaded into a cache subfolder, extracted over the target, deleted,
    /// and only then recorded. Afterwards the launcher is copied in and a shortcut made if
    /// requested; errors and cancellation propagate, keeping packs recorded so far.
    /// </summary>
    public async Task<ClientInstallResult> InstallFullClientAsync(ClientInstallManifest manifest, ClientInstallOptions options, IProgress<UpdateProgressInfo> progress, CancellationToken ct)
    {
        var targetDir = Path.GetFullPath(options.TargetDirectory);
        Directory.CreateDirectory(targetDir);

        // Optional packs are dropped only when SkipOptionalAudio is set.
        var packs = manifest.Packs.Where(p => !options.SkipOptionalAudio || !p.Optional).ToList();
        var statePath = Path.Combine(targetDir, ".arena-installed-packs.json");
        var installedMap = LoadInstalledPackState(statePath);

        var pendingPacks = packs.Where(p =>
                !installedMap.TryGetValue(p.Id, out var sha) ||
                !string.Equals(sha, p.Sha256, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var skippedCount = packs.Count - pendingPacks.Count;

        if (pendingPacks.Count > 0)
        {
            // Calculate required space: uncompressed extracted files + drive headroom
            var totalUncompressed = pendingPacks.Sum(p => Math.Max(p.UncompressedSize, p.Size));
            // The space estimate adds each pending pack's extracted size (or its compressed size
            // if larger), room for the largest archive in the cache, and 512 MB of headroom.
            // Example: packs of 1.5 GB and 0.8 GB that extract to 2 GB and 1 GB need 2 + 1 + 1.5 +
            // 0.5 = 5 GB free.
            var maxPack = pendingPacks.Max(p => p.Size);
            var estimatedRequired = totalUncompressed + maxPack + (512L * 1024 * 1024);

            var driveRoot = Path.GetPathRoot(targetDir);
            if (!string.IsNullOrEmpty(driveRoot))
            {
                // The first catch rethrows the space error, which is an IOException. DriveInfo
                // failures of other types fall to the second catch and are ignored, so a drive
                // that can't be queried does not block installation.
                try
                {
                    var drive = new DriveInfo(driveRoot);
                    if (drive.IsReady && drive.AvailableFreeSpace < estimatedRequired)
                    {
                        throw new IOException($"Not enough free disk space on {drive.Name}. Need about {FormatBytes(estimatedRequired)}, but only {FormatBytes(drive.AvailableFreeSpace)} is available.");
                    }
                }
                catch (IOException)
                {
                    throw;
                }
                catch
                {
                    // ignore drive info errors
                }
            }
        }

        var cacheDir = Path.Combine(targetDir, ".arena-install-cache");
        Directory.CreateDirectory(cacheDir);

        // Install progress spans 0–100% by compressed size, with unknown sizes weighted as 1 byte.
        var totalBytes = pendingPacks.Sum(p => Math.Max(p.Size, 1));
        long completedDownloadBytes = 0;
        var installedNow = 0;

        for (var i = 0; i < pendingPacks.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var pack = pendingPacks[i];
            var packLabel = $"[{i + 1}/{pendingPacks.Count}] {pack.Name}";
            if (!TryResolveSafePath(cacheDir, pack.File, out var zipPath))
            {
                throw new InvalidDataException("Unsafe pack file name in install manifest: " + pack.File);
            }

            // Each pack's share of the bar is split 85% download and 15% extraction. With 1000
            // bytes pending, none done and a 400-byte pack, download covers 0–34% and extraction
            // 34–40%.
            var baseStartPct = (int)((completedDownloadBytes * 100.0) / Math.Max(totalBytes, 1));
            var dlEndPct = (int)(((completedDownloadBytes + (pack.Size * 0.85)) * 100.0) / Math.Max(totalBytes, 1));
            var extractEndPct = (int)(((completedDownloadBytes + pack.Size) * 100.0) / Math.Max(totalBytes, 1));

            // Completed bytes and the grand total are passed in so the download detail text shows
            // progress across all packs, not just this one.
            await DownloadResumablePackAsync(pack.Url, zipPath, pack.Size, pack.Sha256, packLabel, baseStartPct, dlEndPct, completedDownloadBytes, totalBytes, progress, ct);

            progress.Report(new UpdateProgressInfo
            {
                Status = "Extracting " + packLabel + "...",
                Detail = $"{pack.FileCount} files ({FormatBytes(pack.UncompressedSize)}) -> {targetDir}",
                Percent = Math.Clamp(dlEndPct, 0, 99)
            });

            await ExtractZipSafelyAsync(zipPath, targetDir, packLabel, dlEndPct, extractEndPct, progress, ct);

            try
            {
                // The archive is deleted before the state is saved. A crash between the two steps
                // means the pack is downloaded and extracted again on the next run.
                File.Delete(zipPath);
            }
            catch
            {
                // ignore
            }

            // Saving after every pack is what makes the install resumable one pack at a time.
            installedMap[pack.Id] = pack.Sha256;
            SaveInstalledPackState(statePath, installedMap);

            completedDownloadBytes += Math.Max(pack.Size, 1);
            installedNow++;
        }

        try
        {
            // The cache folder is removed only when empty, and the non-recursive delete never
            // takes other files with it.
            if (Directory.Exists(cacheDir) && !Directory.EnumerateFileSystemEntries(cacheDir).Any())
            {
                Directory.Delete(cacheDir, recursive: false);
            }
        }
        catch
        {
            // ignore
        }

        var launcherPath = ExecutablePath;
        try
        {
            // The running launcher is copied into the target folder unless it already runs from
            // there. On success the shortcut points at the copy; if the copy fails, it points at
            // the running file instead.
            var targetExe = Path.Combine(targetDir, "ArenaPvPLauncher.exe");
            if (File.Exists(ExecutablePath) && !string.Equals(Path.GetFullPath(ExecutablePath), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(ExecutablePath, targetExe, overwrite: true);
                launcherPath = targetExe;
            }
        }
        catch
        {
            // ignore
        }

        if (options.CreateDesktopShortcut)
        {
            TryCreateDesktopShortcut(launcherPath, targetDir);
        }

        // Progress reaches 100% only here, because every earlier report in the install path is
        // capped at 99.
        progress.Report(new UpdateProgressInfo
        {
            Status = "Base Client Installed!",
            Detail = $"Installed {installedNow} pack(s) ({skippedCount} already present). Applying Arena PVP patch...",
            Percent = 100
        });

        return new ClientInstallResult
        {
            Success = true,
            InstalledPacks = installedNow,
            SkippedPacks = skippedCount,
            TargetDirectory = targetDir,
            Message = "Full client ready in " + targetDir + "."
        };
    }

    private async Task DownloadResumablePackAsync(
        string url,
        string destinationPath,
        long expectedSize,
        string expectedSha256,
        string label,
        int startPct,
        int endPct,
        long priorCompletedBytes,
        long grandTotalBytes,
        IProgress<UpdateProgressInfo> progress,
        CancellationToken ct)
    {
        // Downloads one pack with resume and up to four attempts. A finished archive already at
        // the destination is reused when its length and hash match. Bytes build up in a .part file
        // across attempts and runs, continued with an HTTP Range request, and the file is hashed
        // and moved into place only when complete. Cancellation is rethrown at once. Other
        // failures wait 3, 6, then 9 seconds before retrying, and the fourth failure propagates.
        var partPath = destinationPath + ".part";

        // Without an expected hash this reuse check is skipped, and the archive is downloaded
        // again and moved over the existing one.
        if (File.Exists(destinationPath) && !string.IsNullOrWhiteSpace(expectedSha256))
        {
            var fi = new FileInfo(destinationPath);
            if (expectedSize <= 0 || fi.Length == expectedSize)
            {
                progress.Report(new UpdateProgressInfo
                {
                    Status = "Verifying cached " + label + "...",
                    Detail = "Checking SHA-256 checksum",
                    Percent = Math.Clamp(endPct, 0, 99)
                });

                var localHash = await ComputeSha256Async(destinationPath, ct);
                if (string.Equals(localHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // A cached archive of the wrong size or hash is removed so that it cannot be mistaken
            // for a good one later.
            try { File.Delete(destinationPath); } catch { }
        }

        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                long existingLen = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                // A .part file longer than the expected size cannot be a prefix of the pack, so it
                // is discarded.
                if (expectedSize > 0 && existingLen > expectedSize)
                {
                    File.Delete(partPath);
                    existingLen = 0L;
                }

                // A .part already at the expected size skips the request and goes straight to
                // verification. With an unknown size, a request is always sent.
                if (expectedSize <= 0 || existingLen != expectedSize)
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // For example, with 1000 bytes expected and 400 already on disk, the request
                    // asks for bytes 400 onward.
                    if (existingLen > 0)
                    {
                        req.Headers.Range = new RangeHeaderValue(existingLen, null);
                    }

                    using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // A 416 reply means the server rejects the offset. The partial file is
                    // dropped, and the next attempt starts from zero without a delay.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        File.Delete(partPath);
                        existingLen = 0L;
                        continue;
                    }
                    else
                    {
                        response.EnsureSuccessStatusCode();

                        // Only a 206 reply to a Range request is a real resume. A 200 means the
                        // server sent the whole file, so writing restarts at zero with
                        // FileMode.Create instead of appending.
                        var resumed = response.StatusCode == HttpStatusCode.PartialContent && existingLen > 0;
                        if (!resumed && existingLen > 0)
                        {
                            existingLen = 0L;
                        }

                        // The expected size wins when known. Otherwise the total is the bytes on
                        // disk plus this response's Content-Length, for example 400 + 600 = 1000.
                        var contentLength = expectedSize > 0 ? expectedSize : existingLen + (response.Content.Headers.ContentLength ?? 0);

                        FileMode fileMode = resumed ? FileMode.Append : FileMode.Create;
                        using var remoteStream = await response.Content.ReadAsStreamAsync(ct);
                        using var fileStream = new FileStream(partPath, fileMode, FileAccess.Write, FileShare.None, 262144, useAsync: true);

                        var buffer = new byte[262144];
                        long sessionBytes = 0;
                        long totalRead = existingLen;
                        var sw = Stopwatch.StartNew();
                        long lastReportMs = 0;

                        int bytesRead;
                        while ((bytesRead = await remoteStream.ReadAsync(buffer, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                            sessionBytes += bytesRead;
                            totalRead += bytesRead;

                            if (sw.ElapsedMilliseconds - lastReportMs >= 150 || (contentLength > 0 && totalRead >= contentLength))
                            {
                                lastReportMs = sw.ElapsedMilliseconds;
                                var fileFraction = contentLength > 0 ? Math.Clamp((double)totalRead / contentLength, 0.0, 1.0) : 0.5;
                                var percent = startPct + (int)((endPct - startPct) * fileFraction);
                                // Speed counts only this session's bytes, so resumed bytes don't
                                // inflate it. It stays at zero for the first quarter second to
                                // avoid wild early figures.
                                var speedBytesPerSec = sw.Elapsed.TotalSeconds > 0.25 ? sessionBytes / sw.Elapsed.TotalSeconds : 0;
                                var speedMbPerSec = speedBytesPerSec / 1024.0 / 1024.0;
                                
                                var downloadedOverall = priorCompletedBytes + totalRead;
                                var remainingBytes = Math.Max(0L, grandTotalBytes - downloadedOverall);
                                // The ETA covers all remaining packs: 2 GB left at 4 MB/s gives
                                // 512 s, shown as "8m 32s". Below 10 KB/s it shows "--".
                                var etaStr = speedBytesPerSec > 10240 ? FormatEta(TimeSpan.FromSeconds(remainingBytes / speedBytesPerSec)) : "--";

                                progress.Report(new UpdateProgressInfo
                                {
                                    Status = "Downloading " + label,
                                    Detail = $"{FormatBytes(downloadedOverall)} / {FormatBytes(grandTotalBytes)}  |  {speedMbPerSec:F1} MB/s  |  ETA {etaStr}",
                                    Percent = Math.Clamp(percent, 0, 99)
                                });
                            }
                        }
                    }
                }

                // The hash is checked on every attempt, including when no bytes were fetched
                // because the .part was already complete.
                if (!string.IsNullOrWhiteSpace(expectedSha256))
                {
                    progress.Report(new UpdateProgressInfo
                    {
                        Status = "Verifying " + label + "...",
                        Detail = "Checking SHA-256 integrity",
                        Percent = Math.Clamp(endPct, 0, 99)
                    });

                    var downloadedHash = await ComputeSha256Async(partPath, ct);
                    if (!string.Equals(downloadedHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // A corrupt .part is deleted so the retry downloads the whole pack again
                        // instead of resuming onto bad data.
                        try { File.Delete(partPath); } catch { }
                        throw new InvalidDataException("Integrity check failed for " + label + ". Retrying download...");
                    }
                }

                File.Move(partPath, destinationPath, overwrite: true);
                break; // success!
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception) when (attempt < maxAttempts)
            {
                // The exception filter lets the final attempt's exception escape unchanged.
                // Earlier failures are reported here and retried after attempt × 3 seconds.
                var delaySec = attempt * 3;
                progress.Report(new UpdateProgressInfo
                {
                    Status = "Connection interrupted on " + label,
                    Detail = $"Retrying automatically in {delaySec}s (attempt {attempt + 1}/{maxAttempts})...",
                    Percent = Math.Clamp(startPct, 0, 99)
                });
                await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
            }
        }
    }

    private static async Task ExtractZipSafelyAsync(
        string zipPath,
        string targetDir,
        string label,
        int startPct,
        int endPct,
        IProgress<UpdateProgressInfo> progress,
        CancellationToken ct)
    {
        // Runs the synchronous ZipArchive work on a thread-pool thread so the caller's await isn't
        // blocked. Every entry's path passes TryResolveSafePath, so an entry like "../../x.dll"
        // aborts with InvalidDataException before anything is written outside the target. Files
        // extracted earlier from the same pack stay in place. Existing files are overwritten, so
        // re-extracting after an interruption replaces partial output.
        await Task.Run(() =>
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var entries = archive.Entries;
            // The floor of one keeps the fraction finite even for an empty archive.
            var entryCount = Math.Max(entries.Count, 1);
            var sw = Stopwatch.StartNew();
            long lastReportMs = 0;

            for (var i = 0; i < entries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var entry = entries[i];
                // Directory entries have an empty Name or end in a slash. They are skipped because
                // each file's folder is created on demand below.
                if (string.IsNullOrEmpty(entry.Name) || entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    continue;
                }

                if (!TryResolveSafePath(targetDir, entry.FullName, out var destPath))
                {
                    throw new InvalidDataException("Unsafe path in archive: " + entry.FullName);
                }

                var destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                entry.ExtractToFile(destPath, overwrite: true);

                if (sw.ElapsedMilliseconds - lastReportMs >= 150 || i == entries.Count - 1)
                {
                    lastReportMs = sw.ElapsedMilliseconds;
                    // For example, in a ten-entry archive, index 4 is halfway: 5 / 10 = 0.5.
                    var fraction = (i + 1.0) / entryCount;
                    var percent = startPct + (int)((endPct - startPct) * fraction);
                    progress.Report(new UpdateProgressInfo
                    {
                        Status = $"Extracting {label} ({i + 1}/{entries.Count})",
                        Detail = entry.FullName,
                        Percent = Math.Clamp(percent, 0, 99)
                    });
                }
            }
        }, ct);
    }

    /// <summary>
    /// Reads the pack id → hash map. A missing, unreadable or malformed file yields an empty map,
    /// which makes every pack pending again.
    /// </summary>
    private static Dictionary<string, string> LoadInstalledPackState(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // ignore
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overwrites the state file with the whole map. Write errors are ignored, so the pack just
    /// installed would be installed again on a later run.
    /// </summary>
    private static void SaveInstalledPackState(string path, Dictionary<string, string> map)
    {
        try
        {
            var json = JsonSerializer.Serialize(map, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Creates a desktop shell link to exePath. Its working directory is the exe's folder, or
    /// workingDir only when that can't be derived, and its icon is the exe's first icon. The link
    /// is written through its IPersistFile interface. A missing desktop folder or any COM error is
    /// ignored, so the install never fails over the shortcut.
    /// </summary>
    private static void TryCreateDesktopShortcut(string exePath, string workingDir)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
            {
                return;
            }

            var shortcutPath = Path.Combine(desktop, "Arena PVP.lnk");
            var link = (IShellLinkW)new ShellLink();

            link.SetPath(exePath);
            link.SetWorkingDirectory(Path.GetDirectoryName(exePath) ?? workingDir);
            link.SetDescription("Arena PVP - H5 1+1 Substack");
            link.SetIconLocation(exePath, 0);

            var persist = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
            persist.Save(shortcutPath, false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// A COM import, so the methods must stay in exactly this order to match the native vtable,
    /// including the ones never called. Reordering or removing one would route calls like SetPath
    /// to the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, nint pfd, int fFlags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(nint hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// Rounds down: 3725 seconds gives "1h 02m" and 125 gives "2m 05s". Anything under a minute
    /// shows whole seconds with a floor of 1, so 0.4 s reads "1s".
    /// </summary>
    public static string FormatEta(TimeSpan eta)
    {
        if (eta.TotalHours >= 1)
        {
            return $"{(int)eta.TotalHours}h {eta.Minutes:D2}m";
        }
        if (eta.TotalMinutes >= 1)
        {
            return $"{eta.Minutes}m {eta.Seconds:D2}s";
        }
        return $"{Math.Max(1, eta.Seconds)}s";
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or reaches GB. So 1536 gives "1.5 KB" and 2 TB
    /// stays "2048.0 GB", while negative values are never divided and show in bytes.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB" };
        double d = bytes;
        var i = 0;
        for (; d >= 1024 && i < suffix.Length - 1; d /= 1024, i++)
        {
            // shift
        }
        return $"{d:F1} {suffix[i]}";
    }
}
