using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Arca.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Arca.Domain;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Renrelia.Hostpanel.Plugins.Arca.Application;

/// <summary>
/// Payment provider for the Arca card gateway. The payer is sent to the
/// gateway's hosted page, so the card details never pass through Hostpanel.
/// </summary>
public sealed class ArcaPaymentGateway : PaymentGatewayBase, IPaymentPlugin, IStoredCredentialPlugin, IPaymentCancelPlugin
{
    public const string PluginId = "arca";

    private readonly ILogger<ArcaPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;

    public ArcaPaymentGateway(
        IConfiguration configuration,
        ILogger<ArcaPaymentGateway> logger,
        IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient("arca"), TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes the HTTP client and the clock directly so a caller can supply both. The public
    /// constructor passes the named "arca" client and the system clock.
    /// </summary>
    internal ArcaPaymentGateway(IConfiguration configuration, ILogger<ArcaPaymentGateway> logger, HttpClient httpClient, TimeProvider timeProvider)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _pluginHttp = new PluginHttp(timeProvider);
    }

    /// <summary>The ISO 4217 numeric currency code the bank settles in.</summary>
    public string CurrencyCode => ConfiguredCurrency() is { } currency
        ? ArcaCurrencies.ToNumeric(currency)
        : ArcaCurrencies.UnknownNumeric;

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // The return address is where the bank sends the payer after the page.
        // Refuse anything but an absolute https address before going online.
        if (!ArcaReturnUrl.IsAllowed(instruction.ReturnUrl))
        {
            throw new ArgumentException("The return address must be an absolute https address.", nameof(instruction));
        }

        // Validate the currency first so a misconfigured instance fails even before any HTTP work.
        if (ConfiguredCurrency() is not { } currency)
        {
            throw new InvalidOperationException("Arca: 'currency' must be 051, 840, 978 or 643.");
        }

        // Only a checkout that asks the bank to keep the card names the payer;
        // any other checkout still charges, but sends no client id.
        var clientId = instruction.SavePaymentMethod
            ? ArcaClientIds.FromClientReference(instruction.CustomerRef ?? string.Empty)
            : null;

