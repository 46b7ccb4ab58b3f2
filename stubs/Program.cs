/*
 * Starts the stand-ins for the launcher's hosts on this machine: the website and update server
 * (WebServer), TCP listeners on the game's login and game ports so the status probes see the
 * server online, and the Discord IPC pipe (DiscordIpc). Ctrl+C stops them.
 * Usage: mono ArenaStubs.exe DATA_FOLDER [HTTP_PORT=8080] [LOGIN_PORT=2106] [GAME_PORT=7777]
 */
using System.Net.Sockets;

namespace ArenaStubs;

public static class Program
{
    public static void Main(string[] args)
    {
        int Port(int index, int fallback) => args.Length > index ? int.Parse(args[index]) : fallback;
        var data = args.Length > 0 ? args[0] : "data";
        // Each folder of pack-src is served as packs/NAME.zip, the full client install's packs.
        Directory.CreateDirectory(Path.Combine(data, "packs"));
        foreach (var dir in Directory.GetDirectories(Path.Combine(data, "pack-src")))
        {
            var zip = Path.Combine(data, "packs", Path.GetFileName(dir) + ".zip");
            File.Delete(zip);
            System.IO.Compression.ZipFile.CreateFromDirectory(dir, zip);
        }
        new WebServer(data, Port(1, 8080)).Start();
        foreach (var port in new[] { Port(2, 2106), Port(3, 7777) })
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    (await listener.AcceptTcpClientAsync()).Dispose();
                }
            });
        }
        DiscordIpc.Start(json => Console.WriteLine($"discord: {json}"));
        Console.WriteLine($"stubs: http://127.0.0.1:{Port(1, 8080)}/ login {Port(2, 2106)} game {Port(3, 7777)} discord-ipc-0");
        Thread.Sleep(Timeout.Infinite);
    }
}
