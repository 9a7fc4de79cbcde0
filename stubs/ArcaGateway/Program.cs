// Stand-in for the bank's merchant gateway (the REST calls under /payment/rest/ and the card page), which can't
// be had here. Orders and saved cards live in memory; every answer is computed from the requests.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection("Gateway");
var address = IPAddress.Parse(settings["Address"] ?? "127.0.0.1");
if (!IPAddress.IsLoopback(address))
{
    throw new InvalidOperationException("The gateway stand-in listens on a loopback address only.");
}

var hostName = settings["HostName"] ?? "arca.test";
var certificate = MakeCertificate(hostName);
var certificateFile = Path.GetFullPath(settings["CertificateFile"] ?? "arca-gateway.pem");
File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(
    address, settings.GetValue("Port", 8445), listen => listen.UseHttps(certificate)));

var app = builder.Build();
var store = new Store(settings["UserName"] ?? "", settings["Password"] ?? "");
app.Logger.LogInformation("Gateway for https://{Host} on {Address}, certificate in {File}", hostName, address, certificateFile);

app.MapPost("/payment/rest/{call}", async (string call, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var fields = form.ToDictionary(field => field.Key, field => field.Value.ToString());
    if (!store.Accepts(fields.GetValueOrDefault("userName"), fields.GetValueOrDefault("password")))
    {
        return Results.Unauthorized();
    }

    lock (store)
    {
        return Results.Json(call switch
        {
            "register.do" => store.Register(fields, $"https://{request.Host}"),
            "getOrderStatusExtended.do" => store.Status(fields),
            "refund.do" => store.Refund(fields),
            "reverse.do" => store.Reverse(fields),
            "getBindings.do" => store.Bindings(fields),
            "unBindCard.do" => store.Unbind(fields),
            "paymentOrderBinding.do" => store.PayWithBinding(fields),
            _ => Store.Error(5, "Unknown call."),
        });
    }
});

app.MapGet("/payment/page/{orderId}", (string orderId) =>
{
    lock (store)
    {
        return store.Find(orderId) is { Status: 0 } order
            ? Results.Content(
                $"""
                <!doctype html><title>Pay order {order.Number}</title>
                <form method="post"><p>Amount {order.Amount} ({order.Currency})</p>
                <label>Card number <input name="pan"></label>
                <label>Expiry (yyyyMM) <input name="expiry"></label>
                <button>Pay</button></form>
                """,
                "text/html")
            : Results.NotFound("No unpaid order " + orderId);
    }
});

