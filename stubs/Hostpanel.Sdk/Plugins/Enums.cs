// Stand-in for the host panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the Arca plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Where a payment stands, in the host's own terms.</summary>
public enum GatewayPaymentState
{
    Pending,
    Paid,
    Failed,
}

/// <summary>Why a payment was declined, in the host's own terms.</summary>
public enum PaymentFailureReason
{
    InsufficientFunds,
    ExpiredCard,
    IncorrectCardDetails,
    AuthenticationFailed,
    NotPermitted,
    CardDeclined,
    RestrictedCard,
    LostOrStolenCard,
    RetryLater,
    Other,
}

/// <summary>What cancelling an unpaid payment came to.</summary>
public enum PaymentCancelOutcome
{
    Cancelled,
    AlreadyCancelled,
    NotLive,
}

/// <summary>What charging a saved card came to.</summary>
public enum StoredChargeOutcome
{
    Paid,
    Failed,
    InProgress,
    RequiresPayerAction,
}

/// <summary>How a plugin's HTTP call failed.</summary>
public enum PluginHttpFault
{
    Transport,
    Timeout,
    ResponseTooLarge,
    DisallowedRedirect,
}
