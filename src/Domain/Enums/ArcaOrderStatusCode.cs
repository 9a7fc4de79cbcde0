namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// Order status codes from <c>getOrderStatusExtended.do</c>. The value is the code the API field
/// carries.
public enum ArcaOrderStatusCode
{
    /// The order is registered but not yet paid.
    Registered = 0,

    /// Amount held, not captured.
    PreAuthorized = 1,

    /// Amount deposited, that is, paid.
    Deposited = 2,

    /// The hold was cancelled with <c>reverse.do</c>.
    AuthorizationReversed = 3,

    /// Part or all of the amount was returned to the payer with <c>refund.do</c>.
    Refunded = 4,

    /// The issuing bank is asking the payer to authenticate.
    AcsAuthenticationInitiated = 5,

    /// The issuing bank declined the payment.
    AuthorizationDeclined = 6
}
