/*
 * Publishes and clears a rich-presence activity in a locally running chat client over a local
 * named pipe, using length-prefixed JSON frames. TrySetPresence first has EnsureConnectedLocked
 * find a pipe among ten numbered names and complete a handshake, then sends a SET_ACTIVITY command
 * and reads one reply. ClearPresence sends a null activity and then disconnects. The pipe and its
 * app id are touched only while holding _sync, and every method ending in Locked expects the
 * caller to hold it.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ArenaPvPLauncher;

/// <summary>
/// Minimal Discord Rich Presence over the IPC named pipe (discord-ipc-0..9).
/// Same idea as the desktop client: the Discord app must be running for presence to appear.
/// </summary>
public sealed class DiscordRpcClient : IDisposable
{
    /// <summary>
    /// Opcodes written into each frame header; a handshake succeeds only on an OpFrame reply, and
    /// OpPing frames are answered with OpPong.
    /// </summary>
    private const int OpHandshake = 0;
    private const int OpFrame = 1;
    private const int OpClose = 2;
    private const int OpPing = 3;
    private const int OpPong = 4;

    private readonly object _sync = new();
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Client id the current pipe completed its handshake with; empty whenever no handshake is
    /// live, so passing a different id forces a reconnect.
    /// </summary>
    private string _connectedAppId = "";
    /// <summary>
    /// Set once by Dispose; afterwards TrySetPresence returns false.
    /// </summary>
    private bool _disposed;

    public bool IsConnected
    {
        get
        {
            lock (_sync)
            {
                return _pipe is { IsConnected: true };
            }
        }
    }

    /// <summary>
    /// Connects to the Discord client IPC and publishes SET_ACTIVITY. No-op if Discord is not running.
    /// </summary>
    public bool TrySetPresence(string appId, string details, string state, long startUnixSeconds, string largeImageKey, string largeImageText, string? buttonLabel = null, string? buttonUrl = null)
    {
        // Quick exit without the lock; rechecked inside because Dispose may run between the two
        // checks.
        if (_disposed || string.IsNullOrWhiteSpace(appId))
        {
            return false;
        }

        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            // Reuses the open pipe if it was handshaken with this same trimmed id, otherwise
            // reconnects, which can block on several pipe connect attempts.
            if (!EnsureConnectedLocked(appId.Trim()))
            {
                return false;
            }

            try
            {
                var activity = new Dictionary<string, object?>
                {
                    ["details"] = details,
                    ["state"] = state,
                    ["timestamps"] = new Dictionary<string, object?>
                    {
                        ["start"] = startUnixSeconds
                    },
                    ["assets"] = new Dictionary<string, object?>
                    {
                        ["large_image"] = largeImageKey,
                        ["large_text"] = largeImageText
                    }
                };

                // A button is added only when label and URL are both non-blank and the URL is http
                // or https; a 40-character label is cut to its first 32 characters.
                if (!string.IsNullOrWhiteSpace(buttonLabel) && !string.IsNullOrWhiteSpace(buttonUrl)
                    && (buttonUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || buttonUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    activity["buttons"] = new[]
                    {
                        new Dictionary<string, string> { ["label"] = buttonLabel.Length > 32 ? buttonLabel[..32] : buttonLabel, ["url"] = buttonUrl }
                    };
                }

                // The nonce is a fresh GUID written as 32 hex digits without hyphens, so each
                // command carries a distinct value.
                var command = new Dictionary<string, object?>
                {
                    ["cmd"] = "SET_ACTIVITY",
                    ["args"] = new Dictionary<string, object?>
                    {
                        ["pid"] = Environment.ProcessId,
                        ["activity"] = activity
                    },
                    ["nonce"] = Guid.NewGuid().ToString("N")
                };

                SendFrameLocked(OpFrame, JsonSerializer.Serialize(command));
                // Reads one reply frame so it does not sit unread in the pipe; failures here are
                // swallowed, so true means only that the command was written.
                DrainPendingResponseLocked();
                return true;
            }
            catch
            {
                // Drops the pipe so the next call repeats the full connect and handshake.
                DisconnectLocked();
                return false;
            }
        }
    }

    /// <summary>
    /// Clears the user's activity in Discord (desktop). No-op if not connected.
    /// </summary>
    public void ClearPresence()
    {
        lock (_sync)
        {
            // Never connects here, so clearing only reaches a pipe left open by an earlier
            // TrySetPresence.
            if (_pipe is not { IsConnected: true })
            {
                return;
            }

            try
            {
                // The null activity serializes as JSON null rather than an activity object.
                var command = new Dictionary<string, object?>
                {
                    ["cmd"] = "SET_ACTIVITY",
                    ["args"] = new Dictionary<string, object?>
                    {
                        ["pid"] = Environment.ProcessId,
                        ["activity"] = null!
                    },
                    ["nonce"] = Guid.NewGuid().ToString("N")
                };

                SendFrameLocked(OpFrame, JsonSerializer.Serialize(command));
            }
            catch
            {
                // Ignore
            }
            finally
            {
                // Closes the pipe even after a successful send, without reading a reply, so the
                // next TrySetPresence starts with a new handshake.
                DisconnectLocked();
            }
        }
    }

    private bool EnsureConnectedLocked(string appId)
    {
        if (_pipe is { IsConnected: true } && string.Equals(_connectedAppId, appId, StringComparison.Ordinal))
        {
            return true;
        }

        DisconnectLocked();

        // Tries pipe names ending in 0 through 9 in order; each Connect waits up to 200 ms, so
        // with no server the loop takes about two seconds.
        for (var index = 0; index < 10; index++)
        {
            NamedPipeClientStream? pipe = null;
            try
            {
                pipe = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut, PipeOptions.None);
                // Short timeout: Discord is optional; avoid blocking the launcher UI for long.
                pipe.Connect(200);
                // Assigned before the handshake because SendFrameLocked and TryReadFrameLocked use
                // the field, not the local.
                _pipe = pipe;

                var handshake = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["v"] = 1,
                    ["client_id"] = appId
                });
                SendFrameLocked(OpHandshake, handshake);

                // Accepts the pipe only if the first reply is a data frame whose body contains
                // READY in any letter case; otherwise the pipe is closed and the next index is
                // tried.
                if (TryReadFrameLocked(out var opcode, out var body)
                    && opcode == OpFrame
                    && body.Contains("READY", StringComparison.OrdinalIgnoreCase))
                {
                    _connectedAppId = appId;
                    return true;
                }

                DisconnectLocked();
            }
            catch
            {
                // If the failure came after the field was assigned, DisconnectLocked clears it; if
                // Connect itself threw, only the local stream exists and is disposed directly.
                if (ReferenceEquals(_pipe, pipe))
                {
                    DisconnectLocked();
                }
                else
                {
                    try
                    {
                        pipe?.Dispose();
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }

        // No index gave a READY reply, and each failed attempt has already left _pipe null.
        return false;
    }

    private void SendFrameLocked(int opcode, string json)
    {
        // Throws rather than returning false so the callers' catch blocks drop the connection.
        if (_pipe is null or { IsConnected: false })
        {
            throw new IOException("Discord IPC pipe is not connected.");
        }

        // Frame layout is the opcode and the payload length as little-endian 32-bit integers, then
        // the UTF-8 payload; "{}" gives 8 header bytes plus 2, a 10-byte frame.
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), payload.Length);
        Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
        _pipe.Write(frame, 0, frame.Length);
        _pipe.Flush();
    }

    private bool TryReadFrameLocked(out int opcode, out string json)
    {
        opcode = -1;
        json = "";
        if (_pipe is null or { IsConnected: false })
        {
            return false;
        }

        var header = new byte[8];
        if (!ReadExactLocked(header, 0, 8))
        {
            return false;
        }

        opcode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
        // Rejects zero or negative lengths and bodies over 1,048,576 bytes before allocating the
        // body buffer.
        if (length is <= 0 or > 1_048_576)
        {
            return false;
        }

        var body = new byte[length];
        if (!ReadExactLocked(body, 0, length))
        {
            return false;
        }

        json = Encoding.UTF8.GetString(body);
        // A ping is answered here with a pong carrying the same body, and is still returned to the
        // caller as a ping.
        if (opcode == OpPing)
        {
            SendFrameLocked(OpPong, json);
        }

        return true;
    }

    private void DrainPendingResponseLocked()
    {
        try
        {
            TryReadFrameLocked(out _, out _);
        }
        catch
        {
            // Ignore
        }
    }

    private bool ReadExactLocked(byte[] buffer, int offset, int count)
    {
        if (_pipe is null)
        {
            return false;
        }

        var read = 0;
        while (read < count)
        {
            // Read may return fewer bytes than requested, so the loop continues until count is
            // filled; a result of 0 means the other end closed the pipe.
            var n = _pipe.Read(buffer, offset + read, count - read);
            if (n <= 0)
            {
                return false;
            }

            read += n;
        }

        return true;
    }

    private void DisconnectLocked()
    {
        // Cleared first so the id is forgotten even when no pipe is open.
        _connectedAppId = "";
        if (_pipe is not null)
        {
            try
            {
                if (_pipe.IsConnected)
                {
                    // A close frame is sent only while connected; failures are ignored because the
                    // pipe is discarded either way.
                    SendFrameLocked(OpClose, "{}");
                }
            }
            catch
            {
                // Ignore
            }

            try
            {
                _pipe.Dispose();
            }
            catch
            {
                // Ignore
            }

            _pipe = null;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Marked before disconnecting, so a second Dispose returns early and later
            // TrySetPresence calls return false.
            _disposed = true;
            DisconnectLocked();
        }
    }
}
