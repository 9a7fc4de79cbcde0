namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using System.Globalization;

using global::Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>
/// Reads a stored card as ARCA reports it.
/// </summary>
/// <remarks>
/// ARCA's row already carries the two figures host payments keeps for an offline card, so no rule is reinterpreted:
/// a card saved with no details is simply listed with none.
/// </remarks>
internal static class ArcaCards
{
    private const int LastDigits = 4;
    private const int ExpiryLength = 6;
    private const int YearLength = 4;

    /// <summary>
    /// The last four card digits, taken off the masked PAN ARCA masks itself.
    /// </summary>
    /// <remarks>
    /// The gateway hides all but a handful of leading and trailing digits; only those digits ever reach here, so no
    /// full PAN is present to take them from.
    /// </remarks>
    /// <param name="maskedPan">The masked PAN, or <see langword="null"/> when ARCA reports none.</param>
    /// <returns>The last four digits, or <see langword="null"/> when the mask does not show four.</returns>
    public static string? Last4(string maskedPan)
    {
        if (maskedPan is null || maskedPan.Length < LastDigits)
        {
            return null;
        }

        var digits = maskedPan[^LastDigits..];

        return digits.All(char.IsAsciiDigit) ? digits : null;
    }

    /// <summary>
    /// The month and year from ARCA's <c>yyyyMM</c> expiry.
    /// </summary>
    /// <param name="expiry">The expiry in the gateway's own six-digit form.</param>
    /// <returns>
    /// The month and the four-digit year, or zeros when the expiry is absent or malformed. Zeros rather than two
    /// absent values because <see cref="SavedMethod"/> keeps them together.
    /// </returns>
    public static (int ExpiryMonth, int ExpiryYear) Expiry(string expiry)
    {
        if (expiry is null || expiry.Length != ExpiryLength || !expiry.All(char.IsAsciiDigit))
        {
            return (0, 0);
        }

        var year = int.Parse(expiry[..YearLength], CultureInfo.InvariantCulture);
        var month = int.Parse(expiry[YearLength..], CultureInfo.InvariantCulture);

        return month is >= 1 and <= 12 ? (month, year) : (0, 0);
    }

    /// <summary>
    /// Shapes one ARCA list row as an SDK <see cref="SavedMethod"/>.
    /// </summary>
    /// <param name="bindingId">The opaque binding token. It is persisted, so the shopper can charge the card later.</param>
    /// <param name="maskedPan">The masked PAN ARCA reports, from which the last four digits are taken.</param>
    /// <param name="expiry">The expiry in <c>yyyyMM</c> form.</param>
    /// <param name="isDefault">True for the client's most recent card.</param>
    /// <returns>The saved card, with nothing the gateway did not report.</returns>
    public static SavedMethod ToSavedMethod(string bindingId, string? maskedPan, string? expiry, bool isDefault)
    {
        var (month, year) = Expiry(expiry ?? string.Empty);

        return new SavedMethod(
            Token: bindingId,
            Brand: null,
            Last4: maskedPan is null ? null : Last4(maskedPan),
            ExpiryMonth: month,
            ExpiryYear: year,
            IsDefault: isDefault);
    }
}
