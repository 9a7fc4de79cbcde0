/*
 * Pairs a registered order's identifier with its form URL.
 */
namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

internal sealed record ArcaRegisteredOrder(
    string OrderId,
    string FormUrl);
