using System;
using System.Collections.Generic;

namespace AionDPS.Builds;

/// <summary>One build of a listing page, without its variants.</summary>
public sealed record BuildSummary(
    string Id,
    string Name,
    string Cls,
    string Region,
    string[] Tags,
    string Author,
    int Likes,
    long Updated);

/// <summary>One page of build summaries.</summary>
public sealed record BuildListResponse(
    int Total,
    int Page,
    int PageCount,
    List<BuildSummary> Items,
    string Source,
    DateTimeOffset RetrievedAt,
    bool Cached,
    string? Warning);

/// <summary>
/// One equippable variant of a build.
/// <see cref="DaevanionBuildId"/>/<see cref="SkillBuildId"/> are the
/// planner ids linked to the variant.
/// </summary>
public sealed record BuildVariant(
    int Id,
    string Name,
    string[] Tags,
    List<BuildGear> Gear,
    int? DaevanionBuildId,
    int? SkillBuildId,
    List<BuildSkill> Skills);

/// <summary>One source build document, with all of its variants.</summary>
public sealed record BuildDetail(
    string Id,
    string Name,
    string Cls,
    string Region,
    string[] Tags,
    string Author,
    string Desc,
    int Likes,
    long Updated,
    string SourceUrl,
    List<BuildVariant> Variants,
    DateTimeOffset RetrievedAt,
    bool Cached,
    string? Warning);

/// <summary>One row of the whole-corpus meta skill aggregation.</summary>
public sealed record MetaSkill(
    string Name,
    int Count,
    double Pct,
    double AvgLv);
