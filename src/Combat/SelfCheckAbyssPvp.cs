using System;
using System.Collections.Generic;
using AionDPS.Combat.Sources;
using AionDPS.Ui;

namespace AionDPS.Combat;

/// <summary>Valida a sessão PvP do Abismo.</summary>
internal static class SelfCheckAbyssPvp
{
    public static bool Run()
    {
        // Ids 10, 20, 21 and 30 are players; any other id is treated as a mob.
        static bool IsPlayer(int id) =>
            id == 10 ||
            (id >= 20 && id <= 21) ||
            id == 30;

        System.Console.WriteLine("[selftest] sessão PvP do Abismo:");
        var session = new AbyssPvpSession();
        var t0 = new DateTime(2026, 11, 10, 20, 0, 0, DateTimeKind.Utc);

        // First Update sets the baseline, so 2_000 points already held count as zero gained.
        var passive = session.Update(true, 100_000, 2_000, 10, [], [], t0, IsPlayer);
        var assist = session.Update(true, 100_250, 2_250, 10,
            [new DamageEvent(t0.AddSeconds(2), 10, 20, 4_000, false)],
            [new KillEvent(t0.AddSeconds(5), 30, 20, true)], t0.AddSeconds(5), IsPlayer);

        // O jogador mata outro jogador e morre.
        var score = session.Update(true, 100_600, 2_600, 10, [],
            [
                new KillEvent(t0.AddSeconds(8), 10, 21, true),
                new KillEvent(t0.AddSeconds(10), 30, 10, true)
            ], t0.AddSeconds(10), IsPlayer);

        // A UI pode receber esta chamada no poll seguinte com a mesma acumulação;
        // não pode voltar a contar kill, assist nem morte.
        var stable = session.Update(true, 100_600, 2_600, 10, [],
            [
                new KillEvent(t0.AddSeconds(8), 10, 21, true),
                new KillEvent(t0.AddSeconds(10), 30, 10, true)
            ], t0.AddSeconds(11), IsPlayer);

        // Leaving the zone must report inactive; the next active Update below then starts a new
        // session with zero points and zeroed kills, deaths and assists.
        var parked = session.Update(false, 100_600, 2_600, 10, [], [],
            t0.AddSeconds(20), IsPlayer);
        var reset = session.Update(true, 101_000, 3_000, 10, [], [],
            t0.AddSeconds(30), IsPlayer);

        // Sessão anexada a meio: o primeiro Update é a linha de base.
        var mid = new AbyssPvpSession();
        mid.Update(true, 200_000, 10_000, 10, [], [], t0, IsPlayer);
        // Points rose by 375 since the baseline Update (10_375 - 10_000), and that difference is
        // all this session is expected to report as gained.
        var midAfterGain = mid.Update(true, 200_000, 10_375, 10, [], [], t0.AddSeconds(2), IsPlayer);

        // Entrada, presença, regresso e saída do Abismo.
        bool enterHasPve = !MainWindow.ResolveAbyssActive(false, 20);
        bool presentPve = MainWindow.ResolveAbyssActive(true, 1);
        // A null zone flag leaves the map id to decide (20 is an Abyss map, 1 is not);
        // returnPve depends on presentPve being true first.
        bool returnPve = presentPve && MainWindow.ResolveAbyssActive(null, 20);
        bool leavePve = !MainWindow.ResolveAbyssActive(null, 1);

        // Combate de que o jogador participa: o último alvo decide entre mobs e PvP.
        var ownSide = new HashSet<int> { 10 };
        var soloDamage = new[] { new DamageEvent(t0, 10, 900, 1_000, false) };
        var soloMob = new[] { new DamageEvent(t0, 10, 21, 1_000, false) };
        var mixed = new[]
        {
            new DamageEvent(t0, 10, 21, 1_000, false),
            new DamageEvent(t0.AddMilliseconds(20), 10, 900, 1_000, false)
        };
        var reversedMixed = new[]
        {
            new DamageEvent(t0, 10, 900, 1_000, false),
            new DamageEvent(t0.AddMilliseconds(20), 10, 21, 1_000, false)
        };
        // The latest event's target decides the kind: in mixed the last hit is on 900 (not a
        // player), so Mobs; reversing the order makes 21 last, so Pvp.
        bool combatClassification =
            MainWindow.ClassifyAbyssCombat(soloDamage, ownSide, IsPlayer) == MainWindow.AbyssCombatKind.Mobs &&
            MainWindow.ClassifyAbyssCombat(soloMob, ownSide, IsPlayer) == MainWindow.AbyssCombatKind.Pvp &&
            MainWindow.ClassifyAbyssCombat(mixed, ownSide, IsPlayer) == MainWindow.AbyssCombatKind.Mobs &&
            MainWindow.ClassifyAbyssCombat(reversedMixed, ownSide, IsPlayer) == MainWindow.AbyssCombatKind.Pvp &&
            MainWindow.ClassifyAbyssCombat([], ownSide, IsPlayer) == MainWindow.AbyssCombatKind.None;

        // Com o filtro ativo, só segue alvos atingidos pelo jogador local.
        var decoyTurn = new[]
        {
            new DamageEvent(t0, 20, 700, 9_000, false),
            new DamageEvent(t0.AddMilliseconds(10), 10, 701, 500, false)
        };
        // The decoy event from player 20 deals far more damage to 700 than the local hit on 701,
        // so passing this gate shows only who struck the target counts when the filter is on, not
        // damage size.
        bool autoFollowGate =
            !MainWindow.CanAutoFollowTarget(700, true, 10, decoyTurn) &&
            MainWindow.CanAutoFollowTarget(701, true, 10, decoyTurn) &&
            MainWindow.CanAutoFollowTarget(700, false, 10, decoyTurn);

        // Points gained are measured from the 2_000 baseline: 2_250 gives 250 and 2_600 gives 600.
        bool ok =
            passive is { Active: true, PointsGained: 0 } &&
            assist is { Assists: 1, PointsGained: 250 } &&
            score is { Kills: 1, Deaths: 1, Assists: 1, PointsGained: 600 } &&
            stable is { Kills: 1, Deaths: 1, Assists: 1 } &&
            !parked.Active &&
            reset is { Active: true, PointsGained: 0, Kills: 0, Deaths: 0, Assists: 0 } &&
            midAfterGain.PointsGained == 375 &&
            combatClassification &&
            enterHasPve && presentPve && returnPve && leavePve &&
            autoFollowGate &&
            MainWindow.FormatAbyssSessionDuration(TimeSpan.FromMinutes(22) + TimeSpan.FromSeconds(25)) == "22:25" &&
            MainWindow.FormatSignedAbyssPoints(-250).StartsWith("− ", StringComparison.Ordinal);

        System.Console.WriteLine($"  -> AP, K/D/A, entrada/saída e alvo de treino local: {ok}");
        return ok;
    }
}
