/*
 * Runs second-factor checks against the CoreDbContext. TOTP methods go from pending to active
 * through BeginTotpEnrollmentAsync and then CompleteTotpEnrollmentAsync. Recovery codes, e-mail
 * codes and transaction tokens are stored only as hashes made by the injected
 * IRefreshTokenService, and lookups compare those hashes. ValidateChallengeAsync counts an attempt
 * first, then tries the challenge's own method before a recovery code, and consumes the challenge
 * on success. ResendChallengeAsync stores a fresh six-digit e-mail code and returns the plain code
 * to its caller.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using OtpNet;

namespace Core.Authentication.MultiFactor;

/// <summary>
/// Invalid covers an unknown, expired or consumed challenge, a missing or inactive user and a wrong
/// code; Locked is returned once the attempt counter has reached MultiFactor:MaxFailedAttempts.
/// </summary>
public enum CoreMultiFactorChallengeValidationStatus
{
    Invalid,
    Succeeded,
    Locked
}

/// <summary>
/// Invalid covers a missing, expired or consumed challenge, a non-e-mail or locked one, and a
/// challenge with no usable address; RateLimited carries RetryAfterUtc instead of a code.
/// </summary>
public enum CoreMultiFactorChallengeIssueStatus
{
    Invalid,
    Issued,
    RateLimited
}

/// <summary>
/// Only a Succeeded result carries the user, tenant, product, application and the method that
/// matched; the other statuses leave them null.
/// </summary>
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

/// <summary>
/// Issued carries the plain Code to deliver and the new SentAtUtc; RateLimited repeats the earlier
/// send time and adds RetryAfterUtc, with no code.
/// </summary>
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

/// <summary>
/// SharedKey is the Base32 form of a 20-byte random key and AuthenticatorUri embeds the same key;
/// MethodUid is what CompleteTotpEnrollmentAsync expects back.
/// </summary>
public sealed class CoreTotpEnrollment
{
    public Guid MethodUid { get; init; }
    public string SharedKey { get; init; } = string.Empty;
    public string AuthenticatorUri { get; init; } = string.Empty;
}

/// <summary>
/// Second factors: TOTP methods (Otp.NET, one step of drift), single-use recovery codes and challenges
/// (TOTP or e-mail code) opened after a first factor. Settings: section "MultiFactor" of appsettings.json.
/// </summary>
public sealed class CoreMultiFactorService
{
    /// <summary>
    /// These strings are saved as method types and challenge methods and returned as
    /// SecondFactorMethod, so stored rows are matched against them by exact value.
    /// </summary>
    public const string TotpMethod = "totp";
    public const string EmailCodeMethod = "email_code";
    public const string RecoveryCodeMethod = "recovery_code";
    /// <summary>
    /// Each regeneration makes this many codes, each 10 characters drawn from RecoveryCodeAlphabet
    /// with a hyphen inserted at index 5, giving 11 characters in the form xxxxx-xxxxx.
    /// </summary>
    private const int RecoveryCodeCount = 10;
    private const string RecoveryCodeAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";
    private const int TotpStepSeconds = 30;
    /// <summary>
    /// Codes of the step before and the step after the current one are accepted as well, so with
    /// 30-second steps a code can pass during about 90 seconds.
    /// </summary>
    private static readonly VerificationWindow TotpDrift = new(previous: 1, future: 1);

    private readonly CoreDbContext _dbContext;
    /// <summary>
    /// HashRefreshToken must give the same hash for the same input, because stored hashes are found
    /// by equality in queries.
    /// </summary>
    private readonly IRefreshTokenService _hasher;
    private readonly IConfiguration _configuration;

    public CoreMultiFactorService(CoreDbContext dbContext, IRefreshTokenService hasher, IConfiguration configuration)
    {
        _dbContext = dbContext;
        _hasher = hasher;
        _configuration = configuration;
    }

    public bool IsEnabled => _configuration.GetValue("MultiFactor:Enabled", false);

    /// <summary>
    /// Each setting falls back to its default when the key is absent: 5 attempts, 30 seconds
    /// between sends and 10-minute e-mail codes.
    /// </summary>
    private int MaxFailedAttempts => _configuration.GetValue("MultiFactor:MaxFailedAttempts", 5);

    private TimeSpan ResendInterval => TimeSpan.FromSeconds(_configuration.GetValue("MultiFactor:ResendIntervalSeconds", 30));

    private TimeSpan EmailCodeLifetime => TimeSpan.FromMinutes(_configuration.GetValue("MultiFactor:EmailCodeMinutes", 10));

    /// <summary>
    /// Checks the code against the challenge's method, or as an unused recovery code (then spent). Success consumes
    /// the challenge; each check first counts an attempt in one update, so that parallel checks can't pass the limit;
    /// a challenge at the attempt limit is locked.
    /// </summary>
    public async Task<CoreMultiFactorChallengeValidationResult> ValidateChallengeAsync(string transactionToken, string code, CancellationToken cancellationToken)
    {
        // One timestamp serves the expiry check, the TOTP check, the recovery-code stamp and
        // ConsumedAtUtc, so all of them agree.
        var now = DateTime.UtcNow;
        var challenge = await FindOpenChallengeAsync(transactionToken, now, cancellationToken).ConfigureAwait(false);
        if (challenge is null)
        {
            return new CoreMultiFactorChallengeValidationResult { Status = CoreMultiFactorChallengeValidationStatus.Invalid };
        }

        // The database compares and increments in one statement. With a limit of 5, the fifth
        // check raises the count to 5, and the sixth matches no row and returns Locked. The count
        // also rises on checks that then succeed.
        if (await _dbContext.SecondFactorChallenges
                .Where(candidate => candidate.ChallengeUid == challenge.ChallengeUid && candidate.FailedAttempts < MaxFailedAttempts)
                .ExecuteUpdateAsync(setters => setters.SetProperty(candidate => candidate.FailedAttempts, candidate => candidate.FailedAttempts + 1), cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            return new CoreMultiFactorChallengeValidationResult { Status = CoreMultiFactorChallengeValidationStatus.Locked };
        }

        // A missing or inactive user makes method null below, so no code is checked and the result
        // is Invalid.
        var user = await _dbContext.IdentityUsers
            .FirstOrDefaultAsync(candidate => candidate.UserUid == challenge.UserUid && candidate.IsActive, cancellationToken)
            .ConfigureAwait(false);
        code = code.Trim();
        // The challenge's own method is tried first, and a recovery code only after that fails. A
        // TOTP match changes the tracked method's LastUsedAtUtc, which the later SaveChangesAsync
        // writes. A recovery code is marked used at once by its own update.
        var method = user is null ? null
            : challenge.Method == TotpMethod && await VerifyActiveTotpAsync(user.UserUid, code, now, cancellationToken).ConfigureAwait(false) ? TotpMethod
            : challenge.Method == EmailCodeMethod && challenge.CodeHash is not null && HashEquals(challenge.CodeHash, code) ? EmailCodeMethod
            : await TrySpendRecoveryCodeAsync(user.UserUid, code, now, cancellationToken).ConfigureAwait(false) ? RecoveryCodeMethod
            : null;

        if (method is null)
        {
            return new CoreMultiFactorChallengeValidationResult { Status = CoreMultiFactorChallengeValidationStatus.Invalid };
        }

        // The update only applies while ConsumedAtUtc is still null, so when two correct checks
        // run in parallel only one gets 1; the other returns Invalid.
        var consumed = await _dbContext.SecondFactorChallenges
            .Where(candidate => candidate.ChallengeUid == challenge.ChallengeUid && candidate.ConsumedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(candidate => candidate.ConsumedAtUtc, now), cancellationToken)
            .ConfigureAwait(false);
        if (consumed != 1)
        {
            return new CoreMultiFactorChallengeValidationResult { Status = CoreMultiFactorChallengeValidationStatus.Invalid };
        }

        // Writes tracked changes such as a TOTP method's LastUsedAtUtc, because the
        // ExecuteUpdateAsync calls above bypass the change tracker.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The challenge's tenant wins over the user's own; user is non-null here, because a null
        // user leaves method null.
        return new CoreMultiFactorChallengeValidationResult
        {
            Status = CoreMultiFactorChallengeValidationStatus.Succeeded,
            User = user,
            TenantUid = challenge.TenantUid ?? user!.TenantUid,
            ProductCode = challenge.ProductCode,
            ApplicationId = challenge.ApplicationId,
            SecondFactorMethod = method
        };
    }

    /// <summary>A new code and expiry for an open e-mail-code challenge, unless the last one was sent too recently.</summary>
    public async Task<CoreMultiFactorChallengeIssueResult> ResendChallengeAsync(string transactionToken, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var challenge = await FindOpenChallengeAsync(transactionToken, now, cancellationToken).ConfigureAwait(false);
        // FailedAttempts is compared as loaded, so a challenge already at the lock limit gets no
        // new code.
        if (challenge is null || challenge.Method != EmailCodeMethod || challenge.FailedAttempts >= MaxFailedAttempts)
        {
            return new CoreMultiFactorChallengeIssueResult { Status = CoreMultiFactorChallengeIssueStatus.Invalid };
        }

        // A null SentAtUtc means nothing was sent yet, so a first send is never limited. If a code
        // was sent at t with a 30-second interval, a resend at t+15 s is refused with
        // RetryAfterUtc t+30 s.
        if (challenge.SentAtUtc is DateTime sentAtUtc && now - sentAtUtc < ResendInterval)
        {
            return new CoreMultiFactorChallengeIssueResult
            {
                Status = CoreMultiFactorChallengeIssueStatus.RateLimited,
                Method = challenge.Method,
                DeliveryAddress = challenge.DeliveryAddress,
                ExpiresAtUtc = Utc(challenge.ExpiresAtUtc),
                SentAtUtc = Utc(sentAtUtc),
                RetryAfterUtc = Utc(sentAtUtc + ResendInterval)
            };
        }

        // An address already on the challenge wins; otherwise the active user's e-mail is used and
        // then saved on the challenge for later resends.
        var deliveryAddress = challenge.DeliveryAddress ?? await _dbContext.IdentityUsers
            .Where(user => user.UserUid == challenge.UserUid && user.IsActive)
            .Select(user => user.EmailAddress)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(deliveryAddress))
        {
            return new CoreMultiFactorChallengeIssueResult { Status = CoreMultiFactorChallengeIssueStatus.Invalid };
        }

        // The upper bound is exclusive, so values run from 0 to 999999, and D6 pads them with
        // zeros, turning 4217 into 004217.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        // Only the hash is stored, and the new expiry counts from now, so each resend also extends
        // the challenge's lifetime.
        challenge.CodeHash = _hasher.HashRefreshToken(code);
        challenge.DeliveryAddress = deliveryAddress;
        challenge.SentAtUtc = now;
        challenge.ExpiresAtUtc = now + EmailCodeLifetime;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return new CoreMultiFactorChallengeIssueResult
        {
            Status = CoreMultiFactorChallengeIssueStatus.Issued,
            Method = challenge.Method,
            Code = code,
            DeliveryAddress = deliveryAddress,
            ExpiresAtUtc = Utc(challenge.ExpiresAtUtc),
            SentAtUtc = Utc(now)
        };
    }

    /// <summary>
    /// Lists only active methods, oldest first; because of AsNoTracking, changes to the returned
    /// entities are not saved by this context.
    /// </summary>
    public async Task<IReadOnlyList<SecondFactorMethodEntity>> ListMethodsAsync(Guid userUid, CancellationToken cancellationToken)
        => await _dbContext.SecondFactorMethods
            .AsNoTracking()
            .Where(method => method.UserUid == userUid && method.Status == "active")
            .OrderBy(method => method.CreatedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>A pending TOTP method with a new shared key, and its otpauth:// URI for authenticator apps.</summary>
    public async Task<CoreTotpEnrollment> BeginTotpEnrollmentAsync(IdentityUserEntity user, string? displayName, CancellationToken cancellationToken)
    {
        // 20 random bytes make a 32-character Base32 key, at 160 bits with 5 bits per character.
        var sharedKey = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var method = new SecondFactorMethodEntity
        {
            MethodUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            MethodType = TotpMethod,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Authenticator app" : displayName.Trim(),
            SharedKey = sharedKey,
            Status = "pending",
            CreatedAtUtc = DateTime.UtcNow
        };
        // The method stays pending, so VerifyActiveTotpAsync ignores it until
        // CompleteTotpEnrollmentAsync confirms a code.
        _dbContext.SecondFactorMethods.Add(method);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The account label in the URI is the user's e-mail, or the user uid in D format when
        // there is no e-mail.
        var issuer = _configuration["MultiFactor:Issuer"] ?? "Core";
        return new CoreTotpEnrollment
        {
            MethodUid = method.MethodUid,
            SharedKey = sharedKey,
            AuthenticatorUri = new OtpUri(OtpType.Totp, sharedKey, user.EmailAddress ?? user.UserUid.ToString("D"), issuer).ToString()
        };
    }

    /// <summary>Activates the user's pending TOTP method when the code is right for its key.</summary>
    public async Task<bool> CompleteTotpEnrollmentAsync(IdentityUserEntity user, Guid methodUid, string code, CancellationToken cancellationToken)
    {
        // Matching on UserUid keeps one user from completing another's enrollment; an active,
        // disabled or non-TOTP method uid gives false.
        var method = await _dbContext.SecondFactorMethods
            .FirstOrDefaultAsync(
                candidate => candidate.MethodUid == methodUid
                    && candidate.UserUid == user.UserUid
                    && candidate.MethodType == TotpMethod
                    && candidate.Status == "pending",
                cancellationToken)
            .ConfigureAwait(false);
        if (method?.SharedKey is null || !VerifyTotp(method.SharedKey, code.Trim(), DateTime.UtcNow, out _))
        {
            return false;
        }

        method.Status = "active";
        method.ActivatedAtUtc = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>A new set of single-use recovery codes replacing the old; only their hashes are stored.</summary>
    public async Task<IReadOnlyList<string>> RegenerateRecoveryCodesAsync(IdentityUserEntity user, CancellationToken cancellationToken)
    {
        // All old codes, used or not, are deleted directly in the database before the new ones are
        // added, so a failing save afterwards leaves the user with no codes.
        await _dbContext.RecoveryCodes
            .Where(code => code.UserUid == user.UserUid)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        var now = DateTime.UtcNow;
        // GetString draws each character from the alphabet with a cryptographic generator, and
        // Insert splits the ten characters into two groups of five.
        var codes = Enumerable.Range(0, RecoveryCodeCount)
            .Select(_ => RandomNumberGenerator.GetString(RecoveryCodeAlphabet, 10).Insert(5, "-"))
            .ToList();
        // The hyphenated, lower-case form is hashed; TrySpendRecoveryCodeAsync lower-cases the
        // entered code, so upper-case input matches but input without the hyphen does not.
        _dbContext.RecoveryCodes.AddRange(codes.Select(code => new RecoveryCodeEntity
        {
            RecoveryCodeUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            CodeHash = _hasher.HashRefreshToken(code),
            CreatedAtUtc = now
        }));
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The plain codes are returned only here and can't be rebuilt from the stored hashes.
        return codes;
    }

    /// <summary>Disables one of the user's active methods; false when it isn't theirs or isn't active.</summary>
    public async Task<bool> DisableMethodAsync(IdentityUserEntity user, Guid methodUid, CancellationToken cancellationToken)
        => await _dbContext.SecondFactorMethods
            .Where(method => method.MethodUid == methodUid && method.UserUid == user.UserUid && method.Status == "active")
            .ExecuteUpdateAsync(setters => setters.SetProperty(method => method.Status, "disabled"), cancellationToken)
            .ConfigureAwait(false) == 1;

    private async Task<SecondFactorChallengeEntity?> FindOpenChallengeAsync(string transactionToken, DateTime now, CancellationToken cancellationToken)
    {
        // The token is trimmed and hashed, and it matches only an unconsumed, unexpired challenge,
        // so a wrong, used or expired token all give null.
        var tokenHash = _hasher.HashRefreshToken(transactionToken.Trim());
        return await _dbContext.SecondFactorChallenges
            .FirstOrDefaultAsync(
                challenge => challenge.TransactionTokenHash == tokenHash
                    && challenge.ConsumedAtUtc == null
                    && challenge.ExpiresAtUtc > now,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<bool> VerifyActiveTotpAsync(Guid userUid, string code, DateTime now, CancellationToken cancellationToken)
    {
        // Every active TOTP method of the user is tried; the first whose key verifies the code and
        // whose step is newer than its last use wins.
        var methods = await _dbContext.SecondFactorMethods
            .Where(method => method.UserUid == userUid && method.MethodType == TotpMethod && method.Status == "active")
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A code is taken once: its time step must come after the step of the method's last use, which is kept at
        // the matched step's start when that lies ahead of now.
        var timeStep = 0L;
        // VerifyTotp overwrites timeStep for each method tested; FirstOrDefault stops at the
        // match, so afterwards timeStep holds the matched method's step.
        var match = methods.FirstOrDefault(method => method.SharedKey is not null
            && VerifyTotp(method.SharedKey, code, now, out timeStep)
            && (method.LastUsedAtUtc is null || timeStep > TotpTimeStep(method.LastUsedAtUtc.Value)));
        if (match is not null)
        {
            // Example: now lies in step 100 and the code matched step 101, so the start of step
            // 101 (3030 s after the epoch) is stored. Codes of steps up to 101 are refused next
            // time. A code of step 99 or 100 stores now, which blocks step 100.
            match.LastUsedAtUtc = timeStep > TotpTimeStep(now) ? DateTime.UnixEpoch.AddSeconds(timeStep * TotpStepSeconds) : now;
        }

        return match is not null;
    }

    private async Task<bool> TrySpendRecoveryCodeAsync(Guid userUid, string code, DateTime now, CancellationToken cancellationToken)
    {
        // Marks the code used only while UsedAtUtc is null, so a code is spent at most once even
        // under parallel checks.
        var codeHash = _hasher.HashRefreshToken(code.ToLowerInvariant());
        return await _dbContext.RecoveryCodes
            .Where(candidate => candidate.UserUid == userUid && candidate.CodeHash == codeHash && candidate.UsedAtUtc == null)
            .ExecuteUpdateAsync(setters => setters.SetProperty(candidate => candidate.UsedAtUtc, now), cancellationToken)
            .ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// The key is Base32-decoded on each call; timeStep is the step within the drift window that
    /// the code matched.
    /// </summary>
    private static bool VerifyTotp(string sharedKey, string code, DateTime now, out long timeStep)
        => new Totp(Base32Encoding.ToBytes(sharedKey), TotpStepSeconds).VerifyTotp(now, code, out timeStep, TotpDrift);

    /// <summary>
    /// The seconds are cast to long before integer division, so 95 seconds after the epoch is step
    /// 3.
    /// </summary>
    private static long TotpTimeStep(DateTime value) => (long)(value - DateTime.UnixEpoch).TotalSeconds / TotpStepSeconds;

    /// <summary>
    /// Hashes the entered code and compares it with the stored hash in constant time, so the timing
    /// does not show how many leading characters match.
    /// </summary>
    private bool HashEquals(string expectedHash, string code)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedHash), Encoding.ASCII.GetBytes(_hasher.HashRefreshToken(code)));

    /// <summary>
    /// Marks the value as UTC before conversion, so a DateTime read back with Unspecified kind
    /// isn't shifted by the local offset.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