app.MapPost("/payment/page/{orderId}", async (string orderId, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    lock (store)
    {
        if (store.Find(orderId) is not { Status: 0 } order)
        {
            return Results.NotFound("No unpaid order " + orderId);
        }

        var pan = form["pan"].ToString().Replace(" ", "");
        var expiry = form["expiry"].ToString();
        if (pan.Length is < 13 or > 19 || !pan.All(char.IsAsciiDigit)
            || !DateTime.TryParseExact(expiry, "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return Results.BadRequest("A card number of 13 to 19 digits and an expiry as yyyyMM are needed.");
        }

        var card = new Card(Guid.NewGuid().ToString(), order.ClientId, pan[..6] + new string('*', pan.Length - 10) + pan[^4..], expiry);
        store.Pay(order, card);
        return Results.Redirect(order.ReturnUrl + (order.ReturnUrl.Contains('?') ? '&' : '?') + "orderId=" + order.Id);
    }
});

app.Run();

static X509Certificate2 MakeCertificate(string hostName)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=" + hostName, key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(hostName);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}

/// <summary>A card saved for a client (a binding), or the card an order was paid with.</summary>
sealed record Card(string BindingId, string? ClientId, string MaskedPan, string Expiry);

/// <summary>An order as the gateway keeps it.</summary>
sealed class Order
{
    public required string Id { get; init; }
    public required string Number { get; init; }
    public required long Amount { get; init; }
    public required string Currency { get; init; }
    public required string ReturnUrl { get; init; }
    public string? ClientId { get; init; }
    public string? Description { get; init; }
    public int Status { get; set; }
    public int? ActionCode { get; set; }
    public long Deposited { get; set; }
    public long Refunded { get; set; }
    public string? AuthRefNum { get; set; }
    public Card? Card { get; set; }
}

/// <summary>The orders and saved cards, and the rules of each call on them.</summary>
sealed class Store(string userName, string password)
{
    private readonly Dictionary<string, Order> _orders = [];
    private readonly Dictionary<string, Card> _bindings = [];
    private int _authRefs;

    public bool Accepts(string? user, string? secret) => user == userName && secret == password;

    public static object Error(int code, string message) => new { errorCode = code, errorMessage = message };

    public Order? Find(string? orderId) => orderId is not null ? _orders.GetValueOrDefault(orderId) : null;

    public object Register(Dictionary<string, string> fields, string origin)
    {
        var number = fields.GetValueOrDefault("orderNumber");
        if (string.IsNullOrEmpty(number) || !long.TryParse(fields.GetValueOrDefault("amount"), out var amount) || amount <= 0
            || string.IsNullOrEmpty(fields.GetValueOrDefault("returnUrl")))
        {
            return Error(4, "orderNumber, a positive amount and returnUrl are needed.");
        }

        if (_orders.Values.Any(order => order.Number == number))
        {
            return Error(1, "The order number is already used.");
        }

        var created = new Order
        {
            Id = Guid.NewGuid().ToString(),
            Number = number,
            Amount = amount,
            Currency = fields.GetValueOrDefault("currency") ?? "051",
            ReturnUrl = fields["returnUrl"],
            ClientId = fields.GetValueOrDefault("clientId"),
            Description = fields.GetValueOrDefault("description"),
        };
        _orders[created.Id] = created;
        return new { errorCode = 0, orderId = created.Id, formUrl = $"{origin}/payment/page/{created.Id}" };
    }

    public object Status(Dictionary<string, string> fields)
    {
        var order = fields.TryGetValue("orderId", out var id)
            ? Find(id)
            : _orders.Values.FirstOrDefault(candidate => candidate.Number == fields.GetValueOrDefault("orderNumber"));
        return order is null
            ? Error(6, "The order is unknown.")
            : new
            {
                errorCode = 0,
                orderNumber = order.Number,
                attributes = new[] { new { name = "mdOrder", value = order.Id } },
                orderStatus = order.Status,
                actionCode = order.ActionCode,
                amount = order.Amount,
                currency = order.Currency,
                orderDescription = order.Description,
                authRefNum = order.AuthRefNum,
                paymentAmountInfo = new { depositedAmount = order.Deposited, refundedAmount = order.Refunded },
                cardAuthInfo = new { maskedPan = order.Card?.MaskedPan, expiration = order.Card?.Expiry },
                bindingInfo = new { bindingId = order.Card is { } card && _bindings.ContainsKey(card.BindingId) ? card.BindingId : null, clientId = order.ClientId },
            };
    }

    public object Refund(Dictionary<string, string> fields)
    {
        if (Find(fields.GetValueOrDefault("orderId")) is not { Status: 2 or 4 } order)
        {
            return Error(7, "Only a paid order is refunded.");
        }

        if (!long.TryParse(fields.GetValueOrDefault("amount"), out var amount) || amount <= 0 || amount > order.Deposited - order.Refunded)
        {
            return Error(7, "The amount is more than is left to refund.");
        }

        order.Refunded += amount;
        order.Status = 4;
        return new { errorCode = 0 };
    }

    public object Reverse(Dictionary<string, string> fields)
    {
        if (Find(fields.GetValueOrDefault("orderId")) is not { Status: 0 or 1 or 5 } order)
        {
            return Error(7, "Only an unpaid order is reversed.");
        }

        order.Status = 3;
        return new { errorCode = 0 };
    }

    public object Bindings(Dictionary<string, string> fields)
    {
        var clientId = fields.GetValueOrDefault("clientId");
        return new
        {
            errorCode = 0,
            bindings = _bindings.Values.Where(card => card.ClientId == clientId)
                .Select(card => new { bindingId = card.BindingId, maskedPan = card.MaskedPan, expiryDate = card.Expiry }).ToList(),
        };
    }

    public object Unbind(Dictionary<string, string> fields) =>
        _bindings.Remove(fields.GetValueOrDefault("bindingId") ?? "") ? new { errorCode = 0 } : Error(2, "The card is unknown.");

    public object PayWithBinding(Dictionary<string, string> fields)
    {
        if (Find(fields.GetValueOrDefault("mdOrder")) is not { Status: 0 } order)
        {
            return Error(6, "No unpaid order.");
        }

        if (!_bindings.TryGetValue(fields.GetValueOrDefault("bindingId") ?? "", out var card) || card.ClientId is null || card.ClientId != order.ClientId)
        {
            return Error(2, "The card is not one of the order's client.");
        }

        Pay(order, card);
        return order.Status == 2 ? new { errorCode = 0 } : Error(2, "The payment was declined.");
    }

    /// <summary>Pays the order with the card, or declines it when the card has expired; saves the card for a client.</summary>
    public void Pay(Order order, Card card)
    {
        order.Card = card;
        if (string.CompareOrdinal(card.Expiry, DateTime.UtcNow.ToString("yyyyMM", CultureInfo.InvariantCulture)) < 0)
        {
            order.Status = 6;
            order.ActionCode = 101;
            return;
        }

        order.Status = 2;
        order.ActionCode = 0;
        order.Deposited = order.Amount;
        order.AuthRefNum = (++_authRefs).ToString("D6", CultureInfo.InvariantCulture);
        if (card.ClientId is not null)
        {
            _bindings[card.BindingId] = card;
        }
    }
}
