namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// Arca response error codes. The value is the code the API field carries.
public enum ArcaErrorCode
{
    /// No error. The call succeeded.
    Success = 0,

    /// The order is not registered at this merchant.
    UnregisteredOrderId = 6
}
