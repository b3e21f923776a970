namespace BlenderMcp.Server.Service;

/// <summary>Where the service writes what it is doing: a log file capped at 2 MB (the older part moved to .old), or stderr when no file is set.</summary>
internal static class ServiceLog
{
    private static readonly object Lock = new();

    /// <summary>File path for the log, or null for stderr.</summary>
    public static string? File { get; set; }

    /// <summary>Writes a timestamped and prefixed line.</summary>
    public static void Write(string message)
    {
        var line = $"[BlenderBridge {DateTime.Now:HH:mm:ss}] {message}";
        lock (Lock)
        {
            try
            {
                if (File is null)
                {
                    Console.Error.WriteLine(line);
                    return;
                }
                // The folder is created on every write so the log still works if the folder is
                // deleted while running.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);
                // Past 2 MB the file becomes .old, replacing any earlier one, so at most about
                // twice that is kept on disk.
                if (System.IO.File.Exists(File) && new FileInfo(File).Length > 2 * 1024 * 1024)
                {
                    System.IO.File.Move(File, File + ".old", true);
                }
                System.IO.File.AppendAllText(File, line + Environment.NewLine);
            }
            catch (Exception)
            {
                // Logging never breaks the service.
            }
        }
    }
}
