/*
 * Checks the public Bridge types without a service: the Args indexer, the BlenderOptions defaults,
 * BlenderException as an McpException, and the BridgeDefaults constants.
 */
using BlenderMcp.Server.Bridge;
using ModelContextProtocol;

namespace BlenderMcp.Server.Tests;

/// <summary>The public types in BlenderMcp.Server.Bridge, as an MCP server uses them.</summary>
public sealed class PublicTypesTests
{
    [Fact]
    public void Args_options_exception_and_defaults_behave_as_documented()
    {
        var args = new Args { ["name"] = "Cube" };
        // A missing key reads as null; setting a key to null removes it.
        Assert.Null(args["missing"]);
        args["name"] = null;
        Assert.False(args.ContainsKey("name"));

        var options = new BlenderOptions();
        Assert.Equal("127.0.0.1:9877", options.Endpoint);
        options.UseBridge = true;
        Assert.Equal("bridge service 127.0.0.1:9870", options.Endpoint);
        Assert.Equal(TimeSpan.FromSeconds(60), options.DefaultTimeout);
        Assert.Null(options.Licence);

        // This compiles only because BlenderException derives from McpException.
        McpException error = new BlenderException("Open Blender first.");
        Assert.Equal("Open Blender first.", error.Message);

        Assert.Equal(9870, BridgeDefaults.ServicePort);
        // 9877 first, then the 20 ports 9850 to 9869.
        Assert.Equal([9877, .. Enumerable.Range(9850, 20)], BridgeDefaults.BlenderPorts);
        // XDG_DATA_HOME when it is set and not empty, else .local/share under the user profile.
        var data = System.IO.Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.local/share", "BlenderMcp");
        Assert.Equal(System.IO.Path.Combine(data, "instances"), BridgeDefaults.InstancesDir);
        Assert.Equal(System.IO.Path.Combine(data, "bridge.log"), BridgeDefaults.LogFile);
        Assert.Matches(@"^\d+\.\d+\.\d+$", BridgeDefaults.Version);
    }
}
