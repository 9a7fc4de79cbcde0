using System;
using Renrelia.Hostpanel.Plugins.Arca.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Exceptions;

/// <summary>
/// A failure talking to the bank's merchant REST API: the call could not be made, the answer was
/// not what the API specifies, or the bank refused the request.
/// </summary>
/// <remarks>
/// <see cref="Kind"/> tells the causes apart so the calling service can refuse with the right
/// explanation. Callers that have no use for the distinction catch this type alone.
/// </remarks>
internal sealed class ArcaApiException : Exception
{
    /// <summary>
    /// The inner exception is set for JSON parse errors and host HTTP faults; other failures are
    /// raised without one.
    /// </summary>
    public ArcaApiException(ArcaFailureKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }

    /// <summary>Why the call failed; see <see cref="ArcaFailureKind"/>.</summary>
    public ArcaFailureKind Kind { get; }
}
