using AionDPS.Account;
using AionDPS.Aion2;
using AionDPS.Builds;
using AionDPS.Upload;
using Microsoft.AspNetCore.Builder;
using StandIn = ServiceStandIn.Program;

namespace AionDPS.Tests;

/// <summary>
/// The web-service clients against the service's stand-in, started in-process on a free port for
/// each test. UploadClient finds it through A2_SERVICE_BASE_URL, which only these tests set.
/// </summary>
public sealed class ServiceTests : IAsyncLifetime
{
    private const string Email = "marina@exemplo.example";
    private const string Password = "senha-segura";
    private WebApplication _service = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        _service = await StartStandInAsync();
        // Port 0 asks the system for a free port, so the real address is only known from Urls once
        // the service has started.
        _url = _service.Urls.First();
        Environment.SetEnvironmentVariable("A2_SERVICE_BASE_URL", _url);
        // The signed-in session is shared by the whole process: each test starts signed out.
        new AccountService(_url).SignOut();
    }

    public async Task DisposeAsync()
    {
        new AccountService(_url).SignOut();
        await _service.DisposeAsync();
    }

    [Fact]
    public async Task BossAndProfileUploadsComeBackWithShareUrls()
    {
        // UploadClient is given no address here: it reads the environment variable set in
        // InitializeAsync.
        var boss = await UploadClient.SendAsync(Fight(), "private");
        Assert.True(boss.Success, boss.Error);
        Assert.StartsWith(_url + "/", boss.ShareUrl);

        var own = new Aion2CharacterInfo(7, "Marina", 13, 45, [new(1, 110101, 5)], DateTime.UtcNow, false, 1001, 2450, 152340);
        var seen = new ProfileUpload("seen", null, 1, 1, [new ProfileGearUpload(1, 120202, 3)], [], []);
        // One profile is built from the signed-in character through ProfilePublicJson, and one
        // from a seen player's gear upload.
        var profiles = await UploadClient.SendProfilesAsync(new ProfilesUploadRequest("0.5.101", "aion2:atreia", "Atreia",
            [new("Marina", "Cleric", true, ProfilePublicJson.Build(null, own), null, 2450, 1),
             new("Tobias", "Gladiator", "", false, "Legião", seen)], "aion2"));
        Assert.True(profiles.Success, profiles.Error);
        Assert.StartsWith(_url + "/", profiles.ShareUrl);
    }

    [Fact]
    public async Task ABadTokenOrNoServiceComesBackAsAFailedResult()
    {
        var other = await StartStandInAsync();
        var otherUrl = other.Urls.First();
        // Registering against the second service leaves the process-wide session holding that
        // service's token.
        await SignInAsync(() => new AccountService(otherUrl).RegisterAsync("Marina", Email, Password));

        // The session is the other service's: this one does not know its token.
        var refused = await UploadClient.SendAsync(Fight(), "public");
        Assert.False(refused.Success);
        Assert.Equal("Sessão inválida ou expirada. Entre novamente.", refused.Error);

        await other.DisposeAsync();
        // With the second service stopped, its URL now points at nothing. The variable is restored
        // before the assertions, so a failing assertion still leaves later code pointed at this
        // test's service.
        Environment.SetEnvironmentVariable("A2_SERVICE_BASE_URL", otherUrl);
        var unreachable = await UploadClient.SendAsync(Fight(), "public");
        Environment.SetEnvironmentVariable("A2_SERVICE_BASE_URL", _url);
        Assert.False(unreachable.Success);
        Assert.False(string.IsNullOrEmpty(unreachable.Error));
    }

    [Fact]
    public async Task RegisterThenSignInThenSync()
    {
        var account = new AccountService(_url);
        await SignInAsync(() => account.RegisterAsync("Marina", Email, Password));
        // Signing out first means the login below has to succeed by itself.
        account.SignOut();

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => account.LoginAsync(Email, "senha-errada"));
        Assert.Equal("E-mail ou senha incorretos.", wrong.Message);
        // A refused login leaves no session behind.
        Assert.Null(account.Session);

        await SignInAsync(() => account.LoginAsync(Email, Password));
        Assert.Equal("Marina", account.Session?.User.DisplayName);
        Assert.True(await account.ValidateSessionAsync());
        await account.SyncAsync("preferences", new { Language = "pt" });
    }

    [Fact]
    public async Task DiscordSignsInOnceItsPageIsOpened()
    {
        var account = new AccountService(_url);
        var authorization = await account.StartDiscordAsync();

        // The browser's part: opening the authorisation page.
        using (var browser = new HttpClient()) await browser.GetStringAsync(authorization.AuthorizationUrl);
        await SignInAsync(() => account.WaitForDiscordAsync(authorization.State));

        Assert.True(account.Session?.User.DiscordLinked);
    }

    [Fact]
    public async Task AnOfficialProfileComesThroughTheService()
    {
        var profile = await new AccountService(_url).GetOfficialCharacterProfileAsync("na", 1001, "marina");

        // Info is JSON, so the class name is read by walking its properties.
        Assert.Equal("Clérigo", profile.Info.GetProperty("profile").GetProperty("className").GetString());
        Assert.StartsWith("https://profiles.example/personagem/na/1001/", profile.ShareUrl);
    }

    [Fact]
    public async Task ALiveShareIsStartedTouchedAndEnded()
    {
        var account = new AccountService(_url);
        await SignInAsync(() => account.RegisterAsync("Marina", Email, Password));

        var share = await account.StartLiveShareAsync();
        Assert.StartsWith(_url + "/", share.ShareUrl);
        await account.TouchLiveShareAsync(share.Token);
        await account.EndLiveShareAsync(share.Token);

        // Once a share has ended, touching it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.TouchLiveShareAsync(share.Token));
    }

    [Fact]
    public async Task BuildServicesListsAndReadsABuild()
    {
        // BuildServices answers from its file cache while it is fresh: emptied, the lists come
        // from the stand-in.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "A2 Overlay", "cache", "builds");
        if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
        var builds = new BuildServices(_url);

        var list = await builds.GetBuildsAsync("Cleric", "", "", "", 1, default);
        var summary = Assert.Single(list.Data.Items);
        var detail = await builds.GetBuildAsync(summary.Id, default);

        Assert.Equal("Clérigo de cura para masmorras", detail.Data.Name);
        // The detail has one variant with one skill.
        Assert.Equal(17010, Assert.Single(Assert.Single(detail.Data.Variants).Skills).SkillId);
    }

    private static Task<WebApplication> StartStandInAsync() => StandIn.StartAsync(0,
        Path.Combine(AppContext.BaseDirectory, "characters.json"), Path.Combine(AppContext.BaseDirectory, "builds.json"));

    /// <summary>
    /// account.bin is protected with DPAPI, which exists only on Windows. Elsewhere a sign-in keeps
    /// its session for this run and then fails where it writes the file; the test goes on from there.
    /// </summary>
    private static async Task SignInAsync(Func<Task> signIn)
    {
        if (OperatingSystem.IsWindows()) await signIn();
        else await Assert.ThrowsAsync<PlatformNotSupportedException>(signIn);
    }

    private static EncounterUploadRequest Fight()
    {
        var start = new DateTime(2026, 12, 1, 20, 0, 0, DateTimeKind.Utc);
        // A single local Cleric participant with one damage skill and one healing skill.
        var self = new ParticipantUpload("Marina", "Cleric", "Elyos", true, 90_000, 1000, 1000, 12_000, 133,
            [new SkillUsageUpload("Golpe", 30, 6, 90_000, 1500, 5200)], [new SkillUsageUpload("Cura", 8, 2, 12_000, 900, 2100)], 8000);
        // The encounter lasts 90 seconds.
        return new EncounterUploadRequest("0.5.101", "Chefe de teste", start, start.AddSeconds(90), [self],
            "aion2:atreia", "Atreia", "aion2", 2001);
    }
}
