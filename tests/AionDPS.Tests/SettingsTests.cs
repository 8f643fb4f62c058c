/*
 * Tests MeterSettings persistence and LegalDocuments acceptance. Each test instance points
 * XDG_CONFIG_HOME at a fresh directory, so on Linux the per-user AppData folder resolves there.
 * Dispose puts back the previous value and deletes the directory. Settings are stored under "A2
 * Overlay/settings.json". Round trips are checked by comparing the JSON serialisation of two
 * settings objects, which covers every serialised property at once.
 */
using System.Text.Json;
using AionDPS.Legal;
using AionDPS.Ui;

namespace AionDPS.Tests;

/// <summary>
/// Points the per-user AppData folder (XDG_CONFIG_HOME on Linux) at a temporary directory for each
/// test, so MeterSettings reads and writes there.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"a2overlay-settings-{Guid.NewGuid():N}");
    /// <summary>
    /// Recorded before the constructor changes the variable, so Dispose can restore whatever was
    /// there, including its absence.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsTests()
    {
        Directory.CreateDirectory(_directory);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _directory);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void SavedSettingsReloadWithTheirValues()
    {
        var settings = MeterSettings.Load();
        settings.MaxPlayersDisplayed = 12;
        settings.Language = "en";
        // A negative, fractional window position must also survive the round trip.
        settings.WindowLeft = -1920.5;
        settings.TimerOverlayReminderKeys = ["event:rift_portals"];
        settings.DisabledFieldBossNotificationIds = [7, 42];
        LegalDocuments.RecordAcceptance(settings, new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.Zero));
        settings.Save();

        var reloaded = MeterSettings.Load();

        // Comparing the serialised forms catches a change to any property, not only the ones set
        // above.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(reloaded));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"MaxPlayersDisplayed\": ")]
    public void MissingOrBrokenFileLoadsTheDefaults(string? content)
    {
        // With null no file is written at all. The other case writes truncated JSON.
        if (content is not null)
        {
            Directory.CreateDirectory(Path.Combine(_directory, "A2 Overlay"));
            File.WriteAllText(Path.Combine(_directory, "A2 Overlay", "settings.json"), content);
        }

        Assert.Equal(JsonSerializer.Serialize(new MeterSettings()), JsonSerializer.Serialize(MeterSettings.Load()));
    }

    [Fact]
    public void ALockedFileIsNotWrittenOverByTheDefaults()
    {
        var settings = MeterSettings.Load();
        settings.MaxPlayersDisplayed = 12;
        settings.Save();

        // The exclusive handle blocks both reading and writing. Whatever Load returns during the
        // lock, its Save must not replace the stored 12.
        using (File.Open(Path.Combine(_directory, "A2 Overlay", "settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            MeterSettings.Load().Save();

        Assert.Equal(12, MeterSettings.Load().MaxPlayersDisplayed);
    }

    [Fact]
    public void RecordAcceptanceStoresTheCurrentVersionAndUtcTime()
    {
        var settings = new MeterSettings();
        // 06:30 at UTC-3 is 09:30 UTC.
        var acceptedAt = new DateTimeOffset(2026, 12, 1, 6, 30, 0, TimeSpan.FromHours(-3));

        LegalDocuments.RecordAcceptance(settings, acceptedAt);

        Assert.Equal(LegalDocuments.CurrentVersion, settings.AcceptedLegalVersion);
        // DateTimeOffset equality compares instants, so the offset check that follows is what
        // shows the value was stored as UTC.
        Assert.Equal(acceptedAt, settings.LegalAcceptedAtUtc);
        Assert.Equal(TimeSpan.Zero, settings.LegalAcceptedAtUtc!.Value.Offset);
    }

    [Theory]
    [InlineData(false, 0.9, 0.65)]
    [InlineData(true, null, 0.65)]
    [InlineData(true, 0.9, 0.9)]
    [InlineData(true, 0.05, 0.2)]
    [InlineData(true, 1.5, 1.0)]
    public void ResolveOverlayOpacityUsesOnlyAChosenValueWithinTheSliderRange(
        bool customized, double? stored, double expected)
    {
        var settings = new MeterSettings { OverlayOpacityCustomized = customized, OverlayOpacity = stored };

        Assert.Equal(expected, settings.ResolveOverlayOpacity());
    }
}
