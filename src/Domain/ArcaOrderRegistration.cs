namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// <summary>The order fields this plugin sends when registering.</summary>
/// <param name="OrderNumber">
/// The shop's order number; at most 32 alphanumeric characters and not starting with a digit.
/// </param>
/// <param name="AmountMinor">The amount in the currency's minor unit.</param>
/// <param name="Currency">The settlement currency.</param>
/// <param name="ReturnUrl">Where ARCA redirects the browser once the card has been entered, or after a failure.</param>
/// <param name="Description">The description shown for the order.</param>
/// <param name="Language">The language ARCA renders the payment page in.</param>
/// <param name="ClientId">The client identifier, or <see langword="null"/> when none is sent.</param>
internal sealed record ArcaOrderRegistration(
    string OrderNumber,
    long AmountMinor,
    ArcaCurrency Currency,
    string ReturnUrl,
    string Description,
    ArcaLanguage Language,
    string? ClientId = null);
