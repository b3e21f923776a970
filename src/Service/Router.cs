/*
 * Tracks the connected MCP sessions and decides which running Blender each one's calls go to. Add
 * and Remove keep the session table and the idle clock. ChooseAsync lists instances through
 * Discovery, then under the shared _gate runs ChooseLocked: it keeps the session's current
 * Blender, else scores open Blenders by where their files sit relative to the session's folders,
 * else looks for .blend files near those folders, else picks a free Blender, else starts one. A
 * start is recorded on the session as a PendingLaunch, and WaitForLaunchAsync polls until that
 * Blender shows up. SelectAsync, OpenAsync, Auto and Release set the same Port, Pinned, Released
 * and Launch fields by explicit request.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BlenderMcp.Server.Bridge;

namespace BlenderMcp.Server.Service;

/// <summary>
/// A Blender process started for a session that has not yet been found answering. Pin is what
/// Pinned becomes once it is found: true when it came from OpenAsync, false when it came from
/// folder routing.
/// </summary>
internal sealed record PendingLaunch(int Pid, string? File, DateTime Started, bool Pin);

/// <summary>
/// Per-connection routing state. A null Port means no Blender is assigned. A non-null Launch means
/// a start is pending, and ChooseAsync then waits for it instead of choosing again.
/// </summary>
internal sealed class Session(string id, List<string> folders, string owner, string? blenderExe)
{
    public string Id { get; } = id;

    public List<string> Folders { get; } = folders;

    public string Owner { get; } = owner;

    public string? BlenderExe { get; } = blenderExe;

    public DateTime Since { get; } = DateTime.Now;

    public DateTime LastCall { get; set; } = DateTime.Now;

    public int? Port { get; set; }

    public int Pid { get; set; }

    public string File { get; set; } = "";

    public string Reason { get; set; } = "";

    /// <summary>
    /// When a pinned session's Blender disappears, ChooseLocked reports an error instead of
    /// silently routing it to another Blender.
    /// </summary>
    public bool Pinned { get; set; }

    /// <summary>
    /// While set, ChooseAsync refuses every call; Auto, SelectAsync and OpenAsync clear it.
    /// </summary>
    public bool Released { get; set; }

    public PendingLaunch? Launch { get; set; }

    public Upstream? Link { get; set; }

    /// <summary>Sent through the upstream one whole request at a time, so concurrent tool calls from this session cannot interleave on the wire.</summary>
    public SemaphoreSlim RouteLock { get; } = new(1, 1);

    /// <summary>
    /// Both port and pid must match, so a different Blender that later reuses the same port is not
    /// mistaken for the one this session held.
    /// </summary>
    public bool Holds(BlenderInstance i) => Port == i.Port && Pid == i.Pid;

    /// <summary>
    /// Used in refusal messages; the last named folder stands for the session.
    /// </summary>
    public string Label => $"'{Owner}', folder {Folders.LastOrDefault() ?? "?"}, since {Since:HH:mm}";

    /// <summary>How this one shows up in the session list.</summary>
    public JsonObject ToJson() => new()
    {
        ["owner"] = Owner,
        ["folders"] = new JsonArray(Folders.Select(f => (JsonNode?)f).ToArray()),
        ["since"] = Since.ToString("HH:mm:ss"),
        ["last_call"] = LastCall.ToString("HH:mm:ss"),
        ["blender_port"] = Port,
        ["file"] = Port is not null ? (File.Length > 0 ? File : "(unsaved scene)") : null,
        ["why"] = Port is not null ? Reason : null,
        ["pinned"] = Pinned,
        ["released"] = Released,
        ["starting_blender"] = Launch is not null ? Launch.File ?? "(empty scene)" : null,
    };
}

/// <summary>What each MCP session gets: one Blender during its blender_session action=select/open calls, otherwise the Blender whose file is in the folder it named. Nothing is taken away when another session starts, but the Blender already holding that folder is never handed over from under the assigned session either.</summary>
internal sealed class Router
{
    /// <summary>
    /// Serializes every routing decision across all sessions, so two concurrent calls cannot both
    /// see the same Blender as free and claim it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keys are made unique per Add (see Add), so lookups by session id are not possible; Remove
    /// finds entries by object reference.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Guards the table's emptiness together with _idleSince, so IdleFor reads a consistent pair.
    /// </summary>
    private readonly object _idleLock = new();
    private DateTime _idleSince = DateTime.UtcNow;

    /// <summary>
    /// True only when no session is connected and the table has been empty for longer than span.
    /// Because _idleSince starts at construction, a router that never had a session counts from its
    /// creation.
    /// </summary>
    public bool IdleFor(TimeSpan span)
    {
        lock (_idleLock)
        {
            return _sessions.IsEmpty && DateTime.UtcNow - _idleSince > span;
        }
    }

    /// <summary>Registers a newly connected session; it has no Blender until its first call is routed.</summary>
    public Session Add(string id, List<string> folders, string owner, string? blenderExe)
    {
        var s = new Session(id, folders, owner, blenderExe);
        lock (_idleLock)
        {
            // A random six-character suffix keeps a second Add with the same id from overwriting
            // the first session's entry.
            _sessions[id + "/" + Guid.NewGuid().ToString("N")[..6]] = s;
        }
        ServiceLog.Write($"session {Short(id)} connected: {owner}; folder(s) {string.Join(", ", folders)}");
        return s;
    }

    public void Remove(Session s)
    {
        lock (_idleLock)
        {
            // Removing entries while enumerating a ConcurrentDictionary is allowed; every key
            // mapped to this session object goes.
            foreach (var (key, o) in _sessions)
            {
                if (o == s)
                {
                    _sessions.TryRemove(key, out _);
                }
            }
            if (_sessions.IsEmpty)
            {
                _idleSince = DateTime.UtcNow;
            }
        }
        ServiceLog.Write($"session {Short(s.Id)} ended" + (s.Port is int p ? $"; Blender on port {p} is free again" : ""));
    }

    private static string Short(string id) => id.Length <= 8 ? id : id[..8];

    /// <summary>
    /// The session other than except that holds the instance. Passing the asking session as except
    /// keeps its own hold from counting as a conflict.
    /// </summary>
    private Session? Holder(BlenderInstance i, Session? except) => _sessions.Values.FirstOrDefault(o => o != except && o.Holds(i));

    private Session? LaunchingFile(string file, Session? except) => _sessions.Values.FirstOrDefault(o => o != except && o.Launch?.File is string f && string.Equals(f, file, Launcher.PathComparison));

    private static BridgeError InUse(BlenderInstance i, Session holder) => new(
        $"Already in use: the Blender with {i.FileLabel} (port {i.Port}) is routed to another Claude session ({holder.Label}). " +
        "Close that session, or have it call blender_session action=release; blender_session action=status lists the other Blenders.");

    /// <summary>
    /// Clears Launch, so any pending start counts as settled. Pinned and Released are left for the
    /// caller to set.
    /// </summary>
    private static void Assign(Session s, BlenderInstance i, string reason)
    {
        s.Port = i.Port;
        s.Pid = i.Pid;
        s.File = i.File;
        s.Reason = reason;
        s.Launch = null;
        ServiceLog.Write($"session {Short(s.Id)} -> Blender port {i.Port} ({i.FileLabel}): {reason}");
    }

    /// <summary>
    /// Ranks how close a Blender's file is to the session's folders, keeping the best value over
    /// all folders. A Depth(folder, dir) of 0 to 3 gives 100, 90, 80 or 70. A Depth(dir, folder) of
    /// 1 to 3 gives 50, 40 or 30. Any other depth adds nothing. An unsaved scene (empty file)
    /// scores 0, so it never takes part in folder matching.
    /// </summary>
    private static int Score(Session s, string file)
    {
        if (file.Length == 0)
        {
            return 0;
        }
        var dir = Path.GetDirectoryName(Launcher.Normalize(file)) ?? "";
        var best = 0;
        foreach (var folder in s.Folders)
        {
            var up = Launcher.Depth(folder, dir);
            if (up is >= 0 and <= 3)
            {
                best = Math.Max(best, 100 - (10 * up));
            }
            var down = Launcher.Depth(dir, folder);
            if (down is > 0 and <= 3)
            {
                best = Math.Max(best, 60 - (10 * down));
            }
        }
        return best;
    }

    /// <summary>The Blender this session should use. "Auto" never takes a Blender away from another session: when the match is held elsewhere the call is refused, and when several free Blenders could qualify a new one is started for this folder. The decision (and any start or wait) happens under a short lock, so concurrent calls cannot both claim the same one.</summary>
    public async Task<BlenderInstance> ChooseAsync(Session s)
    {
        // A released session stays without a Blender until another blender_session action clears
        // the flag.
        if (s.Released)
        {
            throw new BridgeError("This session released its Blender (blender_session action=release). Call blender_session action=auto to route by folder again, action=select for an open Blender, or action=open to start one.");
        }
        // Once a start is pending, later calls skip choosing and only wait for that Blender.
        if (s.Launch is null)
        {
            // Listed before taking the gate, so the slow discovery step does not hold up other
            // sessions' decisions.
            var listed = await Discovery.ListAsync(false).ConfigureAwait(false);
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // ChooseLocked returns null only after it has started a Blender. The wait below
                // then runs after this gate is released.
                if (ChooseLocked(s, listed) is { } chosen)
                {
                    return chosen;
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        return await WaitForLaunchAsync(s).ConfigureAwait(false);
    }

    private BlenderInstance? ChooseLocked(Session s, List<BlenderInstance> all)
    {
        // The held Blender is kept while it is still listed, and its file name is refreshed. If it
        // is gone, Port is cleared. A pinned session then gets an error and loses its pin, so its
        // next call routes by folder. An unpinned session falls through to folder routing in this
        // same call.
        if (s.Port is int pinned)
        {
            var own = all.FirstOrDefault(s.Holds);
            if (own is not null)
            {
                s.File = own.File;
                return own;
            }
            ServiceLog.Write($"session {Short(s.Id)}: its Blender on port {pinned} is gone");
            s.Port = null;
            if (s.Pinned)
            {
                s.Pinned = false;
                throw new BridgeError($"The Blender this session was using (port {pinned}, {(s.File.Length > 0 ? s.File : "unsaved scene")}) has closed. Call blender_session action=open to start it again, or action=auto to route by folder.");
            }
        }
        var scored = all.Select(i => (Blender: i, Score: Score(s, i.File))).Where(x => x.Score > 0).OrderByDescending(x => x.Score).ToList();
        if (scored.Count > 0)
        {
            // The best free match is taken only if it ties the top score, so a held better match
            // is never bypassed. Example: a held Blender scoring 100 and a free one scoring 90
            // give a refusal that names the holder of the first. Reaching the throw means
            // scored[0] is held, so the null-forgiving Holder call has a value.
            var free = scored.FirstOrDefault(x => Holder(x.Blender, s) is null);
            if (free.Blender is not null && free.Score == scored[0].Score)
            {
                Assign(s, free.Blender, "its open file " + free.Blender.File + " is in or near " + s.Folders.Last());
                return free.Blender;
            }
            throw InUse(scored[0].Blender, Holder(scored[0].Blender, s)!);
        }
        // No open Blender has a file near the folders. A single .blend found nearby is started
        // unless another session is already starting it. Several found is left for the caller to
        // pick.
        var blends = Launcher.FindBlends(s.Folders);
        if (blends.Count == 1)
        {
            var launching = LaunchingFile(blends[0], s);
            if (launching is not null)
            {
                throw new BridgeError($"Already in use: Blender is being started on {blends[0]} for another Claude session ({launching.Label}).");
            }
            StartLocked(s, all, blends[0], false);
            return null;
        }
        if (blends.Count > 1)
        {
            throw new BridgeError($"Several .blend files near {s.Folders.Last()}: {string.Join(", ", blends.Take(10))}. Call blender_session action=open path=<the .blend to use>, or action=select for a Blender that is already open.");
        }
        // With no .blend nearby, fall back to Blenders that answered discovery and that no other
        // session holds.
        var freeAnswering = all.Where(i => i.Answered && Holder(i, s) is null).ToList();
        if (freeAnswering.Count == 1)
        {
            Assign(s, freeAnswering[0], "the only open Blender no other session is using");
            return freeAnswering[0];
        }
        if (freeAnswering.Count > 1)
        {
            // Among several free Blenders, a single one with an unsaved scene is taken as the
            // clear choice; otherwise the caller must select.
            var unsaved = freeAnswering.Where(i => i.File.Length == 0).ToList();
            if (unsaved.Count == 1)
            {
                Assign(s, unsaved[0], "the only free Blender with an unsaved scene");
                return unsaved[0];
            }
            throw new BridgeError("Several Blenders are open and none has a file in this session's folder: " + string.Join("; ", freeAnswering.Select(i => $"port {i.Port}: {i.FileLabel}")) + ". Call blender_session action=select target=<port or file name>, or action=open path=<.blend>.");
        }
        // Reached only when no Blender is free: starts one on an empty scene.
        StartLocked(s, all, null, false);
        return null;
    }

    private void StartLocked(Session s, List<BlenderInstance> all, string? file, bool pin)
    {
        // Pending launches across all sessions count as running Blenders, because each will take
        // one of the ports once it comes up.
        var launching = _sessions.Values.Count(o => o.Launch is not null);
        if (all.Count + launching >= BridgeDefaults.BlenderPorts.Length)
        {
            throw new BridgeError($"{all.Count} Blenders are running (at most {BridgeDefaults.BlenderPorts.Length}); close one first.");
        }
        var exe = Launcher.FindBlender(s.BlenderExe) ?? throw new BridgeError("Cannot find blender.exe to start. Open Blender yourself, or set BLENDER_MCP_BLENDER to its path in the MCP entry's env (then restart this Claude session).");
        int pid;
        try
        {
            pid = Launcher.Start(exe, file);
        }
        catch (Exception ex)
        {
            // Wrapped so the failure reaches the caller as a BridgeError with the executable path.
            throw new BridgeError("Could not start " + exe + ": " + ex.Message);
        }
        // Port is cleared with the launch recorded, so ChooseAsync waits for the new Blender
        // instead of choosing again.
        s.Launch = new PendingLaunch(pid, file, DateTime.UtcNow, pin);
        s.Port = null;
        ServiceLog.Write($"session {Short(s.Id)}: started Blender (pid {pid}) on {file ?? "an empty scene"}");
    }

    /// <summary>
    /// Each call waits at most this long, while LaunchGiveUp is measured from the process start. A
    /// slow start can therefore span several calls, each ending with "still starting".
    /// </summary>
    private static readonly TimeSpan LaunchWaitPerCall = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan LaunchGiveUp = TimeSpan.FromMinutes(3);

    /// <summary>A Blender started for the session during an earlier call: wait for its MCP add-on, check it again, give up with an actionable message if the add-on never comes up.</summary>
    private async Task<BlenderInstance> WaitForLaunchAsync(Session s)
    {
        var launch = s.Launch!;
        var until = DateTime.UtcNow + LaunchWaitPerCall;
        for (;;)
        {
            var all = await Discovery.ListAsync(true).ConfigureAwait(false);
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Matches by the started pid first, else by an answering Blender already showing
                // the launched file. Either way it must not be held by another session.
                var found = all.FirstOrDefault(i => i.Pid == launch.Pid && Holder(i, s) is null)
                    ?? (launch.File is string f ? all.FirstOrDefault(i => i.Answered && Holder(i, s) is null && string.Equals(Launcher.Normalize(i.File), f, Launcher.PathComparison)) : null);
                if (found is not null)
                {
                    Assign(s, found, launch.File is null ? "started for this session (empty scene)" : "started for this session on " + launch.File);
                    s.Pinned = launch.Pin;
                    return found;
                }
                // If the started process is no longer a Blender, this is treated as a failure only
                // after 5 seconds; earlier polls keep waiting. Clearing Launch on either failure
                // lets the next call route from scratch.
                if (launch.Pid > 0 && !Discovery.IsBlender(launch.Pid))
                {
                    if (DateTime.UtcNow - launch.Started > TimeSpan.FromSeconds(5))
                    {
                        s.Launch = null;
                        throw new BridgeError("Blender exited while starting. Open it yourself to see why, then try again.");
                    }
                }
                else if (DateTime.UtcNow - launch.Started > LaunchGiveUp)
                {
                    s.Launch = null;
                    throw new BridgeError("Blender started but its MCP add-on never answered. In Blender check that 'Blender MCP Bridge (C#)' is enabled with 'Start automatically' ticked (Preferences > Add-ons), then try again.");
                }
            }
            finally
            {
                _gate.Release();
            }
            // The per-call deadline is checked after the gate is released, and a one-second poll
            // interval follows.
            if (DateTime.UtcNow > until)
            {
                throw new BridgeError("Blender is still starting (" + (launch.File ?? "empty scene") + "). Call again in a few seconds.");
            }
            await Task.Delay(1000).ConfigureAwait(false);
        }
    }

    /// <summary>The blender_session action=status answer: every open Blender with its file and which session holds it, plus what each other session holds.</summary>
    public async Task<JsonObject> StatusAsync(Session s)
    {
        var all = await Discovery.ListAsync(true).ConfigureAwait(false);
        var blenders = new JsonArray();
        foreach (var i in all)
        {
            var o = i.ToJson();
            var holder = _sessions.Values.FirstOrDefault(x => x.Holds(i));
            // Here the holder search does not exclude the asking session, so its own Blender is
            // labelled "this session".
            o["used_by"] = holder is null ? null : (holder == s ? "this session" : holder.Label);
            blenders.Add(o);
        }
        return new JsonObject
        {
            ["service"] = "Blender bridge " + BridgeDefaults.Version + " on 127.0.0.1",
            ["this_session"] = s.ToJson(),
            ["blenders"] = blenders,
            ["sessions"] = new JsonArray(_sessions.Values.Where(x => x != s).Select(x => (JsonNode?)x.ToJson()).ToArray()),
        };
    }

    /// <summary>blender_session action=select: points this session at an already-open Blender (matched by port, else by file name).</summary>
    public async Task<BlenderInstance> SelectAsync(Session s, string target)
    {
        var all = await Discovery.ListAsync(true).ConfigureAwait(false);
        // A target made only of digits is always read as a port. Anything else is a
        // case-insensitive substring of the file path, so "scene" matches every file containing
        // it.
        var matches = int.TryParse(target, out var port) ? all.Where(i => i.Port == port).ToList() : all.Where(i => i.File.Contains(target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            throw new BridgeError("No open Blender matches '" + target + "'. Open ones: " + (all.Count == 0 ? "none" : string.Join("; ", all.Select(i => $"port {i.Port}: {i.FileLabel}"))));
        }
        if (matches.Count > 1)
        {
            throw new BridgeError("'" + target + "' matches several Blenders: " + string.Join("; ", matches.Select(i => $"port {i.Port}: {i.FileLabel}")) + ". Use the port.");
        }
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var i = matches[0];
            // Matching ran outside the gate, so ownership is checked again here before assigning.
            if (Holder(i, s) is Session other)
            {
                throw InUse(i, other);
            }
            // Selecting drops any pending start and any release, and pins the result.
            s.Launch = null;
            s.Released = false;
            Assign(s, i, "selected with blender_session");
            s.Pinned = true;
            return i;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>blender_session action=open: points this session at a Blender holding the given .blend, else starts one on it.</summary>
    public async Task<BlenderInstance> OpenAsync(Session s, string? path)
    {
        // A folder must hold exactly one .blend, a file is used as given, and anything else is an
        // error. An empty path leaves file null, which starts Blender on an empty scene.
        string? file = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            var p = Launcher.Normalize(path);
            if (Directory.Exists(p))
            {
                var blends = Launcher.FindBlends([p]);
                if (blends.Count != 1)
                {
                    throw blends.Count == 0
                        ? new BridgeError("No .blend file in or near " + p + ".")
                        : new BridgeError($"Several .blend files in {p}: {string.Join(", ", blends.Take(10))}. Pass the one to open.");
                }
                file = blends[0];
            }
            else if (File.Exists(p))
            {
                file = p;
            }
            else
            {
                throw new BridgeError(p + " does not exist.");
            }
        }
        var all = await Discovery.ListAsync(true).ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (file is not null)
            {
                // A free Blender already showing the normalized file is reused. If only held ones
                // show it, the caller is refused. A start of the same file by another session also
                // refuses.
                var open = all.Where(i => string.Equals(Launcher.Normalize(i.File), file, Launcher.PathComparison)).ToList();
                if (open.FirstOrDefault(i => Holder(i, s) is null) is { } chosen)
                {
                    s.Released = false;
                    Assign(s, chosen, "opened " + file + " with blender_session (it was already open)");
                    s.Pinned = true;
                    return chosen;
                }
                if (open.Count > 0)
                {
                    throw InUse(open[0], Holder(open[0], s)!);
                }
                if (LaunchingFile(file, s) is { } launching)
                {
                    throw new BridgeError($"Already in use: Blender is being started on {file} for another Claude session ({launching.Label}).");
                }
            }
            // Pinned stays false until WaitForLaunchAsync finds the new Blender and applies
            // launch.Pin, which is true here.
            s.Pinned = false;
            s.Released = false;
            StartLocked(s, all, file, true);
        }
        finally
        {
            _gate.Release();
        }
        return await WaitForLaunchAsync(s).ConfigureAwait(false);
    }

    /// <summary>blender_session action=auto: back to routing by folder on every call.</summary>
    public void Auto(Session s)
    {
        // Only forgets the pending start; nothing here stops the started process.
        s.Pinned = false;
        s.Released = false;
        s.Port = null;
        s.Launch = null;
    }

    /// <summary>blender_session action=release: stays without a Blender, so the other sessions can have the open ones.</summary>
    public void Release(Session s)
    {
        // Release is Auto plus the Released flag, so ChooseAsync refuses every call until another
        // action is taken.
        Auto(s);
        s.Released = true;
    }
}
