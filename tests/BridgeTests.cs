using System.Text.Json.Nodes;
using BlenderMcp.Server.Bridge;

namespace BlenderMcp.Server.Tests;

/// <summary>The jobs of the service, each through the running service, and the rules they rest on.</summary>
public sealed class BridgeTests
{
    /// <summary>
    /// Parameters for bridge.select.
    /// </summary>
    private static JsonObject Target(string target) => new() { ["target"] = target };

    /// <summary>
    /// Named Path, so inside this class it hides System.IO.Path; file paths below spell out
    /// System.IO.Path.
    /// </summary>
    private static JsonObject Path(string path) => new() { ["path"] = path };

    [Fact]
    public void Start_listens_and_a_second_start_on_the_taken_port_exits_0()
    {
        // The second service asks for the port the first already holds; the test expects a clean
        // exit with code 0 and a log line, not a crash.
        using var bridge = Bridge.Started();
        var second = bridge.Start(Bridge.ServiceExe, bridge.Port.ToString());
        // WaitForExit returns false after 30 seconds if the second service is still running.
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(0, second.ExitCode);
        Assert.Contains($"port {bridge.Port} is taken", bridge.Log);
    }

    [Fact]
    public async Task Hello_opens_the_session_and_bad_lines_get_errors_on_the_same_connection()
    {
        using var bridge = Bridge.Started();
        var client = bridge.Connect();
        // Before bridge.hello every command is refused, and the connection stays open for the
        // lines that follow.
        Assert.Contains("say bridge.hello first", await client.ErrorAsync("get_scene_info"));
        client.SendLine("not json");
        // A line that is not JSON has no id to echo, so its error comes back with id null, which
        // ReplyAsync(null) finds under the key "null".
        Assert.StartsWith("Bad JSON", Client.Error(await client.ReplyAsync(null)));
        client.SendLine("""{"id":7,"cmd":3}""");
        // The id can still be read here even though cmd is a number, so the error carries id 7.
        Assert.Contains("string 'cmd'", Client.Error(await client.ReplyAsync(7)));

        var hello = new JsonObject { ["session"] = "s1", ["folders"] = new JsonArray(bridge.Root), ["owner"] = "tester" };
        Assert.Equal(BridgeDefaults.Version, (string?)(await client.OkAsync("bridge.hello", hello))["bridge"]);
        // A second hello on the same connection is accepted, yet the status below still shows the
        // first hello's owner and folders.
        var again = new JsonObject { ["folders"] = new JsonArray("/elsewhere"), ["owner"] = "other" };
        Assert.Equal(BridgeDefaults.Version, (string?)(await client.OkAsync("bridge.hello", again))["bridge"]);
        var session = (await client.OkAsync("bridge.status"))["this_session"]!;
        Assert.Equal("tester", (string?)session["owner"]);
        Assert.Equal(bridge.Root, (string?)session["folders"]![0]);
    }

