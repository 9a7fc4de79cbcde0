namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Validates the operator-supplied ARCA gateway base URL.
/// </summary>
/// <remarks>
/// The base URL is persisted and reused for every order. Without validation, an operator-supplied value can silently
/// redirect the buyer and/or carry the gateway credentials to a foreign host.
/// </remarks>
internal static class ArcaGatewayUrl
{
    private const string LocalhostLabel = "localhost";

    /// <summary>
    /// Parses <paramref name="text"/> as a usable ARCA gateway origin.
    /// </summary>
    /// <param name="text">The configured URL; leading and trailing white space is ignored.</param>
    /// <param name="origin">
    /// The validated origin with a trailing <c>/</c>; otherwise <see langword="null"/>.
    /// </param>
    /// <returns><see langword="true"/> when <paramref name="text"/> is a valid public ARCA gateway origin.</returns>
    public static bool TryParse(string? text, [NotNullWhen(true)] out Uri? origin)
    {
        origin = null;

        return Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && uri.UserInfo.Length == 0
               && IsPublicDnsName(uri)
               && uri.AbsolutePath == "/"
               && uri.Query.Length == 0
               && uri.Fragment.Length == 0
               && (origin = uri) is not null;
    }

    private static bool IsPublicDnsName(Uri address)
    {
        if (address.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        var labels = address.Host.Split('.');

        return labels.Length >= 2
               && labels.All(static label => label.Length > 0)
               && !string.Equals(labels[^1], LocalhostLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="formUrl"/> is an HTTPS address on the same host and port as <paramref name="gateway"/>.
    /// </summary>
    /// <remarks>
    /// The card-entry page must be reached on the configured gateway. Anything else is somebody else's page, and
    /// opening it in the shopper's session would hand the card number to that host.
    /// </remarks>
    /// <param name="gateway">The configured gateway origin.</param>
    /// <param name="formUrl">The address ARCA returned.</param>
    /// <returns><see langword="true"/> when the address is safe to load in the shopper's session.</returns>
    public static bool IsOnGateway(Uri gateway, string? formUrl)
    {
        return Uri.TryCreate(formUrl, UriKind.Absolute, out var target)
               && target.Scheme == Uri.UriSchemeHttps
               && target.UserInfo.Length == 0
               && string.Equals(target.Host, gateway.Host, StringComparison.OrdinalIgnoreCase)
               && target.Port == gateway.Port;
    }
}
