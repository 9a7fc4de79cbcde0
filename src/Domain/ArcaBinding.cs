namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

/// <summary>A stored card, as ARCA lists it: an opaque binding token, a masked PAN, and a validity window.</summary>
/// <param name="BindingId">The opaque token ARCA returns; it is the only thing that identifies the card.</param>
/// <param name="MaskedPan">
/// The card number with all but a few leading and trailing digits replaced with asterisks. No full PAN ever reaches
/// this plugin.
/// </param>
/// <param name="ExpiryDate">The card's validity period in the gateway's <c>yyyyMM</c> form.</param>
internal sealed record ArcaBinding(string BindingId, string MaskedPan, string ExpiryDate);
