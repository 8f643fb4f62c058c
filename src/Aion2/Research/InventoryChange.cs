namespace AionDPS.Aion2.Research;

/// <summary>What an inventory stack message reports for a slot.</summary>
public enum InventoryChange
{
    New,
    Changed,
    Removed,
}
