using System.Text.Json.Nodes;

namespace BlenderMcp.Server.Service;

/// <summary>One running Blender with its MCP add-on, as its instance record and the probe of its port show it.</summary>
internal sealed record BlenderInstance(int Port, int Pid, string File, bool Answered)
{
    /// <summary>The open file, or "(unsaved scene)" when it has none.</summary>
    public string FileLabel => File.Length > 0 ? File : "(unsaved scene)";

    /// <summary>How this one shows up in status, select and open answers.</summary>
    public JsonObject ToJson() => new()
    {
        ["port"] = Port,
        ["pid"] = Pid,
        ["file"] = FileLabel,
        ["answered"] = Answered,
    };
}