    [Fact]
    public async Task A_command_starts_Blender_on_the_one_blend_in_the_folder_and_gets_its_reply()
    {
        using var bridge = Bridge.Started();
        var blend = bridge.Touch("proj/scenes/scene.blend");
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "proj"));
        var id = client.Send("get_scene_info", new JsonObject { ["detail"] = 1 });
        var result = Client.Ok(await client.ReplyAsync(id));
        Assert.Equal("get_scene_info", (string?)result["cmd"]);
        Assert.Equal(blend, (string?)result["file"]);
        Assert.Contains("started Blender", bridge.Log);
    }

    [Fact]
    public async Task Routing_prefers_the_file_in_the_folder_never_takes_a_held_Blender_and_lists_several_blends()
    {
        using var bridge = Bridge.Started();
        var proj = System.IO.Path.Combine(bridge.Root, "proj");
        // above.blend lies outside proj and in.blend inside it, so the first session is expected
        // to get in.blend.
        bridge.StartBlender(bridge.Touch("above.blend"));
        bridge.StartBlender(bridge.Touch("proj/in.blend"));

        var first = await bridge.HelloAsync(proj);
        Assert.EndsWith("in.blend", (string?)(await first.OkAsync("get_scene_info"))["file"]);
        // With the same folders but in.blend held, the test expects a refusal rather than the
        // Blender on above.blend.
        var second = await bridge.HelloAsync(proj);
        Assert.StartsWith("Already in use", await second.ErrorAsync("get_scene_info"));

        // Four levels below above.blend, too far for it to count.
        var one = bridge.Touch("a/b/c/many/one.blend");
        // two.blend is one level below many, so both files count and the service cannot pick one.
        var two = bridge.Touch("a/b/c/many/sub/two.blend");
        // The error lists both full paths instead of starting a Blender.
        var third = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "a/b/c/many"));
        var error = await third.ErrorAsync("get_scene_info");
        Assert.StartsWith("Several .blend files", error);
        Assert.Contains(one, error);
        Assert.Contains(two, error);
    }

    [Fact]
    public async Task Status_lists_every_Blender_and_the_other_sessions()
    {
        using var bridge = Bridge.Started();
        var held = bridge.StartBlender(bridge.Touch("a/a.blend"));
        // With no file, the record's file is "", which the service reports as "(unsaved scene)".
        var unsaved = bridge.StartBlender(null);
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "a"));
        await client.OkAsync("get_scene_info");
        // This session runs no command, so it holds no Blender. HelloAsync numbered it "test 2"
        // because it is the bridge's second client.
        await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "b"));

        var status = await client.OkAsync("bridge.status");
        // Keyed by pid, so the Process ids from StartBlender can look each one up.
        var blenders = status["blenders"]!.AsArray().Select(b => b!.AsObject()).ToDictionary(b => (int)b["pid"]!);
        Assert.Equal("this session", (string?)blenders[held.Id]["used_by"]);
        Assert.True((bool)blenders[held.Id]["answered"]!);
        Assert.Equal((int?)status["this_session"]!["blender_port"], (int?)blenders[held.Id]["port"]);
        Assert.Equal("(unsaved scene)", (string?)blenders[unsaved.Id]["file"]);
        Assert.Null(blenders[unsaved.Id]["used_by"]);
        // sessions lists only the other sessions, and Single checks there is exactly one.
        Assert.Equal("test 2", (string?)status["sessions"]!.AsArray().Single()!["owner"]);
    }

    [Fact]
    public async Task Select_points_the_session_at_the_named_Blender_and_keeps_it_there()
    {
        using var bridge = Bridge.Started();
        bridge.StartBlender(bridge.Touch("proj/mine.blend"));
        var other = bridge.Touch("elsewhere/other.blend");
        bridge.StartBlender(other);
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "proj"));

        // "other" matches only other.blend, which lies outside the session's folder, so the
        // selection wins over routing by folder.
        var selected = await client.OkAsync("bridge.select", Target("other"));
        Assert.Equal(other, (string?)selected["file"]);
        Assert.Equal("selected with blender_session", (string?)selected["why"]);
        // Asked twice, to show the selection still holds after its first command.
        Assert.Equal(other, (string?)(await client.OkAsync("get_scene_info"))["file"]);
        Assert.Equal(other, (string?)(await client.OkAsync("get_scene_info"))["file"]);
    }

    [Fact]
    public async Task Select_refuses_no_target_no_match_several_matches_and_a_held_Blender()
    {
        using var bridge = Bridge.Started();
        bridge.StartBlender(bridge.Touch("x/first.blend"));
        bridge.StartBlender(bridge.Touch("y/second.blend"));
        var holder = await bridge.HelloAsync(bridge.Root);
        var client = await bridge.HelloAsync(bridge.Root);
        // holder takes first.blend, and its port is kept so that the Blender can later be named by
        // number.
        var port = (int)(await holder.OkAsync("bridge.select", Target("first")))["port"]!;

        Assert.StartsWith("select needs target", await client.ErrorAsync("bridge.select"));
        Assert.StartsWith("No open Blender matches 'nothing'", await client.ErrorAsync("bridge.select", Target("nothing")));
        // ".blend" appears in both files' paths.
        Assert.Contains("matches several Blenders", await client.ErrorAsync("bridge.select", Target(".blend")));
        // A port number is also a valid target, but holder holds that Blender.
        Assert.StartsWith("Already in use", await client.ErrorAsync("bridge.select", Target(port.ToString())));
    }

    [Fact]
    public async Task Open_starts_Blender_on_the_folders_one_blend_and_uses_it()
    {
        using var bridge = Bridge.Started();
        var blend = bridge.Touch("open/deep/file.blend");
        // The session's folder is work, which is never created; the path given to open decides,
        // and file.blend is one level below it.
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "work"));
        var opened = await client.OkAsync("bridge.open", Path(System.IO.Path.Combine(bridge.Root, "open")));
        Assert.Equal(blend, (string?)opened["file"]);
        Assert.Equal(blend, (string?)(await client.OkAsync("get_scene_info"))["file"]);
    }

    [Fact]
    public async Task Open_refuses_a_missing_path_and_a_folder_with_no_or_several_blends()
    {
        using var bridge = Bridge.Started();
        bridge.Touch("two/a.blend");
        bridge.Touch("two/b.blend");
        bridge.Touch("none/readme.txt");
        var client = await bridge.HelloAsync(bridge.Root);
        Assert.EndsWith("does not exist.", await client.ErrorAsync("bridge.open", Path(System.IO.Path.Combine(bridge.Root, "missing.blend"))));
        // This folder has a file, but not a .blend one.
        Assert.StartsWith("No .blend file", await client.ErrorAsync("bridge.open", Path(System.IO.Path.Combine(bridge.Root, "none"))));
        Assert.StartsWith("Several .blend files", await client.ErrorAsync("bridge.open", Path(System.IO.Path.Combine(bridge.Root, "two"))));
    }

    [Fact]
    public async Task Release_frees_the_Blender_until_auto_routes_by_folder_again()
    {
        using var bridge = Bridge.Started();
        var blend = bridge.Touch("proj/scene.blend");
        bridge.StartBlender(blend);
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "proj"));
        await client.OkAsync("get_scene_info");

        await client.OkAsync("bridge.release");
        // After release the command is refused instead of being routed again.
        Assert.StartsWith("This session released its Blender", await client.ErrorAsync("get_scene_info"));
        var other = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "proj"));
        Assert.Equal(blend, (string?)(await other.OkAsync("get_scene_info"))["file"]);
        // Closing other's connection frees the Blender; the log line is awaited because the
        // service notices the close on its own.
        other.Dispose();
        await client.OkAsync("bridge.auto");
        Bridge.WaitUntil(() => bridge.Log.Contains("is free again"));
        Assert.Equal(blend, (string?)(await client.OkAsync("get_scene_info"))["file"]);
    }

    [Fact]
    public async Task Release_auto_and_select_are_refused_while_a_command_runs()
    {
        using var bridge = Bridge.Started();
        bridge.StartBlender(bridge.Touch("proj/scene.blend"));
        var client = await bridge.HelloAsync(System.IO.Path.Combine(bridge.Root, "proj"));
        var running = client.Send("render", new JsonObject { ["seconds"] = 3 });
        // The status round trip on the same connection gives the service time to hold render
        // before the switch commands are sent.
        await client.OkAsync("bridge.status");

        Assert.Contains("still running", await client.ErrorAsync("bridge.release"));
        Assert.Contains("still running", await client.ErrorAsync("bridge.auto"));
        // The error names the command still running.
        Assert.Contains("(render). Wait for them to finish, then retry the switch.", await client.ErrorAsync("bridge.select", Target("scene")));
        Assert.Equal("render", (string?)Client.Ok(await client.ReplyAsync(running))["cmd"]);
        // Once render has answered, nothing is running and release is accepted.
        await client.OkAsync("bridge.release");
    }

    [Fact]
    public async Task A_Blender_that_closes_during_a_command_is_named_and_the_next_call_is_told_it_closed()
    {
        using var bridge = Bridge.Started();
        bridge.StartBlender(bridge.Touch("proj/scene.blend"));
        var client = await bridge.HelloAsync(bridge.Root);
        var port = (int)(await client.OkAsync("bridge.select", Target("scene")))["port"]!;

        Assert.StartsWith($"Connection to Blender (port {port}) was lost while 'quit' was running", await client.ErrorAsync("quit"));
        // The next command is told its Blender closed; the test expects this error, not a newly
        // started Blender.
        Assert.StartsWith($"The Blender this session was using (port {port}", await client.ErrorAsync("get_scene_info"));
    }

    [Fact]
    public void The_log_stamps_each_event_and_moves_a_log_past_2_MB_to_old()
    {
        // No service yet, so an oversized log can be planted first.
        using var bridge = new Bridge();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bridge.LogFile)!);
        // 2 MiB plus one byte, just over the limit.
        File.WriteAllText(bridge.LogFile, new string('x', (2 * 1024 * 1024) + 1));
        bridge.StartService();
        // The old log is moved whole to .old, so its length is unchanged.
        Assert.Equal((2 * 1024 * 1024) + 1, new FileInfo(bridge.LogFile + ".old").Length);
        Assert.Matches(@"^\[BlenderBridge \d\d:\d\d:\d\d\] bridge service .* listening on 127\.0\.0\.1:\d+", bridge.Log);
    }
}
