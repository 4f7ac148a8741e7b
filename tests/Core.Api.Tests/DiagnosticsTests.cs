/*
 * End-to-end checks of the program's diagnostic surface. They cover the echo endpoint in JSON and
 * in the custom binary form, refusal of other media types, problem bodies, liveness, readiness and
 * health probes, the per-area database probe, and the OpenAPI document. Each class gets its own
 * CoreApiFactory through IClassFixture. DatabaseDownTests can therefore drop its database in the
 * middle of a test without touching the database used by DiagnosticsTests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Core.Contracts;
using Npgsql;

namespace Core.Api.Tests;

public class DiagnosticsTests : IClassFixture<CoreApiFactory>
{
    private readonly CoreApiFactory _factory;

    public DiagnosticsTests(CoreApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Echo_answers_json_with_mirrored_message_and_security_headers()
    {
        // The test expects doMirror with numberOfResponsesToReturn 2 to produce two numbered lines
        // joined by "\n".
        var response = await _factory.CreateClient().PostAsJsonAsync("/echo", new { message = "hi", correlationString = "c-1", doMirror = true, numberOfResponsesToReturn = 2 });

        response.EnsureSuccessStatusCode();
        var echo = await response.Content.ReadFromJsonAsync<EchoResponse>();
        Assert.Equal("1: hi\n2: hi", echo!.Message);
        Assert.Equal("c-1", echo.CorrelationString);
        // These are response headers, not content headers, so they are read from response.Headers.
        Assert.Equal("nosniff", response.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("DENY", response.Headers.GetValues("X-Frame-Options").Single());
    }

    [Fact]
    public async Task Echo_reads_and_writes_the_core_binary_form()
    {
        // Builds the request body in BinaryWriter's layout, which the server must read in the same
        // order. A bool is 1 byte, an int is 4 bytes, and the string is a one-byte 7-bit length
        // (6) followed by "binary". That totals 1 + 7 + 1 + 1 + 4 + 4 + 1 = 19 bytes.
        using var body = new MemoryStream();
        // Disposing the writer at the end of this block flushes it before ToArray runs. leaveOpen
        // keeps the stream for the outer using.
        using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(true);
            writer.Write("binary");
            writer.Write(false);
            writer.Write(false);
            writer.Write(1);
            writer.Write(0);
            writer.Write(false);
        }

        // Both the body type and Accept name the binary form, so the request is read and answered
        // in that form.
        var request = new HttpRequestMessage(HttpMethod.Post, "/echo") { Content = new ByteArrayContent(body.ToArray()) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-core-binary");
        request.Headers.Accept.ParseAdd("application/x-core-binary");
        var response = await _factory.CreateClient().SendAsync(request);

        response.EnsureSuccessStatusCode();
        Assert.Equal("application/x-core-binary", response.Content.Headers.ContentType!.MediaType);
        // Reads the reply in the same BinaryWriter layout: a string, a bool, and then a string
        // that must parse as a date. Only its format is checked, not its value.
        using var reader = new BinaryReader(await response.Content.ReadAsStreamAsync());
        Assert.Equal("Echo acknowledged: binary", reader.ReadString());
        Assert.False(reader.ReadBoolean());
        Assert.True(DateTime.TryParse(reader.ReadString(), out _));
    }

    [Fact]
    public async Task Echo_refuses_other_content_types_and_reports_requested_errors()
    {
        var client = _factory.CreateClient();

        // A text/plain body is refused with 415 before any echo handling takes place.
        var text = await client.PostAsync("/echo", new StringContent("hi", Encoding.UTF8, "text/plain"));
        // generateError asks the endpoint to fail, and the failure must come back as a 400 problem
        // document.
        var error = await client.PostAsJsonAsync("/echo", new { message = "x", generateError = true });

        Assert.Equal(HttpStatusCode.UnsupportedMediaType, text.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Equal("application/problem+json", error.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Liveness_readiness_and_health_answer_get_and_head()
    {
        var client = _factory.CreateClient();

        // Sends both GET and HEAD to each probe. HEAD has no body, so only its status is checked.
        foreach (var path in new[] { "/livez", "/readyz", "/health" })
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(path)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, path))).StatusCode);
        }

        // The readiness body lists its checks, and the first one must be named "database".
        using var readiness = JsonDocument.Parse(await client.GetStringAsync("/readyz"));
        Assert.Equal("ready", readiness.RootElement.GetProperty("status").GetString());
        Assert.Equal("database", readiness.RootElement.GetProperty("checks")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Area_database_probe_reports_the_core_database()
    {
        // The database name must equal this factory's generated DatabaseName. This shows that the
        // overridden connection string reached the program.
        using var health = JsonDocument.Parse(await _factory.CreateClient().GetStringAsync("/api/core/health"));

        Assert.Equal("Core", health.RootElement.GetProperty("area").GetString());
        Assert.Equal("Healthy", health.RootElement.GetProperty("status").GetString());
        Assert.Equal(_factory.DatabaseName, health.RootElement.GetProperty("database").GetString());
    }

    [Fact]
    public async Task OpenApi_document_tags_every_operation_and_carries_xml_summaries()
    {
        using var document = JsonDocument.Parse(await _factory.CreateClient().GetStringAsync("/openapi/v1.json"));
        var paths = document.RootElement.GetProperty("paths");

        // Every property of a path item is treated as an operation keyed by HTTP method.
        // operation.Name, such as "get", becomes the assertion message.
        var operations = paths.EnumerateObject().SelectMany(path => path.Value.EnumerateObject()).ToList();
        Assert.All(operations, operation => Assert.True(operation.Value.GetProperty("tags").GetArrayLength() == 1, operation.Name));
        Assert.Equal("Health", paths.GetProperty("/livez").GetProperty("get").GetProperty("tags")[0].GetString());
        // Checks that the summary starts with text the test expects from the action's XML
        // documentation.
        var complete = paths.GetProperty("/api/core/auth/oidc/complete").GetProperty("post");
        Assert.Equal("Catalog", complete.GetProperty("tags")[0].GetString());
        Assert.StartsWith("Complete a federated", complete.GetProperty("summary").GetString());
    }

    [Fact]
    public async Task Empty_auth_failures_under_api_get_a_problem_body()
    {
        // With no credentials at all, the 401 must still carry a problem+json body and not be
        // empty.
        var response = await _factory.CreateClient().GetAsync("/api/core/auth/me");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        using var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("Unauthorized", problem.RootElement.GetProperty("title").GetString());
    }
}

public class DatabaseDownTests : IClassFixture<CoreApiFactory>
{
    private readonly CoreApiFactory _factory;

    public DatabaseDownTests(CoreApiFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Readiness_and_health_answer_503_when_the_database_is_gone()
    {
        var client = _factory.CreateClient();
        // This first request starts the host and proves readiness before the database is removed.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/readyz")).StatusCode);

        // Clears the pools this process shares with the in-memory host, so no idle connection
        // keeps the database in use.
        NpgsqlConnection.ClearAllPools();
        await using (var connection = new NpgsqlConnection(CoreApiFactory.ServerConnectionString))
        {
            await connection.OpenAsync();
            // Unlike the factory's cleanup, this has no IF EXISTS, so the drop must really happen.
            // FORCE ends the host's open sessions.
            await using var drop = new NpgsqlCommand($"DROP DATABASE \"{_factory.DatabaseName}\" WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }

        // All three probes must now report 503. The factory's later DROP ... IF EXISTS then does
        // nothing.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/readyz")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/api/core/health")).StatusCode);
    }
}
