using System.Collections.Generic;

namespace AionDPS.Combat;

/// <summary>
/// The events chosen for a target, together with that target's id if any.
/// </summary>
public sealed record TargetSelectionResult( IReadOnlyList<DamageEvent> Events, int? TargetId );
