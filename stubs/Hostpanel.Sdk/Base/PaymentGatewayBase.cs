// Stand-in for the host panel's SDK (Hostpanel.Sdk), which no registry serves: only the members the Arca plugin calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment plugin: gives it the settings the host keeps under the plugin's id.</summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfigurationSection _settings;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        _settings = configuration.GetSection(pluginId);
    }

    /// <summary>The setting <paramref name="key"/> of this plugin (<c>pluginId:key</c>), or null when absent.</summary>
    protected string? GetConfig(string key) => _settings[key];
}
