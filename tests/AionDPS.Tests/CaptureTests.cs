using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Combat.Sources;
using StandIn = GameStandIn.Program;

namespace AionDPS.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so these captures on the loopback
/// interface never run alongside each other.
/// </summary>
[Collection("Loopback capture")]
public sealed class CaptureTests
{
    private static readonly Aion2Protocol Protocol = Aion2Protocol.Load();
    private static readonly DateTime At = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly byte[] Counters = StandIn.Frame(0x0B61, [1, 2, 3]);
    private static readonly byte[] Pets = StandIn.Frame(0x0090, Enumerable.Range(0, 200).Select(i => (byte)i).ToArray());
    private static readonly byte[] Roster = StandIn.Frame(0x2656, [9]);

    [Theory]
    [InlineData]
    [InlineData(1)]
    [InlineData(4, 100, 209)]
    public void FramesAreCutFromTheStreamWhereverTheSegmentsEnd(params int[] cuts)
    {
        var (source, frames) = LockedSource();
        byte[] stream = [.. Counters, .. Pets, .. Roster];
        // Example for cuts 4, 100, 209: the bounds are 0, 4, 100, 209 and the stream length, so
        // four segments go in at sequences 1000, 1004, 1100 and 1209. With no cuts the whole
        // stream is one segment at 1000.
        var bounds = cuts.Prepend(0).Append(stream.Length).ToArray();
        for (var i = 0; i + 1 < bounds.Length; i++)
            FromServer(source, (uint)(1000 + bounds[i]), stream[bounds[i]..bounds[i + 1]]);

        Assert.Equal([0x0B61, 0x0090, 0x2656], frames.Select(frame => frame.Opcode));
        // A frame's Data starts with its two opcode bytes, here 00 90, followed by its body.
        Assert.Equal([0x00, 0x90, .. Enumerable.Range(0, 200).Select(i => (byte)i)], frames[1].Data);
        Assert.Equal(OpcodeFamily.Content, frames[0].Family);
        Assert.All(frames, frame => Assert.False(frame.Nested));
    }

    [Fact]
    public void SegmentsOutOfOrderAreReadInStreamOrder()
    {
        var (source, frames) = LockedSource();
        // The second half of Pets arrives first and has to wait for the bytes before it. Counters
        // arrives last and fills the gap at 1000, and its duplicate must not raise a second frame.
        FromServer(source, 1000u + (uint)Counters.Length + 100, Pets[100..]);
        FromServer(source, 1000u + (uint)Counters.Length, Pets[..100]);
        FromServer(source, 1000, Counters);
        FromServer(source, 1000, Counters);

        Assert.Equal([0x0B61, 0x0090], frames.Select(frame => frame.Opcode));
    }

    [Fact]
    public void CompressedFramesComeOutAsTheFramesTheyCarry()
    {
        var (source, frames) = LockedSource();
        byte[] stream = [.. StandIn.Compressed([.. Counters, .. Pets]), .. Roster];
        FromServer(source, 1000, stream);

        // Frames taken out of a compressed frame are flagged Nested, while Roster, which follows
        // it on the plain stream, is not.
        Assert.Equal([(0x0B61, true), (0x0090, true), (0x2656, false)], frames.Select(frame => (frame.Opcode, frame.Nested)));
        Assert.Equal(Pets[2..], frames[1].Data);
    }

