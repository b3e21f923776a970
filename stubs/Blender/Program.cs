// Stand-in for Blender with its MCP add-on: not Blender, only what the bridge service needs of one.
// Started as `blender [FILE.blend]`, it listens on the first free add-on port, writes its instance
// record and answers every request line with one line naming the command, its port and its file.
// A request whose params hold `seconds` is answered after that many seconds; `quit` ends it at once.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BlenderMcp.Server.Bridge;

var file = args.Length > 0 ? Path.GetFullPath(args[0]) : "";
TcpListener? listener = null;
foreach (var candidate in BridgeDefaults.BlenderPorts)
{
    try
    {
        listener = new TcpListener(IPAddress.Loopback, candidate);
        listener.Start();
        break;
    }
    catch (SocketException)
    {
        listener = null;
    }
}
if (listener is null)
{
    Console.Error.WriteLine("blender stand-in: every add-on port is taken; close a Blender first.");
    return 1;
}
var port = ((IPEndPoint)listener.LocalEndpoint).Port;
Directory.CreateDirectory(BridgeDefaults.InstancesDir);
var record = Path.Combine(BridgeDefaults.InstancesDir, $"{port}.json");
// Written under another name and moved into place, so no reader ever sees a half-written record.
File.WriteAllText(record + ".tmp", new JsonObject { ["port"] = port, ["pid"] = Environment.ProcessId, ["file"] = file }.ToJsonString());
File.Move(record + ".tmp", record, true);

while (true)
{
    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
    _ = Task.Run(() => ServeAsync(client));
}

// One connection: a request a line, each answered in turn.
async Task ServeAsync(TcpClient client)
{
    using var connection = client;
    var stream = client.GetStream();
    using var reader = new StreamReader(stream);
    using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
    try
    {
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            var request = JsonNode.Parse(line)!.AsObject();
            var cmd = (string?)request["cmd"];
            if (cmd == "quit")
            {
                File.Delete(record);
                Environment.Exit(0);
            }
            if (request["params"]?["seconds"] is JsonNode seconds)
            {
                await Task.Delay(TimeSpan.FromSeconds((double)seconds)).ConfigureAwait(false);
            }
            var result = new JsonObject { ["cmd"] = cmd, ["port"] = port, ["file"] = file };
            var reply = new JsonObject { ["id"] = request["id"]?.DeepClone(), ["ok"] = true, ["result"] = result };
            await writer.WriteLineAsync(reply.ToJsonString()).ConfigureAwait(false);
        }
    }
    catch (IOException)
    {
        // The caller went away.
    }
}
