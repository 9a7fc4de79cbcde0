using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Arca.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Arca.Domain;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Json;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure;

/// <summary>
/// HTTPS form-POST client for the bank's merchant REST API.
/// </summary>
/// <remarks>
/// <para>The outcome of each operation is the integer <c>errorCode</c> field of the answer. Any HTTP
/// status that is not a success is reported as a transport failure, except where the document
/// carries an <c>errorCode</c> of its own, which is then surfaced as the operation's error code so
/// callers see the same result the bank reported.</para>
/// <para>Every request goes through the host <see cref="PluginHttp"/>, which bounds the time of the
/// request and the size of the reply while the body is read. Because the username and password
/// travel in every body, a 3xx answer is treated as a transport failure without the answer being
/// read beyond its status code, and a response whose final address is not the gateway itself is
/// refused too.</para>
/// </remarks>
internal sealed class ArcaApiClient : IArcaApi
{
    private const int MaxDescriptionLength = 99;
    /// <summary>
    /// Answers larger than this (1 MiB) surface as ResponseTooLarge and become a Transport failure.
    /// </summary>
    private const int MaxResponseBytes = 1_048_576;
    /// <summary>
    /// Inclusive bounds: every status from 300 to 399 counts as a redirect.
    /// </summary>
    private const int RedirectStatusMin = 300;
    private const int RedirectStatusMax = 399;
    /// <summary>
    /// These are removed from descriptions in addition to every control character.
    /// </summary>
    private static readonly char[] ForbiddenDescriptionChars = ['%', '+', '\r', '\n'];
    /// <summary>
    /// The same bound is passed separately to the send and to the bounded body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly ArcaClientOptions _options;
    private readonly ILogger _logger;

    public ArcaApiClient(HttpClient http, PluginHttp pluginHttp, ArcaClientOptions options, ILogger logger)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ArcaRegisteredOrder> RegisterAsync(ArcaOrderRegistration registration, CancellationToken ct)
    {
        // Each call builds a fresh dictionary, so fields added here never carry over into another
        // request.
        var fields = CredentialedFields();
        fields["orderNumber"] = registration.OrderNumber;
        // Minor units with invariant formatting, so no separators appear: 15.00 in a two-decimal
        // currency is sent as 1500.
        fields["amount"] = registration.AmountMinor.ToString(CultureInfo.InvariantCulture);
        fields["currency"] = ArcaCurrencies.ToNumeric(registration.Currency);
        fields["returnUrl"] = registration.ReturnUrl;
        fields["language"] = ArcaLanguages.ToWire(registration.Language);
        // Optional fields are left out entirely rather than sent empty.
        if (registration.ClientId is not null) fields["clientId"] = registration.ClientId;
        var description = SanitizeDescription(registration.Description);
        if (description is not null) fields["description"] = description;

        using var document = await PostAsync("register.do", fields, ct).ConfigureAwait(false);
        var root = document.RootElement;
        // Checked before the fields are read, so a bank refusal surfaces as a Gateway failure with
        // its code instead of the missing-field Transport error below.
        ThrowOnError(root, "register.do");

        var orderId = ArcaJson.GetString(root, "orderId");
        var formUrl = ArcaJson.GetString(root, "formUrl");
        // GetString reads blank text as null, so an empty id or address is refused here as well.
        if (orderId is null || formUrl is null)
        {
            throw new ArcaApiException(ArcaFailureKind.Transport, "register.do: the answer carried no order id or payment page address.");
        }
        // The buyer is sent to this address, so it is checked against the configured gateway
        // before being handed back.
        if (!ArcaGatewayUrl.IsOnGateway(_options.Gateway, formUrl))
        {
            throw new ArcaApiException(ArcaFailureKind.Transport, "register.do: the payment page address is not on the configured gateway.");
        }

        _logger.LogInformation("Arca order registered: merchant order number {OrderNumber} -> gateway order {GatewayOrderId}", registration.OrderNumber, orderId);
        return new ArcaRegisteredOrder(orderId, formUrl);
    }

