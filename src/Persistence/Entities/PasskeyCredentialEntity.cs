/*
 * One stored passkey per row. CredentialUid is the database key, while CredentialId holds the
 * authenticator's raw credential id, which CoreDbContext indexes as unique.
 */
namespace Core.Persistence.Entities;

/// <summary>A stored WebAuthn credential (passkey) of a user.</summary>
public class PasskeyCredentialEntity
{
    public Guid CredentialUid { get; set; }
    public Guid UserUid { get; set; }
    public byte[] CredentialId { get; set; } = [];
    public byte[] PublicKey { get; set; } = [];
    public byte[] UserHandle { get; set; } = [];
    public long SignatureCounter { get; set; }
    public string? Name { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? LastUsedAtUtc { get; set; }
    public bool IsBackupEligible { get; set; }
    public bool IsBackedUp { get; set; }
}
