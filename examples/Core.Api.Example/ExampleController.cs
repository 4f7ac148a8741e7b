using Core.Api.Controllers;
using Core.Api.Controllers.Authorization;
using Core.Api.Controllers.Extensions;
using Core.Api.Formatters;
using Core.Configuration;
using Core.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

namespace Core.Api.Example;

/// <summary>Plays a Core controller that uses the parts Core.Api offers, one action each.</summary>
[Route("api/example")]
public sealed class ExampleController : CoreApiController, IHasCurrentTenant
{
    private readonly ExampleDbContext _dbContext;
    private readonly IConfigurationResolutionContextProvider _contextProvider;

    public ExampleController(ExampleDbContext dbContext, IConfigurationResolutionContextProvider contextProvider)
    {
        _dbContext = dbContext;
        _contextProvider = contextProvider;
    }

    public Tenant? CurrentTenant { get; set; }

    /// <summary>The tenant of the caller's API key (X-API-Key, ApiKey or an app access token).</summary>
    [HttpGet("tenant")]
    [RequireApiKeyTenant]
    public Tenant? GetApiKeyTenant() => RequireApiKeyTenantAttribute.GetCurrentTenant(HttpContext);

    /// <summary>The tenant [AuthorizeService] handed to this controller.</summary>
    [HttpGet("service-tenant")]
    [AuthorizeService]
    public Tenant? GetServiceTenant() => CurrentTenant;

    [HttpGet("reports")]
    [CoreAuthorize(Permission = "example.reports.read")]
    public IActionResult GetReports() => Ok(new { permission = "example.reports.read" });

    [HttpGet("admin")]
    [CoreAuthorize(Role = "example-admin")]
    public IActionResult GetAdmin() => Ok(new { role = "example-admin" });

    [HttpGet("staff")]
    [Authorize(Policy = Program.StaffPolicy)]
    public IActionResult GetStaff() => Ok(new { userType = HttpContext.GetUserType() });

    /// <summary>Echoes an application/x-core-binary body; selected only for Accept: application/x-core-binary.</summary>
    [HttpPost("binary")]
    [AcceptHeader(ContentTypeHelpers.CoreBinaryContentType)]
    public async Task<IActionResult> EchoBinaryAsync()
    {
        var rejection = RejectUnsupportedRequestContentType();
        if (rejection is not null)
        {
            return rejection;
        }

        // The helpers wrap the body streams in synchronous BinaryReader/BinaryWriter: the request body is read
        // into its buffer first, and synchronous writes are allowed for this one response.
        Request.EnableBuffering();
        await Request.Body.DrainAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        Request.Body.Position = 0;
        HttpContext.Features.GetRequiredFeature<IHttpBodyControlFeature>().AllowSynchronousIO = true;

        using var reader = Request.BodyAsBinaryReader();
        var writer = Response.StartCoreBinaryResponse();
        writer.Write(reader.ReadBytes((int)Request.Body.Length));
        writer.Flush();
        return new EmptyResult();
    }

    /// <summary>Does the host's part (the key's tenant and this example's product area), then reads the provider.</summary>
    [HttpGet("context")]
    [RequireApiKeyTenant]
    public ConfigurationResolutionContext GetResolutionContext()
    {
        HttpContext.Items["TenantUid"] = RequireApiKeyTenantAttribute.GetCurrentTenant(HttpContext)?.Uid;
        HttpContext.Items["ProductArea"] = "example";
        return _contextProvider.GetContext();
    }

    /// <summary>Saves a note stamped with SetUtcTimestamps and returns it with its timestamps.</summary>
    [HttpPost("notes")]
    public async Task<ExampleNote> CreateNoteAsync()
    {
        var note = new ExampleNote { Id = Guid.CreateVersion7() };
        note.SetUtcTimestamps();
        _dbContext.Notes.Add(note);
        await _dbContext.SaveChangesAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        return note;
    }
}
