/*
 * Builds and runs the example web host: it registers controllers, two Npgsql contexts (Core for
 * tenants, Example for notes), JWT bearer authentication, a staff policy and the services that the
 * controller's tenant filters and context provider resolve. After building, it creates both
 * databases if they are absent, then sets up the middleware in a fixed order before mapping the
 * controllers.
 */
using Core.Api.Controllers;
using Core.Api.Controllers.Extensions;
using Core.Api.Security;
using Core.Authentication;
using Core.Authentication.JwtAuthentication;
using Core.Authentication.Tenancy;
using Core.Configuration;
using Core.Persistence;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Core.Api.Example;

/// <summary>
/// The start of a Core controller's service outside this repository, wiring the Core.Api parts its controller shows.
/// It shares the Core service's token settings, services API key, platform tenant and database (for tenants).
/// </summary>
public class Program
{
    /// <summary>
    /// ExampleController's [Authorize(Policy = Program.StaffPolicy)] reads this constant, so the
    /// policy registered below and the attribute always agree.
    /// </summary>
    public const string StaffPolicy = "StaffOnly";

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddControllers();
        // Each context reads its connection string from IConfiguration when it is built, so "Core"
        // and "Example" can point at different databases.
        builder.Services.AddDbContext<CoreDbContext>((services, options) =>
            options.UseNpgsql(services.GetRequiredService<IConfiguration>().GetConnectionString("Core")));
        builder.Services.AddDbContext<ExampleDbContext>((services, options) =>
            options.UseNpgsql(services.GetRequiredService<IConfiguration>().GetConnectionString("Example")));

        builder.Services.Configure<JwtSettings>(builder.Configuration.GetSection(JwtSettings.SectionName));
        builder.Services.AddSingleton<IJwtService, JwtService>();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
        // The bearer options take IJwtService from the container, so incoming tokens are checked
        // with the same JwtSettings issuer, audience and key that JwtService signs with.
        builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IJwtService>((options, jwtService) =>
            {
                // Keeps claim types as they appear in the token ("sub", "roles"), which matches
                // NameClaimType and RoleClaimType in CreateValidationParameters; with mapping on,
                // those claims would be renamed and not found.
                options.MapInboundClaims = false;
                options.TokenValidationParameters = jwtService.CreateValidationParameters();
            });
        builder.Services.AddAuthorization(options =>
            options.AddPolicy(StaffPolicy, policy => policy.AddRequirements(new UserTypeRequirement("staff"))));
        // The handler is what can satisfy UserTypeRequirement; a requirement that no handler meets
        // makes the policy fail for every caller.
        builder.Services.AddSingleton<IAuthorizationHandler, UserTypeAuthorizationHandler>();

        builder.Services.Configure<CoreApiOptions>(builder.Configuration.GetSection(CoreApiOptions.SectionName));
        builder.Services.AddHttpContextAccessor();
        // Registered as scoped because it depends on CoreDbContext, which AddDbContext registers
        // per scope.
        builder.Services.AddScoped<ICurrentTenantResolver, CurrentTenantResolver>();
        builder.Services.AddSingleton<IAppAccessTokenService, AppAccessTokenService>();
        builder.Services.AddScoped<IConfigurationResolutionContextProvider, HttpContextResolutionContextProvider>();

        var app = builder.Build();

        // The contexts are scoped, so they are resolved from a short-lived scope; EnsureCreated
        // builds the schema only when the database does not exist yet.
        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<CoreDbContext>().Database.EnsureCreated();
            scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();
        }

        app.UseApiKeyHeaderCompatibility();
        app.UseApiProblemDetailsForEmptyAuthFailures();
        // Authentication must run before UseAuthorization so that the user is set when policies
        // and [Authorize] are evaluated.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseCoreClaimsAuthorization();
        app.MapControllers();

        app.Run();
    }
}
