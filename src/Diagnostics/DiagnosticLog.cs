/*
 * While Enabled is set, appends timestamped, area-tagged lines to debug.log in the per-user
 * application data folder. It also hands out time-stamped packet-log paths in the same folder.
 * Writes are serialized by a lock, and I/O or permission errors are swallowed.
 */
using System.IO;

namespace AionDPS.Diagnostics;

public static class DiagnosticLog
{
    /// <summary>
    /// Serializes appends from concurrent callers within this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "diagnostics");

    public static string DebugPath => Path.Combine(DirectoryPath, "debug.log");
    public static bool Enabled { get; set; }

    public static void Write(string area, string message)
    {
        if (!Enabled)
            return;

        try
        {
            Directory.CreateDirectory(DirectoryPath);
            lock (Gate)
                File.AppendAllText(DebugPath, $"{DateTimeOffset.Now:O} [{area}] {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
            // Diagnostics must not interfere with overlay work when the disk is temporarily unavailable.
        }
        catch (UnauthorizedAccessException)
        {
            // Diagnostics are optional and may be unavailable in restricted environments.
        }
    }

    /// <summary>
    /// Unlike Write, this creates the folder regardless of Enabled and lets I/O errors propagate.
    /// Names have one-second resolution, so two calls in the same second return the same path.
    /// </summary>
    public static string NewPacketPath()
    {
        Directory.CreateDirectory(DirectoryPath);
        return Path.Combine(DirectoryPath, $"packets-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
    }
}