    /// <inheritdoc />
    public Task<ArcaOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["orderId"] = orderId;
        // Both lookups share one reader and differ only in the key they send.
        return ReadOrderStatusAsync(fields, ct);
    }

    /// <inheritdoc />
    public Task<ArcaOrderStatus> GetOrderStatusByNumberAsync(string orderNumber, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["orderNumber"] = orderNumber;
        return ReadOrderStatusAsync(fields, ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ArcaBinding>> GetBindingsAsync(string clientId, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["clientId"] = clientId;

        using var document = await PostAsync("getBindings.do", fields, ct).ConfigureAwait(false);
        var root = document.RootElement;
        // A missing error code is accepted here; only a non-zero one throws.
        ThrowOnError(root, "getBindings.do");

        var bindings = new List<ArcaBinding>();
        // A missing or non-array bindings field yields an empty list, not an error.
        if (root.TryGetProperty("bindings", out var entries) && entries.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in entries.EnumerateArray())
            {
                var bindingId = ArcaJson.GetString(entry, "bindingId");
                // Entries without an id are skipped; the masked number and expiry may still be
                // null.
                if (bindingId is null) continue;
                bindings.Add(new ArcaBinding(bindingId, ArcaJson.GetString(entry, "maskedPan"), ArcaJson.GetString(entry, "expiryDate")));
            }
        }

        return bindings;
    }

    /// <inheritdoc />
    public async Task UnbindCardAsync(string bindingId, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["bindingId"] = bindingId;

        using var document = await PostAsync("unBindCard.do", fields, ct).ConfigureAwait(false);
        // Unlike ThrowOnError, this also refuses an answer that carries no error code at all.
        RequireSuccess(document.RootElement, "unBindCard.do");
        _logger.LogInformation("Arca saved card removed");
    }

    /// <inheritdoc />
    public async Task<ArcaBindingPayment> PayWithBindingAsync(string orderId, string bindingId, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["mdOrder"] = orderId;
        fields["bindingId"] = bindingId;

        // The outcome is carried by the document's own integer error code (0 meaning accepted), so it
        // is returned for the caller to act on rather than thrown: a refused charge is a normal outcome,
        // not a failure. A charge that needs 3-D Secure is told apart from an outright one by whether
        // the bank's document carries a redirect address.
        using var document = await PostAsync("paymentOrderBinding.do", fields, ct).ConfigureAwait(false);
        // An absent error code reads as 0, so such a document counts as accepted.
        var errorCode = ReadErrorCode(document.RootElement) ?? 0;
        if (errorCode != 0)
        {
            _logger.LogWarning("Arca {Endpoint} answered error code {Code}", "paymentOrderBinding.do", errorCode);
        }

        var acsUrl = ArcaJson.GetString(document.RootElement, "acsUrl");
        return new ArcaBindingPayment(errorCode, acsUrl is not null);
    }

    /// <summary>
    /// Returns the status on success or for an unknown order; every other non-zero error code
    /// throws as a Gateway failure.
    /// </summary>
    private async Task<ArcaOrderStatus> ReadOrderStatusAsync(Dictionary<string, string> fields, CancellationToken ct)
    {
        using var document = await PostAsync("getOrderStatusExtended.do", fields, ct).ConfigureAwait(false);
        var root = document.RootElement;
        var errorCode = ReadErrorCode(root);
        var orderStatus = ArcaJson.GetInt(root, "orderStatus");

        // A document with neither an order status nor a non-zero error code is a protocol fault.
        if (orderStatus is null && errorCode is null or 0)
        {
            throw new ArcaApiException(ArcaFailureKind.Transport, "getOrderStatusExtended.do: the answer carried no order status.");
        }

        // GetObject yields a default element when the field is absent, so the nested reads below
        // return null rather than throwing.
        var amount = ArcaJson.GetObject(root, "paymentAmountInfo");
        var card = ArcaJson.GetObject(root, "cardAuthInfo");
        var status = new ArcaOrderStatus(
            errorCode ?? 0,
            orderStatus,
            ArcaJson.GetString(root, "authRefNum"),
            ArcaJson.GetLong(root, "amount"),
            ArcaJson.GetLong(amount, "depositedAmount"),
            ArcaJson.GetLong(amount, "refundedAmount"),
            ArcaJson.GetString(root, "currency"),
            ArcaJson.GetString(ArcaJson.GetObject(root, "bindingInfo"), "bindingId"),
            ArcaJson.GetString(card, "maskedPan"),
            ArcaJson.GetString(card, "expiration"),
            ArcaJson.GetInt(root, "actionCode"),
            // The gateway's own order id comes back among the order's attributes, named "mdOrder".
            root.TryGetProperty("attributes", out var attributes) && attributes.ValueKind == JsonValueKind.Array
                ? attributes.EnumerateArray().Where(a => ArcaJson.GetString(a, "name") == "mdOrder").Select(a => ArcaJson.GetString(a, "value")).FirstOrDefault()
                : null);

        if (!status.IsSuccess && !status.IsUnknownOrder)
        {
            _logger.LogWarning("Arca {Endpoint} answered error code {Code}", "getOrderStatusExtended.do", status.ErrorCode);
            throw new ArcaApiException(ArcaFailureKind.Gateway, $"getOrderStatusExtended.do: gateway error {status.ErrorCode.ToString(CultureInfo.InvariantCulture)}.");
        }

        return status;
    }

    /// <inheritdoc />
    public async Task RefundAsync(string orderId, long amountMinor, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["orderId"] = orderId;
        fields["amount"] = amountMinor.ToString(CultureInfo.InvariantCulture);

        using var document = await PostAsync("refund.do", fields, ct).ConfigureAwait(false);
        RequireSuccess(document.RootElement, "refund.do");
        _logger.LogInformation("Arca refund accepted for gateway order {GatewayOrderId}, amount {AmountMinor}", orderId, amountMinor);
    }

    /// <inheritdoc />
    public async Task ReverseAsync(string orderId, CancellationToken ct)
    {
        var fields = CredentialedFields();
        fields["orderId"] = orderId;

        using var document = await PostAsync("reverse.do", fields, ct).ConfigureAwait(false);
        RequireSuccess(document.RootElement, "reverse.do");
        _logger.LogInformation("Arca reverse accepted for gateway order {GatewayOrderId}", orderId);
    }

    /// <summary>
    /// Removes control characters and characters the bank's API does not accept, then cuts the result
    /// to the 99-character limit. Returns <see langword="null"/> when nothing usable remains, so the
    /// call site omits the field entirely.
    /// </summary>
    internal static string? SanitizeDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;

        // Filtering happens before Trim, so spaces left beside removed characters are trimmed too:
        // "  %Order\n " becomes "Order".
        var cleaned = new string(description.Where(c => !char.IsControl(c) && !ForbiddenDescriptionChars.Contains(c)).ToArray()).Trim();
        if (cleaned.Length == 0) return null;
        if (cleaned.Length <= MaxDescriptionLength) return cleaned;

        // Cuts at 99 UTF-16 units, keeping one fewer when the 99th is a high surrogate so a pair
        // is never split. For 120 characters with a high surrogate at index 98, the first 98 are
        // returned.
        var cut = char.IsHighSurrogate(cleaned[MaxDescriptionLength - 1]) ? MaxDescriptionLength - 1 : MaxDescriptionLength;
        return cleaned[..cut];
    }

    /// <summary>Merchant identity included in every request, alongside the call's own parameters.</summary>
    private Dictionary<string, string> CredentialedFields() => new()
    {
        ["userName"] = _options.UserName,
        ["password"] = _options.Password,
    };

    private static int? ReadErrorCode(JsonElement root) => ArcaJson.GetInt(root, "errorCode");

    /// <summary>Throws when the document carries a non-zero error code.</summary>
    private void ThrowOnError(JsonElement root, string endpoint)
    {
        var code = ReadErrorCode(root);
        // Both an absent code and 0 count as success here.
        if (code is null or 0) return;

        _logger.LogWarning("Arca {Endpoint} answered error code {Code}", endpoint, code);
        throw new ArcaApiException(ArcaFailureKind.Gateway, $"{endpoint}: gateway error {code.Value.ToString(CultureInfo.InvariantCulture)}.");
    }

    /// <summary>
    /// Like <see cref="ThrowOnError"/> but additionally refuses a well-formed answer that carries no error code at all.
    /// </summary>
    private void RequireSuccess(JsonElement root, string endpoint)
    {
        // The non-zero check runs first, so a refusal is reported with the bank's code rather than
        // as a missing code.
        ThrowOnError(root, endpoint);
        if (ReadErrorCode(root) is null)
        {
            throw new ArcaApiException(ArcaFailureKind.Gateway, $"{endpoint}: the answer carried no error code.");
        }
    }

    /// <summary>
    /// The outbound call carries the merchant username and password on every request, so it must never be
    /// replayed at another address. A redirect answer is refused and the answer it would have produced is
    /// not read at all.
    /// </summary>
    private static void RefuseRedirect(string endpoint, HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        // Any status outside the 300–399 range falls through to the remaining checks.
        if (status is < RedirectStatusMin or > RedirectStatusMax) return;

        throw new ArcaApiException(
            ArcaFailureKind.Transport,
            $"{endpoint}: the gateway answered with a redirect (HTTP {status}), which is refused for a call that " +
            "carries credentials.");
    }

    /// <remarks>
    /// Every message names the endpoint it refused — a reader of the log needs to know which call
    /// failed, not only that one did.
    /// </remarks>
    private ArcaApiException ToApiException(string endpoint, PluginHttpException fault)
    {
        if (fault.Fault == PluginHttpFault.DisallowedRedirect)
        {
            _logger.LogWarning("Arca {Endpoint} was redirected to another address; the answer is refused", endpoint);
        }

        var message = fault.Fault switch
        {
            PluginHttpFault.DisallowedRedirect =>
                $"{endpoint}: the request was redirected to another address, which is refused for a call that carries credentials.",
            PluginHttpFault.ResponseTooLarge =>
                $"{endpoint}: the gateway answer was larger than the limit.",
            PluginHttpFault.Timeout =>
                $"{endpoint}: the request to the gateway timed out.",
            PluginHttpFault.Transport => $"{endpoint}: request to the gateway failed.",
            _ => throw new ArgumentOutOfRangeException(nameof(fault), fault.Fault, "Unknown HTTP fault."),
        };

        // Every host HTTP fault maps to Transport, with the original fault kept as the inner
        // exception.
        return new ArcaApiException(ArcaFailureKind.Transport, message, fault);
    }

    /// <summary>
    /// POSTs <paramref name="fields"/> to the given endpoint and parses the JSON answer. The caller
    /// owns the returned document's lifetime.
    /// </summary>
    private async Task<JsonDocument> PostAsync(string endpoint, Dictionary<string, string> fields, CancellationToken ct)
    {
        // The endpoint paths are absolute, so the address is composed from the configured gateway's
        // authority; the path and query in the configured address itself are ignored.
        var url = new Uri($"{_options.Gateway.GetLeftPart(UriPartial.Authority)}/payment/rest/{endpoint}");
        // Disposing the request also disposes the form content that holds the credentials.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(fields),
        };

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct).ConfigureAwait(false);

            // Refused explicitly for a call that carries the merchant's credentials.
            RefuseRedirect(endpoint, response);
            // Then the response's final address is checked against the address the request was
            // sent to.
            PluginHttp.EnsureFinalHost(response, url);

            // A 401 becomes an Unauthorized failure before any of its body is read.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new ArcaApiException(ArcaFailureKind.Unauthorized, $"{endpoint}: the gateway rejected the merchant credentials.");
            }

            // Bodies that are too large or too slow raise host faults, which the catch below maps
            // to Transport.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct).ConfigureAwait(false);
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(bytes);
            }
            catch (JsonException ex)
            {
                // Parse errors become Transport failures carrying the HTTP status and the parser's
                // exception.
                throw new ArcaApiException(ArcaFailureKind.Transport, $"{endpoint}: gateway answer was not valid JSON (HTTP {(int)response.StatusCode}).", ex);
            }

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Disposed here because the caller never receives this document.
                document.Dispose();
                throw new ArcaApiException(ArcaFailureKind.Transport, $"{endpoint}: gateway answer was not a JSON object (HTTP {(int)response.StatusCode}).");
            }

            // A non-success status passes only when the body carries an errorCode, which the
            // caller then reads like any other answer.
            if (!response.IsSuccessStatusCode)
            {
                if (ReadErrorCode(document.RootElement) is null)
                {
                    document.Dispose();
                    throw new ArcaApiException(ArcaFailureKind.Transport, $"{endpoint}: the gateway answered HTTP {(int)response.StatusCode} with no error code.");
                }
            }

            // Ownership passes to the caller, which disposes it with using.
            return document;
        }
        catch (PluginHttpException ex)
        {
            // Only host HTTP faults are translated; an ArcaApiException thrown above is a
            // different type and passes through unchanged.
            throw ToApiException(endpoint, ex);
        }
    }
}
