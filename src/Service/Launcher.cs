using System.Diagnostics;

namespace BlenderMcp.Server.Service;

/// <summary>Paths as the router compares them, the .blend files near a session's folders, and starting Blender.</summary>
internal static class Launcher
{
    /// <summary>How paths are compared: ignoring case on Windows, exactly elsewhere.</summary>
    public static StringComparison PathComparison { get; } =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The full path without a trailing separator; "" (an unsaved scene) stays "".</summary>
    public static string Normalize(string path) =>
        path.Length == 0 ? path : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>How many levels dir lies below folder (0 for the same folder), or -1 when it is not under it.</summary>
    public static int Depth(string folder, string dir)
    {
        var levels = 0;
        for (var d = dir; d is not null; d = Path.GetDirectoryName(d), levels++)
        {
            if (string.Equals(d, folder, PathComparison))
            {
                return levels;
            }
        }
        return -1;
    }

    /// <summary>The .blend files in each folder and up to three levels below it, where Router.Score still counts them.</summary>
    public static List<string> FindBlends(IEnumerable<string> folders)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3 };
        var seen = new HashSet<string>(StringComparer.FromComparison(PathComparison));
        var found = new List<string>();
        foreach (var folder in folders.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.blend", options).Select(Normalize).Order(StringComparer.Ordinal))
            {
                if (seen.Add(file))
                {
                    found.Add(file);
                }
            }
        }
        return found;
    }

    /// <summary>The Blender executable to start: the configured one when it exists, else the newest install under Program Files (Windows), else the one on PATH; null when there is none.</summary>
    public static string? FindBlender(string? configured)
    {
        if (File.Exists(configured))
        {
            return configured;
        }
        if (OperatingSystem.IsWindows())
        {
            var foundation = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Blender Foundation"));
            var newest = foundation.Exists
                ? foundation.GetDirectories().OrderByDescending(d => Version.TryParse(d.Name.Split(' ')[^1], out var v) ? v : new Version()).FirstOrDefault()
                : null;
            if (newest is not null && File.Exists(Path.Combine(newest.FullName, "blender.exe")))
            {
                return Path.Combine(newest.FullName, "blender.exe");
            }
        }
        var name = OperatingSystem.IsWindows() ? "blender.exe" : "blender";
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Starts Blender on the file (an empty scene without one) and returns its process id without waiting for it.</summary>
    public static int Start(string exe, string? file)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false };
        if (file is not null)
        {
            info.ArgumentList.Add(file);
        }
        return Process.Start(info)!.Id;
    }
}
