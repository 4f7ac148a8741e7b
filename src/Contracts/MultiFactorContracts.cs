/*
 * Request and response shapes for the second factor at sign-in and for managing MFA methods:
 * verifying or resending a challenge by transaction token, describing a sent challenge,
 * summarising enrolled methods, starting and completing TOTP enrolment, deleting a method, and
 * operation results that can carry recovery codes. Identifiers and times travel as strings.
 */
namespace Core.Contracts;

public sealed class AuthSecondFactorVerifyRequest
{
    /// <summary>
    /// Request properties are nullable, so a field missing from the body binds as null.
    /// </summary>
    public string? TransactionToken { get; set; }
    public string? Code { get; set; }
}

public sealed class AuthSecondFactorResendRequest
{
    public string? TransactionToken { get; set; }
}

/// <summary>
/// Each time is a string, and any of them can be null.
/// </summary>
public sealed class AuthSecondFactorChallengeResponse
{
    public string? Method { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? ExpiresAtUtc { get; set; }
    public string? SentAtUtc { get; set; }
    public string? RetryAfterUtc { get; set; }
}

public sealed class AuthSecondFactorMethodSummary
{
    public string MethodUid { get; set; } = string.Empty;
    public string MethodType { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? CreatedAtUtc { get; set; }
    public string? LastUsedAtUtc { get; set; }
}

public sealed class AuthTotpEnrollmentStartRequest
{
    public string? DisplayName { get; set; }
}

public sealed class AuthTotpEnrollmentStartResponse
{
    public string MethodUid { get; set; } = string.Empty;
    public string SharedKey { get; set; } = string.Empty;
    public string AuthenticatorUri { get; set; } = string.Empty;
}

public sealed class AuthTotpEnrollmentCompleteRequest
{
    public string? MethodUid { get; set; }
    public string? Code { get; set; }
}

public sealed class AuthMultiFactorOperationResponse
{
    /// <summary>
    /// When Succeeded is false, Error holds the reason.
    /// </summary>
    public bool Succeeded { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Starts as an empty list, so the response serialises as [] rather than null when there are no
    /// codes.
    /// </summary>
    public List<string> RecoveryCodes { get; set; } = [];
}

public sealed class AuthRecoveryCodesResponse
{
    public List<string> RecoveryCodes { get; set; } = [];
}

public sealed class AuthMultiFactorMethodDeleteRequest
{
    public string? MethodUid { get; set; }
}
