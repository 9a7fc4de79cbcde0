namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Json;

/// The JSON field names Arca uses.
/// <remarks>
/// Every value here is the exact key Arca sends or expects.
/// </remarks>
internal static class ArcaFields
{
    // Merchant credentials, on every request.
    public const string UserName = "userName";
    public const string Password = "password";

    // Order identification and money.
    public const string OrderNumber = "orderNumber";
    /// <summary>
    /// This is the gateway's own reference for an order, unlike orderNumber, which the plugin
    /// derives from the charge's idempotency key.
    /// </summary>
    public const string OrderId = "orderId";
    /// <summary>
    /// The amount is in minor units, as the plugin keeps money throughout.
    /// </summary>
    public const string Amount = "amount";
    /// <summary>
    /// This is the ISO 4217 numeric code, the value of ArcaCurrency.
    /// </summary>
    public const string Currency = "currency";
    public const string ReturnUrl = "returnUrl";
    public const string Description = "description";
    public const string Language = "language";

    // Response fields.
    public const string ErrorCode = "errorCode";
    public const string FormUrl = "formUrl";
    public const string OrderStatus = "orderStatus";
    /// <summary>
    /// Only the extended status read carries this.
    /// </summary>
    public const string ActionCode = "actionCode";
    public const string AuthRefNum = "authRefNum";

    // Money inside the order status. The amounts are nested, not flat: the 'paymentAmountInfo' object
    // reports how much is deposited, and a refund reads the deposited figure from there.
    public const string PaymentAmountInfo = "paymentAmountInfo";
    public const string DepositedAmount = "depositedAmount";

    // How much of the order has been refunded.
    public const string RefundedAmount = "refundedAmount";

    // Card-on-file fields.
    public const string ClientId = "clientId";
    /// <summary>
    /// The service uses this id as a saved card's method reference.
    /// </summary>
    public const string BindingId = "bindingId";
    public const string MdOrder = "mdOrder";
    public const string Bindings = "bindings";
    public const string MaskedPan = "maskedPan";
    public const string ExpiryDate = "expiryDate";

    // Arca answers a payment whose issuer wants the payer to answer a challenge with the acsUrl set.
    public const string AcsUrl = "acsUrl";

    // paymentOrderBinding.do answers with the outcome under bindingInfo/cardAuthInfo, not flat as
    // order status does.
    public const string BindingInfo = "bindingInfo";
    public const string CardAuthInfo = "cardAuthInfo";

    // The card's expiry.
    public const string Expiration = "expiration";
}
