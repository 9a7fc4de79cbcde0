using System.Net;
using System.Text;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Arca.Application;

namespace Renrelia.Hostpanel.Plugins.Arca.Tests;

/// <summary>
/// Stands where the bank's gateway would: answers the plugin's calls in the order a test scripts them and keeps
/// what the plugin sent, so a test sees each endpoint and form field.
/// </summary>
internal sealed class FakeGateway : HttpMessageHandler, IHttpClientFactory
{
    private readonly Queue<Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>> _answers = new();

    public List<(Uri Address, string Endpoint, Dictionary<string, string> Fields)> Sent { get; } = [];

    public IEnumerable<string> Endpoints => Sent.Select(call => call.Endpoint);

    public FakeGateway Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        Answer(_ => new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

    public FakeGateway Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        Answer((request, _) => Task.FromResult(answer(request)));

    public FakeGateway Answer(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    {
        _answers.Enqueue(answer);
        return this;
    }

    /// <summary>The plugin as the host creates it: its settings under "arca", a logger and the "arca" client.</summary>
    public ArcaPaymentGateway Plugin(params (string Key, string? Value)[] settings) =>
        new(Settings(settings), NullLogger<ArcaPaymentGateway>.Instance, this);

    public ArcaPaymentGateway Plugin(TimeProvider time) =>
        new(Settings([]), NullLogger<ArcaPaymentGateway>.Instance, new HttpClient(this), time);

    HttpClient IHttpClientFactory.CreateClient(string name) =>
        name == "arca" ? new HttpClient(this, disposeHandler: false) : throw new ArgumentException("Only the arca client is handed out.");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var form = HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(ct));
        Sent.Add((request.RequestUri!, request.RequestUri!.Segments[^1], form.AllKeys.ToDictionary(key => key!, key => form[key]!)));
        var response = await _answers.Dequeue()(request, ct);
        response.RequestMessage ??= request;
        return response;
    }

    private static IConfiguration Settings((string Key, string? Value)[] overrides)
    {
        var settings = new Dictionary<string, string?>
        {
            ["bank"] = "custom",
            ["testBaseUrl"] = "https://gw.test",
            ["username"] = "merchant",
            ["password"] = "secret",
        };
        foreach (var (key, value) in overrides)
        {
            settings[key] = value;
        }

        return new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => KeyValuePair.Create("arca:" + setting.Key, setting.Value)))
            .Build();
    }
}
