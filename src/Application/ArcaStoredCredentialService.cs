using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Arca.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Arca.Domain;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Arca.Application;

/// Keeps, lists and removes payers' saved cards at Arca and pays them without the payer present,
/// behind the host's stored credentials contract.
/// <remarks>
/// Arca's card-on-file service is REST, so the requests travel through <see cref="IArcaApi"/> while the
/// amounts and statuses travel through <see cref="ArcaMoneyParser"/> and <see cref="ArcaStatusMapper"/>,
/// neither of which knows about HTTP.
/// </remarks>
internal sealed class ArcaStoredCredentialService
{
    private readonly IArcaApi _api;
    private readonly ILogger _logger;
    private readonly ArcaLanguage _language;

    public ArcaStoredCredentialService(IArcaApi api, ILogger logger, ArcaLanguage language)
    {
        _api = api;
        _logger = logger;
        _language = language;
    }

    /// Lists the payer's saved cards, masked and first.
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);

        var bindings = await _api.GetBindingsAsync(customerRef, ct);

        // Arca's list carries no default flag, so the first binding in the order Arca returns it
        // is reported as the default. An empty list gives no methods.
        return bindings.Select((b, index) => ArcaCards.ToSavedMethod(b.BindingId, b.MaskedPan, b.ExpiryDate, index == 0)).ToList();
    }

    /// Checks the card belongs to the payer. Arca fixes a card's primacy when the payer pays with it,
    /// so the host's nomination cannot be written through even when it asks.
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await RequireOwnBindingAsync(customerRef, methodRef, ct);

    /// Asks Arca to remove the saved card.
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        // Ownership is checked first, so a card id belonging to another customer is never unbound
        // on this customer's behalf.
        await RequireOwnBindingAsync(customerRef, methodRef, ct);
        await _api.UnbindCardAsync(methodRef, ct);
    }

    /// Charges the saved card, registering the host's invoice as an Arca order and paying it.
    /// <remarks>
    /// Arca pays the order with the payer absent, so the payment is final on the spot: the order reads
    /// back as a deposit, a refusal as declined, and only an ACS step or a lost connection leaves the
    /// host to ask again through <see cref="FindChargeAsync"/>.
    /// </remarks>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // This is checked before any call to Arca. An unsupported currency throws rather than
        // returning Failed, so nothing is registered.
        if (!ArcaCurrencies.TryParse(instruction.Currency, out var currency))
            throw new ArgumentException("The currency is not one the plugin charges in.", nameof(instruction));

        // The order cannot be registered without somewhere for Arca to send the payer on should it
        // still need one. An instruction reaching here with none is declined, with nothing left to
        // retry, so the host hands the invoice to another gateway.
        if (instruction.ReturnUrl is null)
        {
            _logger.LogWarning(
                "Arca stored charge for invoice {Invoice} declined: the host sent no return address, which registering an order needs",
                instruction.InvoiceReference);

            return new StoredChargeResult(StoredChargeOutcome.Failed);
        }

        // An allow-list, not only https. An address that is https but not this host's own would
        // register an order redirecting the gateway's customer page to someone else's site once paid.
        if (!ArcaReturnUrl.IsAllowed(instruction.ReturnUrl))
            throw new ArgumentException(
                "The return address must be an absolute https address.",
                nameof(instruction));

        // The same key always yields the same order number, which is what lets a retry and
        // FindChargeAsync reach this charge's order.
        var orderNumber = ArcaOrderNumbers.FromIdempotencyKey(instruction.IdempotencyKey);

        // A retried instruction finds the charge its first run made rather than making a second.
        var existing = await FindByOrderNumberAsync(orderNumber, ct);
        // A found order is answered as it stands, even if still in progress, and no second order
        // is registered under the same number.
        if (existing.Found)
            return ToResult(existing);

        // This runs only after the retry lookup and before registering, so no order is created
        // against a card the customer does not hold.
        await RequireOwnBindingAsync(instruction.CustomerRef, instruction.MethodRef, ct);

        var order = await _api.RegisterAsync(
            new ArcaOrderRegistration(
                orderNumber,
                instruction.AmountMinor,
                currency,
                instruction.ReturnUrl,
                instruction.InvoiceReference,
                _language,
                instruction.CustomerRef),
            ct);

        var payment = await _api.PayWithBindingAsync(order.OrderId, instruction.MethodRef, ct);

        // An ACS step needs the payer: the host is handed the order's payment page to send them to,
        // and a later FindChargeAsync, called with the same key, finds out which way it went.
        if (payment.NeedsPayer)
        {
            _logger.LogInformation(
                "Arca stored charge for invoice {Invoice} needs the payer to authenticate",
                instruction.InvoiceReference);

            // There is no transaction or amount yet. The outcome is left to a later lookup by the
            // same key.
            return new StoredChargeResult(StoredChargeOutcome.RequiresPayerAction, ActionUrl: order.FormUrl);
        }

        if (!payment.IsAccepted)
        {
            _logger.LogWarning(
                "Arca stored charge for invoice {Invoice} was not accepted: error code {Code}",
                instruction.InvoiceReference,
                payment.ErrorCode);

            return new StoredChargeResult(StoredChargeOutcome.Failed);
        }

        // The result's transaction id, amount and currency come from the order as Arca now reports
        // it, not from the payment answer.
        var status = await _api.GetOrderStatusAsync(order.OrderId, ct);

        return ToResult(ToLookup(status, order.OrderId));
    }

    /// Reports whether a charge made under the key exists and how far it ran.
    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);

        return await FindByOrderNumberAsync(
            ArcaOrderNumbers.FromIdempotencyKey(idempotencyKey),
            ct);
    }

    /// Checks the method is one of the client's saved cards.
    private async Task RequireOwnBindingAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(methodRef);

        var bindings = await _api.GetBindingsAsync(customerRef, ct);

        // The comparison is ordinal, so binding ids match only exactly, case included.
        if (!bindings.Any(b => string.Equals(b.BindingId, methodRef, StringComparison.Ordinal)))
            throw new ArgumentException("The method is not one of the customer's saved cards.", nameof(methodRef));
    }

    /// Finds an order by its number, answering with no charge found when Arca knows no such order.
    private async Task<StoredChargeLookup> FindByOrderNumberAsync(string orderNumber, CancellationToken ct)
    {
        var status = await _api.GetOrderStatusByNumberAsync(orderNumber, ct);

        // Only an order Arca does not know counts as not found. Any known order counts as found,
        // whatever its state. The gateway's order id, as the first charge reported it, is the
        // fallback reference; the order number only when Arca sends no order id.
        return status.IsUnknownOrder ? new StoredChargeLookup(Found: false) : ToLookup(status, status.OrderId ?? orderNumber);
    }

    /// Reads an order through the mapper, which already owns what an order's state means.
    private static StoredChargeLookup ToLookup(ArcaOrderStatus status, string reference)
    {
        // A lookup by number never arrives here unknown, but the order-id read at the end of a
        // charge can.
        var mapped = status.IsUnknownOrder
            ? ArcaStatusMapper.ToUnknownOrderStatus(status)
            : ArcaStatusMapper.ToGatewayStatus(status, reference);

        // Anything the mapper reports as neither Paid nor Failed is left open as InProgress.
        return mapped.State switch
        {
            GatewayPaymentState.Paid => new StoredChargeLookup(
                Found: true,
                StoredChargeOutcome.Paid,
                mapped.TransactionId,
                mapped.AmountMinor,
                mapped.Currency),

            GatewayPaymentState.Failed => new StoredChargeLookup(Found: true, StoredChargeOutcome.Failed),

            _ => new StoredChargeLookup(Found: true, StoredChargeOutcome.InProgress)
        };
    }

    /// Turns a lookup that found a charge into the charge's result.
    private static StoredChargeResult ToResult(StoredChargeLookup lookup)
    {
        // Every found lookup built here carries an outcome. A not-found one has none and must not
        // reach this.
        var outcome = lookup.Outcome ?? throw new ArgumentException("The lookup found no charge.", nameof(lookup));

        return new StoredChargeResult(outcome, lookup.TransactionId, lookup.AmountMinor, lookup.Currency, lookup.ActionUrl);
    }
}
