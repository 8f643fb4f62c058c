namespace AionDPS.Aion2.Pets;

/// <summary>A pet of pets.json; DisplayName is the localized name, Name the base text.</summary>
public sealed class PetCatalogEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Genus { get; set; }
    public int Order { get; set; }
    public string? IconUrl { get; set; }
    public string? SoulItem { get; set; }
    public string DisplayName => Aion2NameLocalization.PetName(Id, Name);
}

/// <summary>A monster of monsters.json that drops a pet; DisplayName is the localized name.</summary>
public sealed class PetSourceEntry
{
    public int Id { get; set; }
    public int PetId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string? Grade { get; set; }
    public string? PortraitUrl { get; set; }
    public string[] Zones { get; set; } = [];
    public int[] DungeonIds { get; set; } = [];
    public string DisplayName => Aion2NameLocalization.MonsterName(Id, Name);
}
