/*
 * ExampleFactory hosts the example program against two new databases on the shared server, one for
 * core data and one for the example's own data. Before any test runs it seeds three tenants: the
 * platform tenant, a second active tenant and an inactive one. It mints access tokens through the
 * app's own IJwtService, so they pass the host's validation. PartsTests use these pieces to check
 * tenant resolution from API keys or token claims, refusals, permission and role checks, a
 * user-type policy, binary content negotiation, the context action, and UTC timestamps on stored
 * notes. GetAsync and PostBinaryAsync build each request by hand, and AssertProblemAsync checks
 * problem bodies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Core.Api.Controllers.Extensions;
using Core.Api.Example;
using Core.Authentication;
using Core.Contracts;
using Core.Persistence;
using Core.Persistence.Entities.Iam;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Core.Api.Tests;

/// <summary>The example (examples/Core.Api.Example) as its Program joins the parts, on two databases of its own.</summary>
public class ExampleFactory : WebApplicationFactory<Core.Api.Example.Program>, IAsyncLifetime
{
    /// <summary>
    /// The tests expect the API key to resolve to this fixed tenant id.
    /// </summary>
    public const string PlatformTenant = "019b0000-0000-7000-8000-000000000001";
    /// <summary>
    /// These two ids are static and random, so they stay the same for the whole run but differ
    /// between runs.
    /// </summary>
    public static readonly string OtherTenant = Guid.CreateVersion7().ToString(), InactiveTenant = Guid.CreateVersion7().ToString();
    /// <summary>
    /// Twelve hex digits from a GUID. The example database uses the same name with "_example"
    /// appended.
    /// </summary>
    private readonly string _database = "core_parts_" + Guid.NewGuid().ToString("N")[..12];

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Core"] = $"{CoreApiFactory.ServerConnectionString};Database={_database}",
            ["ConnectionStrings:Example"] = $"{CoreApiFactory.ServerConnectionString};Database={_database}_example"
        }));

    /// <summary>
    /// Accessing Services builds and starts the host, so the tenants are seeded after startup and
    /// before the first test. Only the last tenant is marked inactive.
    /// </summary>
    public async Task InitializeAsync()
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CoreDbContext>();
        db.Tenants.AddRange(
            new TenantEntity { TenantId = Guid.Parse(PlatformTenant), IsActive = true },
            new TenantEntity { TenantId = Guid.Parse(OtherTenant), IsActive = true },
            new TenantEntity { TenantId = Guid.Parse(InactiveTenant), IsActive = false });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Stops the host and clears this process's pools first, then drops both databases, each with
    /// IF EXISTS and FORCE.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(CoreApiFactory.ServerConnectionString);
        await connection.OpenAsync();
        foreach (var name in new[] { _database, _database + "_example" })
        {
            await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection);
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>A token signed by the app's IJwtService (the broker's key), issued at the given time for 5 minutes.</summary>
    public string Token(DateTime issuedAtUtc, params (string Type, string Value)[] claims) =>
        Services.GetRequiredService<IJwtService>().CreateAccessToken(
            claims.Select(claim => new Claim(claim.Type, claim.Value)), issuedAtUtc, issuedAtUtc.AddMinutes(5));

    /// <summary>
    /// Issues the token at the current time, so it stays valid for the next five minutes.
    /// </summary>
    public string Token(params (string Type, string Value)[] claims) => Token(DateTime.UtcNow, claims);
}

public class PartsTests : IClassFixture<ExampleFactory>
{
    /// <summary>
    /// The key the example accepts for the platform tenant, which every tenant test expects back.
    /// </summary>
    private const string Key = "local-services-api-key";
    private readonly ExampleFactory _factory;

    public PartsTests(ExampleFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Tenant_actions_return_the_platform_tenant_for_the_key_as_header_compat_header_or_app_token()
    {
        foreach (var path in new[] { "tenant", "service-tenant" })
        {
            // Four ways to reach the tenant: the X-API-Key header, the ApiKey header, an app token
            // with an api_key claim, or a user token for the platform tenant sent with the key
            // header. Each must return the platform tenant.
            foreach (var response in new[]
            {
                await GetAsync(path, null, ("X-API-Key", Key)),
                await GetAsync(path, null, ("ApiKey", Key)),
                await GetAsync(path, _factory.Token(("api_key", Key))),
                await GetAsync(path, _factory.Token(("tenant_id", ExampleFactory.PlatformTenant)), ("X-API-Key", Key))
            })
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(ExampleFactory.PlatformTenant, (await response.Content.ReadFromJsonAsync<Tenant>())!.Uid);
            }
        }
    }

    [Fact]
    public async Task Tenant_actions_refuse_missing_wrong_or_expired_keys_and_users_of_other_tenants()
    {
        foreach (var path in new[] { "tenant", "service-tenant" })
        {
            // With no credentials, both routes must return a 401 problem body.
            await AssertProblemAsync(HttpStatusCode.Unauthorized, await GetAsync(path));
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(path, null, ("X-API-Key", "wrong-key"))).StatusCode);
            // Issued ten minutes ago with a five-minute lifetime, so this token expired five
            // minutes ago and must get 401.
            var expired = _factory.Token(DateTime.UtcNow.AddMinutes(-10), ("api_key", Key));
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(path, expired)).StatusCode);
        }

        var otherUser = _factory.Token(("tenant_id", ExampleFactory.OtherTenant));
        // A valid key with a user from another active tenant gives 403. A user from the inactive
        // tenant gives 401 instead.
        await AssertProblemAsync(HttpStatusCode.Forbidden, await GetAsync("tenant", otherUser, ("X-API-Key", Key)));
        var inactiveUser = _factory.Token(("tenant_id", ExampleFactory.InactiveTenant));
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("tenant", inactiveUser, ("X-API-Key", Key))).StatusCode);
    }

    [Fact]
    public async Task CoreAuthorize_actions_need_a_signed_in_caller_holding_the_permission_or_role()
    {
        // Each tuple gives a route, the claim type it checks, and the value that claim must hold.
        foreach (var (path, type, value) in new[] { ("reports", "permissions", "example.reports.read"), ("admin", "roles", "example-admin") })
        {
            await AssertProblemAsync(HttpStatusCode.Unauthorized, await GetAsync(path));
            // The same claim type with another value must give 403, and the body must name the
            // value that was missing.
            var without = await GetAsync(path, _factory.Token(("user_id", "u-1"), (type, "something.else")));
            Assert.Equal(HttpStatusCode.Forbidden, without.StatusCode);
            Assert.Contains(value, await without.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await GetAsync(path, _factory.Token(("user_id", "u-1"), (type, value)))).StatusCode);
        }

        // The permission may also arrive as one space-separated entry in a scope claim. Two
        // attribute claims whose types differ only in letter case do not stop the request.
        var scopes = _factory.Token(("scope", "openid example.reports.read"), ("abac:site", "a"), ("ABAC:Site", "b"));
        Assert.Equal(HttpStatusCode.OK, (await GetAsync("reports", scopes)).StatusCode);
    }

    [Fact]
    public async Task Staff_policy_passes_an_allowed_user_type_and_refuses_others()
    {
        // A UserType claim of "staff" passes the policy, and the action echoes it back as
        // userType.
        var staff = await GetAsync("staff", _factory.Token(("UserType", "staff")));

        Assert.Equal("staff", (await staff.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("userType").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync("staff", _factory.Token(("UserType", "customer")))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("staff")).StatusCode);
    }

    [Fact]
    public async Task Binary_action_echoes_core_binary_only_for_its_accept_and_content_types()
    {
        // The 255 byte shows that raw bytes come back unchanged.
        byte[] body = [1, 2, 3, 255];
        var echo = await PostBinaryAsync("application/x-core-binary", "application/x-core-binary", body);

        Assert.Equal(HttpStatusCode.OK, echo.StatusCode);
        Assert.Equal("application/x-core-binary", echo.Content.Headers.ContentType!.MediaType);
        Assert.Equal(body, await echo.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await PostBinaryAsync("application/json", "application/x-core-binary", body)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await PostBinaryAsync("text/html, application/x-core-binary", "application/x-core-binary", body)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await PostBinaryAsync("*/*", "application/x-core-binary", body)).StatusCode);
        // A body labelled text/plain is refused with 415, even though the binary type is accepted
        // in reply.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await PostBinaryAsync("application/x-core-binary", "text/plain", body)).StatusCode);
    }

    [Fact]
    public async Task Context_action_shows_the_environment_the_key_tenant_and_the_product_area()
    {
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Add("X-API-Key", Key);
        var context = await client.GetFromJsonAsync<JsonElement>("/api/example/context");

        // WebApplicationFactory runs the host in the Development environment by default.
        Assert.Equal("Development", context.GetProperty("environment").GetString());
        Assert.Equal(ExampleFactory.PlatformTenant, context.GetProperty("tenantUid").GetString());
        Assert.Equal("example", context.GetProperty("productArea").GetString());
    }

    [Fact]
    public async Task Note_is_saved_with_both_utc_timestamps_set()
    {
        var response = await _factory.CreateClient().PostAsync("/api/example/notes", null);
        var note = (await response.Content.ReadFromJsonAsync<ExampleNote>())!;

        // The note must be stamped with the current UTC time, within the last minute, and both
        // stamps must be equal on creation.
        Assert.InRange(note.CreatedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal(note.CreatedAt, note.UpdatedAt);
        using var scope = _factory.Services.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Notes.FindAsync(note.Id);
        // Dividing ticks by 10 compares at microsecond precision, because PostgreSQL keeps
        // microseconds while .NET ticks are 100 ns. For example, ticks ending ...1234567 and
        // ...1234560 both become ...123456.
        Assert.Equal(note.CreatedAt.Ticks / 10, stored!.CreatedAt.Ticks / 10);
        Assert.Equal(DateTimeKind.Utc, stored.UpdatedAt.Kind);
        // Calling SetUtcTimestamps again must move UpdatedAt past CreatedAt.
        stored.SetUtcTimestamps();
        Assert.True(stored.UpdatedAt > stored.CreatedAt);
    }

    /// <summary>
    /// Builds each request separately. A null token sends no Authorization header, and each
    /// name/value pair becomes an extra request header.
    /// </summary>
    private Task<HttpResponseMessage> GetAsync(string path, string? token = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/example/" + path);
        request.Headers.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        return _factory.CreateClient().SendAsync(request);
    }

    /// <summary>
    /// ParseAdd accepts a comma-separated list, so "text/html, application/x-core-binary" becomes
    /// two Accept entries.
    /// </summary>
    private Task<HttpResponseMessage> PostBinaryAsync(string accept, string contentType, byte[] body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/example/binary") { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        request.Headers.Accept.ParseAdd(accept);
        return _factory.CreateClient().SendAsync(request);
    }

    /// <summary>
    /// Checks the HTTP status, the problem+json media type, and a body "status" number equal to the
    /// code, for example 401.
    /// </summary>
    private static async Task AssertProblemAsync(HttpStatusCode status, HttpResponseMessage response)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal((int)status, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetInt32());
    }
}
