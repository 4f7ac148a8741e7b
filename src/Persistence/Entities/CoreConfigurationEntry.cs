namespace Core.Persistence.Entities.Config;

/// <summary>A scoped configuration value (JSON), e.g. a tenant's SSO or auth-provider settings.</summary>
public class CoreConfigurationEntry
{
    public Guid EntryUid { get; set; }
    public Guid? TenantUid { get; set; }
    public string ScopeType { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? ValueJson { get; set; }
}
