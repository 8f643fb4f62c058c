using AionDPS.Aion2.Protocol;
using AionDPS.Combat.Sources;

namespace AionDPS.Aion2;

/// <summary>Turns the game's combat and entity messages into batch events and directory entries.</summary>
internal sealed class Aion2CombatDecoder(Aion2EntityDirectory directory)
{
    /// <summary>Decodes one frame; messages it does not read are left alone.</summary>
    public void Accept(Aion2ObservedFrame frame)
    {
    }

    /// <summary>Hands over and clears what was decoded since the last call.</summary>
    public CombatBatch Drain() => CombatBatch.Empty;
}
