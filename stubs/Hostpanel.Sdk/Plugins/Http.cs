// Stand-in for the host panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the Arca plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// The host's guarded HTTP for plugins: each call is bounded in time on the clock the host hands in,
/// each answer in size, and every failure is a <see cref="PluginHttpException"/> naming its fault.
/// </summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    /// <summary>Sends the request and returns once the answer's headers are read.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The caller did not cancel, so the deadline (or the client's own timeout) ran out.
            throw new PluginHttpException(PluginHttpFault.Timeout, "The request timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "The request failed.", ex);
        }
    }

    /// <summary>Reads the answer's body, refusing one larger than <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.ResponseTooLarge, "The answer is larger than the limit.");
        }

        using var deadline = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge, "The answer is larger than the limit.");
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "Reading the answer timed out.", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "Reading the answer failed.", ex);
        }
    }

    /// <summary>Refuses an answer that came, after redirects, from another scheme, host or port than was asked.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requested)
    {
        var final = response.RequestMessage?.RequestUri ?? requested;
        if (final.Scheme != requested.Scheme
            || !string.Equals(final.Host, requested.Host, StringComparison.OrdinalIgnoreCase)
            || final.Port != requested.Port)
        {
            throw new PluginHttpException(PluginHttpFault.DisallowedRedirect, $"The answer came from {final.GetLeftPart(UriPartial.Authority)}, not the address asked.");
        }
    }
}

/// <summary>A plugin's HTTP call that failed, and how.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public PluginHttpFault Fault { get; } = fault;
}
