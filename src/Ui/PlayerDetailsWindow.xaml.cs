using System.Globalization;
using System.Windows;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;

namespace AionDPS.Ui;

/// <summary>
/// One player's fight: totals, the skill breakdown, the split by target (by attacker for hits
/// taken), the deaths with their killing blow, and the capture ping.
/// </summary>
public partial class PlayerDetailsWindow : Window
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <param name="events">The player's events: those they dealt, or with <paramref name="isTaken"/> the hits they took.</param>
    /// <param name="nameOf">Entity id to display name; null or empty falls back to the id.</param>
    /// <param name="isHeal">Shows the player's heals instead of their damage.</param>
    public PlayerDetailsWindow(
        string name,
        string className,
        string faction,
        IReadOnlyList<DamageEvent> events,
        Func<int, string?> nameOf,
        bool isHeal,
        IReadOnlyList<Death>? deaths = null,
        bool isTaken = false,
        int? providerPingMs = null)
    {
        InitializeComponent();
        string NameOf(int id) => nameOf(id) is { Length: > 0 } known ? known : $"#{id}";

        var shown = events.Where(e => e.IsHeal == isHeal).ToList();
        var mode = isTaken ? "Dano recebido" : isHeal ? "Cura" : "Dano causado";
        Title = $"{name} · {mode}";
        NameText.Text = name;
        SubtitleText.Text = string.Join(" · ", new[] { className, faction, mode }.Where(part => !string.IsNullOrWhiteSpace(part)));
        PingText.Text = providerPingMs is { } ping ? $"Ping: {ping} ms" : "Ping: —";

        var skills = SkillBreakdown.For(shown, isHeal);
        long total = shown.Sum(e => e.Amount);
        // Hits, crits and min/max count direct impacts only, as SkillBreakdown does; with no direct
        // impact the ticks stand in.
        var impacts = shown.Where(e => !e.IsTick).ToList();
        var pool = impacts.Count > 0 ? impacts : shown;
        var span = shown.Count > 0 ? shown.Max(e => e.Timestamp) - shown.Min(e => e.Timestamp) : TimeSpan.Zero;
        var rate = DpsCalculator.Rate(total, span);
        var metrics = new List<CombatMetric>
        {
            new("Total", total.ToString("N0", PtBr)),
            new(isHeal ? "Cura por segundo" : "Por segundo", rate is { } r ? r.ToString("N0", PtBr) : "—"),
            new("Duração", $"{(int)span.TotalMinutes}:{span.Seconds:D2}"),
            new("Golpes", impacts.Count.ToString("N0", PtBr)),
            new("Críticos", impacts.Count > 0 ? (impacts.Count(e => e.IsCritical) / (double)impacts.Count).ToString("P1", PtBr) : "—"),
            new("Mínimo", pool.Count > 0 ? pool.Min(e => e.Amount).ToString("N0", PtBr) : "—"),
            new("Máximo", pool.Count > 0 ? pool.Max(e => e.Amount).ToString("N0", PtBr) : "—"),
        };
        if (deaths is not null)
            metrics.Add(new("Mortes", deaths.Count.ToString(PtBr)));
        MetricList.ItemsSource = metrics;

        SkillGrid.ItemsSource = skills.Select(skill => new SkillRow(
            Aion2SkillNames.Display(skill.Skill),
            skill.Hits,
            skill.Hits > 0 ? skill.CritHits / (double)skill.Hits : 0,
            skill.Total,
            skill.Min,
            skill.Max,
            skill.Hits > 0 ? skill.Total / skill.Hits : skill.Total,
            total > 0 ? 100.0 * skill.Total / total : 0)).ToList();

        // Hits taken are split by who dealt them, dealt events by whom they hit.
        if (isTaken)
        {
            TargetTab.Header = "Atacantes";
            TargetGrid.Columns[0].Header = "Atacante";
        }
        TargetGrid.ItemsSource = shown
            .GroupBy(e => isTaken ? e.SourceObjectId : e.TargetObjectId)
            .Select(group =>
            {
                var hits = group.Where(e => !e.IsTick).ToList();
                var amounts = (hits.Count > 0 ? hits : group.ToList()).Select(e => e.Amount).ToList();
                long sum = group.Sum(e => e.Amount);
                return new SkillRow(
                    NameOf(group.Key),
                    hits.Count,
                    hits.Count > 0 ? hits.Count(e => e.IsCritical) / (double)hits.Count : 0,
                    sum,
                    amounts.Min(),
                    amounts.Max(),
                    hits.Count > 0 ? sum / hits.Count : sum,
                    total > 0 ? 100.0 * sum / total : 0);
            })
            .OrderByDescending(row => row.Total)
            .ToList();

        if (deaths is null)
        {
            DeathTab.Visibility = Visibility.Collapsed;
            return;
        }
        DeathGrid.ItemsSource = deaths.Select(death => new CombatMetric(
            death.At.ToString("HH:mm:ss", PtBr),
            death.KillingBlow is { } blow
                ? $"{NameOf(blow.SourceObjectId)} · {Aion2SkillNames.Display(blow.Skill ?? "(auto attack)")} · {blow.Amount.ToString("N0", PtBr)}{(blow.IsCritical ? " (crítico)" : "")}"
                : $"Nenhum golpe visto nos {Deaths.BlowWindow.TotalSeconds:0} s antes da morte")).ToList();
    }
}
