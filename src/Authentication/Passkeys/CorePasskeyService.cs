using Core.Persistence.Entities;

namespace Core.Authentication.Passkeys;

/// <summary>A begun WebAuthn ceremony, kept server-side under its transaction token.</summary>
public sealed class PasskeyChallenge
{
    public string TransactionToken { get; init; } = string.Empty;
    public string OptionsJson { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; init; }
}

public sealed class PasskeyRegistrationResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
}

public sealed class CorePasskeyService
{
    public bool IsEnabled => throw new NotImplementedException();

    public Task<PasskeyChallenge> BeginRegistrationAsync(HttpContext httpContext, IdentityUserEntity user, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<PasskeyRegistrationResult> CompleteRegistrationAsync(HttpContext httpContext, IdentityUserEntity user, string transactionToken, string credentialJson, string? name, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<IReadOnlyList<PasskeyCredentialEntity>> ListAsync(Guid userUid, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<bool> RemoveAsync(Guid userUid, byte[] credentialId, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<PasskeyChallenge> BeginAssertionAsync(HttpContext httpContext, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
