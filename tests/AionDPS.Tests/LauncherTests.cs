/*
 * Tests two launcher surfaces. LauncherWebCommand.TryParse must accept only JSON objects whose
 * type is on its allowed list and that fit a size limit, and its payload getters return null
 * unless the field is there with the requested JSON kind. ObsOverlayPages.Render turns a path and
 * a state lookup into a response. ObsState provides anonymous objects shaped like the dashboard's
 * state, and ObsOverlayServer serves the same rendering over loopback HTTP.
 */
using System.Net;
using System.Text;
using AionDPS.Ui;

namespace AionDPS.Tests;

public sealed class LauncherTests
{
    [Fact]
    public void AllowedCommandParsesWithItsIdAndPayload()
    {
        // The id string, a type on the list and a payload with a number and a string are all read
        // back through the typed getters.
        Assert.True(LauncherWebCommand.TryParse("""{"id":"c7","type":"history.share","payload":{"id":42,"visibility":"public"}}""", out var command));

        Assert.Equal("c7", command!.Id);
        Assert.Equal("history.share", command.Type);
        Assert.Equal(42, command.Int64("id"));
        Assert.Equal("public", command.String("visibility"));
    }

    /// <summary>
    /// The cases are refused for these reasons, in order: empty text, an array root, no type, a
    /// numeric type, an unlisted type, a type that differs only in case (matching is
    /// case-sensitive) and truncated JSON. Every refusal also sets command to null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("""["app.ready"]""")]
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
        // The command is 20 characters long. Adding 64 × 1024 − 20 spaces makes exactly 65536
        // characters, which is accepted. The full padding makes 65556, which is refused, so
        // trailing whitespace counts toward the limit.
        var padding = new string(' ', 64 * 1024);
        Assert.True(LauncherWebCommand.TryParse("""{"type":"app.ready"}""" + padding[..(64 * 1024 - 20)], out _));
        Assert.False(LauncherWebCommand.TryParse("""{"type":"app.ready"}""" + padding, out _));
    }

    [Fact]
    public void MissingIdAndPayloadLeaveEmptyValues()
    {
        // A numeric id is not read as text, so Id falls back to "". With no payload, every getter
        // returns null.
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
        // Getters return null when the kind does not match, not a converted value. 3000000000 is
        // above int.MaxValue, so Int32 returns null while Int64 reads it, and 1.5 is not an
        // integer.
        Assert.Null(command.String("count"));
        Assert.True(command.Boolean("enabled"));
        Assert.Null(command.Boolean("text"));
        Assert.Equal(12, command.Int32("count"));
        Assert.Null(command.Int64("text"));
        Assert.Null(command.Int64("fraction"));
        Assert.Equal(3_000_000_000L, command.Int64("big"));
        Assert.Null(command.Int32("big"));
    }

    // The OBS pages, drawn from launcher states shaped as the dashboard sends them.
    private static object? ObsState(string scope) => scope switch
    {
        "live" => new
        {
            status = "Leitura ativa", totalDps = 12345.6,
            rows = new[] { new { rank = 1, nameDisplay = "<Ana>", className = "Gladiador", dpsCompact = "12,3k", shareDisplay = "100%", fillPercent = 100 } },
        },
        "home" => new
        {
            status = "Leitura pausada", character = new { name = "Ana", className = "Gladiador", level = 45, server = "Ariel" },
            counters = new { odyleTotal = 1500, dailyAbyssPointsEarned = 300, dailyAbyssPointsCap = 1000, supplyUrgentCompleted = 2 },
            pets = (object?)null,
        },
        _ => null,
    };

    [Fact]
    public async Task ObsServerServesTheDpsPageFromTheLiveState()
    {
        // The server hands each request path to this callback, and the callback renders
        // synchronously from ObsState.
        using var server = new ObsOverlayServer(path => Task.FromResult(ObsOverlayPages.Render(path, ObsState)));
        // Start binds the given free loopback port and returns the port that is actually in use.
        var port = server.Start(UiTests.FreeLoopbackPort());
        using var http = new HttpClient();

        using var response = await http.GetAsync($"http://127.0.0.1:{port}/dps");
        var html = await response.Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        // The page reloads itself every two seconds instead of being pushed updates.
        Assert.Contains("<meta http-equiv=\"refresh\" content=\"2\">", html);
        // totalDps 12345.6 is rounded to whole units and written with a dot as the thousands
        // separator.
        Assert.Contains("DPS 12.346 · Leitura ativa", html);
        // Player names are HTML-encoded before they go into a cell.
        Assert.Contains("<td>&lt;Ana&gt;</td>", html);
        // fillPercent sets where the row's colour gradient stops.
        Assert.Contains("rgba(238,106,80,.4) 100%", html);
    }

    [Fact]
    public void ObsPagesReadTheHomeState()
    {
        // Render returns its body as bytes, decoded here as UTF-8.
        static string Page(string path) => Encoding.UTF8.GetString(ObsOverlayPages.Render(path, ObsState).Body);

        var checklist = Page("/checklist");
        // Counters use the same dot grouping: 1500 becomes 1.500 and a cap is written after a
        // slash.
        Assert.Contains("<td>1.500</td>", checklist);
        Assert.Contains("<td>300 / 1.000</td>", checklist);
        // A count with no total reads alone.
        Assert.Contains("Suprimentos urgentes</td><td>2</td>", checklist);
        // A null pets collection shows a waiting message instead of an empty table.
        Assert.Contains("Aguardando a coleção", Page("/pets"));
        // The path matches regardless of case and a trailing slash.
        Assert.Contains("<h1>Leitura pausada</h1><p>Ana", Page("/STATUS/"));
    }

    [Fact]
    public void UnknownObsPageIsNotFound()
    {
        var response = ObsOverlayPages.Render("/overlay", ObsState);

        // An unknown path returns a plain-text 404 instead of throwing.
        Assert.Equal(404, response.StatusCode);
        Assert.Equal("text/plain; charset=utf-8", response.ContentType);
    }
}
