namespace Core.Api.Shared.Diagnostics;

/// <summary>What was deployed, for the API status page.</summary>
public sealed class DeploymentInfo
{
    public string? Version { get; init; }
    public string? Commit { get; init; }
    public string? DeployedAtUtc { get; init; }
}
