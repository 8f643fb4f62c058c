using System.Windows.Media;

namespace AionDPS.Ui;

/// <summary>
/// Skill-breakdown row. Carries the per-skill totals plus
/// secondary rates.
/// </summary>
public sealed record SkillRow(
	string Skill,
	int Hits,
	double CritRate,
	long Total,
	long Min,
	long Max,
	long Average,
	double SharePercent,
	ImageSource? Icon = null,
	double ParryRate = 0,
	double PerfectRate = 0,
	double DoubleRate = 0,
	double BackRate = 0,
	double FrontalRate = 0,
	double PowerShardRate = 0,
	double MultiHitRate = 0,
	int ExtraHits = 0);

/// <summary>
/// Label and Value are both strings, so any number shown in a combat statistic must already be
/// formatted by the caller.
/// </summary>
public sealed record CombatMetric(string Label, string Value);
