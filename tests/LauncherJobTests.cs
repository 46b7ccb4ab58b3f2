/*
 * xUnit builds a new instance for each test, so the constructor makes a fresh temp data folder and
 * starts a stub WebServer on its own port, and Dispose stops the server and deletes the folder.
 * The folder holds one account (player:secret), a served system/notes.txt reading "version 2", and
 * a delete.txt naming system/old.dat; the sign-in, stats and sync tests rely on these. Packs are
 * added per test with AddPack and appear in client-install.json, which the stub rebuilds on every
 * request.
 */
using System.IO.Compression;
using ArenaPvPLauncher;
using ArenaStubs;
using Xunit;

namespace ArenaPvPLauncher.Tests;

/// <summary>Runs the launcher's jobs through LauncherEngine against the stubs/ web server.</summary>
public sealed class LauncherJobTests : IDisposable
{
    /// <summary>
    /// Interlocked gives each instance its own port even when tests run in parallel; the first port
    /// handed out is 18081.
    /// </summary>
    private static int _nextPort = 18080;
    private readonly string _data = Path.Combine(Path.GetTempPath(), "arena-tests-" + Guid.NewGuid().ToString("N"));
    private readonly WebServer _server;
    private readonly string _url;
    private readonly LauncherEngine _engine = new();
    private readonly Progress<UpdateProgressInfo> _progress = new();

