/*
 * Models a character's pet collection: per-pet soul progress, insight groups with presets and
 * slots, lock flags and resources, all wrapped in a per-character snapshot. Every non-record type
 * has a Clone that copies its own collections and calls Clone on nested states, so a copy can be
 * edited without touching the source. PetProgressState.Recalculate turns banked souls into levels
 * and fills the derived Next, ToNext and ToMax fields. The count properties on PetCollectionState
 * read those levels and split pets by PetCatalog.IsCharacterSpecific.
 */
namespace AionDPS.Aion2.Pets;

public sealed class PetProgressState
{
    public int Level { get; set; }
    public int Souls { get; set; }

    public int? Next { get; set; }
    public int? ToNext { get; set; }
    public int ToMax { get; set; }

    public PetProgressState Clone() => new()
    {
        Level = Level,
        Souls = Souls,
        Next = Next,
        ToNext = ToNext,
        ToMax = ToMax
    };

    /// <summary>
    /// Spends souls on level-ups at costs of 5, 25 and 75 for levels 0, 1 and 2, stopping at level
    /// 3 or when souls run short, so Souls keeps only the leftover. Example: level 0 with 32 souls
    /// becomes level 2 with 2 souls, giving Next 75, ToNext 73 and ToMax 73.
    /// </summary>
    internal void Recalculate()
    {
        while (Level < 3)
        {
            var required = Level switch
            {
                0 => 5,
                1 => 25,
                _ => 75
            };
            if (Souls < required)
                break;
            Souls -= required;
            Level += 1;
        }

        var next = Level switch
        {
            0 => 5,
            1 => 25,
            2 => 75,
            _ => 0
        };
        Next = next == 0 ? null : next;
        ToNext = next == 0 ? null : Math.Max(0, next - Souls);
        // Souls still needed to reach level 3: 105 is 5+25+75 and 100 is 25+75, and level 3 or
        // above needs none.
        ToMax = Level switch
        {
            0 => Math.Max(0, 105 - Souls),
            1 => Math.Max(0, 100 - Souls),
            2 => Math.Max(0, 75 - Souls),
            _ => 0
        };
    }
}

public sealed class PetCollectionState
{
    /// <summary>A fresh state with no pets, so callers never share one instance.</summary>
    public static PetCollectionState Empty => new();

    public int ActivePetId { get; set; }
    public int ActiveInsightPreset { get; set; }
    /// <summary>
    /// Clone copies this with the same ordinal comparer, so key matching stays case-sensitive in
    /// the copy.
    /// </summary>
    public Dictionary<string, bool> InsightLocks { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<int, int> InsightResources { get; set; } = new();
    public List<PetInsightGroupState> InsightGroups { get; set; } = [];
    public DateTime? ObservedAtUtc { get; set; }
    public Dictionary<int, PetProgressState> Pets { get; set; } = new();

    public int Obtained => Pets.Values.Count(progress => progress.Level > 0);
    public int MaxLevel => Pets.Values.Count(progress => progress.Level >= 3);
    /// <summary>
    /// Pets that have souls but are not yet obtained.
    /// </summary>
    public int Started => Pets.Values.Count(progress => progress.Level == 0 && progress.Souls > 0);
    /// <summary>
    /// The Collection counts skip character-specific pets. CollectionTotal counts the catalog
    /// rather than stored pets, so it includes pets never seen.
    /// </summary>
    public int CollectionObtained => Pets.Count(pair => !PetCatalog.IsCharacterSpecific(pair.Key) && pair.Value.Level > 0);
    public int CollectionTotal => PetCatalog.All.Values.Count(pet => !PetCatalog.IsCharacterSpecific(pet.Id));
    public int CollectionMaxLevel => Pets.Count(pair => !PetCatalog.IsCharacterSpecific(pair.Key) && pair.Value.Level >= 3);
    public int CollectionStarted => Pets.Count(pair => !PetCatalog.IsCharacterSpecific(pair.Key) && pair.Value.Level == 0 && pair.Value.Souls > 0);
    public int SpecialObtained => Pets.Count(pair => PetCatalog.IsCharacterSpecific(pair.Key) && pair.Value.Level > 0);

    public PetCollectionState Clone() => new()
    {
        ActivePetId = ActivePetId,
        ActiveInsightPreset = ActiveInsightPreset,
        InsightLocks = new Dictionary<string, bool>(InsightLocks, StringComparer.Ordinal),
        InsightResources = new Dictionary<int, int>(InsightResources),
        InsightGroups = InsightGroups.Select(group => group.Clone()).ToList(),
        ObservedAtUtc = ObservedAtUtc,
        Pets = Pets.ToDictionary(pair => pair.Key, pair => pair.Value.Clone())
    };
}

public sealed class PetInsightPresetState
{
    public int Preset { get; set; }
    public List<PetInsightSlotState> Slots { get; set; } = [];

    public PetInsightPresetState Clone() => new()
    {
        Preset = Preset,
        Slots = Slots.ToList()
    };
}

public sealed class PetInsightGroupState
{
    public int Group { get; set; }
    public int Level { get; set; }
    public int Experience { get; set; }
    public int UnknownValue { get; set; }
    public List<PetInsightPresetState> Presets { get; set; } = [];

    public PetInsightGroupState Clone() => new()
    {
        Group = Group,
        Level = Level,
        Experience = Experience,
        UnknownValue = UnknownValue,
        Presets = Presets.Select(preset => preset.Clone()).ToList()
    };
}

public sealed record PetInsightSlotState(
    int Slot,
    int Tier,
    int StatId,
    int Value,
    uint Flags,
    bool HasMarker);

public sealed record PetInsightLock(int Group, int Preset, int Slot, bool Locked);

public sealed class PetCollectionCharacterSnapshot
{
    public string Name { get; set; } = "";
    public int ServerId { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime LastCapturedAtUtc { get; set; }
    public PetCollectionState Collection { get; set; } = new();

    public PetCollectionCharacterSnapshot Clone() => new()
    {
        Name = Name,
        ServerId = ServerId,
        LastSeenAtUtc = LastSeenAtUtc,
        LastCapturedAtUtc = LastCapturedAtUtc,
        Collection = Collection.Clone()
    };
}
