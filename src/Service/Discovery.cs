using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BlenderMcp.Server.Bridge;

namespace BlenderMcp.Server.Service;

/// <summary>
/// Finds the running Blenders. Each one's add-on listens on the first free port of
/// BridgeDefaults.BlenderPorts and keeps a record of itself, &lt;port&gt;.json with port, pid and
/// file, in BridgeDefaults.InstancesDir.
/// </summary>
internal static class Discovery
{
    private sealed record Record(int Port, int Pid, string? File);

    private sealed record Snapshot(DateTime Taken, List<BlenderInstance> Blenders);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ReuseFor = TimeSpan.FromSeconds(2);
    private static Snapshot? _last;

    /// <summary>The Blenders whose records name a running Blender, each probed for its add-on; without fresh, the list made in the last two seconds may be returned, less the Blenders that closed since.</summary>
    public static async Task<List<BlenderInstance>> ListAsync(bool fresh)
    {
        if (!fresh && _last is { } last && DateTime.UtcNow - last.Taken < ReuseFor)
        {
            return last.Blenders.Where(i => File.Exists(Path.Combine(BridgeDefaults.InstancesDir, $"{i.Port}.json")) && IsBlender(i.Pid)).ToList();
        }
        var records = Directory.Exists(BridgeDefaults.InstancesDir)
            ? Directory.EnumerateFiles(BridgeDefaults.InstancesDir, "*.json").Order(StringComparer.Ordinal).Select(Read).OfType<Record>().Where(r => IsBlender(r.Pid)).ToList()
            : [];
        // All probes run at once, so one Blender that does not answer costs a second, not one each.
        var answered = await Task.WhenAll(records.Select(r => AnswersAsync(r.Port))).ConfigureAwait(false);
        var blenders = records.Select((r, n) => new BlenderInstance(r.Port, r.Pid, r.File ?? "", answered[n])).ToList();
        _last = new Snapshot(DateTime.UtcNow, blenders);
        return blenders;
    }

    /// <summary>Whether a process with that id is running and is a Blender.</summary>
    public static bool IsBlender(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return string.Equals(process.ProcessName, "blender", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>One instance record, or null while it is being written or when it is not one.</summary>
    private static Record? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Record>(File.ReadAllText(path), Json) is { Port: > 0 } record ? record : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether the add-on accepts a connection on its port within a second.</summary>
    private static async Task<bool> AnswersAsync(int port)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
