/*
 * Request body for creating or updating a configuration entry; TenantUid and ValueJson may be
 * null.
 */
namespace Core.Api.Controllers;

public sealed class CreateOrUpdateConfigurationRequest
{
    public string? TenantUid { get; set; }
    public string ScopeType { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? ValueJson { get; set; }
}
