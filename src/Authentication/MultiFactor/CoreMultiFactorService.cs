using Core.Persistence.Entities;

namespace Core.Authentication.MultiFactor;

public enum CoreMultiFactorChallengeValidationStatus
{
    Invalid,
    Succeeded,
    Locked
}

public enum CoreMultiFactorChallengeIssueStatus
{
    Invalid,
    Issued,
    RateLimited
}

public sealed class CoreMultiFactorChallengeValidationResult
{
    public CoreMultiFactorChallengeValidationStatus Status { get; init; }
    public bool Succeeded => Status == CoreMultiFactorChallengeValidationStatus.Succeeded;
    public IdentityUserEntity? User { get; init; }
    public Guid? TenantUid { get; init; }
    public string? ProductCode { get; init; }
    public string? ApplicationId { get; init; }
    public string? SecondFactorMethod { get; init; }
}

public sealed class CoreMultiFactorChallengeIssueResult
{
    public CoreMultiFactorChallengeIssueStatus Status { get; init; }
    public string? Method { get; init; }
    public string? Code { get; init; }
    public string? DeliveryAddress { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public DateTimeOffset? SentAtUtc { get; init; }
    public DateTimeOffset? RetryAfterUtc { get; init; }
}

public sealed class CoreTotpEnrollment
{
    public Guid MethodUid { get; init; }
    public string SharedKey { get; init; } = string.Empty;
    public string AuthenticatorUri { get; init; } = string.Empty;
}

public sealed class CoreMultiFactorService
{
    public bool IsEnabled => throw new NotImplementedException();

    public Task<CoreMultiFactorChallengeValidationResult> ValidateChallengeAsync(string transactionToken, string code, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<CoreMultiFactorChallengeIssueResult> ResendChallengeAsync(string transactionToken, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<IReadOnlyList<SecondFactorMethodEntity>> ListMethodsAsync(Guid userUid, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<CoreTotpEnrollment> BeginTotpEnrollmentAsync(IdentityUserEntity user, string? displayName, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<bool> CompleteTotpEnrollmentAsync(IdentityUserEntity user, Guid methodUid, string code, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<IReadOnlyList<string>> RegenerateRecoveryCodesAsync(IdentityUserEntity user, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    public Task<bool> DisableMethodAsync(IdentityUserEntity user, Guid methodUid, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
