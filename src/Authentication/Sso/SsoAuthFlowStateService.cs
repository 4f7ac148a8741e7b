using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace Core.Authentication.Sso;

/// <summary>What a sign-in start remembers until its completion: the tenant, redirect URI, product and app.</summary>
public sealed class SsoAuthFlowState
{
    public Guid? TenantUid { get; init; }
    public string? RedirectUri { get; init; }
    public string? ProductCode { get; init; }
    public string? AppId { get; init; }
}

/// <summary>
/// The OIDC <c>state</c> of a federated sign-in: the flow state as JSON, protected (encrypted and signed) with
/// ASP.NET Core Data Protection and valid for <see cref="Lifetime"/>.
/// </summary>
public sealed class SsoAuthFlowStateService
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ITimeLimitedDataProtector _protector;

    public SsoAuthFlowStateService(IDataProtectionProvider dataProtectionProvider)
    {
        _protector = dataProtectionProvider.CreateProtector("Core.Authentication.Sso.FlowState").ToTimeLimitedDataProtector();
    }

    public string CreateState(SsoAuthFlowState flowState)
        => _protector.Protect(JsonSerializer.Serialize(flowState), Lifetime);

    public bool TryValidateState(string state, [NotNullWhen(true)] out SsoAuthFlowState? flowState)
    {
        flowState = null;
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        try
        {
            flowState = JsonSerializer.Deserialize<SsoAuthFlowState>(_protector.Unprotect(state.Trim()));
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            return false;
        }

        return flowState is not null;
    }
}
