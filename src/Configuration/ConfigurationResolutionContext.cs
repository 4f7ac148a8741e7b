namespace Core.Configuration;

/// <summary>Where a configuration value is being resolved: environment, tenant, product area and service.</summary>
public sealed class ConfigurationResolutionContext
{
    public string? Environment { get; init; }
    public string? TenantUid { get; init; }
    public string? ProductArea { get; init; }
    public string? ServiceName { get; init; }
}

public interface IConfigurationResolutionContextProvider
{
    ConfigurationResolutionContext GetContext();
}