    public LauncherJobTests()
    {
        Directory.CreateDirectory(Path.Combine(_data, "files", "system"));
        Directory.CreateDirectory(Path.Combine(_data, "packs"));
        File.WriteAllText(Path.Combine(_data, "accounts.txt"), "player:secret\n");
        File.WriteAllText(Path.Combine(_data, "files", "system", "notes.txt"), "version 2");
        File.WriteAllText(Path.Combine(_data, "delete.txt"), "system/old.dat\n");
        var port = Interlocked.Increment(ref _nextPort);
        _url = $"http://127.0.0.1:{port}/";
        _server = new WebServer(_data, port);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_data, true);
    }

    /// <summary>The game client stand-in, built beside the tests by the README's test command.</summary>
    private static string GameClientExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "l2.exe");

    /// <summary>
    /// The using declaration closes the archive when the method returns, so the zip is complete
    /// before the stub reads it; each entry holds "data " followed by its own name.
    /// </summary>
    private string AddPack(string name, params string[] entries)
    {
        var zip = Path.Combine(_data, "packs", name + ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write("data " + entry);
        }
        return zip;
    }

    [Fact]
    public async Task SignIn_Session_SignOut()
    {
        var wrong = await _engine.LoginCabinetAsync(_url, "player", "bad", CancellationToken.None);
        Assert.False(wrong.Ok);
        Assert.Equal("Wrong username or password.", wrong.Error);

        var login = await _engine.LoginCabinetAsync(_url, "player", "secret", CancellationToken.None);
        Assert.True(login.Ok);
        Assert.Equal("player", login.Cabinet!.Username);

        var session = await _engine.ValidateCabinetSessionAsync(_url, login.Token, CancellationToken.None);
        Assert.True(session.Authenticated);

        // The stub drops the token on logout, so the same token must then fail validation.
        await _engine.LogoutCabinetAsync(_url, login.Token);
        var after = await _engine.ValidateCabinetSessionAsync(_url, login.Token, CancellationToken.None);
        Assert.False(after.Authenticated);
    }

    [Fact]
    public void RememberedToken_RoundTrips()
    {
        var protectedToken = LauncherEngine.ProtectToken("abc123");
        Assert.Equal("abc123", LauncherEngine.UnprotectToken(protectedToken));
    }

    [Fact]
    public async Task Stats_AndPortProbes()
    {
        var stats = await _engine.FetchTelemetryAsync(_url, CancellationToken.None);
        // The expected value is 1 because accounts.txt has one line and the stub reports that line
        // count.
        Assert.Equal(1, stats!.Widgets.Single(w => w.Id == "total_accounts").NumericValue);

        // Port 0 lets the system pick a free port; the probe should see it open while listening
        // and closed after Stop.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await LauncherEngine.CheckTcpPortAsync("127.0.0.1", port));
        listener.Stop();
        Assert.False(await LauncherEngine.CheckTcpPortAsync("127.0.0.1", port));
    }

    [Fact]
    public async Task ClientInstall_ResumesThenFileCheck_UpdatesAndDeletes()
    {
        // The pack's system/notes.txt holds "data system/notes.txt", not the served "version 2",
        // so the later sync has exactly one file to update.
        var zip = AddPack("base", "Maps/a.txt", "SysTextures/a.txt", "Textures/a.txt", "Animations/a.txt", "system/notes.txt");
        var target = Path.Combine(_data, "game");
        // An interrupted download left the first half of the pack; the install resumes it.
        var bytes = File.ReadAllBytes(zip);
        Directory.CreateDirectory(Path.Combine(target, ".arena-install-cache"));
        File.WriteAllBytes(Path.Combine(target, ".arena-install-cache", "base.zip.part"), bytes.Take(bytes.Length / 2).ToArray());
        var manifest = await _engine.FetchClientInstallManifestAsync(_url + "client-install.json", CancellationToken.None);
        var result = await _engine.InstallFullClientAsync(manifest, new ClientInstallOptions { TargetDirectory = target }, _progress, CancellationToken.None);
        Assert.True(result.Success, result.Message);
        Assert.True(LauncherEngine.IsFullClientInstalled(target));

        // old.dat is created only after the install, so its removal can only come from delete.txt
        // during the sync.
        File.WriteAllText(Path.Combine(target, "system", "old.dat"), "old");
        var config = new LauncherConfig { GameDirectory = target, ManifestUrl = _url + "manifest.json" };
        var sync = await _engine.CheckAndSyncAsync(config, _progress, CancellationToken.None);
        Assert.True(sync.Success, sync.Message);
        Assert.Equal(1, sync.UpdatedCount);
        Assert.Equal(1, sync.DeletedCount);
        Assert.Equal("version 2", File.ReadAllText(Path.Combine(target, "system", "notes.txt")));
        Assert.False(File.Exists(Path.Combine(target, "system", "old.dat")));
    }

    [Fact]
    public async Task LauncherSelfUpdate_RefusesBadHashThenSwapsAndRestarts()
    {
        // First the served launcher is the text "tampered" under version 99.0, and a sync records
        // its hash. The file is then replaced, so applying that stale entry must throw and must
        // leave neither exe.new nor exe.old behind.
        var exe = LauncherEngine.ExecutablePath;
        var served = Path.Combine(_data, "launcher", "ArenaPvPLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(served)!);
        File.WriteAllText(served, "tampered");
        File.WriteAllText(Path.Combine(_data, "launcher", "version.txt"), "99.0");
        var config = new LauncherConfig { GameDirectory = Path.Combine(_data, "none"), ManifestUrl = _url + "manifest.json" };
        var stale = (await _engine.CheckAndSyncAsync(config, _progress, CancellationToken.None)).RemoteLauncher!;
        // The stand-in game client serves as the new launcher; the stale entry's hash no longer matches it.
        File.Copy(GameClientExe, served, true);
        await Assert.ThrowsAsync<InvalidDataException>(() => _engine.ApplyLauncherUpdateAsync(config, stale, _progress, CancellationToken.None));
        Assert.False(File.Exists(exe + ".new") || File.Exists(exe + ".old"));

        // The file is deleted first so that a launched.txt from an earlier run cannot satisfy the
        // wait; the swapped-in exe is the game client copy, which writes launched.txt in its own
        // folder when it starts.
        var launched = Path.Combine(LauncherEngine.ExecutableDirectory, "launched.txt");
        File.Delete(launched);
        var remote = (await _engine.CheckAndSyncAsync(config, _progress, CancellationToken.None)).RemoteLauncher!;
        try
        {
            var result = await _engine.ApplyLauncherUpdateAsync(config, remote, _progress, CancellationToken.None);
            Assert.True(result.LauncherSelfUpdating);
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(exe));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(launched), 10000));
        }
        finally
        {
            // Moves the saved .old back over the swapped exe so the folder ends as it began.
            if (File.Exists(exe + ".old"))
            {
                File.Delete(exe);
                File.Move(exe + ".old", exe);
            }
        }
    }

    [Fact]
    public async Task Launch_StartsManifestExeInGameFolder()
    {
        // The form's private fields are set by reflection instead of loading a config, fetching a
        // manifest and signing in. LaunchGameAsync is then expected to run bin/game.exe with
        // "-lang es", using the exe's own folder, not the game root, as the working directory.
        var bin = Path.Combine(_data, "game", "bin");
        Directory.CreateDirectory(bin);
        File.Copy(GameClientExe, Path.Combine(bin, "game.exe"));
        using var form = new MainForm();
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        ((LauncherConfig)typeof(MainForm).GetField("_config", flags)!.GetValue(form)!).GameDirectory = Path.Combine(_data, "game");
        typeof(MainForm).GetField("_lastManifest", flags)!.SetValue(form, new UpdateManifest { LaunchExe = "bin/game.exe", LaunchArgs = "-lang es" });
        typeof(MainForm).GetField("_cabinetSession", flags)!.SetValue(form, new CabinetAuthResponse { Cabinet = new CabinetAccount(), GameAccounts = [new CabinetGameAccount()] });
        await (Task)typeof(MainForm).GetMethod("LaunchGameAsync", flags)!.Invoke(form, null)!;
        var launched = Path.Combine(bin, "launched.txt");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(launched) && File.ReadAllText(launched).EndsWith("\n"), 10000));
        Assert.Equal("args: -lang es | cwd: " + bin, File.ReadAllText(launched).Trim());
    }

    [Fact]
    public async Task ClientInstall_RefusesUnsafeZipPaths()
    {
        // From a target of _data/game, "../escape.txt" would land in _data. Record.ExceptionAsync
        // swallows whatever the install throws, so the test passes whether the install refuses
        // with an exception or skips the entry, as long as nothing is written there.
        AddPack("evil", "../escape.txt");
        var target = Path.Combine(_data, "game");
        var manifest = await _engine.FetchClientInstallManifestAsync(_url + "client-install.json", CancellationToken.None);
        await Record.ExceptionAsync(() => _engine.InstallFullClientAsync(manifest, new ClientInstallOptions { TargetDirectory = target }, _progress, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_data, "escape.txt")));
    }

    [Fact]
    public void Config_SaveLoadAndMigration()
    {
        // The config file path is not inside the temp folder, so the test deletes the file at the
        // end. The saved ServerHost and WebsiteUrl are expected back as the defaults, and the
        // empty GameDirectory as the launcher's folder.
        var engine = new LauncherEngine();
        engine.SaveConfig(new LauncherConfig { ServerHost = "192.168.1.135", Language = "es", WebsiteUrl = "http://old:41819/" });
        var loaded = engine.LoadConfig();
        Assert.Equal("es", loaded.Language);
        Assert.Equal(new LauncherConfig().ServerHost, loaded.ServerHost);
        Assert.Equal(new LauncherConfig().WebsiteUrl, loaded.WebsiteUrl);
        Assert.Equal(LauncherEngine.ExecutableDirectory, loaded.GameDirectory);
        File.Delete(LauncherEngine.ConfigFilePath);
    }

    [Fact]
    public void DiscordPresence_ReachesPipe()
    {
        var received = new List<string>();
        // The stub calls the callback before it writes its reply, so if TrySetPresence waits for
        // that reply, the payload is already in the list; the lock guards against the pipe thread
        // adding to it at the same time.
        DiscordIpc.Start(json => { lock (received) received.Add(json); });
        using var client = new DiscordRpcClient();
        Assert.True(client.TrySetPresence("123", "In launcher", "Idle", 1, "logo", "Arena"));
        lock (received) Assert.Contains(received, j => j.Contains("SET_ACTIVITY") && j.Contains("In launcher"));
    }

    [Fact]
    public void Rules_SafePathAndFormats()
    {
        var root = Path.GetTempPath();
        // A relative path inside the root must resolve to a full path under it, and one that
        // climbs out with ".." must be refused; FormatEta is only checked to give different text
        // for 30 seconds and for 2 hours.
        Assert.True(LauncherEngine.TryResolveSafePath(root, "system/l2.exe", out var full));
        Assert.StartsWith(Path.GetFullPath(root), full);
        Assert.False(LauncherEngine.TryResolveSafePath(root, "../outside.txt", out _));
        Assert.Equal("1.0 KB", LauncherEngine.FormatBytes(1024));
        Assert.NotEqual(LauncherEngine.FormatEta(TimeSpan.FromSeconds(30)), LauncherEngine.FormatEta(TimeSpan.FromHours(2)));
    }

    [Fact]
    public void Language_SwitchesLabelsAndLinks()
    {
        // The padded, upper-case " ES " must still select Spanish, and a URL that already has a
        // query gets the parameter joined with "&". The second case changes both the language
        // string and the URL, so it does not show which of the two leaves the link unchanged.
        LauncherI18n.SetLanguage(" ES ");
        Assert.Equal("Salir", LauncherI18n.T("Sign out", "Salir"));
        Assert.Equal("http://x/news?id=3&lang=es", LauncherI18n.AppendLangParam("http://x/news?id=3"));
        LauncherI18n.SetLanguage("es-ES");
        Assert.Equal("http://x/news", LauncherI18n.AppendLangParam("http://x/news"));
    }
}
