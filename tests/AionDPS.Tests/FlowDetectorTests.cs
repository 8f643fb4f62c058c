/*
 * Tests the detector that picks a game connection out of captured traffic by counting signature
 * payloads from a server endpoint, and the frame-rate helper. A flow locks after twelve signatures
 * with no 3 s pause between them. A direct flow must also wait out a relay grace period, and a
 * locked relay keeps a direct reconnect out for 5 s. After locking, both directions on the same
 * client port are classified.
 */
using AionDPS.Aion2.Capture;

namespace AionDPS.Tests;

public class FlowDetectorTests
{
    /// <summary>
    /// Both ends are loopback addresses, and the server side is the one sending Signature.
    /// </summary>
    private const string Server = "127.0.0.2", Client = "127.0.0.1";
    private static readonly byte[] Signature = [0x99, 0x0E, 0x00, 0x36, 0x01];

    /// <summary>
    /// Sends one signature packet from serverPort to client port 50000 and discards the direction
    /// output.
    /// </summary>
    private static bool FromServer(AdaptiveGameFlowDetector detector, bool relay, int serverPort, long nowMs, out bool justLocked) =>
        detector.TryClassify("eth0", relay, Server, serverPort, Client, 50000, Signature, nowMs, out _, out justLocked);

    [Fact]
    public void FlowDetector_LocksARelayFlowOnTheTwelfthSignature_ThenClassifiesBothDirections()
    {
        var detector = new AdaptiveGameFlowDetector();
        for (var hit = 0; hit < 11; hit++)
            Assert.False(FromServer(detector, true, 7777, hit * 100, out _));

        Assert.True(FromServer(detector, true, 7777, 1100, out var justLocked));
        Assert.True(justLocked);
        Assert.Equal(7777, detector.LockedServerPort);
        // The interface name is matched without regard to case. Once the flow is locked, a
        // client-to-server packet with no payload is classified, with fromServer false.
        Assert.True(detector.TryClassify("ETH0", true, Client, 50000, Server, 7777, [], 1200, out var fromServer, out _));
        Assert.False(fromServer);
        // A different client port on the same server is not the locked flow.
        Assert.False(detector.TryClassify("eth0", true, Client, 50001, Server, 7777, [], 1200, out _, out _));
    }

    [Fact]
    public void FlowDetector_DirectFlowWaitsForTheRelayGrace_AndEvidenceExpiresAfterThreeSeconds()
    {
        var detector = new AdaptiveGameFlowDetector();
        for (var hit = 0; hit < 11; hit++)
            FromServer(detector, false, 7777, 1000 + hit * 100, out _);
        // The twelfth hit comes after a 3 s pause, so the count starts again.
        Assert.False(FromServer(detector, false, 7777, 5001, out _));
        for (var hit = 1; hit < 11; hit++)
            FromServer(detector, false, 7777, 5001 + hit * 100, out _);

        Assert.True(FromServer(detector, false, 7777, 6101, out var justLocked));
        Assert.True(justLocked);

        var early = new AdaptiveGameFlowDetector();
        for (var hit = 0; hit < 12; hit++)
            Assert.False(FromServer(early, false, 7777, 1000 + hit * 100, out _));
        // The twelve hits at 1000–2100 ms are each within 3 s of the next, so they still count at
        // 3500 ms, when the relay grace has passed.
        Assert.True(FromServer(early, false, 7777, 3500, out _));
    }

    [Fact]
    public void FlowDetector_ADirectReconnectCannotDisplaceARelaySeenWithinFiveSeconds()
    {
        var detector = new AdaptiveGameFlowDetector();
        Assert.True(detector.LockKnown("eth0", true, Server, 7777, Client, 50000, true, 0));
        // A new client port to the locked server endpoint looks like a reconnect.
        Assert.True(detector.LooksLikeReconnect("eth0", Client, 50002, Server, 7777));

        for (var hit = 0; hit < 12; hit++)
            Assert.False(FromServer(detector, false, 8888, 1000 + hit * 100, out _));
        Assert.Equal(7777, detector.LockedServerPort);

        // At 5000 ms the relay lock from 0 ms is 5 s old, so the direct flow takes over.
        Assert.True(FromServer(detector, false, 8888, 5000, out var justLocked));
        Assert.True(justLocked);
        Assert.Equal(8888, detector.LockedServerPort);
    }

    [Theory]
    [InlineData(new[] { 16.0, 17, 40 }, 59)]
    [InlineData(new[] { 16.0, 17, 0.5, 2000 }, null)]
    [InlineData(new[] { 10.0, 20, 30, 40 }, 40)]
    public void FrameRate_IsTheMedianIntervalOfAtLeastThreeValidFrames(double[] intervals, int? expected) =>
        Assert.Equal(expected, Aion2FrameRateMonitor.CalculateFramesPerSecond(intervals));
}
