using Renrelia.Hostpanel.Plugins.Arca.Domain;

namespace Renrelia.Hostpanel.Plugins.Arca.Application.Interfaces;

/// The plugin's order calls and the calls that serve the host's card-on-file work,
/// shaped for the plugin rather than for the HTTP that carries them.
/// <remarks>
/// Money stays in minor units and statuses stay as Arca reports them; converting either is
/// <see cref="ArcaMoneyParser"/>'s and <see cref="ArcaStatusMapper"/>'s job, so neither has to know about
/// HTTP.
/// </remarks>
internal interface IArcaApi
{
    // Order calls, all on the 'payment/rest' base path.

    /// Registers an order and answers with the page the payer enters their card on.
    Task<ArcaRegisteredOrder> RegisterAsync(ArcaOrderRegistration registration, CancellationToken ct);

    /// Reads an order, by the gateway's reference for it.
    Task<ArcaOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken ct);

    /// Reads an order back by the number the plugin gave it when registering.
    Task<ArcaOrderStatus> GetOrderStatusByNumberAsync(string orderNumber, CancellationToken ct);

    /// Returns part or all of an order's deposited amount to the payer.
    Task RefundAsync(string orderId, long amountMinor, CancellationToken ct);

    /// Cancels a pre-authorisation, releasing the hold on the payer's money.
    Task ReverseAsync(string orderId, CancellationToken ct);

    // The three below are the host's card-on-file work.

    /// The client's saved cards, masked.
    Task<IReadOnlyList<ArcaBinding>> GetBindingsAsync(string clientId, CancellationToken ct);

    /// Removes a saved card from Arca.
    Task UnbindCardAsync(string bindingId, CancellationToken ct);

    /// Pays an ordered amount from a saved card, the payer absent.
    Task<ArcaBindingPayment> PayWithBindingAsync(string orderId, string bindingId, CancellationToken ct);
}
