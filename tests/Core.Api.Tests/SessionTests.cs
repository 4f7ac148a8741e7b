/*
 * Checks the signed-in user's view of itself and the lifecycle of its sessions through the auth
 * endpoints, using CoreApiFactory to seed users, roles and assignments and to mint sessions. The
 * identity test seeds roles that differ in tenant, product, application and active state, then
 * expects only the matching ones in both the me response and the JWT roles claims. The other tests
 * cover listing and revoking sessions, logout, and refresh token rotation, each on a user in a
 * fresh tenant.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using Core.Contracts;
using Core.Persistence.Entities;
using Microsoft.EntityFrameworkCore;

namespace Core.Api.Tests;

public class SessionTests : IClassFixture<CoreApiFactory>
{
    private readonly CoreApiFactory _factory;

    public SessionTests(CoreApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// A new tenant per call, returned so the test can sign into it.
    /// </summary>
    private async Task<(IdentityUserEntity User, Guid TenantUid)> SeedAsync()
    {
        var tenantUid = Guid.CreateVersion7();
        return (await _factory.SeedUserAsync(tenantUid, $"{Guid.NewGuid():N}@example.com"), tenantUid);
    }

    /// <summary>
    /// TenantUid and ProductCode may be null; PermissionsJson is stored as given.
    /// </summary>
    private Task<SecurityRoleEntity> AddRoleAsync(string code, Guid? tenantUid, string? productCode, string permissionsJson, bool isActive = true)
        => _factory.AddAsync(new SecurityRoleEntity { RoleUid = Guid.CreateVersion7(), Code = code, TenantUid = tenantUid, ProductCode = productCode, PermissionsJson = permissionsJson, IsActive = isActive });

    /// <summary>
    /// A null tenantUid leaves the assignment unscoped by tenant; appId limits it to one
    /// application.
    /// </summary>
    private Task AssignAsync(IdentityUserEntity user, SecurityRoleEntity role, Guid? tenantUid, string? appId = null)
        => _factory.AddAsync(new SecurityRoleAssignmentEntity { AssignmentUid = Guid.CreateVersion7(), UserUid = user.UserUid, RoleUid = role.RoleUid, TenantUid = tenantUid, ApplicationId = appId, IsActive = true });

    [Fact]
    public async Task Me_returns_the_user_scope_methods_and_roles_resolved_for_tenant_app_and_product()
    {
        var (user, tenantUid) = await SeedAsync();
        // Of the six roles only two match a core/portal sign-in in this tenant: viewer by tenant
        // and product, and admin, which has no tenant or product and is assigned for the portal
        // app; the rest fail on tenant, app, product or the inactive flag.
        await AssignAsync(user, await AddRoleAsync("viewer", tenantUid, "core", """["orders.read"]"""), tenantUid);
        // Object form holding one space-separated string; the expected permissions show it split
        // into orders.write and users.read.
        await AssignAsync(user, await AddRoleAsync("admin", null, null, """{"permissions":"orders.write users.read"}"""), null, "portal");
        await AssignAsync(user, await AddRoleAsync("other-tenant", null, null, """["x.other"]"""), Guid.CreateVersion7());
        await AssignAsync(user, await AddRoleAsync("other-app", null, null, """["x.app"]"""), tenantUid, "mobile");
        await AssignAsync(user, await AddRoleAsync("other-product", tenantUid, "billing", """["x.product"]"""), tenantUid);
        await AssignAsync(user, await AddRoleAsync("inactive", tenantUid, null, """["x.inactive"]""", isActive: false), tenantUid);

        // Product core and app portal are what the role filtering is matched against.
        var login = await _factory.SignInAsync(user, tenantUid, "core", "portal");
        var me = await _factory.CreateClient(login.Token).GetFromJsonAsync<AuthMeResponse>("/api/core/auth/me");

        Assert.Equal(user.EmailAddress, me!.User!.Email);
        Assert.Equal(tenantUid.ToString(), me.ActiveTenantUid);
        Assert.Equal(("core", "portal"), (me.ProductCode, me.AppId));
        Assert.Equal(["admin", "viewer"], me.Roles);
        // A sorted union of the matching roles' permissions plus core.auth.login, which no seeded
        // role grants.
        Assert.Equal(["core.auth.login", "orders.read", "orders.write", "users.read"], me.Permissions);
        Assert.Equal(["password", "totp"], me.AuthenticationMethods);
        Assert.Equal("urn:core:aal2", me.AuthenticationAssurance);
        Assert.NotNull(me.AuthenticatedAtUtc);
        var token = new JwtSecurityTokenHandler().ReadJwtToken(login.Token);
        // Roles also reach the access token as repeated "roles" claims; Order makes the check
        // independent of claim order.
        Assert.Equal(["admin", "viewer"], token.Claims.Where(claim => claim.Type == "roles").Select(claim => claim.Value).Order());
    }

    [Fact]
    public async Task Sessions_are_listed_with_the_current_one_marked_and_another_can_be_revoked()
    {
        var (user, tenantUid) = await SeedAsync();
        var first = await _factory.SignInAsync(user, tenantUid);
        var second = await _factory.SignInAsync(user, tenantUid);
        // Acting with the second token makes the second session the current one.
        var client = _factory.CreateClient(second.Token);

        var sessions = await client.GetFromJsonAsync<List<AuthSessionSummary>>("/api/core/auth/sessions");
        Assert.Equal(2, sessions!.Count);
        // Exactly one listed session may be unmarked, and it belongs to the first sign-in.
        var other = Assert.Single(sessions, session => !session.IsCurrent);

        // A value that is not a uid is refused before anything is revoked.
        var malformed = await client.PostAsJsonAsync("/api/core/auth/sessions/revoke", new { sessionUid = "not-a-uid" });
        var revoke = await client.PostAsJsonAsync("/api/core/auth/sessions/revoke", new { sessionUid = other.SessionUid });

        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.Equal(1, (await revoke.Content.ReadFromJsonAsync<AuthSessionRevokeResponse>())!.RevokedCount);
        // Revocation is expected to reject the first session's access token at once, not only its
        // refresh.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient(first.Token).GetAsync("/api/core/auth/me")).StatusCode);
        Assert.Single((await client.GetFromJsonAsync<List<AuthSessionSummary>>("/api/core/auth/sessions"))!);
    }

    [Fact]
    public async Task Logout_revokes_the_current_session_so_me_answers_401_problem()
    {
        var (user, tenantUid) = await SeedAsync();
        var client = _factory.CreateClient((await _factory.SignInAsync(user, tenantUid)).Token);

        var logout = await client.PostAsync("/api/core/auth/logout", null);
        var me = await client.GetAsync("/api/core/auth/me");

        Assert.True((await logout.Content.ReadFromJsonAsync<AuthLogoutResponse>())!.LoggedOut);
        Assert.Equal(HttpStatusCode.Unauthorized, me.StatusCode);
        // The 401 body is expected as problem details.
        Assert.Equal("application/problem+json", me.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Refresh_rotates_the_refresh_token_once()
    {
        var (user, tenantUid) = await SeedAsync();
        var login = await _factory.SignInAsync(user, tenantUid, "core");
        var client = _factory.CreateClient();

        // The same refresh token twice: the first use rotates it, so the replay must be refused.
        var refreshed = await client.PostAsJsonAsync("/api/core/auth", new { refreshToken = login.RefreshToken });
        var replayed = await client.PostAsJsonAsync("/api/core/auth", new { refreshToken = login.RefreshToken });
        // An empty token is a bad request, not an authentication failure.
        var missing = await client.PostAsJsonAsync("/api/core/auth", new { refreshToken = "" });

        var rotated = await refreshed.Content.ReadFromJsonAsync<LoginResponse>();
        Assert.NotEqual(login.RefreshToken, rotated!.RefreshToken);
        Assert.Equal(HttpStatusCode.Unauthorized, replayed.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var me = await _factory.CreateClient(rotated.Token).GetFromJsonAsync<AuthMeResponse>("/api/core/auth/me");
        // The rotated session keeps the product and assurance level of the original sign-in.
        Assert.Equal(("core", "urn:core:aal2"), (me!.ProductCode, me.AuthenticationAssurance));
        // The access token from before the refresh stops working once the session is rotated.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient(login.Token).GetAsync("/api/core/auth/me")).StatusCode);
        var stored = await _factory.WithDbAsync(db => db.CoreSessions.Where(session => session.UserUid == user.UserUid).ToListAsync());
        // Neither raw refresh token may appear as a stored RefreshTokenHash.
        Assert.DoesNotContain(stored, session => session.RefreshTokenHash == login.RefreshToken || session.RefreshTokenHash == rotated.RefreshToken);
    }
}
