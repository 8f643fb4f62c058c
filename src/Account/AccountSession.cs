namespace AionDPS.Account;

/// <summary>The signed-in session of the program's web service; stored protected on disk.</summary>
public sealed record AccountSession(string AccessToken, DateTime ExpiresAt, AccountUser User);

/// <summary>The signed-in user as the web service describes it.</summary>
public sealed class AccountUser
{
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public bool DiscordLinked { get; set; }
    public string? DiscordAvatarUrl { get; set; }
}
