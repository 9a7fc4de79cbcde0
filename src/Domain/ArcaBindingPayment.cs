namespace Renrelia.Hostpanel.Plugins.Arca.Domain;

/// <summary>What ARCA decided about charging a stored card.</summary>
/// <param name="ErrorCode">
/// ARCA's error code. <c>0</c> after a completed payment; non-zero when ARCA refused the charge or rejected the
/// request.
/// </param>
/// <param name="RequiresAuthentication">
/// <see langword="true"/> when the bank wants the cardholder to confirm the charge in-session with 3-D Secure. A
/// stored card is charged off-session, so ARCA cannot run that step and leaves the order <c>PENDING</c>.
/// </param>
internal sealed record ArcaBindingPayment(int ErrorCode, bool RequiresAuthentication)
{
    /// <summary>True when ARCA completed the charge without asking for the cardholder.</summary>
    public bool IsAccepted => ErrorCode == 0 && !RequiresAuthentication;

    /// <summary>
    /// True when ARCA accepted the request but the bank wants 3-D Secure. The order is left <c>PENDING</c> and
    /// should be completed with a cardholder present.
    /// </summary>
    public bool NeedsPayer => ErrorCode == 0 && RequiresAuthentication;
}
