using System;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Arca.Infrastructure.Configuration;

/// <summary>
/// What the API client needs to open a conversation: where the bank is and who is speaking. Built by the
/// hosting-panel adapter from the plugin's stored configuration; nothing here is persisted or displayed.
/// </summary>
internal sealed record ArcaClientOptions(Uri Gateway, string UserName, string Password)
{
    /// <summary>Leaves the password out of the record's text form.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Password is never appended, so the record's ToString never prints it; a member added to
        // the record appears there only if appended here too.
        builder.Append("Gateway = ").Append(Gateway).Append(", UserName = ").Append(UserName);
        return true;
    }
}
