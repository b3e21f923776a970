namespace BlenderMcp.Server.Service;

/// <summary>A failed bridge command or routing decision; its message goes to the client as it is.</summary>
internal sealed class BridgeError(string message) : Exception(message);
