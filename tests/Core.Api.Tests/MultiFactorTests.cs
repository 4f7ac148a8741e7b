/*
 * Tests second-factor flows through the API: TOTP enrolment, challenge verification and its
 * attempt limit, e-mailed codes, recovery codes, method removal, and revocation of other sessions.
 * SmtpSink is a minimal SMTP server on a loopback port. It gives each command a success reply and
 * records each message body, so mailed codes can be read back. MultiFactorTests points the host's
 * Smtp settings at the sink in its constructor, before the host is built. Its tests seed
 * challenges directly in the database with hashed tokens and then drive the verify and resend
 * endpoints. MultiFactorWithoutSmtpTests uses a separate factory configured with an empty SMTP
 * host.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Core.Contracts;
using Core.Persistence.Entities;
using OtpNet;

namespace Core.Api.Tests;

/// <summary>A one-class SMTP sink on loopback: accepts each message and keeps its text.</summary>
public sealed class SmtpSink
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port, which Port reads back once the listener
    /// has started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpSink()
    {
        // Starting the listener in the constructor makes Port valid right away. The accept loop
        // then runs in the background for the rest of the process.
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Messages are appended under a lock from the accept loop and never removed, so they pile up
    /// across tests.
    /// </summary>
    public List<string> Messages { get; } = [];

    private async Task AcceptAsync()
    {
        // Serves one connection at a time, handling each client until it disconnects before
        // accepting the next.
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            // SMTP clients wait for a 220 greeting before they send anything.
            await writer.WriteLineAsync("220 sink");
            while (await reader.ReadLineAsync() is { } line)
            {
                // After a DATA command replies 354, every line up to a lone "." is the message,
                // and the lines are joined with "\n".
                if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    await writer.WriteLineAsync("354 go");
                    var data = new List<string>();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                    {
                        data.Add(dataLine);
                    }

                    lock (Messages) Messages.Add(string.Join("\n", data));
                }

                // This also runs after a DATA body, so the 250 reply acknowledges the message.
                // QUIT gets 221, and every other command gets 250. Once the client closes,
                // ReadLineAsync returns null and the connection is disposed.
                await writer.WriteLineAsync(line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase) ? "221 bye" : "250 ok");
            }
        }
    }
}

public class MultiFactorTests : IClassFixture<CoreApiFactory>
{
    private readonly CoreApiFactory _factory;
    /// <summary>
    /// Static, so one sink and one port serve every test in the class. Tests pick out their own
    /// mail by recipient address.
    /// </summary>
    private static readonly SmtpSink Smtp = new();

    public MultiFactorTests(CoreApiFactory factory)
    {
        _factory = factory;
        // The constructor runs before each test, but the host reads these values only when it is
        // first built. Writing them again is harmless.
        _factory.Settings["Smtp:Host"] = "127.0.0.1";
        _factory.Settings["Smtp:Port"] = Smtp.Port.ToString();
    }

    /// <summary>
    /// Each test gets a new tenant and a random address, so its data and mail do not collide with
    /// the other tests on the shared factory.
    /// </summary>
    private async Task<(IdentityUserEntity User, Guid TenantUid)> SeedAsync()
    {
        var tenantUid = Guid.CreateVersion7();
        return (await _factory.SeedUserAsync(tenantUid, $"{Guid.NewGuid():N}@example.com"), tenantUid);
    }

    /// <summary>
    /// Stores a challenge with no product or application and returns the plain token whose hash was
    /// saved.
    /// </summary>
    private async Task<string> AddChallengeAsync(IdentityUserEntity user, Guid tenantUid, string method)
    {
        var token = Guid.NewGuid().ToString("N");
        await _factory.AddAsync(new SecondFactorChallengeEntity
        {
            ChallengeUid = Guid.CreateVersion7(), TransactionTokenHash = CoreApiFactory.Sha256Hex(token), UserUid = user.UserUid,
            TenantUid = tenantUid, Method = method, ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        });
        return token;
    }

    /// <summary>
    /// Uses an anonymous client, because verification is keyed by the transaction token.
    /// </summary>
    private Task<HttpResponseMessage> VerifyAsync(string token, string code)
        => _factory.CreateClient().PostAsJsonAsync("/api/core/auth/mfa/challenges/verify", new { transactionToken = token, code });

    [Fact]
    public async Task Totp_enrolment_completes_with_a_code_from_its_key_and_lists_the_method()
    {
        var (user, tenantUid) = await SeedAsync();
        var client = _factory.CreateClient((await _factory.SignInAsync(user, tenantUid)).Token);

        var start = await (await client.PostAsJsonAsync("/api/core/auth/mfa/totp/enrollment/start", new { displayName = "Phone" }))
            .Content.ReadFromJsonAsync<AuthTotpEnrollmentStartResponse>();
        // An all-zero code sent to enrolment completion must be refused with 400.
        var wrong = await client.PostAsJsonAsync("/api/core/auth/mfa/totp/enrollment/complete", new { start!.MethodUid, code = "000000" });
        var code = new Totp(Base32Encoding.ToBytes(start.SharedKey)).ComputeTotp();
        var complete = await client.PostAsJsonAsync("/api/core/auth/mfa/totp/enrollment/complete", new { start.MethodUid, code });

        Assert.StartsWith("otpauth://totp/", start.AuthenticatorUri);
        Assert.Contains(Uri.EscapeDataString(user.EmailAddress!), start.AuthenticatorUri);
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(10, (await complete.Content.ReadFromJsonAsync<AuthMultiFactorOperationResponse>())!.RecoveryCodes.Count);
        var methods = await client.GetFromJsonAsync<List<AuthSecondFactorMethodSummary>>("/api/core/auth/mfa/methods");
        Assert.Contains(methods!, method => method.MethodUid == start.MethodUid && method.DisplayName == "Phone");
        // The code that completed enrolment still passes one new challenge. The same code on a
        // second challenge must be refused with 401.
        Assert.Equal(HttpStatusCode.OK, (await VerifyAsync(await AddChallengeAsync(user, tenantUid, "totp"), code)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await VerifyAsync(await AddChallengeAsync(user, tenantUid, "totp"), code)).StatusCode);
    }

    [Fact]
    public async Task A_totp_challenge_fails_with_wrong_codes_then_locks_at_the_attempt_limit()
    {
        var (user, tenantUid) = await SeedAsync();
        // The sign-in is called only for its side effect: it gives the user an active TOTP method
        // that the challenge can check codes against.
        await _factory.SignInAsync(user, tenantUid);
        var token = await AddChallengeAsync(user, tenantUid, "totp");

        // Ten wrong codes race on one challenge. Exactly five must be judged wrong (401), and the
        // next attempt must get 429.
        var attempts = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => VerifyAsync(token, "000000")));

        Assert.Equal(5, attempts.Count(attempt => attempt.StatusCode == HttpStatusCode.Unauthorized));
        Assert.Equal(HttpStatusCode.TooManyRequests, (await VerifyAsync(token, "000000")).StatusCode);
    }

    [Fact]
    public async Task An_email_code_is_resent_by_mail_rate_limited_and_verifies_at_email_code_assurance()
    {
        var (user, tenantUid) = await SeedAsync();
        var token = await AddChallengeAsync(user, tenantUid, "email_code");
        var client = _factory.CreateClient();

        // The first resend mails a code. An immediate second resend must be rate limited with 429
        // and a Retry-After header.
        var resent = await client.PostAsJsonAsync("/api/core/auth/mfa/challenges/resend", new { transactionToken = token });
        var tooSoon = await client.PostAsJsonAsync("/api/core/auth/mfa/challenges/resend", new { transactionToken = token });

        Assert.Equal(HttpStatusCode.OK, resent.StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, tooSoon.StatusCode);
        Assert.NotNull(tooSoon.Headers.RetryAfter);
        // The sink is shared, so the test filters by this user's unique address and requires
        // exactly one message for it.
        var mail = Assert.Single(Smtp.Messages, message => message.Contains(user.EmailAddress!));
        // Takes the six digits after "code is" in the captured mail text.
        var code = Regex.Match(mail, @"code is (\d{6})").Groups[1].Value;
        var login = await (await VerifyAsync(token, code)).Content.ReadFromJsonAsync<LoginResponse>();
        var claims = new JwtSecurityTokenHandler().ReadJwtToken(login!.Token).Claims.ToList();
        // An email-code sign-in carries the acr urn:core:aal1:email-code, below the aal2 that
        // SignInAsync reaches with TOTP.
        Assert.Equal("urn:core:aal1:email-code", claims.Single(claim => claim.Type == "acr").Value);
        // The same code must not pass the same challenge a second time.
        Assert.Equal(HttpStatusCode.Unauthorized, (await VerifyAsync(token, code)).StatusCode);
    }

    [Fact]
    public async Task Recovery_codes_and_method_removal_need_strong_sign_in_and_revoke_other_sessions()
    {
        var (user, tenantUid) = await SeedAsync();
        // Two TOTP sign-ins give one session to be revoked and one strong session. Each sign-in
        // also adds its own TOTP method.
        var other = await _factory.SignInAsync(user, tenantUid);
        var strong = _factory.CreateClient((await _factory.SignInAsync(user, tenantUid)).Token);
        var emailCodeToken = await AddChallengeAsync(user, tenantUid, "email_code");
        await _factory.CreateClient().PostAsJsonAsync("/api/core/auth/mfa/challenges/resend", new { transactionToken = emailCodeToken });
        // Takes the newest captured mail, which is the one the preceding resend just produced.
        var weakCode = Regex.Match(Smtp.Messages.Last(), @"code is (\d{6})").Groups[1].Value;
        var weak = _factory.CreateClient((await (await VerifyAsync(emailCodeToken, weakCode)).Content.ReadFromJsonAsync<LoginResponse>())!.Token);
        var method = (await strong.GetFromJsonAsync<List<AuthSecondFactorMethodSummary>>("/api/core/auth/mfa/methods"))![0];

        // The email-code session is too weak for these operations, and both must answer 428.
        Assert.Equal(HttpStatusCode.PreconditionRequired, (await weak.PostAsync("/api/core/auth/mfa/recovery-codes/regenerate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.PreconditionRequired, (await weak.PostAsJsonAsync("/api/core/auth/mfa/methods/delete", new { method.MethodUid })).StatusCode);
        // Regenerating recovery codes with the strong session must end the other session, so its
        // token gets 401 from /me.
        var codes = (await (await strong.PostAsync("/api/core/auth/mfa/recovery-codes/regenerate", null)).Content.ReadFromJsonAsync<AuthRecoveryCodesResponse>())!.RecoveryCodes;
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient(other.Token).GetAsync("/api/core/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await strong.PostAsJsonAsync("/api/core/auth/mfa/methods/delete", new { method.MethodUid })).StatusCode);
        // Deleting the same method a second time finds nothing and returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await strong.PostAsJsonAsync("/api/core/auth/mfa/methods/delete", new { method.MethodUid })).StatusCode);

        // A new recovery code passes a TOTP challenge once. Reusing it on another challenge must
        // be refused.
        var first = await VerifyAsync(await AddChallengeAsync(user, tenantUid, "totp"), codes[0]);
        var again = await VerifyAsync(await AddChallengeAsync(user, tenantUid, "totp"), codes[0]);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
    }
}

/// <summary>
/// Has its own factory, so the empty SMTP host applies here without affecting the sink used by
/// MultiFactorTests.
/// </summary>
public class MultiFactorWithoutSmtpTests : IClassFixture<CoreApiFactory>
{
    private readonly CoreApiFactory _factory;

    public MultiFactorWithoutSmtpTests(CoreApiFactory factory)
    {
        _factory = factory;
        _factory.Settings["Smtp:Host"] = "";
    }

    [Fact]
    public async Task A_resend_answers_503_when_no_smtp_host_is_set()
    {
        var user = await _factory.SeedUserAsync(Guid.CreateVersion7(), "nosmtp@example.com");
        var token = Guid.NewGuid().ToString("N");
        // This challenge has no tenant, only a user and the email_code method.
        await _factory.AddAsync(new SecondFactorChallengeEntity
        {
            ChallengeUid = Guid.CreateVersion7(), TransactionTokenHash = CoreApiFactory.Sha256Hex(token), UserUid = user.UserUid,
            Method = "email_code", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        });

        var response = await _factory.CreateClient().PostAsJsonAsync("/api/core/auth/mfa/challenges/resend", new { transactionToken = token });

        // With no SMTP host configured, a resend cannot send mail and must answer 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
    }
}
