namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// The acquiring bank the merchant contracted with. Each has its own gateway and credentials.
public enum ArcaBank
{
    /// Arca (<c>https://ipay.arca.am</c>).
    Arca = 1,

    /// Another acquiring bank, at the addresses the merchant configures.
    Custom = 2
}
