/*
 * Tests for the Arca plugin, run against a fake gateway that queues canned answers and records
 * each request's address, form fields and endpoint. Each test queues answers with Json or Answer,
 * builds a plugin through Plugin with setting overrides (or a time provider), calls one operation,
 * and then checks the result or the thrown exception. Most tests also check what was sent, so the
 * number and order of queued answers has to match the requests the plugin makes. Assertions on
 * Sent being empty show that validation rejected the input before any request went out.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Exceptions;
using static Renrelia.Hostpanel.Plugins.Arca.Tests.JobTests;

namespace Renrelia.Hostpanel.Plugins.Arca.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Valid payment base. Tests change one property at a time with `with` (ReturnUrl,
    /// SavePaymentMethod, CustomerRef, Description), so every other field must still pass
    /// validation.
    /// </summary>
    private static readonly PaymentInstruction Payment = new("1001", 15000, "Plan", "https://shop.test/back", null, false, null);
    /// <summary>
    /// Valid stored-charge base. Other tests swap MethodRef to b-3 for the card-ownership check,
    /// Currency to GBP, and ReturnUrl to "/back" or null, so this base must pass all of those
    /// checks unchanged.
    /// </summary>
    private static readonly StoredChargeInstruction Charge = new("c-7", "b-1", 5000, "051", "key-1", "INV-1", "https://shop.test/back");

    /// <summary>
    /// xUnit builds a new class instance for each test, so the answer queue and the recorded Sent
    /// and Endpoints start empty every time.
    /// </summary>
    private readonly FakeGateway _gateway = new();

    /// <summary>
    /// Rows trace the host choice. custom with no testMode gives the fake's test address, custom
    /// with "false" gives liveBaseUrl, and both "Arca" and "arca" pick the ArCA hosts. A null
    /// testMode picks the test host, and "False" is read like "false".
    /// </summary>
    [Theory]
    [InlineData(null, null, "https://gw.test/")]
    [InlineData("custom", "false", "https://live.test/")]
    [InlineData("Arca", null, "https://ipaytest.arca.am:8445/")]
    [InlineData("arca", "False", "https://ipay.arca.am/")]
    public async Task Settings_pick_the_gateway_address_by_bank_and_test_mode(string? bank, string? testMode, string expected)
    {
        // The canned registration answer names gw.test, so it is rewritten to the expected host;
        // otherwise the page-address check below would refuse it.
        _gateway.Json(Registered.Replace("https://gw.test", expected.TrimEnd('/')));
        // A null bank is turned into "custom" here, while a null testMode is passed through as an
        // unset value.
        var plugin = _gateway.Plugin(("bank", bank ?? "custom"), ("testMode", testMode), ("liveBaseUrl", "https://live.test"));

        await plugin.CreatePaymentAsync(Payment, default);

        var (address, _, fields) = Assert.Single(_gateway.Sent);
        // Each expected address ends in a slash, so the endpoint path joins it with no doubled or
        // missing separator.
        Assert.Equal(expected + "payment/rest/register.do", address.ToString());
        // Currency 051 and language hy are what gets sent when neither setting is overridden.
        Assert.Equal(("051", "hy"), (fields["currency"], fields["language"]));
    }

    /// <summary>
    /// Each row breaks one setting: an unknown bank or testMode, a test address that is missing,
    /// has a path, is plain http or points to localhost, a blank password, or an unknown currency.
    /// </summary>
    [Theory]
    [InlineData("bank", "1")]
    [InlineData("testMode", "yes")]
    [InlineData("testBaseUrl", null)]
    [InlineData("testBaseUrl", "https://gw.test/pay")]
    [InlineData("testBaseUrl", "http://gw.test")]
    [InlineData("testBaseUrl", "https://localhost")]
    [InlineData("password", " ")]
    [InlineData("currency", "GBP")]
    public async Task Settings_that_are_wrong_fail_before_any_call(string key, string? value)
    {
        var plugin = _gateway.Plugin((key, value));

        await Assert.ThrowsAsync<InvalidOperationException>(() => plugin.CreatePaymentAsync(Payment, default));

        Assert.Empty(_gateway.Sent);
        // CurrencyCode reads 000 for the GBP row instead of throwing; only the payment call fails
        // on it.
        Assert.Equal(key == "currency" ? "000" : "051", plugin.CurrencyCode);
    }

    [Fact]
    public async Task A_return_address_that_is_not_https_is_refused_before_any_call()
    {
        var plugin = _gateway.Plugin();

        // A plain http return address and one carrying user info are both refused.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.CreatePaymentAsync(Payment with { ReturnUrl = "http://shop.test/back" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.CreatePaymentAsync(Payment with { ReturnUrl = "https://u:p@shop.test/" }, default));
        // Charges refuse a relative return address and an unknown currency with ArgumentException,
        // the same way payments do.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.ChargeAsync(Charge with { ReturnUrl = "/back" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.ChargeAsync(Charge with { Currency = "GBP" }, default));

        Assert.Empty(_gateway.Sent);
    }

    [Fact]
    public async Task Client_references_are_refused_past_64_characters_or_outside_letters_digits_hyphens_and_underscores()
    {
        var plugin = _gateway.Plugin();

        // The rows cover one character past the 64 limit, an inner space, a non-ASCII letter, and
        // a reference made only of whitespace.
        foreach (var reference in new[] { new string('a', 65), "c 7", "c-7é", " " })
        {
            await Assert.ThrowsAsync<ArgumentException>(() => plugin.EnsureCustomerAsync(new CredentialCustomerContext(reference), default));
        }

        // Exactly 64 characters is accepted, and Sent is still empty afterwards, so
        // EnsureCustomerAsync sends nothing here.
        await plugin.EnsureCustomerAsync(new CredentialCustomerContext(new string('a', 64)), default);
        // Saving the card from the base Payment is refused before any request.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.CreatePaymentAsync(Payment with { SavePaymentMethod = true }, default));
        Assert.Empty(_gateway.Sent);

        // A payment that does not save the card names no client.
        _gateway.Json(Registered);
        // A CustomerRef is given but SavePaymentMethod is false, and the assertion below checks
        // that no clientId field is sent.
        await plugin.CreatePaymentAsync(Payment with { CustomerRef = "c-7" }, default);
        Assert.DoesNotContain("clientId", Assert.Single(_gateway.Sent).Fields.Keys);
    }

    [Theory]
    [InlineData("https://evil.test/page/o-9")]
    [InlineData("https://gw.test:8443/page/o-9")]
    [InlineData("http://gw.test/page/o-9")]
    public async Task A_payment_page_off_the_gateway_is_refused(string formUrl)
    {
        // Only the payment page address in the registration answer is rewritten.
        _gateway.Json(Registered.Replace("https://gw.test/page/o-9", formUrl));

        // Scheme, host and port must all match the gateway: the rows vary the host, move the port
        // to 8443, or drop to http.
        var refused = await Assert.ThrowsAsync<ArcaApiException>(() => _gateway.Plugin().CreatePaymentAsync(Payment, default));

        // A foreign page address is reported as a Transport failure, not a Gateway one.
        Assert.Equal(ArcaFailureKind.Transport, refused.Kind);
    }

    /// <summary>
    /// errorCode and orderStatus are read whether they are numbers or strings. RawStatus takes the
    /// form "field:value". Status 2 with an empty paymentAmountInfo still reads Pending. Status 6
    /// with actionCode 116 gives InsufficientFunds. errorCode 6 maps to Failed instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("""{"errorCode":0,"orderStatus":2,"currency":"051","paymentAmountInfo":{}}""", GatewayPaymentState.Pending, "orderStatus:2", null)]
    [InlineData("""{"errorCode":"0","orderStatus":"6","actionCode":"116"}""", GatewayPaymentState.Failed, "orderStatus:6", PaymentFailureReason.InsufficientFunds)]
    [InlineData("""{"errorCode":0,"orderStatus":3}""", GatewayPaymentState.Failed, "orderStatus:3", null)]
    [InlineData("""{"errorCode":0,"orderStatus":0}""", GatewayPaymentState.Pending, "orderStatus:0", null)]
    [InlineData("""{"errorCode":6,"errorMessage":"unknown"}""", GatewayPaymentState.Failed, "errorCode:6", null)]
    public async Task Status_maps_the_gateways_order_to_the_hosts_state(string answer, GatewayPaymentState state, string raw, PaymentFailureReason? reason)
    {
        _gateway.Json(answer);

        var status = await _gateway.Plugin().GetStatusAsync("o-9", default);

        // No row yields a TransactionId.
        Assert.Equal((state, raw, reason, null), (status.State, status.RawStatus, status.FailureReason, status.TransactionId));
    }

    /// <summary>
    /// errorCode 5 throws, unlike errorCode 6 above. A successful answer with no orderStatus counts
    /// as a Transport failure.
    /// </summary>
    [Theory]
    [InlineData("""{"errorCode":5}""", ArcaFailureKind.Gateway)]
    [InlineData("""{"errorCode":0}""", ArcaFailureKind.Transport)]
    public async Task Status_fails_on_a_gateway_error_or_an_answer_with_no_order_status(string answer, ArcaFailureKind kind)
    {
        _gateway.Json(answer);

        var failed = await Assert.ThrowsAsync<ArcaApiException>(() => _gateway.Plugin().GetStatusAsync("o-9", default));

        Assert.Equal(kind, failed.Kind);
    }

    /// <summary>
    /// Either a refundedAmount of 500 or a status-4 amount of 500 counts as already refunded. The
    /// instruction's 200 and 300 add up to that 500.
    /// </summary>
    [Theory]
    [InlineData("""{"errorCode":0,"orderStatus":4,"paymentAmountInfo":{"refundedAmount":500}}""")]
    [InlineData("""{"errorCode":0,"orderStatus":4,"amount":500}""")]
    public async Task Refund_once_is_skipped_when_the_gateway_already_shows_it_refunded(string answer)
    {
        _gateway.Json(answer);

        // The result is the order id, and the endpoint list proves that no refund.do was sent.
        Assert.Equal("o-9", await _gateway.Plugin().RefundAsync(new RefundInstruction("r-2", "o-9", 200, 300), default));

        Assert.Equal(["getOrderStatusExtended.do"], _gateway.Endpoints);
    }

    [Fact]
    public async Task Refunds_of_nothing_or_of_an_unknown_order_are_refused()
    {
        var plugin = _gateway.Plugin();
        // A zero amount and a negative fourth instruction value are both refused with no request.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => plugin.RefundAsync("o-9", 0, default));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => plugin.RefundAsync(new RefundInstruction("r", "o-9", 1, -1), default));
        Assert.Empty(_gateway.Sent);

        _gateway.Json(Unknown);
        // The instruction form reads the order first, and an unknown order fails as Gateway.
        var refused = await Assert.ThrowsAsync<ArcaApiException>(() => plugin.RefundAsync(new RefundInstruction("r", "o-9", 1, 0), default));
        Assert.Equal(ArcaFailureKind.Gateway, refused.Kind);

        _gateway.Json("""{"errorCode":7}""");
        // Only one answer is queued, and the endpoint list shows it went to refund.do, so this
        // two-argument overload skips the status read.
        await Assert.ThrowsAsync<ArcaApiException>(() => plugin.RefundAsync("o-9", 1, default));
        Assert.Equal(["getOrderStatusExtended.do", "refund.do"], _gateway.Endpoints);
    }

    [Theory]
    [InlineData(3, PaymentCancelOutcome.AlreadyCancelled, "o-9")]
    [InlineData(2, PaymentCancelOutcome.NotLive, null)]
    public async Task Cancel_reads_the_order_again_when_the_reversal_is_refused(int settled, PaymentCancelOutcome outcome, string? orderId)
    {
        // Answers are used in order: status 0 for the first read, error 7 for reverse.do, then the
        // settled status for the second read.
        _gateway.Json("""{"errorCode":0,"orderStatus":0}""").Json("""{"errorCode":7}""").Json($$"""{"errorCode":0,"orderStatus":{{settled}}}""");

        var result = await _gateway.Plugin().CancelPaymentAsync("o-9", default);

        // On that second read, status 3 gives AlreadyCancelled with the order id, and status 2
        // gives NotLive with no id.
        Assert.Equal(new PaymentCancelResult(outcome, orderId), result);
        Assert.Equal(3, _gateway.Sent.Count);
    }

    [Fact]
    public async Task Cancel_keeps_the_refusal_of_an_order_still_pending_and_reverses_nothing_settled()
    {
        // Status 5, a refused reversal, then status 1 on the second read: the order is still
        // pending, so the refusal is rethrown.
        _gateway.Json("""{"errorCode":0,"orderStatus":5}""").Json("""{"errorCode":7}""").Json("""{"errorCode":0,"orderStatus":1}""");
        var plugin = _gateway.Plugin();

        var refused = await Assert.ThrowsAsync<ArcaApiException>(() => plugin.CancelPaymentAsync("o-9", default));
        Assert.Equal("reverse.do: gateway error 7.", refused.Message);

        // Each of these three calls makes a single request: status 3 is already cancelled, while
        // Paid and Unknown are both NotLive. Together with the three requests above, that makes
        // six.
        _gateway.Json("""{"errorCode":0,"orderStatus":3}""").Json(Paid).Json(Unknown);
        Assert.Equal(PaymentCancelOutcome.AlreadyCancelled, (await plugin.CancelPaymentAsync("o-9", default)).Outcome);
        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.NotLive, null), await plugin.CancelPaymentAsync("o-9", default));
        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.NotLive, null), await plugin.CancelPaymentAsync("o-9", default));
        Assert.Equal(6, _gateway.Sent.Count);
        // A blank order id is refused without a request, since no answer is queued for it.
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.CancelPaymentAsync(" ", default));
    }

    [Fact]
    public async Task Charge_retried_with_the_same_key_answers_the_first_charge()
    {
        // The status read finds an existing order for this charge, so nothing new is registered.
        _gateway.Json("""{"errorCode":0,"orderStatus":0}""");

        var result = await _gateway.Plugin().ChargeAsync(Charge, default);

        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.InProgress), result);
        Assert.Equal(["getOrderStatusExtended.do"], _gateway.Endpoints);
    }

    [Fact]
    public async Task Charge_with_a_card_not_the_payers_registers_nothing()
    {
        // b-3 is not among the bindings, so the flow stops after getBindings.do and registers
        // nothing.
        _gateway.Json(Unknown).Json(Bindings);

        await Assert.ThrowsAsync<ArgumentException>(() => _gateway.Plugin().ChargeAsync(Charge with { MethodRef = "b-3" }, default));

        Assert.Equal(["getOrderStatusExtended.do", "getBindings.do"], _gateway.Endpoints);
    }

    [Fact]
    public async Task Charge_that_needs_the_payer_hands_back_the_payment_page()
    {
        // The fourth answer carries an acsUrl, but the result hands back the registered payment
        // page instead of that address.
        _gateway.Json(Unknown).Json(Bindings).Json(Registered).Json("""{"errorCode":0,"acsUrl":"https://acs.test/challenge"}""");

        var result = await _gateway.Plugin().ChargeAsync(Charge, default);

        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.RequiresPayerAction, ActionUrl: "https://gw.test/page/o-9"), result);
    }

    [Fact]
    public async Task Charge_refused_by_the_gateway_or_without_a_return_address_fails()
    {
        // The payment step answers errorCode 2, which gives a Failed result instead of an
        // exception.
        _gateway.Json(Unknown).Json(Bindings).Json(Registered).Json("""{"errorCode":2,"errorMessage":"declined"}""");
        var plugin = _gateway.Plugin();

        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.Failed), await plugin.ChargeAsync(Charge, default));
        // With no return address the charge fails without any request, so Sent stays at the four
        // from the first call.
        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.Failed), await plugin.ChargeAsync(Charge with { ReturnUrl = null }, default));

        Assert.Equal(4, _gateway.Sent.Count);
    }

    /// <summary>
    /// Each row pairs a reply with its expected kind and inner fault. Faults are null where no
    /// PluginHttpException is expected. A 302 is a plain Transport failure. A response whose
    /// request moved to another host is a DisallowedRedirect. A 401 counts as Unauthorized even
    /// when the body is valid. HTML, a JSON array and a 502 are Transport failures. A 400 whose
    /// body carries errorCode 1 is Gateway. A body of 1,048,577 bytes, one over 1 MiB, is too
    /// large.
    /// </summary>
    public static TheoryData<Func<HttpRequestMessage, HttpResponseMessage>, ArcaFailureKind, PluginHttpFault?> Faults => new()
    {
        { _ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://evil.test/") } }, ArcaFailureKind.Transport, null },
        { _ => new HttpResponseMessage { RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://evil.test/payment/rest/register.do"), Content = new StringContent(Ok) }, ArcaFailureKind.Transport, PluginHttpFault.DisallowedRedirect },
        { _ => new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent(Ok) }, ArcaFailureKind.Unauthorized, null },
        { _ => new HttpResponseMessage { Content = new StringContent("<html>maintenance</html>") }, ArcaFailureKind.Transport, null },
        { _ => new HttpResponseMessage { Content = new StringContent("[]") }, ArcaFailureKind.Transport, null },
        { _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("{}") }, ArcaFailureKind.Transport, null },
        { _ => new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("""{"errorCode":1}""") }, ArcaFailureKind.Gateway, null },
        { _ => new HttpResponseMessage { Content = new ByteArrayContent(new byte[1_048_577]) }, ArcaFailureKind.Transport, PluginHttpFault.ResponseTooLarge },
        { _ => throw new HttpRequestException("refused"), ArcaFailureKind.Transport, PluginHttpFault.Transport },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public async Task Transport_faults_become_the_plugins_own_failures(Func<HttpRequestMessage, HttpResponseMessage> answer, ArcaFailureKind kind, PluginHttpFault? fault)
    {
        _gateway.Answer(answer);

        var failed = await Assert.ThrowsAsync<ArcaApiException>(() => _gateway.Plugin().CreatePaymentAsync(Payment, default));

        Assert.Equal((kind, fault), (failed.Kind, (failed.InnerException as PluginHttpException)?.Fault));
    }

    [Fact]
    public async Task A_gateway_that_does_not_answer_in_30_seconds_times_out()
    {
        // The fake clock drives the timeout, so the test never waits for real time to pass.
        var time = new FakeTimeProvider();
        _gateway.Answer(async (_, ct) =>
        {
            // The handler only ends when the plugin cancels its token.
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        });

        var pending = _gateway.Plugin(time).GetStatusAsync("o-9", default);
        // At 29 seconds the call is still pending, and the extra second reaches 30 and triggers
        // the Timeout fault.
        time.Advance(TimeSpan.FromSeconds(29));
        Assert.False(pending.IsCompleted);
        time.Advance(TimeSpan.FromSeconds(1));

        var failed = await Assert.ThrowsAsync<ArcaApiException>(() => pending);
        Assert.Equal(PluginHttpFault.Timeout, Assert.IsType<PluginHttpException>(failed.InnerException).Fault);
    }

    [Theory]
    [InlineData("  %Order+\n 7\t", "Order 7")]
    [InlineData("%+\r\n", null)]
    public async Task Descriptions_lose_what_the_gateway_refuses(string description, string? sent)
    {
        _gateway.Json(Registered);

        await _gateway.Plugin().CreatePaymentAsync(Payment with { Description = description }, default);

        Assert.Equal(sent, Assert.Single(_gateway.Sent).Fields.GetValueOrDefault("description"));
    }

    [Fact]
    public async Task Long_descriptions_are_cut_to_99_characters_without_splitting_a_pair()
    {
        _gateway.Json(Registered).Json(Registered);
        var plugin = _gateway.Plugin();

        await plugin.CreatePaymentAsync(Payment with { Description = new string('a', 120) }, default);
        // The emoji takes positions 98 and 99 as a surrogate pair. Cutting at 99 would split it,
        // so the whole pair is dropped and 98 characters remain.
        await plugin.CreatePaymentAsync(Payment with { Description = new string('a', 98) + "🙂" + new string('b', 20) }, default);

        Assert.Equal(new string('a', 99), _gateway.Sent[0].Fields["description"]);
        Assert.Equal(new string('a', 98), _gateway.Sent[1].Fields["description"]);
    }
}
