namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Derives the order number sent to the gateway from the host's idempotency key.
/// </summary>
/// <remarks>
/// ARCA's order number is an alphanumeric identifier of at most 32 characters that must not start with a digit and
/// may contain only ASCII letters and digits. The host's idempotency key is not bound by those rules, so it is
/// hashed into an identifier that is.
/// </remarks>
internal static class ArcaOrderNumbers
{
    private const string Prefix = "k";
    private const int HexDigits = 24;

    /// <summary>
    /// Derives a 25-character order number from <paramref name="idempotencyKey"/>.
    /// </summary>
    /// <param name="idempotencyKey">The host's idempotency key.</param>
    /// <returns>An identifier of the form <c>k</c> followed by 24 lower-case hexadecimal characters.</returns>
    /// <exception cref="ArgumentException">When <paramref name="idempotencyKey"/> is null or white space.</exception>
    public static string FromIdempotencyKey(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(idempotencyKey)));

        return Prefix + hash[..HexDigits].ToLowerInvariant();
    }
}
