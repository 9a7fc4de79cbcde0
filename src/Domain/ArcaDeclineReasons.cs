namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

using global::Hostpanel.Sdk.Plugins.Enums;

/// <summary>
/// Translates ARCA's action codes to the SDK's platform-neutral payment failure categories.
/// </summary>
/// <remarks>
/// The codes that call for different shopper-facing guidance map to their dedicated
/// <see cref="PaymentFailureReason"/> values; every other code falls through to
/// <see cref="PaymentFailureReason.Other"/>.
/// </remarks>
internal static class ArcaDeclineReasons
{
    /// <summary>
    /// Classifies ARCA's <c>actionCode</c> as the platform's decline reason. Returns <c>null</c> when no
    /// action code was reported.
    /// </summary>
    /// <param name="actionCode">The action code reported by ARCA, or <see langword="null"/> when absent.</param>
    /// <returns>The decline reason, or <c>null</c> when no action code is available.</returns>
    public static PaymentFailureReason? FromActionCode(int? actionCode)
    {
        if (actionCode is null)
        {
            return null;
        }

        return actionCode.Value switch
        {
            20 or 116 => PaymentFailureReason.InsufficientFunds,

            101 or 906 => PaymentFailureReason.ExpiredCard,

            73 or 78 or 82 or 88 or 111 or 117 or 125 or 71015 => PaymentFailureReason.IncorrectCardDetails,

            1 or 1434 or 4032 or -2006 or -2018 or -2020 or -2022 or -2023 or -2024
            or -2025 => PaymentFailureReason.AuthenticationFailed,

            63 or 119 or 151 or 999 => PaymentFailureReason.NotPermitted,

            100 or 110 or 121 or 123 or 814 or 902 or 903 or >= 1112 and <= 1118
            or -2013 or -20010 => PaymentFailureReason.CardDeclined,

            62 or 72 or 181 or 555 or 2003 or 2016 => PaymentFailureReason.RestrictedCard,

            4 or 106 or 203 or 204 or 208 or 823 or 920 or 2030 => PaymentFailureReason.LostOrStolenCard,

            90 or 103 or 109 or 904 or 907 or 912 or 913 or 916 or 941 or 998 or 151018
            or 151019 or -2200 => PaymentFailureReason.RetryLater,

            _ => PaymentFailureReason.Other
        };
    }
}
