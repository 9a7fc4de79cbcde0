/*
 * Holds an order-status reply: an error code, a raw status number, amounts, a currency and
 * optional card and binding details. It also derives success and unknown-order checks and a typed
 * status code.
 */
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

internal sealed record ArcaOrderStatus(
    int ErrorCode,
    int? OrderStatus,
    string AuthRefNum,
    long? AmountMinor,
    long? DepositedMinor,
    long? RefundedMinor,
    string Currency,
    string? BindingId = null,
    string? MaskedPan = null,
    string? Expiration = null,
    int? ActionCode = null,
    string? OrderId = null)
{
    public bool IsSuccess => ErrorCode == (int)ArcaErrorCode.Success;

    public bool IsUnknownOrder => ErrorCode == (int)ArcaErrorCode.UnregisteredOrderId;

    /// <summary>
    /// A null status, or a number that the enum does not define, yields null instead of an
    /// out-of-range enum value.
    /// </summary>
    public ArcaOrderStatusCode? Code => OrderStatus is { } code && Enum.IsDefined(typeof(ArcaOrderStatusCode), code)
        ? (ArcaOrderStatusCode)code
        : null;
}
