namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Configuration;

/// The names the host gives this plugin's configuration values. A host supplies no fixed set of
/// names, so these are plugin-owned; they match what the plugin's configuration form writes.
internal static class ArcaConfigKeys
{
    /// Which acquiring bank: an <see cref="Domain.Enums.ArcaBank"/> code. Absent reads as the first.
    public const string Bank = "bank";

    /// Whether to talk to the test environment or the live one: <c>true</c>/<c>false</c>. Absent
    /// reads as the test environment, so a merchant cannot reach live money without choosing to.
    public const string TestMode = "testMode";

    /// The base URL of the test environment for the selected bank.
    public const string TestBaseUrl = "testBaseUrl";

    /// The base URL of the live environment for the selected bank.
    public const string LiveBaseUrl = "liveBaseUrl";

    /// The merchant user name at the selected bank.
    public const string Username = "username";

    /// The merchant password at the selected bank. A secret.
    public const string Password = "password";

    /// The payment currency: an <see cref="Domain.Enums.ArcaCurrency"/> code.
    public const string Currency = "currency";

    /// The gateway pages' language: an <see cref="Domain.Enums.ArcaLanguage"/> code.
    public const string Language = "language";
}
