namespace Core.Persistence.Entities;

/// <summary>A user's second-factor method (TOTP); Status is pending, active or disabled.</summary>
public class SecondFactorMethodEntity
{
    public Guid MethodUid { get; set; }
    public Guid UserUid { get; set; }
    public string MethodType { get; set; } = "totp";
    public string? DisplayName { get; set; }
    public string? SharedKey { get; set; }
    public string Status { get; set; } = "pending";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public DateTime? LastUsedAtUtc { get; set; }
}

/// <summary>A single-use recovery code; only its hash is stored.</summary>
public class RecoveryCodeEntity
{
    public Guid RecoveryCodeUid { get; set; }
    public Guid UserUid { get; set; }
    public string CodeHash { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UsedAtUtc { get; set; }
}

/// <summary>An open second-factor challenge; the transaction token is stored as its SHA-256 hex.</summary>
public class SecondFactorChallengeEntity
{
    public Guid ChallengeUid { get; set; }
    public string TransactionTokenHash { get; set; } = string.Empty;
    public Guid UserUid { get; set; }
    public Guid? TenantUid { get; set; }
    public string? ProductCode { get; set; }
    public string? ApplicationId { get; set; }
    public string Method { get; set; } = "totp";
    public string? CodeHash { get; set; }
    public string? DeliveryAddress { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? ConsumedAtUtc { get; set; }
}
