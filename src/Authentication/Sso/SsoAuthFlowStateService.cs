using System.Diagnostics.CodeAnalysis;

namespace Core.Authentication.Sso;

public sealed class SsoAuthFlowState
{
    public Guid? TenantUid { get; init; }
    public string? RedirectUri { get; init; }
    public string? ProductCode { get; init; }
    public string? AppId { get; init; }
}

public sealed class SsoAuthFlowStateService
{
    public bool TryValidateState(string state, [NotNullWhen(true)] out SsoAuthFlowState? flowState)
        => throw new NotImplementedException();
}
