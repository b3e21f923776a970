using System.Collections.Concurrent;
using System.Net.Sockets;

namespace BlenderMcp.Server.Service;

/// <summary>A session's connection to its Blender, with the commands sent on it that have no reply yet.</summary>
internal sealed class Upstream(TcpClient client, BlenderInstance target)
{
    private int _dead;

    /// <summary>The Blender this link talks to.</summary>
    public BlenderInstance Target { get; } = target;

    public NetworkStream Stream { get; } = client.GetStream();

    /// <summary>Request id to command name, for every command sent and not yet answered.</summary>
    public ConcurrentDictionary<long, string> InFlight { get; } = new();

    /// <summary>Held while one request line is written, so lines never interleave.</summary>
    public SemaphoreSlim WriteLock { get; } = new(1, 1);

    /// <summary>Set once the link is closed; a dead link is replaced, never reused.</summary>
    public bool Dead => Volatile.Read(ref _dead) != 0;

    /// <summary>Marks the link dead and closes the connection; a second call does nothing.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _dead, 1) == 0)
        {
            client.Dispose();
        }
    }
}
