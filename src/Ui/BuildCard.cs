using AionDPS.Builds;

namespace AionDPS.Ui;

/// <summary>Display row for a build card.</summary>
public sealed record BuildCard(
    BuildSummary Source,
    string Name,
    string Variant,
    string Tags,
    string MetaLine,
    string Likes,
    string Updated,
    string Icon);
