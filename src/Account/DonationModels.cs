/*
 * Records describing an opened donation checkout and past donations, with display properties that
 * format amount, date and status as text for the user.
 */
namespace AionDPS.Account;

/// <summary>
/// Result of opening a donation checkout.
/// </summary>
public sealed record DonationCheckout(
    string  Id,
    decimal Amount,
    string  Currency,
    string  Status,
    string? QrCode,
    string? QrCodeBase64,
    string  TicketUrl,
    DateTimeOffset? ExpiresAt
);

/// <summary>An entry of the user's donation history.</summary>
public sealed record DonationHistory(
    string         Id,
    decimal        Amount,
    string         Currency,
    string         Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ApprovedAt)
{
    /// <summary>
    /// Ignores Currency, and N2 follows the current culture, so 1234.5 shows as "R$ 1,234.50" under
    /// en-US.
    /// </summary>
    public string AmountDisplay => $"R$ {Amount:N2}";

    /// <summary>
    /// Converts to the machine's local time zone first, then uses day/month/year and 24-hour time.
    /// </summary>
    public string DateDisplay => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Any unlisted status, null included, falls to the last case.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "approved"                 => "Confirmada",
        "pending" or "in_process"  => "Aguardando pagamento",
        "cancelled" or "expired"   => "Expirada",
        _                          => "Não concluída"
    };
}
