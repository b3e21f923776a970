using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BlenderMcp.Server.Bridge;

namespace BlenderMcp.Server.Service;

/// <summary>
/// The bridge service: one shared loopback listener that all MCP server
/// processes connect to. The server hello-s with its session (id, working
/// folders, owner label) and Blender; from then on every request is routed
/// to the Blender chosen for that session and forwarded byte-for-byte.
/// Control commands (bridge.*) switch, release or report the session's Blender.
/// </summary>
internal static class BridgeService
{
    /// <summary>Exit after this long with no sessions.</summary>
    private static readonly TimeSpan IdleExit = TimeSpan.FromMinutes(10);
    /// <summary>The largest accepted line (64 MB); bigger ones drop the connection.</summary>
    private const int MaxLineBytes = 64 * 1024 * 1024;

    private static int _connections;
    /// <summary>Held from each accept until its client is counted; the idle watchdog takes it after stopping the listener.</summary>
    private static readonly object AcceptLock = new();
    private static readonly Router Router = new();

    /// <summary>Serializes writes to the client and appends the delimiter.</summary>
    private sealed class ClientWriter
    {
        private NetworkStream _stream;
        /// <summary>One async lock guards writes from the client loop, upstream pumps and acks.</summary>
        private readonly SemaphoreSlim _lock;

        public ClientWriter(NetworkStream stream)
        {
            _stream = stream;
            _lock = new SemaphoreSlim(1, 1);
        }

        public async Task WriteAsync(ReadOnlyMemory<byte> line)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _stream.WriteAsync(line).ConfigureAwait(false);
                // The close delimiter; a line that already ends in a newline gets none.
                if (line.Length == 0 || line.Span[^1] != (byte)'\n')
                    await _stream.WriteAsync("\n"u8.ToArray()).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
            {
                // Client gone; the read loop notices and cleans up.
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task ReplyAsync(JsonNode? id, JsonNode? result) =>
            WriteAsync(Encode(new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = true, ["result"] = result }));

        public Task ErrorAsync(JsonNode? id, string error) =>
            WriteAsync(Encode(new JsonObject { ["id"] = id?.DeepClone(), ["ok"] = false, ["error"] = error }));

        private static byte[] Encode(JsonObject o) => Encoding.UTF8.GetBytes(o.ToJsonString() + "\n");
    }

    public static int Run(int port)
    {
        ServiceLog.File = BridgeDefaults.LogFile;

        // ExclusiveAddressUse stops a second service from binding the same port, so a racing
        // launch falls into the catch below and exits with 0.
        var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            // Another service beat us to the port. Normal when several
            // launches race; the loser's relays use whoever won.
            ServiceLog.Write($"port {port} is taken ({ex.SocketErrorCode}); another bridge service is probably running");
            return 0;
        }
        ServiceLog.Write($"bridge service {BridgeDefaults.Version} listening on 127.0.0.1:{port} (process {Environment.ProcessId})");

