/*
 * Tests two byte-level protocol parts on hand-written hex, which Hex reads after removing spaces:
 * the LZ4 block decoder and the ping tracker, which pairs client requests with server answers.
 */
using System.Text;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat.Sources;

namespace AionDPS.Tests;

public class ProtocolTests
{
    private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    [Fact]
    public void Lz4_CopiesLiteralsAndOverlappingMatches()
    {
        // Token 0x22: two literals "ab", then a 6-byte match 2 bytes back.
        Assert.True(Aion2Lz4.TryDecompress(Hex("22 6162 0200"), 8, out var repeated));
        // The match source overlaps the output being written, so each copied byte feeds the next,
        // and "ab" grows to eight bytes.
        Assert.Equal("abababab", Encoding.ASCII.GetString(repeated));

        // A literal nibble of 15 continues in extension bytes: 15 + 255 + 3 = 273 literals.
        byte[] longLiteral = [0xF0, 0xFF, 0x03, .. Enumerable.Repeat((byte)'x', 273)];
        Assert.True(Aion2Lz4.TryDecompress(longLiteral, 273, out var literals));
        Assert.Equal(273, literals.Length);
    }

    [Theory]
    [InlineData("10 61 0000", 5)]
    [InlineData("10 61 0200", 5)]
    [InlineData("22 6162 0200", 9)]
    [InlineData("22 6162 0200", 7)]
    [InlineData("F0", 5)]
    [InlineData("10 61 02", 5)]
    [InlineData("10 61", 0)]
    public void Lz4_RejectsMalformedBlocks(string block, int expectedSize)
    {
        // The exact output size is required: the block that decodes to 8 bytes is refused for 9 or
        // 7. A failure leaves an empty array, not null.
        Assert.False(Aion2Lz4.TryDecompress(Hex(block), expectedSize, out var result));
        Assert.Empty(result);
    }

    [Theory]
    [InlineData("05230C0F", 45, 45)]
    [InlineData("AA05230D10", 45, 45)]
    [InlineData("0F 0000000000000000000000", 45, 45)]
    [InlineData("0A 000000000000", 45, null)]
    [InlineData("05230C0F", 2500, null)]
    public void Ping_PairsAClientRequestWithTheServerAnswer(string request, int delayMs, int? expected)
    {
        var tracker = new Aion2PingTracker();
        var sentAt = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var answer = Hex("FF 03360000 0000000000000000");

        tracker.OnSegment(new TcpSegment(sentAt, Hex(request), fromServer: false));
        tracker.OnSegment(new TcpSegment(sentAt.AddMilliseconds(delayMs), answer, fromServer: true));
        // A second answer without a new request yields no sample.
        tracker.OnSegment(new TcpSegment(sentAt.AddMilliseconds(delayMs + 10), answer, fromServer: true));

        // A 2500 ms delay gives no sample while 45 ms does, and History gains one entry for each
        // sample taken.
        Assert.Equal(expected, tracker.CurrentPingMs);
        Assert.Equal(expected is null ? 0 : 1, tracker.History.Count);
    }
}
