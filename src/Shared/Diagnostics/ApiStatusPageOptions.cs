/*
 * Holds the display settings and deployment details for an API status page. BrandName and
 * ServiceName must be supplied at creation, while the mark text and accent colour have defaults
 * and the remaining fields are optional.
 */
namespace Core.Api.Shared.Diagnostics;

public sealed class ApiStatusPageOptions
{
    public required string BrandName { get; init; }
    public required string ServiceName { get; init; }
    public string MarkText { get; init; } = "API";
    public string? Description { get; init; }
    public string AccentColor { get; init; } = "#45a7ff";
    public string? DeployedVersion { get; init; }
    public string? DeployedTag { get; init; }
    public string? DeployedBranch { get; init; }
    public string? DeployedCommit { get; init; }
    public string? DeployedAtUtc { get; init; }
    public DeploymentInfo? DeploymentInfo { get; init; }
}
