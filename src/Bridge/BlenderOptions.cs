using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BlenderMcp.Server.Service;

namespace BlenderMcp.Server.Bridge;

/// <summary>How the MCP server should reach Blender: straight to the add-on's own TCP server (so you must open Blender yourself), or through the bridge service (folder routing, Blender start; shared with every other session).</summary>
public sealed class BlenderOptions
{
    /// <summary>Whether calls go through the bridge service rather than straight to Blender.</summary>
    public bool UseBridge { get; set; }

    /// <summary>The licence gate, if any.</summary>
    public Obrenix.Licensing.LicenseGate? Licence { get; set; }

    /// <summary>blender.exe used to start Blender when the service has to; most installs are found without it.</summary>
    public string? BlenderExe { get; set; }

    /// <summary>Add-on host in direct mode.</summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>Add-on port in direct mode.</summary>
    public int Port { get; set; } = 9877;

    /// <summary>Per-call timeout.</summary>
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>How long a TCP connect may take.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>The bridge service's own TCP listen port.</summary>
    public int BridgePort { get; set; } = BridgeDefaults.ServicePort;

    /// <summary>"host:port" the calls go to, for diagnostics.</summary>
    public string Endpoint => UseBridge ? $"bridge service 127.0.0.1:{BridgePort}" : $"{Host}:{Port}";

    /// <summary>Folders this session's work is under, for routing to the open Blender near them.</summary>
    public List<string> Folders { get; set; } = [];

    /// <summary>Who opened this session, for telling sessions apart.</summary>
    public string Owner { get; set; } = "";

    /// <summary>An opaque id for this connection.</summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
}

/// <summary>Why a call to Blender failed, in a message that is safe to show to the caller.</summary>
public sealed class BlenderException(string message) : ModelContextProtocol.McpException(message);
