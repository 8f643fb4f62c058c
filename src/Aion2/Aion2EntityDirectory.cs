using AionDPS.Combat.Sources;

namespace AionDPS.Aion2;

/// <summary>Who is who in the capture: names and roles of the object ids that events carry.</summary>
public sealed class Aion2EntityDirectory : IEntityDirectory
{
    private readonly Dictionary<int, string> _names = new();

    public int LocalPlayerId { get; private set; } = -1;

    public bool IsLocalPlayer(int id) => id == LocalPlayerId;

    public string NameFor(int id) => _names.TryGetValue(id, out var name) ? name : id.ToString();
}
