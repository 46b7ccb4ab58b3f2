/*
 * Stand-in for the Discord client's IPC pipe: a named pipe server on discord-ipc-0 (under Mono a
 * Unix socket in the temp folder) that reads length-prefixed JSON frames, answers the handshake
 * with a READY frame, answers each command with its own payload and prints the presence it gets.
 */
using System.IO.Pipes;
using System.Text;

namespace ArenaStubs;

public static class DiscordIpc
{
    public static void Start(Action<string> onActivity) => new Thread(() =>
    {
        while (true)
        {
            using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1);
            pipe.WaitForConnection();
            try
            {
                while (Read(pipe, out var op, out var json))
                {
                    if (op == 0)
                    {
                        Write(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
                    }
                    else if (op == 1)
                    {
                        onActivity(json);
                        Write(pipe, 1, json);
                    }
                    else if (op == 2)
                    {
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }) { IsBackground = true }.Start();

    private static bool Read(Stream pipe, out int op, out string json)
    {
        var header = ReadExact(pipe, 8);
        op = header is null ? -1 : BitConverter.ToInt32(header, 0);
        var body = header is null ? null : ReadExact(pipe, BitConverter.ToInt32(header, 4));
        json = body is null ? "" : Encoding.UTF8.GetString(body);
        return body is not null;
    }

    private static byte[]? ReadExact(Stream pipe, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var n = pipe.Read(buffer, read, count - read);
            if (n <= 0)
            {
                return null;
            }
            read += n;
        }
        return buffer;
    }

    private static void Write(Stream pipe, int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        pipe.Write(BitConverter.GetBytes(op), 0, 4);
        pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
        pipe.Write(body, 0, body.Length);
        pipe.Flush();
    }
}
