using AionDPS.Ui;

namespace AionDPS.Tests;

public sealed class LauncherTests
{
    [Fact]
    public void AllowedCommandParsesWithItsIdAndPayload()
    {
        Assert.True(LauncherWebCommand.TryParse("""{"id":"c7","type":"history.share","payload":{"id":42,"visibility":"public"}}""", out var command));

        Assert.Equal("c7", command!.Id);
        Assert.Equal("history.share", command.Type);
        Assert.Equal(42, command.Int64("id"));
        Assert.Equal("public", command.String("visibility"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("""["app.ready"]""")]
    [InlineData("\"app.ready\"")]
    [InlineData("""{"payload":{}}""")]
    [InlineData("""{"type":7}""")]
    [InlineData("""{"type":"app.shutdown"}""")]
    [InlineData("""{"type":"App.Ready"}""")]
    [InlineData("""{"type":"app.ready""")]
    public void MalformedOrUnlistedTextIsRefused(string json)
    {
        Assert.False(LauncherWebCommand.TryParse(json, out var command));
        Assert.Null(command);
    }

    [Fact]
    public void OversizedTextIsRefusedBeforeParsing()
    {
        var padding = new string(' ', 64 * 1024);
        Assert.True(LauncherWebCommand.TryParse("""{"type":"app.ready"}""" + padding[..(64 * 1024 - 20)], out _));
        Assert.False(LauncherWebCommand.TryParse("""{"type":"app.ready"}""" + padding, out _));
    }

    [Fact]
    public void MissingIdAndPayloadLeaveEmptyValues()
    {
        Assert.True(LauncherWebCommand.TryParse("""{"id":5,"type":"app.ready"}""", out var command));

        Assert.Equal("", command!.Id);
        Assert.Null(command.String("scope"));
        Assert.Null(command.Boolean("enabled"));
        Assert.Null(command.Int64("id"));
    }

    [Fact]
    public void PayloadGettersReadOnlyTheirOwnKind()
    {
        LauncherWebCommand.TryParse("""
            {"type":"settings.save","payload":{"name":"Ana","enabled":true,"count":12,"big":3000000000,"text":"12","fraction":1.5}}
            """, out var command);

        Assert.Equal("Ana", command!.String("name"));
        Assert.Null(command.String("count"));
        Assert.True(command.Boolean("enabled"));
        Assert.Null(command.Boolean("text"));
        Assert.Equal(12, command.Int32("count"));
        Assert.Null(command.Int64("text"));
        Assert.Null(command.Int64("fraction"));
        Assert.Equal(3_000_000_000L, command.Int64("big"));
        Assert.Null(command.Int32("big"));
    }

    [Fact]
    public void PayloadThatIsNotAnObjectReadsAsEmpty()
    {
        Assert.True(LauncherWebCommand.TryParse("""{"type":"timer.volume","payload":[30]}""", out var command));

        Assert.Null(command!.Int32("volume"));
        Assert.Null(command.Boolean("enabled"));
        Assert.Null(command.String("timer"));
    }
}
