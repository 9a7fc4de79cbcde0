namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// The gateway pages' display language.
public enum ArcaLanguage
{
    /// Armenian.
    Armenian = 1,

    /// Russian.
    Russian = 2,

    /// English.
    English = 3
}
