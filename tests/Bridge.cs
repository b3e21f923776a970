using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace BlenderMcp.Server.Tests;

/// <summary>
/// One test's bridge service, run as its users run it: the built executable on a free port, with
/// XDG_DATA_HOME in a fresh temp folder so that the log and the instance records are the test's
/// own. Disposing kills the service and every Blender the test or the service started.
/// </summary>
internal sealed class Bridge : IDisposable
{
    public static readonly string ServiceExe = Path.Combine(AppContext.BaseDirectory, "BlenderMcp.Server");
    public static readonly string BlenderExe = Path.Combine(AppContext.BaseDirectory, "blender");

    private readonly List<Process> _processes = [];
    private readonly List<Client> _clients = [];

    public string Root { get; } = Directory.CreateTempSubdirectory("bridge-test-").FullName;

    public int Port { get; } = FreePort();

    public string LogFile => Path.Combine(Root, "data", "BlenderMcp", "bridge.log");

    private string InstancesDir => Path.Combine(Root, "data", "BlenderMcp", "instances");

    public string Log
    {
        get
        {
            if (!File.Exists(LogFile)) return "";
            using var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }

    /// <summary>A bridge whose service is already listening.</summary>
    public static Bridge Started()
    {
        var bridge = new Bridge();
        try
        {
            bridge.StartService();
            return bridge;
        }
        catch
        {
            bridge.Dispose();
            throw;
        }
    }

    public Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false };
        info.Environment["XDG_DATA_HOME"] = Path.Combine(Root, "data");
        var process = Process.Start(info)!;
        _processes.Add(process);
        return process;
    }

    public void StartService()
    {
        Start(ServiceExe, Port.ToString());
        WaitUntil(() => Log.Contains($"listening on 127.0.0.1:{Port}"));
    }

    /// <summary>A Blender the user already had open on the file (an unsaved scene without one), once its record is written.</summary>
    public Process StartBlender(string? file)
    {
        var process = Start(BlenderExe, file is null ? [] : [file]);
        WaitUntil(() => RecordedPids().Contains(process.Id));
        return process;
    }

    /// <summary>Creates an empty file under the root and returns its full path.</summary>
    public string Touch(string relative)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return path;
    }

    public Client Connect()
    {
        var client = new Client(Port);
        _clients.Add(client);
        return client;
    }

    /// <summary>A session that said hello with the folders, and the Blender stand-in as the Blender to start.</summary>
    public async Task<Client> HelloAsync(params string[] folders)
    {
        var client = Connect();
        await client.OkAsync("bridge.hello", new JsonObject
        {
            ["session"] = Guid.NewGuid().ToString("N"),
            ["folders"] = new JsonArray(folders.Select(f => (JsonNode?)f).ToArray()),
            ["owner"] = "test " + _clients.Count,
            ["blender"] = BlenderExe,
        });
        return client;
    }

    public static void WaitUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met within 30 seconds");
            Thread.Sleep(50);
        }
    }

    private List<int> RecordedPids() => Directory.Exists(InstancesDir)
        ? Directory.GetFiles(InstancesDir, "*.json").Select(RecordedPid).ToList()
        : [];

    /// <summary>The pid in one record, or 0 when the record went away while it was read.</summary>
    private static int RecordedPid(string record)
    {
        try
        {
            return (int?)JsonNode.Parse(File.ReadAllText(record))?["pid"] ?? 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _clients.ForEach(c => c.Dispose());
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill();
        }
        // The Blenders the service started are known only by the pids in their records.
        foreach (var pid in RecordedPids())
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (process.ProcessName == "blender") process.Kill();
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }
        Directory.Delete(Root, true);
    }
}

/// <summary>A client of the bridge: one JSON line a request, replies matched by id.</summary>
internal sealed class Client : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly Dictionary<string, JsonObject> _early = [];
    private int _lastId;

    public Client(int port)
    {
        _tcp = new TcpClient("127.0.0.1", port);
        _reader = new StreamReader(_tcp.GetStream());
        _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    public void SendLine(string line) => _writer.WriteLine(line);

    /// <summary>Sends a request without waiting for its reply, and returns its id.</summary>
    public int Send(string cmd, JsonObject? parameters = null)
    {
        var id = ++_lastId;
        SendLine(new JsonObject { ["id"] = id, ["cmd"] = cmd, ["params"] = parameters }.ToJsonString());
        return id;
    }

    /// <summary>The reply with that id (null for a reply with no id); replies to other requests are kept for later.</summary>
    public async Task<JsonObject> ReplyAsync(int? id)
    {
        var key = id?.ToString() ?? "null";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (!_early.ContainsKey(key))
        {
            var reply = JsonNode.Parse(await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("the bridge closed the connection"))!.AsObject();
            _early[reply["id"]?.ToJsonString() ?? "null"] = reply;
        }
        _early.Remove(key, out var found);
        return found!;
    }

    public async Task<JsonObject> OkAsync(string cmd, JsonObject? parameters = null) => Ok(await ReplyAsync(Send(cmd, parameters)));

    public async Task<string> ErrorAsync(string cmd, JsonObject? parameters = null) => Error(await ReplyAsync(Send(cmd, parameters)));

    public static JsonObject Ok(JsonObject reply)
    {
        Assert.True((bool)reply["ok"]!, reply.ToJsonString());
        return reply["result"]!.AsObject();
    }

    public static string Error(JsonObject reply)
    {
        Assert.False((bool)reply["ok"]!, reply.ToJsonString());
        return (string)reply["error"]!;
    }

    public void Dispose() => _tcp.Dispose();
}
