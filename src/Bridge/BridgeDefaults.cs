using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BlenderMcp.Server.Bridge;

/// <summary>Paths and tunables shared by the bridge.</summary>
public static class BridgeDefaults
{
    /// <summary>Port the host serves the bridge API on.</summary>
    public const int ServicePort = 9870;

    /// <summary>Ports Blenders register their instance with (9877 plus 20 spares from 9850).</summary>
    public static readonly int[] BlenderPorts = new List<int> { 9877 }.Concat(Enumerable.Range(9850, 20)).ToArray();

    /// <summary>
    /// Per-user, under local app data; rebuilt on every read.
    /// </summary>
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BlenderMcp");
    public static string InstancesDir => Path.Combine(DataDir, "instances");
    public static string LogFile => Path.Combine(DataDir, "bridge.log");

    public static string Version { get; } =
        typeof(BridgeDefaults).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
