/*
 * Exercises the passkey endpoints end to end against the in-memory API host from the shared
 * CoreApiFactory fixture. Registration tests follow the full ceremony. BeginAsync fetches the
 * options JSON and a transaction token, MakeCredential acts as a software authenticator over those
 * options, and the completion call posts both back. Deletion tests skip registration and write
 * credential rows straight to the database with AddPasskeyAsync. Every test signs in a freshly
 * seeded user with a random email, so no two tests work with the same user's passkeys.
 */
using System.Formats.Cbor;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Core.Contracts;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.WebUtilities;

namespace Core.Api.Tests;

public class PasskeyTests : IClassFixture<CoreApiFactory>
{
    private const string Api = "/api/core/auth/passkeys";
    /// <summary>
    /// Shared by every test in the class; tests needing different host settings build their own
    /// factory instead.
    /// </summary>
    private readonly CoreApiFactory _factory;

    public PasskeyTests(CoreApiFactory factory)
    {
        _factory = factory;
    }

    private async Task<(IdentityUserEntity User, HttpClient Client)> SignInAsync()
    {
        // A new version 7 Guid is passed as the tenant, and the seeded user's TenantUid is read
        // back for the sign-in, so it must be set by SeedUserAsync.
        var user = await _factory.SeedUserAsync(Guid.CreateVersion7(), $"{Guid.NewGuid():N}@example.com");
        return (user, _factory.CreateClient((await _factory.SignInAsync(user, user.TenantUid!.Value)).Token));
    }

    /// <summary>
    /// Posts with no body; the response's OptionsJson is parsed by the tests as WebAuthn options,
    /// and its TransactionToken must be sent back on completion.
    /// </summary>
    private static async Task<PasskeyChallengeResponse> BeginAsync(HttpClient client)
        => (await (await client.PostAsync($"{Api}/registration/options", null)).Content.ReadFromJsonAsync<PasskeyChallengeResponse>())!;

    private static async Task<List<PasskeyCredentialSummary>> ListAsync(HttpClient client)
        => (await client.GetFromJsonAsync<List<PasskeyCredentialSummary>>(Api))!;

    /// <summary>
    /// Base64url without padding, the same form the tests expect in listed credential ids and send
    /// as delete input.
    /// </summary>
    private static string B64(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);

    // A software authenticator: a new ES256 credential with "none" attestation.
    private static string MakeCredential(string optionsJson, byte[] id, string origin = "http://localhost:5000", string? challenge = null)
    {
        // Defaults to the challenge the server issued, so the credential answers it; callers pass
        // another value to force a challenge mismatch.
        challenge ??= JsonDocument.Parse(optionsJson).RootElement.GetProperty("challenge").GetString();
        // A fresh P-256 key per call; only the public point is used, since "none" attestation
        // carries no signature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var point = key.ExportParameters(false).Q;
        var cose = new CborWriter();
        // COSE_Key map: label 1 kty = 2 (EC2), 3 alg = -7 (ES256), -1 crv = 1 (P-256), -2 x and -3
        // y coordinates; the declared count of 5 must match the pairs written or CborWriter throws
        // at WriteEndMap.
        cose.WriteStartMap(5);
        cose.WriteInt32(1); cose.WriteInt32(2);
        cose.WriteInt32(3); cose.WriteInt32(-7);
        cose.WriteInt32(-1); cose.WriteInt32(1);
        cose.WriteInt32(-2); cose.WriteByteString(point.X!);
        cose.WriteInt32(-3); cose.WriteByteString(point.Y!);
        cose.WriteEndMap();
        // rpIdHash, flags UP|UV|BE|BS|AT, counter, AAGUID, id length, id, key
        byte[] authData = [.. SHA256.HashData("localhost"u8), 0x5D, 0, 0, 0, 0, .. new byte[16], 0, (byte)id.Length, .. id, .. cose.Encode()];
        var att = new CborWriter();
        att.WriteStartMap(3);
        att.WriteTextString("fmt"); att.WriteTextString("none");
        att.WriteTextString("attStmt"); att.WriteStartMap(0); att.WriteEndMap();
        att.WriteTextString("authData"); att.WriteByteString(authData);
        att.WriteEndMap();
        // The rejection test replaces origin with a foreign one to check that clientDataJSON is
        // validated, not just authData.
        var clientData = JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.create", challenge, origin });
        var response = new { attestationObject = B64(att.Encode()), clientDataJSON = B64(clientData) };
        // id and rawId carry the same bytes, both base64url encoded.
        return JsonSerializer.Serialize(new { id = B64(id), rawId = B64(id), type = "public-key", response });
    }

