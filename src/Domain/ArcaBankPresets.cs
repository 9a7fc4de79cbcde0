using System;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

/// <summary>
/// The service addresses the preset bank answers from, kept in one place so that neither
/// administration nor the API client owns a copy of them.
/// </summary>
/// <remarks>
/// ArCa publishes one address for trial and one for collecting real payments; they are resolved
/// from the bank and environment choice.
/// </remarks>
internal static class ArcaBankPresets
{
    /// <summary>The ArCa service address used for test payments.</summary>
    public const string ArcaTestUrl = "https://ipaytest.arca.am:8445";

    /// <summary>The ArCa service address used for live payments.</summary>
    public const string ArcaLiveUrl = "https://ipay.arca.am";

    /// <summary>
    /// The service address a preset bank answers from in an environment, or <see langword="null"/>
    /// for <see cref="ArcaBank.Custom"/>, which has no published service address.
    /// </summary>
    public static string? DefaultBaseUrl(ArcaBank bank, ArcaEnvironment environment) => (bank, environment) switch
    {
        (ArcaBank.Arca, ArcaEnvironment.Test) => ArcaTestUrl,
        (ArcaBank.Arca, ArcaEnvironment.Live) => ArcaLiveUrl,
        (ArcaBank.Custom, ArcaEnvironment.Test or ArcaEnvironment.Live) => null,
        _ => throw new ArgumentOutOfRangeException(
            nameof(bank),
            bank,
            "The bank and environment pair is not defined."),
    };
}
