namespace AionDPS.Aion2.Capture;

/// <summary>Whether the Npcap capture driver is installed.</summary>
public sealed record NpcapStatus(bool IsInstalled);

/// <summary>Detects the Npcap driver, which the capture needs on Windows.</summary>
public static class NpcapAvailability
{
    public static string DownloadUrl => "https://npcap.com/#download";

    /// <summary>Npcap installs its wpcap.dll under System32\Npcap; its presence means installed.</summary>
    public static NpcapStatus Detect() =>
        new(File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll")));
}
