/*
 * Drives federated sign-in against an in-memory identity provider stub. SsoApiFactory hosts the
 * stub and routes the API's outgoing factory-made HTTP requests to it. The tests discover
 * providers, start challenges and complete sign-ins. AuthorizeAsync runs the browser leg: it
 * starts a challenge, follows the challenge URL on the stub without redirects, and reads code and
 * state from the stub's redirect. SeedTenantAsync gives each test its own tenant with one OIDC
 * provider and one app-limited provider, so tests sharing the fixture do not collide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Core.Authentication.Sso;
using Core.Contracts;
using Core.Persistence.Entities.Config;
using Core.Persistence.Entities.Iam;
using Core.Primitives;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IdentityProviderProgram = Core.Api.Stubs.IdentityProvider.Program;

namespace Core.Api.Tests;

/// <summary>The program with every HttpClient it makes sent to the identity provider's stand-in, hosted in memory at http://localhost.</summary>
public class SsoApiFactory : CoreApiFactory
{
    /// <summary>
    /// Hosts the stub in its own in-memory server; its handler becomes the API's outgoing transport
    /// below.
    /// </summary>
    public WebApplicationFactory<IdentityProviderProgram> IdentityProvider { get; } = new();

    public SsoApiFactory()
    {
        Settings["MicrosoftEntra:AuthorizationEndpoint"] = "http://localhost/authorize";
        Settings["MicrosoftEntra:TokenEndpoint"] = "http://localhost/token";
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // ConfigureHttpClientDefaults applies to every client built by IHttpClientFactory,
        // replacing its primary handler so those requests reach the stub in process.
        builder.ConfigureTestServices(services => services.ConfigureHttpClientDefaults(
            client => client.ConfigurePrimaryHttpMessageHandler(() => IdentityProvider.Server.CreateHandler())));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The stub host is disposed with the API so its server is released too.
            IdentityProvider.Dispose();
        }

        base.Dispose(disposing);
    }
}

public class SsoTests : IClassFixture<SsoApiFactory>
{
    private const string ReturnUrl = "https://app.test/callback";
    private readonly SsoApiFactory _factory;
    private readonly HttpClient _client;

    public SsoTests(SsoApiFactory factory)
    {
        _factory = factory;
        // An anonymous client, shared by each test instance's requests to the API.
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Providers_offer_entra_and_the_tenant_providers_matching_login_hint_domain_and_context()
    {
        var tenant = await SeedTenantAsync();
        // Returns provider keys in response order, so the assertions check order as well as
        // membership.
        async Task<string[]> KeysAsync(string query) => (await _client.GetFromJsonAsync<AuthProviderDiscoveryResponse>(
            $"/api/core/auth/providers?tenantUid={tenant}&{query}"))!.Providers.Select(p => p.ProviderKey).ToArray();

        Assert.Equal(["microsoft-entra", "acme-oidc", "partner-portal"], await KeysAsync("loginHint=Ann@ACME.test&appId=portal"));
        // A foreign domain and an app outside partner-portal's list leave only entra.
        Assert.Equal(["microsoft-entra"], await KeysAsync("loginHint=ann@other.test&appId=crm"));
        // The robot principal category removes every provider, entra included.
        Assert.Empty(await KeysAsync("principalCategory=robot"));
    }

    [Fact]
    public async Task Start_returns_challenge_urls_and_refuses_missing_fields_and_providers_the_tenant_lacks()
    {
        var tenant = (await SeedTenantAsync()).ToString();
        Task<HttpResponseMessage> StartAsync(string? providerKey, string? returnUrl, string? appId = null)
            => _client.PostAsJsonAsync("/api/core/auth/start", new { providerKey, returnUrl, tenantUid = tenant, appId });

        var entra = await (await StartAsync("microsoft-entra", ReturnUrl)).Content.ReadFromJsonAsync<AuthStartResponse>();
        // Built from the configured authorization endpoint, the core-api client id and the encoded
        // return URL; only this prefix is checked, not the scopes after it.
        Assert.StartsWith("http://localhost/authorize?client_id=core-api&redirect_uri=https%3A%2F%2Fapp.test%2Fcallback&response_type=code&scope=", entra!.ChallengeUrl);
        var configured = await (await StartAsync("partner-portal", ReturnUrl, "portal")).Content.ReadFromJsonAsync<AuthStartResponse>();
        // A configured provider's challengeUrl gets the encoded return URL appended as its only
        // query parameter.
        Assert.Equal("https://partner.test/sign-in?returnUrl=https%3A%2F%2Fapp.test%2Fcallback", configured!.ChallengeUrl);

        // partner-portal is limited to app portal, so crm gets the same 404 as an unknown
        // provider.
        Assert.Equal(HttpStatusCode.NotFound, (await StartAsync("partner-portal", ReturnUrl, "crm")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await StartAsync("okta", ReturnUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await StartAsync(null, ReturnUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await StartAsync("microsoft-entra", null)).StatusCode);
    }

    [Fact]
    public async Task Federated_sign_in_completes_once_for_an_active_user_with_untampered_state()
    {
        var tenant = await SeedTenantAsync();
        var user = await _factory.SeedUserAsync(tenant, "ann@acme.test");
        // An inactive user in the same tenant, used below to show sign-in is refused.
        await _factory.SeedUserAsync(tenant, "gone@acme.test", isActive: false);

        // The mixed-case hint resolves to the user seeded in lower case.
        var (code, state) = await AuthorizeAsync(tenant, "acme-oidc", "Ann@acme.test");
        var signedIn = await (await CompleteAsync("oidc", "acme-oidc", code, state)).Content.ReadFromJsonAsync<LoginResponse>();
        Assert.Equal(user.UserUid.ToString("D"), signedIn!.User!.Uid);
        Assert.False(string.IsNullOrEmpty(signedIn.Token) || string.IsNullOrEmpty(signedIn.RefreshToken));
        // Replaying the same code and state after success must fail.
        Assert.Equal(HttpStatusCode.Unauthorized, (await CompleteAsync("oidc", "acme-oidc", code, state)).StatusCode);

        (code, state) = await AuthorizeAsync(tenant, "microsoft-entra", "ann@acme.test");
        // Changes the character at index 20 of state to 'B' if it was 'A' and to 'A' otherwise, so
        // exactly one character differs; state must be longer than 21 characters.
        Assert.Equal(HttpStatusCode.Unauthorized, (await CompleteAsync("entra", "microsoft-entra", code, state[..20] + (state[20] == 'A' ? 'B' : 'A') + state[21..])).StatusCode);
        // The genuine state still works after the tampered try, so a rejected tampered state does
        // not consume it.
        Assert.Equal(HttpStatusCode.OK, (await CompleteAsync("entra", "microsoft-entra", code, state)).StatusCode);
        // The Entra session records the provider as AzureAD and keeps the groups the stub was
        // given in AuthorizeAsync.
        var session = await _factory.WithDbAsync(db => db.CoreSessions.SingleAsync(s => s.UserUid == user.UserUid && s.ExternalIdentityProvider == "AzureAD"));
        Assert.Equal(["g1", "g2"], session.ExternalGroups!);

        (code, state) = await AuthorizeAsync(tenant, "microsoft-entra", "gone@acme.test");
        Assert.Equal(HttpStatusCode.Unauthorized, (await CompleteAsync("entra", "microsoft-entra", code, state)).StatusCode);

        // A second tenant with a user of the same email, so only the tenant id separates them.
        var other = await SeedTenantAsync();
        await _factory.SeedUserAsync(other, "ann@acme.test");
        (code, state) = await AuthorizeAsync(tenant, "acme-oidc", "ann@acme.test");
        using var scope = _factory.Services.CreateScope();
        var sso = scope.ServiceProvider.GetRequiredService<SsoAuthenticationService>();
        // State issued for the first tenant is replayed against the other tenant through the
        // service directly and must fail.
        Assert.False((await sso.AuthenticateAsync(Uuid7.From(other), "acme-oidc", code, ReturnUrl, state, null)).Success);
    }

    private async Task<(string Code, string State)> AuthorizeAsync(Guid tenant, string providerKey, string loginHint)
    {
        var start = await _client.PostAsJsonAsync("/api/core/auth/start", new { providerKey, returnUrl = ReturnUrl, tenantUid = tenant.ToString(), loginHint });
        var challengeUrl = (await start.Content.ReadFromJsonAsync<AuthStartResponse>())!.ChallengeUrl;
        // Auto-redirect is off so the stub's Location header can be read instead of followed.
        var identityProvider = _factory.IdentityProvider.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The extra groups and roles parameters go to the stub; the session check above expects
        // the groups back.
        var redirect = (await identityProvider.GetAsync(challengeUrl + "&groups=g1,g2&roles=r1")).Headers.Location!;
        // The stub must send the browser back to the return URL given at start.
        Assert.StartsWith(ReturnUrl, redirect.ToString());
        var query = QueryHelpers.ParseQuery(redirect.Query);
        return (query["code"]!, query["state"]!);
    }

    /// <summary>
    /// The path picks the completion endpoint, oidc or entra, while providerKey travels in the
    /// body.
    /// </summary>
    private Task<HttpResponseMessage> CompleteAsync(string path, string providerKey, string code, string state)
        => _client.PostAsJsonAsync($"/api/core/auth/{path}/complete", new { providerKey, code, state, redirectUri = ReturnUrl });

    /// <summary>
    /// Each call creates a tenant with two configuration entries: acme-oidc under tenant.sso,
    /// limited to the acme.test domain, and partner-portal under tenant.auth-provider, limited to
    /// app portal.
    /// </summary>
    private async Task<Guid> SeedTenantAsync()
    {
        var tenant = Guid.CreateVersion7();
        await _factory.AddAsync(new TenantEntity { TenantId = tenant, TenantCode = tenant.ToString("N"), IsActive = true });
        await _factory.AddAsync(Entry("tenant.sso", "acme-oidc", new
        {
            provider = "acme-oidc", isEnabled = true, allowedDomains = new[] { "acme.test" }, clientId = "acme",
            authorizationEndpoint = "http://localhost/authorize", tokenEndpoint = "http://localhost/token"
        }));
        await _factory.AddAsync(Entry("tenant.auth-provider", "partner-portal", new { enabled = true, appIds = new[] { "portal" }, challengeUrl = "https://partner.test/sign-in" }));
        return tenant;

        // A local function that captures the new tenant and serializes the value into ValueJson.
        CoreConfigurationEntry Entry(string scopeType, string key, object value) => new()
        {
            EntryUid = Guid.CreateVersion7(), TenantUid = tenant, ScopeType = scopeType, Key = key, ValueJson = JsonSerializer.Serialize(value)
        };
    }
}