        var client = CreateClient();
        var registered = await client.RegisterAsync(
            new ArcaOrderRegistration(
                instruction.OrderNumber,
                instruction.AmountMinor,
                currency,
                instruction.ReturnUrl,
                instruction.Description,
                PageLanguage(instruction.Language),
                clientId),
            ct);
        return new PaymentSession(registered.OrderId, registered.FormUrl);
    }

    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        var client = CreateClient();
        var status = await client.GetOrderStatusAsync(gatewayOrderId, ct);
        // An order the gateway does not know maps to Failed and carries its error code, rather
        // than staying Pending.
        return status.IsUnknownOrder
            ? ArcaStatusMapper.ToUnknownOrderStatus(status)
            : ArcaStatusMapper.ToGatewayStatus(status, gatewayOrderId);
    }

    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
    {
        // A zero or negative amount is rejected before any gateway call.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);
        var client = CreateClient();
        await client.RefundAsync(gatewayOrderId, amountMinor, ct);
        // The gateway order id is handed back as the refund reference.
        return gatewayOrderId;
    }

    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        // Zero is valid here and means nothing has been refunded yet.
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        var client = CreateClient();
        // The order is read before refunding, so a retry after an unrecorded success does not
        // refund again.
        var status = await client.GetOrderStatusAsync(instruction.GatewayOrderId, ct);
        if (status.IsUnknownOrder)
        {
            // There is nothing to refund.
            throw new ArcaApiException(
                ArcaFailureKind.Gateway,
                "getOrderStatusExtended.do: the order is unknown, so there is nothing to refund.",
                null);
        }

        // The gateway reports the amount refunded so far; when it does not, a
        // fully refunded order counts its whole amount.
        var refunded = status.RefundedMinor ?? (status.Code == ArcaOrderStatusCode.Refunded ? status.AmountMinor : null) ?? 0;
        // checked makes an overflowing sum throw OverflowException. Without it the total would
        // wrap to a negative number that every refunded total meets, so the refund would always be
        // skipped. Example: 500 already refunded plus 300 requested needs 800. A gateway total of
        // 800 skips the call, while 500 refunds the 300.
        if (refunded >= checked(instruction.AlreadyRefundedMinor + instruction.AmountMinor))
        {
            // An earlier attempt already refunded this amount but was not
            // recorded locally; complete the local record instead of
            // refunding twice.
            _logger.LogInformation(
                "Arca refund {RefundId} for gateway order {GatewayOrderId} skipped: {RefundedMinor} refunded covers {AlreadyRefundedMinor} before plus {AmountMinor}",
                instruction.RefundId,
                instruction.GatewayOrderId,
                refunded,
                instruction.AlreadyRefundedMinor,
                instruction.AmountMinor);
            return instruction.GatewayOrderId;
        }

        // Only the requested amount is sent, not its difference from the gateway's refunded total.
        await client.RefundAsync(instruction.GatewayOrderId, instruction.AmountMinor, ct);
        return instruction.GatewayOrderId;
    }

    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        // A null id throws ArgumentNullException and an empty or blank one ArgumentException, both
        // before any gateway call.
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        var client = CreateClient();
        var status = await client.GetOrderStatusAsync(gatewayOrderId, ct);
        if (status.IsUnknownOrder)
        {
            // An order unknown to the gateway has nothing live to cancel, so no order id is
            // returned.
            return new PaymentCancelResult(PaymentCancelOutcome.NotLive, null);
        }

        switch (status.Code)
        {
            case ArcaOrderStatusCode.Registered:
            case ArcaOrderStatusCode.PreAuthorized:
            case ArcaOrderStatusCode.AcsAuthenticationInitiated:
                // The payer has not paid yet, so the order is reversed rather
                // than refunded.
                try
                {
                    await client.ReverseAsync(gatewayOrderId, ct);
                    return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, gatewayOrderId);
                }
                catch (ArcaApiException rejected) when (rejected.Kind == ArcaFailureKind.Gateway)
                {
                    // The order may have moved on between the status read and
                    // the reversal, so its status is read again; one that is
                    // still pending keeps the error.
                    var settled = await client.GetOrderStatusAsync(gatewayOrderId, ct);
                    // Only this second read decides the outcome, because the first status may be
                    // stale by now.
                    switch (settled.Code)
                    {
                        case ArcaOrderStatusCode.AuthorizationReversed:
                            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCancelled, gatewayOrderId);
                        case ArcaOrderStatusCode.Registered:
                        case ArcaOrderStatusCode.PreAuthorized:
                        case ArcaOrderStatusCode.AcsAuthenticationInitiated:
                            // A still pending order means the reversal was really rejected, so the
                            // original gateway error is rethrown with its stack.
                            throw;
                        default:
                            // The order settled, was declined or was refunded in the meantime, so
                            // nothing is left to cancel.
                            return new PaymentCancelResult(PaymentCancelOutcome.NotLive, null);
                    }
                }
            case ArcaOrderStatusCode.AuthorizationReversed:
                return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCancelled, gatewayOrderId);
            default:
                // Settled, declined or refunded: nothing left to cancel.
                return new PaymentCancelResult(PaymentCancelOutcome.NotLive, null);
        }
    }

    // Arca keeps no customer object of its own: the payer is named by the
    // ClientId derived from the client reference, so there is nothing for the
    // plugin to create or record.
    public Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Task.FromResult(new CredentialCustomerResult(ArcaClientIds.FromClientReference(context.ClientReference)));
    }

    public Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct) =>
        // A card is saved as a by-product of paying on the gateway's own
        // page: there is no separate flow for saving one.
        throw new NotSupportedException("The gateway saves a card only within a payment, not on its own.");

    public Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct) =>
        // No flow to complete, so no card to hand back.
        Task.FromResult(new SavedMethodResult(false, null));

    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        // Each call builds a new service and client, so a changed setting applies from the next
        // call.
        var service = CreateStoredCredentialService();
        return await service.ChargeAsync(instruction, ct);
    }

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        var service = CreateStoredCredentialService();
        return await service.FindChargeAsync(customerRef, idempotencyKey, ct);
    }

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        var service = CreateStoredCredentialService();
        return await service.ListMethodsAsync(customerRef, ct);
    }

    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var service = CreateStoredCredentialService();
        await service.SetDefaultMethodAsync(customerRef, methodRef, ct);
    }

    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var service = CreateStoredCredentialService();
        await service.RemoveMethodAsync(customerRef, methodRef, ct);
    }

    /// <summary>Builds the service that charges and manages saved cards.</summary>
    private ArcaStoredCredentialService CreateStoredCredentialService()
    {
        // A stored charge has no payer language, so the page uses the instance setting or falls
        // back to Armenian.
        return new ArcaStoredCredentialService(CreateClient(), _logger, PageLanguage(null));
    }

    /// <summary>Builds a client from the configured environment, gateway address, user name and password, failing fast on anything missing or malformed.</summary>
    private IArcaApi CreateClient()
    {
        // Settings are read afresh on every call, and nothing here is kept between operations.
        var environment = IsTestMode() ? ArcaEnvironment.Test : ArcaEnvironment.Live;
        var bank = ConfiguredBank();
        // Only a custom bank reads the address from settings, choosing the test or live key by
        // environment. A preset bank ignores both keys.
        var baseUrl = bank != ArcaBank.Custom
            ? ArcaBankPresets.DefaultBaseUrl(bank, environment)
            : GetConfig(environment == ArcaEnvironment.Test ? "testBaseUrl" : "liveBaseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException($"Arca: the {environment} gateway address setting is required for a custom address.");
        }

        if (!ArcaGatewayUrl.TryParse(baseUrl, out var gatewayUrl))
        {
            throw new InvalidOperationException(
                "Arca: the gateway address must be an https origin, scheme and host only, without a path or a user name or password.");
        }

        var options = new ArcaClientOptions(gatewayUrl, Require("username"), Require("password"));
        return new ArcaApiClient(_http, _pluginHttp, options, _logger);
    }

    /// <summary>
    /// Reads the configured bank; an empty setting means Arca, anything
    /// unrecognised fails.
    /// </summary>
    private ArcaBank ConfiguredBank()
    {
        var raw = GetConfig("bank");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ArcaBank.Arca;
        }

        var trimmed = raw.Trim();
        // Enum.TryParse also accepts digit strings and values outside the enum. IsDefined drops
        // the undefined ones, and the name comparison drops a digit string that happens to match a
        // defined value. Only a member name, in any case, passes.
        return Enum.TryParse<ArcaBank>(trimmed, ignoreCase: true, out var bank)
            && Enum.IsDefined(bank)
            && string.Equals(bank.ToString(), trimmed, StringComparison.OrdinalIgnoreCase)
            ? bank
            : throw new InvalidOperationException("Arca: 'bank' must be arca or custom.");
    }

    // Defaults to the sandbox: a fresh install must not move real money
    // before the operator has deliberately said so.
    private bool IsTestMode()
    {
        var raw = GetConfig("testMode");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // bool.TryParse ignores case, so "True" works. "1", "yes" or "on" fail instead of quietly
        // picking an environment.
        return bool.TryParse(raw, out var value)
            ? value
            : throw new InvalidOperationException("Arca: 'testMode' must be true or false.");
    }

    // Defaults to Armenian drams. Returns null for a malformed or unsupported code.
    private ArcaCurrency? ConfiguredCurrency()
    {
        var raw = GetConfig("currency");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ArcaCurrency.Amd;
        }

        // A null here makes CreatePaymentAsync throw and CurrencyCode report "000".
        return ArcaCurrencies.TryParse(raw, out var currency) ? currency : null;
    }

    // The payer's own language wins over the instance setting. An unmapped
    // code falls through to the instance setting, then to Armenian, rather
    // than failing the payment.
    private ArcaLanguage PageLanguage(string? payerLanguage) =>
        ArcaLanguages.TryParse(payerLanguage, out var fromPayer)
        || ArcaLanguages.TryParse(GetConfig("language"), out fromPayer)
            ? fromPayer
            : ArcaLanguage.Armenian;

    private string Require(string key)
    {
        var value = GetConfig(key);
        // A whitespace-only value counts as missing, and a present value is returned untrimmed.
        return !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new InvalidOperationException("Arca: '" + key + "' setting is required.");
    }
}
