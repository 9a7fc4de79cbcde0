using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Arca.Domain;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Arca.Application;

/// <summary>Converts Arca order status into the SDK neutral payment state.</summary>
internal static class ArcaStatusMapper
{
    private const string RawOrderStatusPrefix = "orderStatus:";
    private const string RawErrorCodePrefix = "errorCode:";
    private const string NoOrderStatus = "none";

    public static GatewayPaymentStatus ToGatewayStatus(ArcaOrderStatus status, string gatewayOrderId)
    {
        // Invariant culture keeps the digits free of the thread's culture. An order status of 2
        // gives "orderStatus:2", and a missing one gives "orderStatus:none".
        var raw = RawOrderStatusPrefix + (status.OrderStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? NoOrderStatus);
        return status.Code switch
        {
            ArcaOrderStatusCode.Deposited => Deposited(status, gatewayOrderId, raw),
            ArcaOrderStatusCode.AuthorizationDeclined => new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw, null, null, null)
            {
                // The issuer's decline, in words taken from the action code.
                FailureReason = ArcaDeclineReasons.FromActionCode(status.ActionCode),
            },
            ArcaOrderStatusCode.AuthorizationReversed or ArcaOrderStatusCode.Refunded
                => new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw, null, null, null),
            _ => new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw, null, null, null),
        };
    }

    public static GatewayPaymentStatus ToUnknownOrderStatus(ArcaOrderStatus status)
    {
        // Unknown orders carry the error code instead of an order status, for example
        // "errorCode:6" for code 6.
        var raw = RawErrorCodePrefix + status.ErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw, null, null, null);
    }

    private static GatewayPaymentStatus Deposited(ArcaOrderStatus status, string gatewayOrderId, string raw)
    {
        // The order counts as paid only once the gateway reports a positive
        // deposited amount in a known currency; until then it stays pending.
        // The authorisation reference serves as proof, falling back to the
        // gateway's order id.
        if (status.DepositedMinor is not { } paid || paid <= 0 || !ArcaCurrencies.TryParse(status.Currency, out var currency))
        {
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw, null, null, null);
        }

        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            status.AuthRefNum ?? gatewayOrderId,
            raw,
            status.DepositedMinor,
            ArcaCurrencies.ToNumeric(currency),
            status.BindingId is null
                ? null
                : ArcaCards.ToSavedMethod(status.BindingId, status.MaskedPan, status.Expiration, false));
    }
}