        // Idle watchdog: exits once there are no connections and the router
        // has been idle for IdleExit.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                // Both conditions must hold: no open connections and a router idle for the full
                // IdleExit.
                if (Volatile.Read(ref _connections) > 0 || !Router.IdleFor(IdleExit)) continue;
                // Fully idle — but a session may connect between the check and
                // the stop. Stop, re-check the counter, restart if one snuck in.
                listener.Stop();
                // The accept loop counts each client before it lets go of AcceptLock, so once the
                // lock has been had here, a count above zero means a client was accepted just before Stop.
                lock (AcceptLock) { }
                if (Volatile.Read(ref _connections) > 0)
                {
                    try { listener.Start(); continue; }
                    catch (SocketException) { /* restart failed; the listener is gone, exit */ }
                }
                ServiceLog.Write("no sessions for 10 minutes; exiting");
                Environment.Exit(0);
            }
        });

        while (true)
        {
            TcpClient client;
            // Counted before AcceptLock is let go and before the handler task starts, so the watchdog
            // never sees zero while a just-accepted session is still starting up.
            try { lock (AcceptLock) { client = listener.AcceptTcpClient(); Interlocked.Increment(ref _connections); } }
            catch (SocketException ex)
            {
                ServiceLog.Write($"accept failed ({ex.SocketErrorCode}); still listening");
                Thread.Sleep(100);
                continue;
            }
            catch (InvalidOperationException)
            {
                // Listener already stopped: the idle watchdog won a race. The
                // process is about to exit; give it a moment.
                Thread.Sleep(100);
                continue;
            }

            client.NoDelay = true;
            _ = Task.Run(async () =>
            {
                try { await HandleClientAsync(client).ConfigureAwait(false); }
                finally { Interlocked.Decrement(ref _connections); }
            });
        }
    }

    /// <summary>One server session: hello, route, forward — until the server disconnects.</summary>
    private static async Task HandleClientAsync(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        var writer = new ClientWriter(stream);
        Session? session = null;
        try
        {
            await foreach (var line in ReadLinesAsync(stream).ConfigureAwait(false))
            {
                JsonObject? req;
                try
                {
                    req = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException ex)
                {
                    await writer.ErrorAsync(null, $"Bad JSON: {ex.Message}").ConfigureAwait(false);
                    continue;
                }

                var id = req?["id"]; // cloned per reply serialization
                string? cmd = null;
                if (req?["cmd"] is JsonValue cv && cv.TryGetValue<string>(out var cs)) cmd = cs;
                if (req is null || cmd is null)
                {
                    await writer.ErrorAsync(id, "Request must be an object with a string 'cmd'").ConfigureAwait(false);
                    continue;
                }

                // Every line before a bridge.hello is refused. The hello line creates the session
                // and answers it; it is never forwarded.
                if (session is null)
                {
                    if (cmd != "bridge.hello")
                    {
                        await writer.ErrorAsync(id, "This is the Blender bridge service: say bridge.hello first, or connect to a Blender port directly.").ConfigureAwait(false);
                        continue;
                    }
                    session = Hello(req["params"] as JsonObject);
                    await writer.ReplyAsync(id, new JsonObject { ["bridge"] = BridgeDefaults.Version }).ConfigureAwait(false);
                    continue;
                }

                session.LastCall = DateTime.Now;
                // A repeated hello only echoes the version. The session's folders, owner and
                // Blender stay as the first hello set them.
                if (cmd == "bridge.hello")
                {
                    await writer.ReplyAsync(id, new JsonObject { ["bridge"] = BridgeDefaults.Version }).ConfigureAwait(false);
                }
                else if (cmd.StartsWith("bridge.", StringComparison.Ordinal))
                {
                    // Control commands ride their own task so they never hold
                    // up this session's read loop.
                    var s = session;
                    // The session is copied into a local so the task captures the value as it is
                    // now.
                    _ = Task.Run(() => BridgeCommandAsync(s, writer, id, cmd, req["params"] as JsonObject));
                }
                else
                {
                    await ForwardAsync(session, writer, line, id, cmd).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // Server process died mid-session; nothing to answer.
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"session handler crashed: {ex}");
        }
        finally
        {
            if (session is not null)
            {
                // Closing the link ends its pump, which then reports any in-flight commands; the
                // router then forgets the session.
                session.Link?.Close();
                Router.Remove(session);
            }
        }
    }

    /// <summary>The session's working folders and identity come from its first request.</summary>
    private static Session Hello(JsonObject? p)
    {
        // With no session id given, a fresh GUID makes the session unique, so it cannot share
        // state with another session.
        var id = (string?)p?["session"] ?? Guid.NewGuid().ToString("N");
        var folders = ((p?["folders"] as JsonArray)?
            .Select(f => (string?)f)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => Launcher.Normalize(f!))
            .ToList()) ?? [];
        var owner = (string?)p?["owner"];
        if (string.IsNullOrWhiteSpace(owner))
            owner = $"Claude session in {folders.LastOrDefault() ?? "?"}";
        var blender = (string?)p?["blender"];
        return Router.Add(id, folders, owner, string.IsNullOrWhiteSpace(blender) ? null : blender);
    }

    /// <summary>
    /// Forwards one non-control request line to the session's Blender,
    /// connecting first if the session has no live link. A line that cannot
    /// be sent fails with a clear message.
    /// </summary>
    private static async Task ForwardAsync(Session s, ClientWriter writer, byte[] line, JsonNode? id, string cmd)
    {
        // The lock covers only choosing and connecting. The send below runs outside it so a slow
        // write never blocks bridge commands on this session.
        await s.RouteLock.WaitAsync().ConfigureAwait(false);
        Upstream link;
        try
        {
            link = await EnsureUpstreamAsync(s, writer).ConfigureAwait(false);
        }
        catch (BridgeError ex)
        {
            await writer.ErrorAsync(id, ex.Message).ConfigureAwait(false);
            return;
        }
        finally
        {
            s.RouteLock.Release();
        }

        // Only integer ids are tracked; a string or missing id is forwarded but gets no loss
        // message if Blender drops.
        long? requestId = id is JsonValue jv && jv.TryGetValue<long>(out var lid) ? lid : null;
        // Recorded before the write, so a reply that arrives before the write returns still finds
        // and removes its entry.
        if (requestId is not null)
            link.InFlight[(long)requestId] = cmd;
        // Sends from several requests on one link share this lock, so line and newline go out
        // together and lines never interleave.
        await link.WriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await link.Stream.WriteAsync(line).ConfigureAwait(false);
            await link.Stream.WriteAsync("\n"u8.ToArray()).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // A line that was never sent is dropped from InFlight, so the pump will not also
            // report it as lost.
            if (requestId is not null) link.InFlight.TryRemove((long)requestId, out _);
            link.Close();
            await writer.ErrorAsync(id,
                    $"Lost the connection to Blender (port {link.Target.Port}) while sending '{cmd}'; " +
                    "it was probably not run. Check the scene before retrying.")
                .ConfigureAwait(false);
        }
        finally
        {
            link.WriteLock.Release();
        }
    }

    /// <summary>
    /// Returns the session's live link, or chooses a Blender for the session,
    /// connects to it (3 seconds at most) and starts its response pump.
    /// Serialized by the caller's RouteLock.
    /// </summary>
    private static async Task<Upstream> EnsureUpstreamAsync(Session s, ClientWriter writer)
    {
        var existing = s.Link;
        // A link that is dead is replaced, not reused. The old pump has already answered its
        // in-flight commands.
        if (existing is not null && !existing.Dead) return existing;

        var target = await Router.ChooseAsync(s).ConfigureAwait(false);
        var client = new TcpClient { NoDelay = true, ReceiveBufferSize = 1024 * 1024 };
        try
        {
            // The 3-second timeout covers only the connect. A timeout surfaces as a BridgeError
            // with the port and file label.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await client.ConnectAsync("127.0.0.1", target.Port, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            client.Dispose();
            throw new BridgeError($"Cannot connect to the Blender on port {target.Port} ({target.FileLabel}): {ex.Message}");
        }
        var link = new Upstream(client, target);
        // Set while the caller holds RouteLock, so two concurrent forwards cannot each open their
        // own link.
        s.Link = link;
        _ = Task.Run(() => PumpUpstreamAsync(link, writer));
        return link;
    }

    /// <summary>
    /// One session's response pump: Blender → server, line by line. Exits
    /// when the upstream ends or dies, then answers every command still in
    /// flight with a clear loss message.
    /// </summary>
    private static async Task PumpUpstreamAsync(Upstream link, ClientWriter writer)
    {
        try
        {
            await foreach (var line in ReadLinesAsync(link.Stream).ConfigureAwait(false))
            {
                // Clears the command from InFlight before passing the reply on, so only commands
                // with no reply yet get the loss message after the link ends.
                if (TryReadLeadingId(line, out var id)) link.InFlight.TryRemove(id, out _);
                await writer.WriteAsync(line).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                                      or OperationCanceledException)
        {
            // broken link
        }
        // Close runs before the loss replies, so Dead is set and the next ForwardAsync or
        // EnsureUpstreamAsync builds a new link rather than reusing this one.
        link.Close();
        // Each command still in InFlight gets one error carrying its own numeric id, so the
        // waiting server call ends rather than hanging.
        foreach (var (id, cmd) in link.InFlight)
            await writer.ErrorAsync(JsonValue.Create(id),
                    $"Connection to Blender (port {link.Target.Port}) was lost while '{cmd}' was running; it may or may not have completed. " +
                    "Check the scene (e.g. get_scene_info) before retrying.")
                .ConfigureAwait(false);
        link.InFlight.Clear();
    }

    /// <summary>
    /// Runs one session-control command (bridge.*) and replies with its
    /// result, or with an error.
    /// </summary>
    private static async Task BridgeCommandAsync(Session s, ClientWriter writer, JsonNode? id, string cmd, JsonObject? p)
    {
        try
        {
            JsonNode result;
            if (cmd is "bridge.status")
            {
                result = await Router.StatusAsync(s).ConfigureAwait(false);
            }
            else if (cmd is "bridge.select")
            {
                var target = (string?)p?["target"];
                if (string.IsNullOrWhiteSpace(target))
                    throw new BridgeError("select needs target: a port or (part of) the open file's name.");
                result = await SwitchAsync(s, () => Router.SelectAsync(s, target)).ConfigureAwait(false);
            }
            else if (cmd is "bridge.open")
            {
                result = await SwitchAsync(s, () => Router.OpenAsync(s, (string?)p?["path"])).ConfigureAwait(false);
            }
            else if (cmd is "bridge.auto" or "bridge.release")
            {
                await s.RouteLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Refusing while commands run keeps their replies from being lost when the
                    // link closes below.
                    RefuseWhileRunning(s, cmd);
                    var released = s.Port;
                    s.Link?.Close();
                    s.Link = null;
                    if (cmd == "bridge.release")
                    {
                        Router.Release(s);
                        // released_port is read before Release, so it reports the port the session
                        // had.
                        result = new JsonObject { ["released_port"] = released, ["next"] = "that Blender is free for other sessions; this session has none until blender_session action=auto, select or open" };
                    }
                    else
                    {
                        Router.Auto(s);
                        result = new JsonObject { ["released_port"] = released, ["next"] = "the next call routes by this session's folder again" };
                    }
                }
                finally { s.RouteLock.Release(); }
            }
            else throw new BridgeError($"Unknown bridge command '{cmd}'");

            await writer.ReplyAsync(id, result).ConfigureAwait(false);
        }
        catch (BridgeError ex)
        {
            await writer.ErrorAsync(id, ex.Message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ServiceLog.Write($"{cmd} failed: {ex}");
            await writer.ErrorAsync(id, $"{cmd} failed: {ex.Message}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Chooses a Blender, drops the session's link if it points elsewhere
    /// and reports the new attachment.
    /// </summary>
    private static async Task<JsonNode> SwitchAsync(Session s, Func<Task<BlenderInstance>> choose)
    {
        await s.RouteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            RefuseWhileRunning(s, "the switch");
            var target = await choose().ConfigureAwait(false);
            var link = s.Link;
            // Matching on both port and pid catches a Blender that restarted on the same port. A
            // link to the same instance is kept open.
            if (link is not null && (link.Target.Port != target.Port || link.Target.Pid != target.Pid))
            {
                // The replacement is created lazily by the next call.
                link.Close();
                s.Link = null;
            }
            var next = target.ToJson();
            // Reason is read after choose() has run, so it explains the new choice.
            next["why"] = s.Reason;
            return next;
        }
        finally
        {
            s.RouteLock.Release();
        }
    }

    private static void RefuseWhileRunning(Session s, string what)
    {
        var link = s.Link;
        // A dead link is ignored even if InFlight still has entries, since its pump is already
        // reporting or has reported them.
        if (link is not null && !link.Dead && !link.InFlight.IsEmpty)
        {
            throw new BridgeError(
                $"{link.InFlight.Count} command(s) are still running on the Blender on port {link.Target.Port} " +
                $"({string.Join(", ", link.InFlight.Values.Distinct().Take(5))}). Wait for them to finish, then retry {what}.");
        }
    }

    // ---- framing -------------------------------------------------------------

    private static async IAsyncEnumerable<byte[]> ReadLinesAsync(NetworkStream stream)
    {
        var buffer = new byte[64 * 1024];
        var partial = new MemoryStream();
        while (true)
        {
            var read = await stream.ReadAsync(buffer).ConfigureAwait(false);
            if (read == 0) yield break; // peer closed
            var last = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                // Copies the bytes before the newline onto any tail carried over from the previous
                // read, so a line split across reads is joined here.
                partial.Write(buffer, last, i - last);
                last = i + 1;
                // Empty lines (blank or a lone newline) are skipped, never yielded; the caller
                // never sees a zero-length request or reply.
                if (partial.Length > 0)
                {
                    yield return partial.ToArray();
                    partial.SetLength(0);
                }
            }
            // The bytes after the last newline become the partial line for the next read. The size
            // check runs only on this carried tail, so a 64 MB limit applies to a line still
            // waiting for its newline.
            partial.Write(buffer, last, read - last);
            if (partial.Length > MaxLineBytes)
                throw new IOException($"line longer than {MaxLineBytes >> 20} MB without a newline; dropping the connection");
        }
    }

    /// <summary>
    /// Reads the id of a (possibly very large) single response line when it
    /// is the first property, without deserializing the rest.
    /// </summary>
    private static bool TryReadLeadingId(ReadOnlySpan<byte> json, out long id)
    {
        id = 0;
        try
        {
            // Stops after at most three tokens, so a huge result is never parsed in full. A reply
            // whose id is not the first property, or is not an integer, returns false and its
            // command stays in InFlight.
            var reader = new Utf8JsonReader(json);
            return reader.Read() && reader.TokenType == JsonTokenType.StartObject
                && reader.Read() && reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("id")
                && reader.Read() && reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out id);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