    [Fact]
    public void TheFlowLocksOnTheGameSignatureAndOnlyItsServerFramesAreRead()
    {
        var source = new Aion2PacketCombatSource(Protocol, null, null, "", null);
        var frames = new List<Aion2ObservedFrame>();
        var statuses = new List<SourceStatus>();
        source.FrameObserved += frames.Add;
        source.StatusChanged += statuses.Add;
        var keepalive = StandIn.Frame(Protocol.OpcodeOf("Keepalive"), []);
        // Eleven keepalives are one fewer than LockedSource sends, so the flow is not locked yet,
        // and the traffic on port 443 is never read.
        for (var i = 0; i < 11; i++)
        {
            source.OnTcpPacket("lo", IPAddress.Loopback, 443, IPAddress.Loopback, 50001, 1, Counters, At);
            FromServer(source, 997, keepalive);
        }
        Assert.Null(source.ServerFingerprint);
        Assert.Empty(frames);

        // The twelfth keepalive completes the lock. After it, the client's segment from 50000 to
        // 7777 gives the request time, and the segment on port 443 is still ignored.
        FromServer(source, 997, keepalive);
        source.OnTcpPacket("lo", IPAddress.Loopback, 50000, IPAddress.Loopback, 7777, 1, [0x05, 0x23, 0x0c, 0x0f], At);
        source.OnTcpPacket("lo", IPAddress.Loopback, 443, IPAddress.Loopback, 50001, 2, Counters, At);
        // The keepalive answer (03 36 00 00 ...) 40 ms after the client's request gives the ping.
        FromServer(source, 1000, StandIn.Frame(0x0336, new byte[10]), 40);

        Assert.Equal("127.0.0.1:7777", source.ServerFingerprint);
        // Assert.Single checks that locking raised exactly one status change.
        Assert.Equal(SourceState.Connected, Assert.Single(statuses).State);
        Assert.Equal([0x0036, 0x0336], frames.Select(frame => frame.Opcode));
        Assert.Equal(40, source.CurrentPingMs);
    }

    [Fact]
    public async Task LiveCaptureOnLoopbackReadsTheStandInsFrames()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var log = Path.Combine(directory.FullName, "packets.jsonl");
            var frames = new ConcurrentQueue<Aion2ObservedFrame>();
            var statuses = new ConcurrentQueue<SourceState>();
            var source = new Aion2PacketCombatSource(Protocol, "lo", null, Path.Combine(directory.FullName, "c.json"), log);
            int port;
            using (source)
            {
                source.FrameObserved += frames.Enqueue;
                source.StatusChanged += status => statuses.Enqueue(status.State);
                source.Start();
                port = await StandIn.SendAsync(["ContentCounters hex:0102", "lz4 CharacterRoster u32:7", "0x1234 varint:300"]);
                // Polls every 100 ms until four frames have been seen or 10 seconds have passed.
                for (var waited = 0; frames.Count < 4 && waited < 10_000; waited += 100)
                    await Task.Delay(100);
                Assert.Equal($"127.0.0.1:{port}", source.ServerFingerprint);
            }

            // These asserts run after the source is disposed, so no status or frame can still
            // arrive while they are checked.
            Assert.Equal([SourceState.Waiting, SourceState.Connected], statuses);
            Assert.Equal([(0x0036, false), (0x0B61, false), (0x2656, true), (0x1234, false)],
                frames.Select(frame => (frame.Opcode, frame.Nested)));
            // 300 as a varint is AC 02: its low seven bits, 0x2C, with the continuation bit set,
            // and then the remaining bits, 2.
            Assert.Equal([0x12, 0x34, 0xAC, 0x02], frames.Last().Data);
            var logged = File.ReadLines(log).Select(line => JsonSerializer.Deserialize<ContentResearchSession.FrameLine>(line)!);
            Assert.Equal(["0x0036", "0x0B61", "0x2656", "0x1234"], logged.Select(line => line.OpcodeHex));
        }
        finally
        {
            directory.Delete(true);
        }
    }

    /// <summary>A source whose flow 127.0.0.1:7777 → 127.0.0.1:50000 is locked, its server stream next at 1000.</summary>
    private static (Aion2PacketCombatSource Source, List<Aion2ObservedFrame> Frames) LockedSource()
    {
        var source = new Aion2PacketCombatSource(Protocol, null, null, "", null);
        var frames = new List<Aion2ObservedFrame>();
        var keepalive = StandIn.Frame(Protocol.OpcodeOf("Keepalive"), []);
        // Twelve keepalives are what locks the flow. FrameObserved is subscribed only afterwards,
        // so the frames raised while locking stay out of the list.
        for (var i = 0; i < 12; i++)
            FromServer(source, 997, keepalive);
        source.FrameObserved += frames.Add;
        return (source, frames);
    }

    private static void FromServer(Aion2PacketCombatSource source, uint sequence, byte[] payload, int afterMs = 0) =>
        source.OnTcpPacket("lo", IPAddress.Loopback, 7777, IPAddress.Loopback, 50000, sequence, payload, At.AddMilliseconds(afterMs));
}
