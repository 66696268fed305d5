/*
 * Serves as the shared integration-test fixture for the server. InitializeAsync creates two fresh
 * MySQL schemas from the repository's SQL scripts and inserts a row into BBT.Users. It then
 * launches the built program through dotnet on a free loopback port and polls /health until the
 * server answers. Tests reach it through the "server" collection and call tools with POST
 * /mcp/tools/call, getting back the status and the parsed JSON. Http stays null until
 * InitializeAsync finishes, and DisposeAsync kills every started process before it drops the
 * schemas and deletes the user row.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MySql.Data.MySqlClient;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>
/// Starts the built server as its users do (HTTP mode on a free 127.0.0.1 port) against a fresh
/// user schema, a user row in BBT.Users for it and a fresh data schema; drops them afterwards.
/// The database must be running (scripts/db.sh).
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Holds no database name; UserConnection and DataConnection append "Database=…;" to it, which
    /// works because it already ends with a semicolon.
    /// </summary>
    public const string RootConnection = "Server=127.0.0.1;Uid=root;Pwd=;";
    /// <summary>The BBT_MCP_API_KEY of every server this fixture starts; X-BBT-UserId calls carry it.</summary>
    public const string ApiKey = "test-api-key";

    /// <summary>
    /// Collects every process StartProgram launches, including extra servers from StartServerAsync,
    /// so DisposeAsync can stop them all.
    /// </summary>
    private readonly List<Process> _processes = new();
    /// <summary>
    /// Takes the first eight hex digits of a GUID, e.g. "3f2a9c1b", giving schemas User_t3f2a9c1b
    /// and BBT_DATA_t3f2a9c1b.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];

    public string UserSchema => "User_t" + _suffix;
    public string DataSchema => "BBT_DATA_t" + _suffix;
    /// <summary>
    /// NextInt64 excludes its upper bound, so the id lies in [1,000,000, 9,000,000,000); it is
    /// fixed for the fixture's lifetime so DisposeAsync deletes the same row.
    /// </summary>
    public long UserId { get; } = Random.Shared.NextInt64(1_000_000, 9_000_000_000);
    public string UserConnection => RootConnection + "Database=" + UserSchema + ";";
    public string DataConnection => RootConnection + "Database=" + DataSchema + ";";
    public HttpClient Http { get; private set; } = null!;

    public static string RepoRoot { get; } = FindRepoRoot();

    public async Task InitializeAsync()
    {
        // Runs two statements in one command; the suffix is hex only, so the backtick-quoted names
        // are plain identifiers.
        await ExecAsync(RootConnection, $"CREATE DATABASE `{UserSchema}`; CREATE DATABASE `{DataSchema}`;");
        await ExecAsync(UserConnection, File.ReadAllText(Path.Combine(RepoRoot, "db", "user_schema.sql")));
        await ExecAsync(DataConnection, File.ReadAllText(Path.Combine(RepoRoot, "db", "data_schema.sql")));
        // Needs the BBT schema and its Users table to exist already; only the row is added here.
        await ExecAsync(RootConnection + "Database=BBT;", "INSERT INTO Users (id, username) VALUES (@id, @name)",
            ("@id", UserId), ("@name", "t" + _suffix));
        Http = await StartServerAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var p in _processes)
        {
            // Errors are swallowed so one process that has already exited does not stop the
            // cleanup of the others.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
        }
        // Comes after the kills, so no server still holds the schemas when they are dropped.
        await ExecAsync(RootConnection, $"DROP DATABASE IF EXISTS `{UserSchema}`; DROP DATABASE IF EXISTS `{DataSchema}`;");
        await ExecAsync(RootConnection + "Database=BBT;", "DELETE FROM Users WHERE id=@id", ("@id", UserId));
    }

    /// <summary>Environment of every server this fixture starts; <paramref name="extraEnv"/> adds to it.</summary>
    public Dictionary<string, string> ServerEnvironment(params (string Key, string Value)[] extraEnv)
    {
        var env = new Dictionary<string, string>
        {
            ["BBT_DB_CONNECTION"] = UserConnection,
            ["BBT_DATA_DB_SCHEMA"] = DataSchema,
            ["ASPNETCORE_ENVIRONMENT"] = "Development",
            ["BBT_MCP_API_KEY"] = ApiKey,
        };
        // Later keys overwrite the defaults, e.g. ("BBT_MCP_API_KEY", "x") replaces ApiKey for
        // that server.
        foreach (var (k, v) in extraEnv) env[k] = v;
        return env;
    }

    /// <summary>Starts one more server (HTTP mode) and returns a client for it.</summary>
    public async Task<HttpClient> StartServerAsync(params (string Key, string Value)[] extraEnv)
    {
        // Lets the OS choose the port; it reaches the server as BBT_MCP_PORT.
        int port = FreePort();
        var env = ServerEnvironment(extraEnv);
        env["BBT_MCP_PORT"] = port.ToString();
        var process = StartProgram(env);
        // The console logger writes to stdout; keep the pipe drained so the server never blocks.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(120) };
        // Makes up to 300 attempts spaced 200 ms apart, about a minute plus request time, and
        // gives up early with the exit code if the process dies.
        for (int i = 0; i < 300; i++)
        {
            if (process.HasExited)
                throw new InvalidOperationException("Server exited with code " + process.ExitCode);
            try
            {
                var r = await client.GetAsync("/health");
                if (r.IsSuccessStatusCode) return client;
            }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        throw new TimeoutException("Server did not answer /health");
    }

    /// <summary>Starts the built program with the given environment and arguments, stdin/stdout redirected.</summary>
    public Process StartProgram(Dictionary<string, string> env, params string[] args)
    {
        // Each process gets its own new temp working directory, so files the server writes
        // relative to it stay apart.
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Directory.CreateTempSubdirectory("dalvaria").FullName,
        };
        // Runs the program assembly referenced by the test project, so the server under test is
        // the build in the test output.
        psi.ArgumentList.Add(typeof(DalvaRia.Program).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        var process = Process.Start(psi)!;
        // Drains stderr with an empty handler, as StartServerAsync does for stdout.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    /// <summary>POST /mcp/tools/call with a raw body; returns status and the parsed response.</summary>
    public static async Task<(HttpStatusCode Status, JsonElement Body)> PostRawAsync(HttpClient client, string body,
        params (string Name, string Value)[] headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/mcp/tools/call")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // Adds headers such as X-BBT-UserId exactly as given, without header-format checks.
        foreach (var (n, v) in headers) req.Headers.TryAddWithoutValidation(n, v);
        using var resp = await client.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement whose ValueKind is Undefined; Clone makes the
        // returned element independent of its JsonDocument.
        var json = string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
        return (resp.StatusCode, json);
    }

    /// <summary>Calls a tool on this fixture's server; returns the HTTP status and the response body.</summary>
    public Task<(HttpStatusCode Status, JsonElement Body)> PostToolAsync(string name, object? arguments = null,
        params (string Name, string Value)[] headers)
        => PostRawAsync(Http, JsonSerializer.Serialize(new { name, arguments = arguments ?? new { } }), headers);

    /// <summary>Calls a tool and returns its result text (resultText of a 200 answer).</summary>
    public async Task<string> CallTextAsync(string name, object? arguments = null, params (string Name, string Value)[] headers)
    {
        var (status, body) = await PostToolAsync(name, arguments, headers);
        // On failure the message carries the numeric status and the body.
        Assert.True(status == HttpStatusCode.OK, $"{name}: HTTP {(int)status} {body}");
        return body.GetProperty("resultText").GetString()!;
    }

    /// <summary>Calls a tool whose result is JSON and returns it parsed.</summary>
    public async Task<JsonElement> CallAsync(string name, object? arguments = null, params (string Name, string Value)[] headers)
    {
        var text = await CallTextAsync(name, arguments, headers);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public static async Task ExecAsync(string connectionString, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (n, v) in parameters) cmd.Parameters.AddWithValue(n, v);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<object?> ScalarAsync(string connectionString, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (n, v) in parameters) cmd.Parameters.AddWithValue(n, v);
        var result = await cmd.ExecuteScalarAsync();
        // Maps a database NULL to null; a query with no rows also yields null from
        // ExecuteScalarAsync.
        return result is DBNull ? null : result;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 asks the OS for any free port, which is read back from the bound endpoint before
        // the listener stops.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' directory until a folder holding db/user_schema.sql is
        // found.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "db", "user_schema.sql")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("repo root with db/user_schema.sql");
    }
}

/// <summary>
/// Test classes marked [Collection("server")] share one ServerFixture instance and therefore one
/// started server.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
