using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Arca.Domain;

namespace Renrelia.Hostpanel.Plugins.Arca.Tests;

/// <summary>One test a job of the plugin, each through the plugin as the host creates and calls it.</summary>
public sealed class JobTests
{
    internal const string Paid = """
        {"errorCode":0,"orderStatus":2,"amount":5000,"currency":"051","authRefNum":"A1",
         "paymentAmountInfo":{"depositedAmount":5000,"refundedAmount":0},
         "cardAuthInfo":{"maskedPan":"411111******1234","expiration":"202712"},"bindingInfo":{"bindingId":"b-1"}}
        """;
    internal const string Unknown = """{"errorCode":6}""";
    internal const string Bindings = """
        {"errorCode":0,"bindings":[{"bindingId":"b-1","maskedPan":"411111******1234","expiryDate":"202712"},
         {"bindingId":"b-2","maskedPan":"555544******9876","expiryDate":"203001"}]}
        """;
    internal const string Registered = """{"errorCode":0,"orderId":"o-9","formUrl":"https://gw.test/page/o-9"}""";
    internal const string Ok = """{"errorCode":0}""";

    private readonly FakeGateway _gateway = new();

    [Fact]
    public async Task Pay_registers_the_order_and_hands_back_the_payment_page()
    {
        _gateway.Json(Registered);

        var session = await _gateway.Plugin().CreatePaymentAsync(
            new PaymentInstruction("1001", 15000, "Hosting plan", "https://shop.test/back", "ru", true, " c-7 "), default);

        Assert.Equal(new PaymentSession("o-9", "https://gw.test/page/o-9"), session);
        var (address, endpoint, fields) = Assert.Single(_gateway.Sent);
        Assert.Equal("https://gw.test/payment/rest/register.do", address.ToString());
        Assert.Equal(
            new Dictionary<string, string>
            {
                ["userName"] = "merchant", ["password"] = "secret", ["orderNumber"] = "1001", ["amount"] = "15000",
                ["currency"] = "051", ["returnUrl"] = "https://shop.test/back", ["language"] = "ru",
                ["clientId"] = "c-7", ["description"] = "Hosting plan",
            },
            fields);
    }

    [Fact]
    public async Task Status_reads_a_paid_order_with_its_proof_and_saved_card()
    {
        _gateway.Json(Paid);

        var status = await _gateway.Plugin().GetStatusAsync("o-9", default);

        Assert.Equal(
            new GatewayPaymentStatus(GatewayPaymentState.Paid, "A1", "orderStatus:2", 5000, "051", new SavedMethod("b-1", null, "1234", 12, 2027, false)),
            status);
        Assert.Equal("o-9", Assert.Single(_gateway.Sent).Fields["orderId"]);
    }

    [Fact]
    public async Task Refund_sends_the_amount_for_the_order()
    {
        _gateway.Json(Ok);

        Assert.Equal("o-9", await _gateway.Plugin().RefundAsync("o-9", 1200, default));

        var (_, endpoint, fields) = Assert.Single(_gateway.Sent);
        Assert.Equal(("refund.do", "o-9", "1200"), (endpoint, fields["orderId"], fields["amount"]));
    }

    [Fact]
    public async Task Refund_once_sends_only_the_requested_amount_when_the_gateway_has_not_refunded_it()
    {
        _gateway.Json("""{"errorCode":0,"orderStatus":4,"amount":5000,"paymentAmountInfo":{"refundedAmount":300}}""").Json(Ok);

        await _gateway.Plugin().RefundAsync(new RefundInstruction("r-2", "o-9", 200, 300), default);

        Assert.Equal(["getOrderStatusExtended.do", "refund.do"], _gateway.Endpoints);
        Assert.Equal("200", _gateway.Sent[1].Fields["amount"]);
    }

