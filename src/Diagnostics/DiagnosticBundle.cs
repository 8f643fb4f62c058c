/*
 * Writes a zip to the destination with the debug log, the three most recently written packet logs
 * and a readme entry. File.Create overwrites any existing file at that path.
 */
using System.IO.Compression;
using System.Text;
using AionDPS.Update;

namespace AionDPS.Diagnostics;

public static class DiagnosticBundle
{
    public static void Create(string destination)
    {
        // Sorting newest first before Take(3) keeps only the latest packet logs; a missing folder
        // yields none.
        var packetFiles = Directory.Exists(DiagnosticLog.DirectoryPath)
            ? Directory.GetFiles(DiagnosticLog.DirectoryPath, "packets-*.jsonl")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(3)
                .ToArray()
            : [];

        using var stream = File.Create(destination);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

        if (File.Exists(DiagnosticLog.DebugPath))
            archive.CreateEntryFromFile(DiagnosticLog.DebugPath, "debug.log", CompressionLevel.SmallestSize);

        foreach (var packetFile in packetFiles)
            archive.CreateEntryFromFile(packetFile, Path.GetFileName(packetFile), CompressionLevel.SmallestSize);

        // The readme has no byte-order mark. It records the version, the creation time in
        // round-trip format, and a note in Portuguese that packet logs may hold character names
        // and game-server traffic. Being declared last, it is disposed and flushed before the
        // archive closes.
        using var readme = new StreamWriter(archive.CreateEntry("leia-me.txt").Open(), new UTF8Encoding(false));
        readme.WriteLine("A2 Overlay " + AppVersion.Text);
        readme.WriteLine("Criado em " + DateTimeOffset.Now.ToString("O"));
        readme.WriteLine("Os registros de pacote podem conter nomes de personagens e tráfego do servidor de jogo.");
    }
}
