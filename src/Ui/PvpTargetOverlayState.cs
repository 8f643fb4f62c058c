/*
 * Record types holding a target's identity, optional stats and health, a death flag, a class icon,
 * and named effects with optional icons.
 */
using System.Windows.Media;

namespace AionDPS.Ui;

public sealed record PvpTargetOverlayState(
	int ObjectId,
	string Name,
	string ClassName,
	long? CombatPower,
	int?  GearScore,
	long? CurrentHp,
	long? MaximumHp,
	bool  Dead,
	ImageSource? ClassIcon,
	IReadOnlyList<PvpTargetEffectState> Effects);

public sealed record PvpTargetEffectState(
	string Name,
	ImageSource? Icon);
