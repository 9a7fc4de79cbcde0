namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

/// <summary>
/// Checks a host payment reference against the alphabet ARCA accepts as a client identifier.
/// </summary>
/// <remarks>
/// ARCA's client identifier is limited to sixty-four ASCII alphanumeric characters with hyphens and underscores
/// allowed.
/// </remarks>
internal static class ArcaClientIds
{
    /// <summary>ARCA's limit on the client identifier.</summary>
    public const int MaxLength = 64;

    /// <summary>
    /// A client identifier for <paramref name="clientReference"/>.
    /// </summary>
    /// <remarks>
    /// A reference that already fits is used as it stands, so a gateway conversation can be traced from ARCA's side
    /// to the order that caused it. A reference that does not fit is rejected rather than cut down, so two
    /// references that differ only past the sixty-fourth character never collapse into one identifier.
    /// </remarks>
    /// <param name="clientReference">The reference a client order carries.</param>
    /// <returns>A client identifier of at most <see cref="MaxLength"/> characters.</returns>
    /// <exception cref="ArgumentException">
    /// When <paramref name="clientReference"/> is null or white space, too long, or holds a character ARCA does not
    /// accept.
    /// </exception>
    public static string FromClientReference(string clientReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientReference);

        var trimmed = clientReference.Trim();

        if (trimmed.Length > MaxLength || !trimmed.All(IsAllowed))
        {
            throw new ArgumentException(
                $"The client reference must be at most {MaxLength} ASCII letters, digits, hyphens or underscores.",
                nameof(clientReference));
        }

        return trimmed;
    }

    private static bool IsAllowed(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_';
}
