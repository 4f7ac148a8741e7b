/*
 * Hosts the program in memory on a PostgreSQL database that no other factory shares, and gives
 * tests shortcuts that reach past the HTTP surface. Test classes write configuration into
 * Settings, which is read once when the host is first built. WithDbAsync and AddAsync let tests
 * seed entities directly through a scoped CoreDbContext. SignInAsync combines both: it stores a
 * TOTP method and a pending challenge for a user, then completes that challenge over HTTP to get a
 * real token. DisposeAsync stops the host before it drops the database.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Core.Contracts;
using Core.Persistence;
using Core.Persistence.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using OtpNet;

namespace Core.Api.Tests;

/// <summary>
/// The program as Program.cs joins it, on a PostgreSQL database of its own (created at start, dropped at the end).
/// One per test class (IClassFixture).
/// </summary>
public class CoreApiFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// The server-level connection string has no Database part. DisposeAsync and DatabaseDownTests
    /// connect with it to drop the test database from outside.
    /// </summary>
    public static readonly string ServerConnectionString =
        Environment.GetEnvironmentVariable("CORE_TEST_POSTGRES") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// Takes the first 16 hex digits of a hyphen-free GUID, so the name is 10 + 16 = 26 characters,
    /// different for each factory, and valid as an unquoted PostgreSQL name.
    /// </summary>
    public string DatabaseName { get; } = "core_test_" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>Settings laid over appsettings.json for this factory's program.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    /// <summary>
    /// Runs when the host is first built, that is, on the first CreateClient call or Services
    /// access. Settings written after that moment have no effect.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The Database part is appended here, not in a constructor, so this factory's own name
        // always wins over any ConnectionStrings:Core entry a test class might have added.
        Settings["ConnectionStrings:Core"] = $"{ServerConnectionString};Database={DatabaseName}";
        builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(Settings));
    }

    /// <summary>
    /// Nothing is prepared ahead of time. The host, and anything it sets up at start, comes up
    /// lazily on first use.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    async Task IAsyncLifetime.DisposeAsync()
    {
        // Stops the host first so that its connections are returned to the pool and can be
        // cleared.
        await base.DisposeAsync();
        // Pools are per process, and TestServer runs in this process, so this also closes the idle
        // connections the host opened to the test database.
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(ServerConnectionString);
        await connection.OpenAsync();
        // IF EXISTS is needed because DatabaseDownTests drops its database mid-test. WITH (FORCE)
        // ends any sessions still attached.
        await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{DatabaseName}\" WITH (FORCE)", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Each call opens its own DI scope, so every action gets a fresh CoreDbContext that is
    /// disposed with the scope. Entities stay tracked only within the call.
    /// </summary>
    public async Task<T> WithDbAsync<T>(Func<CoreDbContext, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<CoreDbContext>());
    }

    /// <summary>
    /// Wraps the action so it fits the generic overload, and throws away the placeholder result.
    /// </summary>
    public Task WithDbAsync(Func<CoreDbContext, Task> action) => WithDbAsync(async db => { await action(db); return true; });

    /// <summary>
    /// Returns the same instance it saved, so callers can read its keys and values after the
    /// insert.
    /// </summary>
    public async Task<T> AddAsync<T>(T entity) where T : class
    {
        await WithDbAsync(async db => { db.Add(entity); await db.SaveChangesAsync(); });
        return entity;
    }

    public Task<IdentityUserEntity> SeedUserAsync(Guid tenantUid, string email, bool isActive = true) => AddAsync(new IdentityUserEntity
    {
        UserUid = Guid.CreateVersion7(),
        TenantUid = tenantUid,
        EmailAddress = email,
        DisplayName = email.Split('@')[0],
        UserType = "staff",
        IsActive = isActive,
        CreatedAtUtc = DateTime.UtcNow
    });

    /// <summary>
    /// Produces a 64-character lower-case hex digest of the UTF-8 bytes. Challenges store only this
    /// hash of their transaction token, while tests keep and send the plain token.
    /// </summary>
    public static string Sha256Hex(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Signs the user in as a user would after a password step: a TOTP challenge record (what the password sign-in
    /// would issue) verified with a current code. Returns the broker's LoginResponse (acr urn:core:aal2).
    /// </summary>
    public async Task<LoginResponse> SignInAsync(IdentityUserEntity user, Guid tenantUid, string? productCode = null, string? appId = null)
    {
        // Twenty random bytes (160 bits) encode to 32 Base32 characters. The same string later
        // yields the current TOTP code.
        var sharedKey = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var transactionToken = Guid.NewGuid().ToString("N");
        // The active method must be saved before the verify call so there is a key to check the
        // code against.
        await AddAsync(new SecondFactorMethodEntity
        {
            MethodUid = Guid.CreateVersion7(),
            UserUid = user.UserUid,
            MethodType = "totp",
            SharedKey = sharedKey,
            Status = "active",
            CreatedAtUtc = DateTime.UtcNow,
            ActivatedAtUtc = DateTime.UtcNow
        });
        // The challenge carries the caller's product and application values and stays open for
        // five minutes.
        await AddAsync(new SecondFactorChallengeEntity
        {
            ChallengeUid = Guid.CreateVersion7(),
            TransactionTokenHash = Sha256Hex(transactionToken),
            UserUid = user.UserUid,
            TenantUid = tenantUid,
            ProductCode = productCode,
            ApplicationId = appId,
            Method = "totp",
            ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5)
        });

        // Uses an anonymous client because the transaction token alone identifies the challenge.
        var response = await CreateClient().PostAsJsonAsync("/api/core/auth/mfa/challenges/verify", new
        {
            transactionToken,
            code = new Totp(Base32Encoding.ToBytes(sharedKey)).ComputeTotp()
        });
        // A failed verification throws here, so a broken sign-in stops the test at this point and
        // not at a later assertion.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    /// <summary>
    /// Every call returns a new client that carries the given bearer token on all requests.
    /// </summary>
    public HttpClient CreateClient(string accessToken)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }
}