    [Fact]
    public async Task Cancel_reverses_an_unpaid_order()
    {
        _gateway.Json("""{"errorCode":0,"orderStatus":0}""").Json(Ok);

        var result = await _gateway.Plugin().CancelPaymentAsync("o-9", default);

        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.Cancelled, "o-9"), result);
        Assert.Equal(["getOrderStatusExtended.do", "reverse.do"], _gateway.Endpoints);
    }

    [Fact]
    public async Task Customer_is_named_by_the_client_reference()
    {
        var result = await _gateway.Plugin().EnsureCustomerAsync(new CredentialCustomerContext(" c-7 "), default);

        Assert.Equal("c-7", result.CustomerRef);
    }

    [Fact]
    public async Task Saving_a_card_outside_a_payment_is_refused()
    {
        var plugin = _gateway.Plugin();

        await Assert.ThrowsAsync<NotSupportedException>(() => plugin.BeginSaveMethodAsync(new SaveMethodContext("c-7"), default));
        Assert.Equal(new SavedMethodResult(false, null), await plugin.CompleteSaveMethodAsync("s-1", default));
        Assert.Empty(_gateway.Sent);
    }

    [Fact]
    public async Task Charge_pays_the_saved_card_under_an_order_numbered_by_the_key()
    {
        _gateway.Json(Unknown).Json(Bindings).Json(Registered).Json(Ok).Json(Paid);

        var result = await _gateway.Plugin().ChargeAsync(
            new StoredChargeInstruction("c-7", "b-1", 5000, "AMD", "key-1", "INV-1", "https://shop.test/back"), default);

        Assert.Equal(new StoredChargeResult(StoredChargeOutcome.Paid, "A1", 5000, "051"), result);
        Assert.Equal(
            ["getOrderStatusExtended.do", "getBindings.do", "register.do", "paymentOrderBinding.do", "getOrderStatusExtended.do"],
            _gateway.Endpoints);
        var register = _gateway.Sent[2].Fields;
        Assert.Equal(_gateway.Sent[0].Fields["orderNumber"], register["orderNumber"]);
        Assert.Equal(("5000", "c-7", "INV-1"), (register["amount"], register["clientId"], register["description"]));
        Assert.Equal(("o-9", "b-1"), (_gateway.Sent[3].Fields["mdOrder"], _gateway.Sent[3].Fields["bindingId"]));
    }

    [Fact]
    public async Task Find_reads_the_charge_by_the_order_number_of_its_key()
    {
        _gateway.Json(Paid);

        var lookup = await _gateway.Plugin().FindChargeAsync("c-7", "key-1", default);

        Assert.Equal(new StoredChargeLookup(true, StoredChargeOutcome.Paid, "A1", 5000, "051"), lookup);
        Assert.Equal(ArcaOrderNumbers.FromIdempotencyKey("key-1"), Assert.Single(_gateway.Sent).Fields["orderNumber"]);
    }

    [Fact]
    public async Task Methods_lists_the_payers_cards_with_the_first_as_default()
    {
        _gateway.Json(Bindings);

        var methods = await _gateway.Plugin().ListMethodsAsync("c-7", default);

        Assert.Equal(
            [new SavedMethod("b-1", null, "1234", 12, 2027, true), new SavedMethod("b-2", null, "9876", 1, 2030, false)],
            methods);
        Assert.Equal("c-7", Assert.Single(_gateway.Sent).Fields["clientId"]);
    }

    [Fact]
    public async Task Default_card_must_be_one_of_the_payers()
    {
        _gateway.Json(Bindings).Json(Bindings);
        var plugin = _gateway.Plugin();

        await plugin.SetDefaultMethodAsync("c-7", "b-2", default);
        await Assert.ThrowsAsync<ArgumentException>(() => plugin.SetDefaultMethodAsync("c-7", "B-2", default));

        Assert.Equal(["getBindings.do", "getBindings.do"], _gateway.Endpoints);
    }

    [Fact]
    public async Task Remove_unbinds_the_payers_card()
    {
        _gateway.Json(Bindings).Json(Ok);

        await _gateway.Plugin().RemoveMethodAsync("c-7", "b-1", default);

        Assert.Equal(["getBindings.do", "unBindCard.do"], _gateway.Endpoints);
        Assert.Equal("b-1", _gateway.Sent[1].Fields["bindingId"]);
    }

    [Fact]
    public void Currency_code_is_the_settings_numeric_code()
    {
        Assert.Equal("840", _gateway.Plugin(("currency", "usd")).CurrencyCode);
    }
}
