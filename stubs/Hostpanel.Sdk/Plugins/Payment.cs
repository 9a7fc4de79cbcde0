// Stand-in for the host panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the Arca plugin calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A payment plugin: starts payments on a hosted page, reads them and refunds them.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the plugin settles in.</summary>
    string CurrencyCode { get; }

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A payment plugin that can cancel a payment not yet paid.</summary>
public interface IPaymentCancelPlugin
{
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}

/// <summary>The host's request to take a payment on the gateway's page.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string Description,
    string ReturnUrl,
    string? Language,
    bool SavePaymentMethod,
    string? CustomerRef);

/// <summary>A started payment: the gateway's order id and the page the payer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>A payment as the gateway reports it.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string RawStatus,
    long? AmountMinor,
    string? Currency,
    SavedMethod? SavedMethod)
{
    public PaymentFailureReason? FailureReason { get; init; }
}

/// <summary>One refund the host records, with what it had refunded before.</summary>
public sealed record RefundInstruction(string RefundId, string GatewayOrderId, long AmountMinor, long AlreadyRefundedMinor);

/// <summary>What cancelling came to, and the order it touched.</summary>
public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string? GatewayOrderId);
