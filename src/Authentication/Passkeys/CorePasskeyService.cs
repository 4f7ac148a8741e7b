/*
 * Runs WebAuthn ceremonies with Fido2NetLib and stores credentials through CoreDbContext. A begin
 * method builds the options and caches them, together with the registering user (or none, for an
 * assertion), under a hash of a random transaction token, then returns the token and the options
 * JSON to the caller. CompleteRegistrationAsync looks up that token, removes it, verifies the
 * attestation against the cached options and saves the new credential. Listing and removal query
 * the database directly, filtered by user uid. Fido2 is built on each call from configuration read
 * once in the constructor; without that configuration IsEnabled is false and the ceremony methods
 * throw InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Core.Persistence;
using Core.Persistence.Entities;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Core.Authentication.Passkeys;

/// <summary>A begun WebAuthn ceremony, kept server-side under its transaction token.</summary>
public sealed class PasskeyChallenge
{
    /// <summary>
    /// The client sends this token back to finish the ceremony; only its SHA-256 hash is used as
    /// the cache key.
    /// </summary>
    public string TransactionToken { get; init; } = string.Empty;
    public string OptionsJson { get; init; } = string.Empty;
    /// <summary>
    /// The same instant the cache entry expires.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }
}

public sealed class PasskeyRegistrationResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// WebAuthn registration and assertion options (Fido2) for the relying party of the "Passkeys" section
/// (RelyingPartyId, RelyingPartyName, AllowedOrigins); a begun ceremony lives in the memory cache for a few minutes.
/// </summary>
public sealed class CorePasskeyService
{
    public const string SectionName = "Passkeys";
    /// <summary>
    /// Also passed to Fido2 as its Timeout in milliseconds: 5 minutes gives 300000.
    /// </summary>
    private static readonly TimeSpan CeremonyLifetime = TimeSpan.FromMinutes(5);

    private readonly CoreDbContext _dbContext;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Null when the "Passkeys" section lacks the id, the name or an origin, which is what turns
    /// IsEnabled off.
    /// </summary>
    private readonly Fido2Configuration? _fido2Configuration;

    public CorePasskeyService(CoreDbContext dbContext, IMemoryCache cache, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _cache = cache;
        _fido2Configuration = ReadFido2Configuration(configuration.GetSection(SectionName));
    }

    public bool IsEnabled => _fido2Configuration is not null;

    public async Task<PasskeyChallenge> BeginRegistrationAsync(HttpContext httpContext, IdentityUserEntity user, CancellationToken cancellationToken)
    {
        // The user's stored credential IDs become ExcludeCredentials, so the client can refuse to
        // register a second passkey on an authenticator that already holds one for this user.
        var existing = await _dbContext.PasskeyCredentials
            .Where(credential => credential.UserUid == user.UserUid)
            .Select(credential => credential.CredentialId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Falls back to the uid in "D" form (hyphenated hex) when there is no email; DisplayName
        // then falls back to this name.
        var name = user.EmailAddress ?? user.UserUid.ToString("D");
        // ResidentKey Required makes the credential discoverable, which the empty
        // AllowedCredentials list in BeginAssertionAsync relies on.
        var options = CreateFido2().RequestNewCredential(new RequestNewCredentialParams
        {
            User = new Fido2User { Id = user.UserUid.ToByteArray(), Name = name, DisplayName = user.DisplayName ?? name },
            ExcludeCredentials = existing.Select(id => new PublicKeyCredentialDescriptor(id)).ToList(),
            AuthenticatorSelection = new AuthenticatorSelection
            {
                ResidentKey = ResidentKeyRequirement.Required,
                UserVerification = UserVerificationRequirement.Preferred
            },
            AttestationPreference = AttestationConveyancePreference.None
        });
        // The user uid is kept with the options so that completion can reject a token started by
        // another user.
        return BeginCeremony(new PendingCeremony(user.UserUid, options.ToJson()));
    }

    public async Task<PasskeyRegistrationResult> CompleteRegistrationAsync(HttpContext httpContext, IdentityUserEntity user, string transactionToken, string credentialJson, string? name, CancellationToken cancellationToken)
    {
        var key = CacheKey(transactionToken);
        // A single check rejects an unknown token, an expired token and a token that belongs to
        // another user; a null entry also fails it, so pending is non-null after this check.
        if (!_cache.TryGetValue(key, out PendingCeremony? pending) || pending?.UserUid != user.UserUid)
        {
            return Failed("The registration is unknown or has expired.");
        }

        // Removed before verification, so each token can be used once even if the attestation then
        // fails, and the client must begin a new ceremony.
        _cache.Remove(key);
        AuthenticatorAttestationRawResponse? attestation;
        try
        {
            // Deserialize returns null for the JSON literal null; the next check catches that case
            // and missing parts.
            attestation = JsonSerializer.Deserialize<AuthenticatorAttestationRawResponse>(credentialJson);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return Failed("credentialJson is malformed.");
        }

        if (attestation?.Response?.AttestationObject is null || attestation.Response.ClientDataJson is null)
        {
            return Failed("credentialJson is malformed.");
        }

        RegisteredPublicKeyCredential credential;
        try
        {
            // OriginalOptions are rebuilt from the cached JSON, so the challenge, relying party
            // and user are checked against what was issued; the callback refuses a credential ID
            // that is already stored for any user.
            credential = await CreateFido2().MakeNewCredentialAsync(new MakeNewCredentialParams
            {
                AttestationResponse = attestation,
                OriginalOptions = CredentialCreateOptions.FromJson(pending.OptionsJson),
                IsCredentialIdUniqueToUserCallback = IsCredentialIdUniqueAsync
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Fido2VerificationException exception)
        {
            return Failed(exception.Message);
        }

        // A blank name becomes "Passkey" and other names are trimmed; the authenticator's sign
        // count is stored as the starting counter.
        _dbContext.PasskeyCredentials.Add(new PasskeyCredentialEntity
        {
            CredentialUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            CredentialId = credential.Id,
            PublicKey = credential.PublicKey,
            UserHandle = credential.User.Id,
            SignatureCounter = credential.SignCount,
            Name = string.IsNullOrWhiteSpace(name) ? "Passkey" : name.Trim(),
            CreatedAtUtc = DateTime.UtcNow,
            IsBackupEligible = credential.IsBackupEligible,
            IsBackedUp = credential.IsBackedUp
        });
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new PasskeyRegistrationResult { Succeeded = true };
    }

    /// <summary>
    /// Read-only and ordered oldest first.
    /// </summary>
    public async Task<IReadOnlyList<PasskeyCredentialEntity>> ListAsync(Guid userUid, CancellationToken cancellationToken)
        => await _dbContext.PasskeyCredentials
            .AsNoTracking()
            .Where(credential => credential.UserUid == userUid)
            .OrderBy(credential => credential.CreatedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Issues one DELETE without loading rows; because userUid is in the filter, only this user's
    /// credential can match, and the method returns true when at least one row was removed.
    /// </summary>
    public async Task<bool> RemoveAsync(Guid userUid, byte[] credentialId, CancellationToken cancellationToken)
        => await _dbContext.PasskeyCredentials
            .Where(credential => credential.UserUid == userUid && credential.CredentialId == credentialId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false) > 0;

    /// <summary>
    /// The empty allow list lets the authenticator offer any discoverable credential for this
    /// relying party; the ceremony is cached with no user, and the result is wrapped in a completed
    /// task because nothing is awaited.
    /// </summary>
    public Task<PasskeyChallenge> BeginAssertionAsync(HttpContext httpContext, CancellationToken cancellationToken)
    {
        var options = CreateFido2().GetAssertionOptions(new GetAssertionOptionsParams
        {
            AllowedCredentials = [],
            UserVerification = UserVerificationRequirement.Preferred
        });
        return Task.FromResult(BeginCeremony(new PendingCeremony(null, options.ToJson())));
    }

    /// <summary>
    /// Returns null unless the id, the name and at least one non-blank origin are present;
    /// duplicate origins collapse in the ordinal set.
    /// </summary>
    private static Fido2Configuration? ReadFido2Configuration(IConfigurationSection section)
    {
        var relyingPartyId = section["RelyingPartyId"];
        var relyingPartyName = section["RelyingPartyName"];
        var origins = section.GetSection("AllowedOrigins").GetChildren()
            .Select(origin => origin.Value)
            .OfType<string>()
            .Where(origin => !string.IsNullOrWhiteSpace(origin))
            .ToHashSet(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(relyingPartyId) || string.IsNullOrWhiteSpace(relyingPartyName) || origins.Count == 0)
        {
            return null;
        }

        return new Fido2Configuration
        {
            RPID = relyingPartyId,
            RPName = relyingPartyName,
            Origins = origins,
            Timeout = (uint)CeremonyLifetime.TotalMilliseconds
        };
    }

    /// <summary>
    /// A new Fido2 instance on each call, over the configuration read once in the constructor.
    /// </summary>
    private Fido2 CreateFido2()
        => new(_fido2Configuration ?? throw new InvalidOperationException("Passkeys are not configured."));

    /// <summary>
    /// True when no stored credential of any user has this ID.
    /// </summary>
    private async Task<bool> IsCredentialIdUniqueAsync(IsCredentialIdUniqueToUserParams parameters, CancellationToken cancellationToken)
        => !await _dbContext.PasskeyCredentials
            .AnyAsync(credential => credential.CredentialId == parameters.CredentialId, cancellationToken)
            .ConfigureAwait(false);

    private PasskeyChallenge BeginCeremony(PendingCeremony ceremony)
    {
        // 32 random bytes, base64url-encoded without padding, give a 43-character token.
        var transactionToken = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var expiresAtUtc = DateTimeOffset.UtcNow + CeremonyLifetime;
        // Absolute expiry: the entry drops out 5 minutes after the ceremony begins, however often
        // it is read.
        _cache.Set(CacheKey(transactionToken), ceremony, expiresAtUtc);
        return new PasskeyChallenge { TransactionToken = transactionToken, OptionsJson = ceremony.OptionsJson, ExpiresAtUtc = expiresAtUtc };
    }

    /// <summary>
    /// Hashing means the cache never holds the raw token; keys look like "core:passkeys:" followed
    /// by 64 lower-case hex characters.
    /// </summary>
    private static string CacheKey(string transactionToken)
        => "core:passkeys:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(transactionToken)));

    private static PasskeyRegistrationResult Failed(string error) => new() { Succeeded = false, Error = error };

    /// <summary>The options of a begun ceremony; UserUid is the registering user, null for an assertion.</summary>
    private sealed record PendingCeremony(Guid? UserUid, string OptionsJson);
}
