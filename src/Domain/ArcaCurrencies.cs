namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using System.Globalization;

using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// <summary>
/// Maps between <see cref="ArcaCurrency"/> and its numeric wire code.
/// </summary>
internal static class ArcaCurrencies
{
    /// <summary>The currency an order is charged in.</summary>
    public const ArcaCurrency Default = ArcaCurrency.Amd;

    /// <summary>The zero-padded three-digit format of the numeric code.</summary>
    public const string UnknownNumeric = "000";

    /// <summary>The gateway's numeric code for a currency.</summary>
    /// <param name="currency">The currency.</param>
    /// <returns>The numeric code, for example <c>051</c> for <see cref="ArcaCurrency.Amd"/>.</returns>
    public static string ToNumeric(ArcaCurrency currency) => ((int)currency).ToString(UnknownNumeric, CultureInfo.InvariantCulture);

    /// <summary>Reads a currency as the gateway reports it, numeric or spelled out.</summary>
    /// <remarks>
    /// Both the numeric code and the spelled-out name are accepted; anything else is rejected so an unknown currency
    /// is never charged.
    /// </remarks>
    /// <param name="text">The value the gateway reported.</param>
    /// <param name="currency">The currency, when parsed; otherwise the enum's default value.</param>
    /// <returns><see langword="true"/> when the value names a known currency.</returns>
    public static bool TryParse(string? text, out ArcaCurrency currency)
    {
        currency = default;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();

        if (int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var code))
        {
            if (!Enum.IsDefined(typeof(ArcaCurrency), code))
            {
                return false;
            }

            currency = (ArcaCurrency)code;

            return true;
        }

        foreach (var candidate in Enum.GetValues<ArcaCurrency>())
        {
            if (!string.Equals(candidate.ToString(), trimmed, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            currency = candidate;

            return true;
        }

        return false;
    }
}
