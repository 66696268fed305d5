/*
 * Runs the server as a child process that speaks line-delimited JSON-RPC on standard input and
 * output, initializes it, lists its tools and calls two of them. The local Request function
 * numbers requests from a counter it shares with CallTool, then reads lines until one carries its
 * id, skipping every other message. The initialize request and the initialized notification must
 * come before tools/list and tools/call. The results are checked against the tool list, a row
 * seeded into the data database and a row counted in the user database.
 */
using System.Text.Json;
using Xunit;

namespace DalvaRia.Tests;

[Collection("server")]
public class StdioTests
{
    private readonly ServerFixture _f;

    public StdioTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task StdioServerListsAndRunsTools()
    {
        var process = _f.StartProgram(_f.ServerEnvironment(), "--stdio");
        int nextId = 1;

        async Task<JsonElement> Request(string method, object? parameters)
        {
            int id = nextId++;
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
            await process.StandardInput.FlushAsync();
            while (true)
            {
                // Each read is bounded to 60 seconds so that a silent server fails the test
                // instead of hanging it; a null line means the server closed its output.
                var line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60))
                           ?? throw new InvalidOperationException("stdio server closed its output");
                var msg = JsonDocument.Parse(line).RootElement.Clone();
                if (msg.TryGetProperty("id", out var rid) && rid.ValueKind == JsonValueKind.Number && rid.GetInt32() == id)
                    return msg.GetProperty("result");
            }
        }

        async Task<string> CallTool(string name, object arguments)
        {
            var result = await Request("tools/call", new { name, arguments });
            // Fails with the whole result text as message when isError is present and true; a
            // result without isError counts as success.
            Assert.False(result.TryGetProperty("isError", out var e) && e.GetBoolean(), result.ToString());
            return result.GetProperty("content")[0].GetProperty("text").GetString()!;
        }

        await Request("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
        // A notification carries no id and gets no reply, so nothing is read here; the FlushAsync
        // in the next Request sends it along with that request.
        await process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

        var tools = (await Request("tools/list", new { })).GetProperty("tools").EnumerateArray()
            .Select(t => t.GetProperty("name").GetString()).ToList();
        foreach (var name in new[] { "create_strategy", "list_event_types", "generate_indicator_values", "apply_strategy_spec", "help_overview" })
            Assert.Contains(name, tools);

        await ServerFixture.ExecAsync(_f.DataConnection, "INSERT INTO event_typ (id, name, importance, expectation) VALUES (7, 'FOMC Meeting', 3, 0)");
        using (var events = JsonDocument.Parse(await CallTool("list_event_types", new { })))
            Assert.Contains("FOMC Meeting", events.RootElement.ToString());

        using var created = JsonDocument.Parse(await CallTool("create_strategy", new { name = "Stdio strategy", symbol = "SPXW" }));
        Assert.True(created.RootElement.GetProperty("ok").GetBoolean(), created.RootElement.ToString());
        Assert.Equal(1L, Convert.ToInt64(await ServerFixture.ScalarAsync(_f.UserConnection,
            "SELECT COUNT(*) FROM strategy WHERE name='Stdio strategy'")));
        process.Kill(entireProcessTree: true);
    }
}
