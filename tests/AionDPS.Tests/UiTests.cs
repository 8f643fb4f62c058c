/*
 * Tests PlayerRow's number formatting, its change notifications and the OBS overlay server's
 * request handling and port choice. The constructor switches the current culture to invariant and
 * Dispose restores it, so the expected separators hold whatever the machine's culture is. xUnit
 * builds a new instance for each test, so every test gets this switch and restore.
 * FreeLoopbackPort finds a port whose next one is also free, which the second-server test needs.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using AionDPS.Ui;

namespace AionDPS.Tests;

/// <summary>PlayerRow's display texts and number format (under the invariant culture), and the OBS overlay server.</summary>
public sealed class UiTests : IDisposable
{
    /// <summary>
    /// Captured when the field is initialised, before the constructor body swaps the culture, so
    /// Dispose can restore it for later tests on the thread.
    /// </summary>
    private readonly CultureInfo _previousCulture = CultureInfo.CurrentCulture;

    public UiTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => CultureInfo.CurrentCulture = _previousCulture;

    /// <summary>
    /// For example, 12,345 becomes 12.345 thousands, shown as "12.3K". For 999,950 the expected
    /// text is "1M", not "1000K", and negatives keep their sign.
    /// </summary>
    [Theory]
    [InlineData(950, "950")]
    [InlineData(12_345, "12.3K")]
    [InlineData(999_950, "1M")]
    [InlineData(1_234_567, "1.23M")]
    [InlineData(2_500_000_000, "2.5B")]
    [InlineData(-12_345, "-12.3K")]
    public void CompactShortensByThousands(long value, string expected)
    {
        Assert.Equal(expected, PlayerRow.Compact(value));
    }

    [Fact]
    public void RowDisplaysFollowItsValuesAndAnnounceThem()
    {
        // With no name set, NameDisplay falls back to the id as eight hex digits, and the DPS
        // texts show a dash.
        var row = new PlayerRow(0x1A2B);
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal("0x00001A2B", row.NameDisplay);
        Assert.Equal("—", row.DpsDisplay);
        Assert.Equal("—", row.DpsCompact);

        row.Name = "Kaelis";
        row.Damage = 1_234_567;
        row.Dps = 12_345.67;
        row.SharePercent = 25;

        Assert.Equal("Kaelis", row.NameDisplay);
        Assert.Equal("12,345.7", row.DpsDisplay);
        Assert.Equal("12.3K", row.DpsCompact);
        Assert.Equal("1.23M", row.DamageCompact);
        Assert.Equal("25.0%", row.ShareDisplay);

        row.RoundDps = true;
        Assert.Equal("12,346", row.DpsDisplay);
        // Each setter announces its own property and then the display texts derived from it.
        // RoundDps only re-announces DpsDisplay.
        Assert.Equal(
            ["Name", "NameDisplay", "Damage", "DamageCompact", "Dps", "DpsDisplay", "DpsCompact", "SharePercent", "ShareDisplay", "RoundDps", "DpsDisplay"],
            changed);

        // Setting the same value again announces nothing.
        changed.Clear();
        row.Damage = 1_234_567;
        Assert.Empty(changed);
    }

    [Fact]
    public async Task ObsServerAnswersWithTheHandlersResponse()
    {
        var asked = new List<string>();
        // The path list is locked because requests may be served off the test thread.
        using var server = new ObsOverlayServer(path =>
        {
            lock (asked) asked.Add(path);
            return Task.FromResult(path == "/overlay/dps"
                ? ObsHttpResponse.Text("<p>DPS</p>", "text/html; charset=utf-8")
                : ObsHttpResponse.Text("Não encontrado.", "text/plain; charset=utf-8", 404));
        });
        // Start returns the port it actually bound.
        int port = server.Start(FreeLoopbackPort());
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        // The query string is not part of the path the handler records.
        using var found = await http.GetAsync("/overlay/dps?theme=dark");
        Assert.Equal(HttpStatusCode.OK, found.StatusCode);
        Assert.Equal("text/html", found.Content.Headers.ContentType?.MediaType);
        Assert.Equal("<p>DPS</p>", await found.Content.ReadAsStringAsync());

        // The handler receives the percent-decoded path, "/overlay/nada aqui".
        using var missing = await http.GetAsync("/overlay/nada%20aqui");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Não encontrado.", await missing.Content.ReadAsStringAsync());

        // Anything but GET is refused before the handler is asked.
        using var posted = await http.PostAsync("/overlay/dps", new StringContent("x"));
        Assert.Equal(HttpStatusCode.BadRequest, posted.StatusCode);

        // The POST is missing here, which shows the handler was never asked.
        Assert.Equal(["/overlay/dps", "/overlay/nada aqui"], asked);
    }

    [Fact]
    public void SecondObsServerOnTheSamePortBindsTheNextOne()
    {
        int port = FreeLoopbackPort();
        using var first = new ObsOverlayServer(_ => Task.FromResult(ObsHttpResponse.Text("", "text/plain")));
        using var second = new ObsOverlayServer(_ => Task.FromResult(ObsHttpResponse.Text("", "text/plain")));

        Assert.Equal(port, first.Start(port));
        // The first server holds the port, so the second falls back to the next one.
        Assert.Equal(port + 1, second.Start(port));
    }

    // A port the system just handed out and released, with the next one free as well.
    internal static int FreeLoopbackPort()
    {
        while (true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Skips ports near the top of the range so that port + 1 stays a valid port number.
            if (port > 65524) continue;
            try
            {
                // If port + 1 is taken, Start throws a SocketException and the loop probes again.
                var next = new TcpListener(IPAddress.Loopback, port + 1);
                next.Start();
                next.Stop();
                return port;
            }
            catch (SocketException) { }
        }
    }
}
