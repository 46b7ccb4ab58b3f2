/*
 * Stand-in for the website and update server: an HttpListener on a port of this machine serving a
 * data folder. manifest.json and client-install.json are built on each request from the files
 * (sizes and SHA-256 computed), accounts.txt holds "username:password" lines for the cabinet.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArenaStubs;

public sealed class WebServer
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly string _base;
    private readonly Dictionary<string, string> _sessions = new();

    public WebServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Stop() => _listener.Stop();

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        try
        {
            object? json = path switch
            {
                "manifest.json" => Manifest(),
                "client-install.json" => ClientInstall(),
                "api/launcher/login" => Login(ctx.Request),
                "api/launcher/session" => Session(ctx.Request),
                "api/launcher/logout" => Logout(ctx.Request),
                "api/floating-stats" => Stats(),
                _ => null
            };
            if (json is not null)
            {
                Send(ctx.Response, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(json)), "application/json");
            }
            else
            {
                ServeFile(ctx, path);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"web: {path}: {ex.Message}");
            ctx.Response.StatusCode = 500;
        }
        ctx.Response.Close();
    }

    private object Manifest()
    {
        var filesDir = Path.Combine(_root, "files");
        var files = Directory.Exists(filesDir)
            ? Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories).Select(f => Entry(f, "files")).ToList()
            : [];
        var launcher = Path.Combine(_root, "launcher", "ArenaPvPLauncher.exe");
        return new
        {
            serverName = "Stand-in server",
            launcher = File.Exists(launcher)
                ? new { version = ReadText("launcher/version.txt"), url = _base + "launcher/ArenaPvPLauncher.exe", sha256 = Sha(launcher), size = new FileInfo(launcher).Length }
                : null,
            deleteFiles = Lines("delete.txt"),
            files = files.Select(f => new { path = f.Rel, url = f.Url, size = f.Size, sha256 = f.Sha }),
            news = Lines("news.txt").Select(l => l.Split('|')).Select(p => new { date = p[0], title = p.ElementAtOrDefault(1) ?? "", body = p.ElementAtOrDefault(2) ?? "" }),
            clientInstallUrl = _base + "client-install.json",
            launchExe = ReadText("launch-exe.txt") is { Length: > 0 } exe ? exe : null
        };
    }

    private object ClientInstall()
    {
        var packsDir = Path.Combine(_root, "packs");
        var packs = Directory.Exists(packsDir) ? Directory.GetFiles(packsDir, "*.zip").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        return new
        {
            packs = packs.Select(f =>
            {
                using var zip = ZipFile.OpenRead(f);
                var e = Entry(f, "packs");
                return new { id = Path.GetFileNameWithoutExtension(f), name = Path.GetFileNameWithoutExtension(f), file = e.Rel, url = e.Url, sha256 = e.Sha, size = e.Size, uncompressedSize = zip.Entries.Sum(z => z.Length), fileCount = zip.Entries.Count(z => z.Name.Length > 0), optional = false };
            }).ToList()
        };
    }

    private object Login(HttpListenerRequest req)
    {
        using var body = JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd());
        var user = body.RootElement.GetProperty("identifier").GetString() ?? "";
        var pass = body.RootElement.GetProperty("password").GetString() ?? "";
        if (!Lines("accounts.txt").Contains($"{user}:{pass}"))
        {
            return new { ok = false, error = "Wrong username or password." };
        }

        var token = Guid.NewGuid().ToString("N");
        lock (_sessions) _sessions[token] = user;
        Console.WriteLine($"web: login {user}");
        return Auth(token, user);
    }

    private object Session(HttpListenerRequest req)
    {
        var token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        lock (_sessions)
        {
            return _sessions.TryGetValue(token, out var user) ? Auth(token, user) : new { ok = false, authenticated = false, error = "Session expired." };
        }
    }

    private object Logout(HttpListenerRequest req)
    {
        var token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        lock (_sessions) _sessions.Remove(token);
        Console.WriteLine("web: logout");
        return new { ok = true };
    }

    private object Auth(string token, string user) =>
        new { ok = true, authenticated = true, token, cabinet = new { username = user }, gameAccounts = new[] { new { login = user } } };

    private object Stats()
    {
        var accounts = Lines("accounts.txt").Length;
        int online;
        lock (_sessions) online = _sessions.Count;
        string[] ids = ["online_players", "total_accounts", "total_characters", "stacked_builds", "total_pvp", "total_pk", "total_clans", "grandbosses_alive", "avg_level"];
        return new
        {
            refreshIntervalSeconds = 30,
            widgets = ids.Select(id => new { id, numericValue = id == "online_players" ? online : id == "total_accounts" ? accounts : 0 })
        };
    }

    private void ServeFile(HttpListenerContext ctx, string path)
    {
        var full = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(path)));
        if (!full.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        var bytes = File.ReadAllBytes(full);
        var range = ctx.Request.Headers["Range"];
        long from = 0;
        // Only the start of a Range header is read, and the answer always runs to the end of the
        // file. So "bytes=0-99" gets the rest of the file with status 206, where HTTP range rules
        // send just those 100 bytes. A suffix range such as "bytes=-500" fails to parse and gets
        // the whole file with status 200, where those rules ask for the last 500 bytes.
        if (range is not null && range.StartsWith("bytes=") && long.TryParse(range.Substring(6).Split('-')[0], out from) && from < bytes.Length)
        {
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
        }
        else
        {
            from = 0;
        }
        Send(ctx.Response, bytes.Skip((int)from).ToArray(), "application/octet-stream");
    }

    private static void Send(HttpListenerResponse res, byte[] data, string type)
    {
        res.ContentType = type;
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
    }

    private (string Rel, string Url, long Size, string Sha) Entry(string file, string folder)
    {
        var rel = file.Substring(Path.Combine(_root, folder).Length + 1).Replace('\\', '/');
        return (rel, $"{_base}{folder}/{rel}", new FileInfo(file).Length, Sha(file));
    }

    private static string Sha(string file)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(file);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private string ReadText(string name) => File.Exists(Path.Combine(_root, name)) ? File.ReadAllText(Path.Combine(_root, name)).Trim() : "";

    private string[] Lines(string name) => ReadText(name).Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
}