    /// <summary>
    /// Only CredentialId and the owning UserUid matter to the delete tests; the row never goes
    /// through registration.
    /// </summary>
    private Task<PasskeyCredentialEntity> AddPasskeyAsync(IdentityUserEntity user) => _factory.AddAsync(new PasskeyCredentialEntity
    {
        CredentialUid = Guid.CreateVersion7(), UserUid = user.UserUid, CredentialId = RandomNumberGenerator.GetBytes(16), PublicKey = [1], CreatedAtUtc = DateTime.UtcNow
    });

    [Fact]
    public async Task Assertion_options_answer_an_anonymous_caller_and_409_once_signed_in()
    {
        // A client with no token, so the options must be served anonymously.
        var response = await _factory.CreateClient().PostAsync($"{Api}/assertion/options", null);

        var options = JsonDocument.Parse((await response.Content.ReadFromJsonAsync<PasskeyChallengeResponse>())!.OptionsJson).RootElement;
        Assert.Equal("localhost", options.GetProperty("rpId").GetString());
        Assert.NotEmpty(options.GetProperty("challenge").GetString()!);
        var (_, client) = await SignInAsync();
        // The same request from a signed-in user is expected to conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"{Api}/assertion/options", null)).StatusCode);
    }

    [Fact]
    public async Task Software_authenticator_credential_registers_lists_by_name_and_is_excluded()
    {
        var (_, client) = await SignInAsync();
        var begun = await BeginAsync(client);
        var id = RandomNumberGenerator.GetBytes(16);

        // The name sent here is what the listing is expected to show.
        var complete = await client.PostAsJsonAsync($"{Api}/registration/complete", new { begun.TransactionToken, credentialJson = MakeCredential(begun.OptionsJson, id), name = "Laptop" });

        Assert.True((await complete.Content.ReadFromJsonAsync<PasskeyOperationResponse>())!.Completed);
        var listed = Assert.Single(await ListAsync(client));
        // Both backup flags come out true because the flags byte in MakeCredential sets the BE and
        // BS bits.
        Assert.Equal(("Laptop", B64(id), true, true), (listed.Name, listed.CredentialId, listed.IsBackupEligible, listed.IsBackedUp));
        // A second registration attempt must exclude the credential just stored, listing its id
        // first.
        var next = JsonDocument.Parse((await BeginAsync(client)).OptionsJson).RootElement;
        Assert.Equal(B64(id), next.GetProperty("excludeCredentials")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task Registration_rejects_malformed_mismatched_spent_or_foreign_with_400()
    {
        var (_, client) = await SignInAsync();
        // A transaction begun by a different signed-in user, completed below with this user's
        // client.
        var foreign = await BeginAsync((await SignInAsync()).Client);
        // Used by two cases below, so the second use finds it already consumed.
        var spent = await BeginAsync(client);
        var id = RandomNumberGenerator.GetBytes(16);
        // Starts a fresh transaction for each case unless one is supplied.
        async Task<HttpStatusCode> CompleteAsync(Func<string, string> credential, PasskeyChallengeResponse? begun = null)
        {
            begun ??= await BeginAsync(client);
            var body = new { begun.TransactionToken, credentialJson = credential(begun.OptionsJson) };
            return (await client.PostAsJsonAsync($"{Api}/registration/complete", body)).StatusCode;
        }

        // The cases run in order: the second spends the token with a foreign origin, so the fourth
        // reuses it with a valid credential and still expects 400, meaning a failed completion
        // consumes the token; the third answers a challenge that was never issued, and the fifth
        // completes another user's transaction.
        HttpStatusCode[] codes =
        [
            await CompleteAsync(_ => "{not json"),
            await CompleteAsync(options => MakeCredential(options, id, origin: "https://evil.example"), spent),
            await CompleteAsync(options => MakeCredential(options, id, challenge: B64(id))),
            await CompleteAsync(options => MakeCredential(options, id), spent),
            await CompleteAsync(options => MakeCredential(options, id), foreign)
        ];

        Assert.All(codes, code => Assert.Equal(HttpStatusCode.BadRequest, code));
        // None of the five attempts may leave a credential behind.
        Assert.Empty(await ListAsync(client));
    }

    [Fact]
    public async Task Delete_with_strong_sign_in_removes_it_and_revokes_other_sessions()
    {
        var (user, client) = await SignInAsync();
        // A second session for the same user; its refresh token proves the delete revoked other
        // sessions.
        var other = await _factory.SignInAsync(user, user.TenantUid!.Value);
        var passkey = await AddPasskeyAsync(user);

        var response = await client.PostAsJsonAsync($"{Api}/delete", new { credentialId = B64(passkey.CredentialId) });

        Assert.True((await response.Content.ReadFromJsonAsync<PasskeyOperationResponse>())!.Completed);
        Assert.Empty(await ListAsync(client));
        // Refreshing the other session from an anonymous client must now fail.
        var refresh = await _factory.CreateClient().PostAsJsonAsync("/api/core/auth", new { other.RefreshToken });
        Assert.Equal(HttpStatusCode.Unauthorized, refresh.StatusCode);
    }

    [Fact]
    public async Task Delete_answers_404_unknown_or_foreign_400_malformed_428_without_strong_sign_in()
    {
        var (user, client) = await SignInAsync();
        var own = await AddPasskeyAsync(user);
        var foreign = await AddPasskeyAsync((await SignInAsync()).User);
        // Only the SHA-256 hex of the token and of the code is stored, so the verify call below
        // can present the raw values.
        var transactionToken = Guid.NewGuid().ToString("N");
        await _factory.AddAsync(new SecondFactorChallengeEntity
        {
            ChallengeUid = Guid.CreateVersion7(), TransactionTokenHash = CoreApiFactory.Sha256Hex(transactionToken), UserUid = user.UserUid,
            Method = "email_code", CodeHash = CoreApiFactory.Sha256Hex("246810"), ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        });
        // Signs in through the email code challenge, giving the session that the 428 case uses.
        var weak = await _factory.CreateClient().PostAsJsonAsync("/api/core/auth/mfa/challenges/verify", new { transactionToken, code = "246810" });
        var weakClient = _factory.CreateClient((await weak.Content.ReadFromJsonAsync<LoginResponse>())!.Token);
        async Task<int> DeleteAsync(HttpClient caller, string credentialId)
            => (int)(await caller.PostAsJsonAsync($"{Api}/delete", new { credentialId })).StatusCode;

        Assert.Equal(404, await DeleteAsync(client, B64(new byte[16])));
        // Another user's credential gets the same 404 as an unknown id, so its existence is not
        // revealed.
        Assert.Equal(404, await DeleteAsync(client, B64(foreign.CredentialId)));
        Assert.Equal(400, await DeleteAsync(client, "not base64!"));
        // Only this case uses the email-code session, so the 428 depends on how the caller signed
        // in, not on the credential.
        Assert.Equal(428, await DeleteAsync(weakClient, B64(own.CredentialId)));
        // The caller's own passkey survives every refused attempt.
        Assert.Single(await ListAsync(client));
    }

    [Fact]
    public async Task With_the_relying_party_unset_passkey_actions_answer_404()
    {
        // A separate factory because the setting must be in place before the host starts; it is
        // not a fixture, so the finally block disposes it.
        var factory = new CoreApiFactory();
        factory.Settings["Passkeys:RelyingPartyId"] = "";
        try
        {
            Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().PostAsync($"{Api}/assertion/options", null)).StatusCode);
        }
        finally
        {
            await ((IAsyncLifetime)factory).DisposeAsync();
        }
    }
}
