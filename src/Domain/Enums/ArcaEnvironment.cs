namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// Which Arca environment the plugin talks to.
public enum ArcaEnvironment
{
    /// The test environment: a test card, no real money. Always over HTTPS.
    Test = 1,

    /// The live environment.
    Live = 2
}
