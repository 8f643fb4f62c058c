/*
 * Runs the Discord IPC server in-process through the Discord alias. It checks that
 * DiscordPresenceService sends an activity built from its snapshot and disconnects when switched
 * off. Each line the server reports goes into an unbounded channel, and NextAsync scans that
 * channel for the expected line.
 */
using System.Threading.Channels;
using AionDPS.Presence;
using Discord = DiscordStandIn.Program;

namespace AionDPS.Tests;

/// <summary>The Discord presence against the stand-in of Discord's local IPC, served in-process.</summary>
public sealed class PresenceTests
{
    [Fact]
    public async Task TheActivityCarriesTheSnapshotAndSwitchingOffEndsTheConnection()
    {
        var lines = Channel.CreateUnbounded<string>();
        using var stop = new CancellationTokenSource();
        // The serving task only ends when stop is cancelled, which the last assertion checks.
        var serving = Discord.ServeAsync(line => lines.Writer.TryWrite(line), stop.Token);
        using var presence = new DiscordPresenceService();

        presence.Update(true, new DiscordPresenceSnapshot("Marina", "Cleric", 45, "Atreia", "Tahabata"));
        var activity = await NextAsync(lines, line => line.StartsWith("atividade:"));
        // The activity reads name · class · "Nv." level, then the last snapshot field, then a
        // start marker.
        Assert.StartsWith("atividade: Marina · Cleric · Nv. 45 | Tahabata | início ", activity);

        presence.Update(false, null);
        await NextAsync(lines, line => line == "cliente desconectado");
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    private static async Task<string> NextAsync(Channel<string> lines, Func<string, bool> match)
    {
        // Lines that do not match are skipped. After 10 s ReadAsync throws
        // OperationCanceledException instead of waiting forever.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var line = await lines.Reader.ReadAsync(timeout.Token);
            if (match(line)) return line;
        }
    }
}
