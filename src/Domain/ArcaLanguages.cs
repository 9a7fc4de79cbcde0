namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// <summary>
/// Maps <see cref="ArcaLanguage"/> to the ISO 639-1 code ARCA expects.
/// </summary>
internal static class ArcaLanguages
{
    /// <summary>The language a client's order is completed in.</summary>
    public const ArcaLanguage Default = ArcaLanguage.Armenian;

    private const string ArmenianCode = "hy";
    private const string ArmenianLegacyCode = "am";
    private const string RussianCode = "ru";
    private const string EnglishCode = "en";

    /// <summary>The wire code for a language.</summary>
    /// <param name="language">The language.</param>
    /// <returns>
    /// The two-letter code; Armenian is sent as <c>hy</c>.
    /// </returns>
    public static string ToWire(ArcaLanguage language)
    {
        return language switch
        {
            ArcaLanguage.Armenian => ArmenianCode,
            ArcaLanguage.Russian => RussianCode,
            ArcaLanguage.English => EnglishCode,
            _ => throw new ArgumentOutOfRangeException(nameof(language), language, "The language is not defined.")
        };
    }

    /// <summary>Reads a language from its wire code, accepting the legacy Armenian code.</summary>
    /// <param name="text">The value ARCA reported.</param>
    /// <param name="language">The language, when the code is recognised; otherwise the enum's default value.</param>
    /// <returns><see langword="true"/> when the code is recognised.</returns>
    public static bool TryParse(string? text, out ArcaLanguage language)
    {
        language = default;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        switch (text.Trim().ToLowerInvariant())
        {
            case ArmenianCode or ArmenianLegacyCode:
                language = ArcaLanguage.Armenian;

                return true;

            case RussianCode:
                language = ArcaLanguage.Russian;

                return true;

            case EnglishCode:
                language = ArcaLanguage.English;

                return true;

            default:
                return false;
        }
    }
}
