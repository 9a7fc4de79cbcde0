namespace Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

/// The kinds of failure a call to Arca can report. The plugin maps each onto the host's own
/// exceptions at the boundary, so the host acts on what happened rather than on which bank it
/// happened at.
public enum ArcaFailureKind
{
    /// The gateway answered, but with an error.
    Gateway = 1,

    /// The request did not get an answer: it timed out or never reached the bank.
    Transport = 2,

    /// The plugin's own credentials were refused. A configuration fault, never an error to show the customer.
    Unauthorized = 3
}
