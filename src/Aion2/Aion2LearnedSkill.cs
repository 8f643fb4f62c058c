namespace AionDPS.Aion2;

/// <summary>A skill of the local character: its current level and the level before bonuses.</summary>
public sealed record Aion2LearnedSkill(int SkillId, int Level, int BaseLevel);

/// <summary>A Daevanion board of the local character with its active node ids.</summary>
public sealed record Aion2DaevanionBoard(int BoardId, IReadOnlyList<int> NodeIds);
