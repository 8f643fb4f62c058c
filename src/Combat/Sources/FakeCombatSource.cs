using AionDPS.Aion2;

namespace AionDPS.Combat.Sources;

/// <summary>
/// The source a loaded session or history fight is shown through: no capture, nothing to poll.
/// Its directory takes <paramref name="localName"/> for the local player.
/// </summary>
public sealed class FakeCombatSource(string localName, SourceCapabilities caps) : ICombatSource
{
    public IEntityDirectory Entities { get; } = new Aion2EntityDirectory(localName);

    public SourceCapabilities Capabilities { get; } = caps;

    public int? CurrentPingMs => null;

    /// <summary>A replay never changes state.</summary>
    public event Action<SourceStatus>? StatusChanged { add { } remove { } }

    public void Start()
    {
    }

    public CombatBatch Poll(bool paused = false, bool retainHistory = true) => CombatBatch.Empty;

    public void Dispose()
    {
    }
}
