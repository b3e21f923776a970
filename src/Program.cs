using BlenderMcp.Server.Bridge;
using BlenderMcp.Server.Service;

namespace BlenderMcp.Server;

/// <summary>Starts the bridge service on the port given as the first argument, else the default one.</summary>
internal static class Program
{
    public static int Main(string[] args) =>
        BridgeService.Run(args.Length > 0 ? int.Parse(args[0]) : BridgeDefaults.ServicePort);
}
