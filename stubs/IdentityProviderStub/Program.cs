// A stand-in for Microsoft Entra ID and other OIDC providers, for local runs and
// tests. It is NOT a real identity provider: it signs in whoever login_hint names, with no password or consent.
//   GET /authorize?client_id&redirect_uri&state&login_hint[&groups=a,b][&roles=r][&code_challenge&code_challenge_method]
//       redirects to redirect_uri?code=<one-time code>&state=<state>.
//   POST /token (form: grant_type=authorization_code, code, redirect_uri, client_id[, client_secret][, code_verifier])
//       exchanges that code once for {id_token, access_token, token_type}. The ID token (a JWT signed HS256 with a
//       key made at start) carries email, preferred_username, groups, roles, aud = client_id and exp (10 minutes).
//       client_secret is accepted as sent; the PKCE verifier is checked when the authorize call carried a challenge.
// Start: dotnet run --project stubs/IdentityProviderStub --urls http://localhost:5199
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Core.Api.Stubs.IdentityProvider;

public class Program
{
    private sealed record CodeGrant(
        string ClientId, string RedirectUri, string Email, string[] Groups, string[] Roles, string? CodeChallenge, string? CodeChallengeMethod);

    private static readonly ConcurrentDictionary<string, CodeGrant> CodeGrants = new();
    /// <summary>
    /// The key is never published, so tokens can be checked only inside this process. Entra ID
    /// instead signs with RS256 and publishes its keys.
    /// </summary>
    private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

    public static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapGet("/authorize", Authorize);
        app.MapPost("/token", TokenAsync);
        app.Run();
    }

    private static IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        string? clientId = query["client_id"], redirectUri = query["redirect_uri"], loginHint = query["login_hint"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(redirectUri) || string.IsNullOrWhiteSpace(loginHint))
        {
            return Results.BadRequest(new { error = "invalid_request", error_description = "client_id, redirect_uri and login_hint are required." });
        }

        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        CodeGrants[code] = new CodeGrant(
            clientId, redirectUri, loginHint.Trim(), Split(query["groups"]), Split(query["roles"]), query["code_challenge"], query["code_challenge_method"]);
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
    }

    private static async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
        {
            return Results.BadRequest(new { error = "invalid_request" });
        }

        var form = await request.ReadFormAsync().ConfigureAwait(false);
        if (form["grant_type"].ToString() != "authorization_code")
        {
            return Results.BadRequest(new { error = "unsupported_grant_type" });
        }

        if (!CodeGrants.TryRemove(form["code"].ToString(), out var grant)
            || grant.ClientId != form["client_id"].ToString()
            || grant.RedirectUri != form["redirect_uri"].ToString()
            || !VerifierMatches(grant, form["code_verifier"].ToString()))
        {
            return Results.BadRequest(new { error = "invalid_grant" });
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var idToken = SignJwt(new Dictionary<string, object>
        {
            ["iss"] = $"{request.Scheme}://{request.Host}",
            ["sub"] = grant.Email,
            ["aud"] = grant.ClientId,
            ["email"] = grant.Email,
            ["preferred_username"] = grant.Email,
            ["groups"] = grant.Groups,
            ["roles"] = grant.Roles,
            ["iat"] = now,
            ["exp"] = now + 600
        });
        return Results.Json(new { id_token = idToken, access_token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), token_type = "Bearer" });
    }

    private static bool VerifierMatches(CodeGrant grant, string verifier)
    {
        if (string.IsNullOrEmpty(grant.CodeChallenge))
        {
            return true;
        }

        var expected = grant.CodeChallengeMethod == "plain" ? verifier : Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return verifier.Length > 0 && expected == grant.CodeChallenge;
    }

    private static string[] Split(StringValues values)
        => values.SelectMany(value => (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).ToArray();

    private static string SignJwt(Dictionary<string, object> claims)
    {
        var content = Encode(new { alg = "HS256", typ = "JWT" }) + "." + Encode(claims);
        return content + "." + Base64Url.EncodeToString(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(content)));

        static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
    }
}
