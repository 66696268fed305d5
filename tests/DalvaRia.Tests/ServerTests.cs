/*
 * Checks the HTTP front of the tool server end to end: the info endpoints and the tool list
 * answer, and the tool-call endpoint turns away oversized, malformed, unknown, forbidden and
 * unauthenticated requests with the matching status codes. Requests go through the fixture's
 * client. The last test starts extra server instances with their own settings and checks that
 * those settings take effect.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// Put in the xUnit collection named server, so xUnit does not run these tests in parallel with the
/// other classes in that collection, which take the same fixture type.
/// </summary>
[Collection("server")]
public class ServerTests
{
    private readonly ServerFixture _f;

    public ServerTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task InfoEndpointsAnswer()
    {
        // Each info path must answer 200 OK; the bodies are not checked.
        foreach (var path in new[] { "/health", "/", "/mcp/version" })
        {
            var resp = await _f.Http.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        }
        // The tool list is an object whose tools array holds entries with a name; both spec tools
        // must be listed.
        var list = JsonDocument.Parse(await _f.Http.GetStringAsync("/mcp/tools/list")).RootElement;
        var names = list.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("create_strategy", names);
        Assert.Contains("apply_strategy_spec", names);
    }

    [Fact]
    public async Task ToolCallRejectsBadRequests()
    {
        // Only the announced length counts: the server answers before reading the body.
        using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", _f.Http.BaseAddress!.Port))
        {
            // Only headers are written and no body follows, so any status line that comes back
            // must result from the announced 1,600,000-byte Content-Length. 64 bytes are enough to
            // hold the status line.
            var stream = tcp.GetStream();
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
                "POST /mcp/tools/call HTTP/1.1\r\nHost: localhost\r\nContent-Type: application/json\r\nContent-Length: 1600000\r\n\r\n"));
            var buf = new byte[64];
            int n = await stream.ReadAsync(buf);
            Assert.StartsWith("HTTP/1.1 413", System.Text.Encoding.ASCII.GetString(buf, 0, n));
        }
        // A body whose root is an array, and an object with arguments but no tool name, are both
        // answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ServerFixture.PostRawAsync(_f.Http, "[1,2]")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await ServerFixture.PostRawAsync(_f.Http, "{\"arguments\":{}}")).Status);

        // An unknown tool name still gets a normal result; its text must contain the server's
        // unknown-tool message.
        Assert.Contains("Unbekanntes Tool", await _f.CallTextAsync("no_such_tool"));

        // Under the fixture's default settings, enqueue_strategy_run is refused with 403 even with
        // a valid argument.
        Assert.Equal(HttpStatusCode.Forbidden,
            (await _f.PostToolAsync("enqueue_strategy_run", new { strategy_id = 1 })).Status);
        // Header combinations for list_strategies: a schema without a user id gives 401, and an
        // unknown user id with the API key also gives 401. A valid user with the key but another
        // user's schema gives 403.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await _f.PostToolAsync("list_strategies", null, ("X-BBT-Schema", _f.UserSchema))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await _f.PostToolAsync("list_strategies", null, ("X-BBT-UserId", "999999999999"), ("X-BBT-ApiKey", ServerFixture.ApiKey))).Status);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await _f.PostToolAsync("list_strategies", null, ("X-BBT-UserId", _f.UserId.ToString()), ("X-BBT-ApiKey", ServerFixture.ApiKey),
                ("X-BBT-Schema", "User_someone_else"))).Status);
        // A user's schema is taken only with the API key, also where no key is required otherwise.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await _f.PostToolAsync("list_strategies", null, ("X-BBT-UserId", _f.UserId.ToString()))).Status);
    }

    [Fact]
    public async Task ServerSettingsAreEnforced()
    {
        // Even when schema headers are allowed without a user id, the schema name mysql is still
        // answered with 400.
        var open = await _f.StartServerAsync(("BBT_MCP_HTTP__AllowSchemaHeaderWithoutUserId", "true"));
        var body = "{\"name\":\"list_strategies\",\"arguments\":{}}";
        Assert.Equal(HttpStatusCode.BadRequest,
            (await ServerFixture.PostRawAsync(open, body, ("X-BBT-Schema", "mysql"))).Status);

        // With the API key required and configured, a wrong key is answered with 401.
        var keyed = await _f.StartServerAsync(("BBT_MCP_HTTP__RequireApiKey", "true"), ("BBT_MCP_API_KEY", "secret-key"));
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await ServerFixture.PostRawAsync(keyed, body, ("X-BBT-ApiKey", "wrong"))).Status);
    }
}
