namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure;

/// Relative endpoint paths for the Arca API.
internal static class ArcaEndpoints
{
    /// Base path of the API under the environment base URL.
    public const string BasePath = "payment/rest";

    /// Registers an order and returns the payment page address. A single step: the payer's card is
    /// charged on that page, so no separate charge call follows.
    public const string Register = "register.do";

    /// The extended read of an order, which carries the action code the bare one lacks.
    public const string GetOrderStatusExtended = "getOrderStatusExtended.do";

    /// Returns part or all of a deposited amount back to the payer.
    public const string Refund = "refund.do";

    /// Cancels a pre-authorisation, releasing the hold on the payer's money.
    public const string Reverse = "reverse.do";

    /// Lists the cards a client has saved, addressed by the client id the plugin sent when registering.
    public const string GetBindings = "getBindings.do";

    /// Removes a saved card on the holder's behalf.
    public const string UnbindCard = "unBindCard.do";

    /// Pays a registered order with a saved card, the payer absent. The money is deposited on the
    /// spot, or a challenge is returned for the payer to answer.
    public const string PaymentOrderBinding = "paymentOrderBinding.do";
}
