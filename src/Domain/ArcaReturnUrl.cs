/*
 * Accepts a return URL only if it is absolute, uses HTTPS and has no user-info part.
 */
namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

internal static class ArcaReturnUrl
{
    public static bool IsAllowed(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               uri.UserInfo.Length == 0;
    }
}
