/*
 * Request and response shapes for the passkey endpoints: the challenge returned by a begin call,
 * the completion request with its token, credential JSON and optional name, an operation flag, and
 * the per-credential summary and delete request.
 */
namespace Core.Contracts;

public sealed class PasskeyChallengeResponse
{
    public string TransactionToken { get; set; } = string.Empty;
    public string OptionsJson { get; set; } = string.Empty;
    /// <summary>
    /// Unlike PasskeyChallenge.ExpiresAtUtc, the expiry here is a string.
    /// </summary>
    public string ExpiresAtUtc { get; set; } = string.Empty;
}

public sealed class PasskeyRegistrationCompleteRequest
{
    public string? TransactionToken { get; set; }
    public string? CredentialJson { get; set; }
    /// <summary>
    /// May be blank; CorePasskeyService then stores the name "Passkey".
    /// </summary>
    public string? Name { get; set; }
}

public sealed class PasskeyOperationResponse
{
    public bool Completed { get; set; }
}

public sealed class PasskeyCredentialSummary
{
    /// <summary>
    /// A string, whereas the service and the stored entity hold the credential ID as bytes.
    /// </summary>
    public string CredentialId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string CreatedAtUtc { get; set; } = string.Empty;
    public string? LastUsedAtUtc { get; set; }
    public bool IsBackupEligible { get; set; }
    public bool IsBackedUp { get; set; }
}

public sealed class PasskeyDeleteRequest
{
    public string? CredentialId { get; set; }
}
