namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// ISO 4217 currency codes Arca accepts. The value is the code the API field takes.
public enum ArcaCurrency
{
    /// Armenian dram.
    Amd = 51,

    /// Russian ruble.
    Rub = 643,

    /// US dollar.
    Usd = 840,

    /// Euro.
    Eur = 978
}
