/*
 * Starts an MCP tool server for a strategy backtesting database, either as an HTTP service or over
 * stdio. Main reads settings from two JSON files and the environment, works out the user, auth and
 * data database connections, and then hands control to exactly one of the two run loops. In HTTP
 * mode each POST to the tool-call route goes through a size check, API-key and user-identity
 * checks, and a schema lookup in an auth table. It may then build a per-request service container
 * bound to that schema, and it passes the parsed tool name and arguments to a dispatcher; the
 * result is logged, audited and returned both as text and as parsed JSON. In stdio mode the MCP
 * SDK finds tool classes by attribute instead. A switch-based tool router, typed argument readers
 * and a parameter catalogue support the tools.
 */
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;

namespace DalvaRia
{
    /// <summary>
    /// All members are static, so no instance is ever created; the only shared state is the start
    /// timestamp below, and everything else travels through parameters and closures.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Set once by the static initializer before any member runs, so every build-info payload
        /// (/mcp/version, /health and the root route) reports the same process start time.
        /// </summary>
        private static readonly DateTime _processStartedUtc = DateTime.UtcNow;

        // Helper class for authentication schema resolution result
        private sealed class BBT_AuthSchemaLookupResult
        {
            /// <summary>
            /// Stays null when no user row matches, when the username is blank, or when the lookup
            /// threw; callers must check Error first to tell these cases apart.
            /// </summary>
            public string? Schema { get; set; }
            /// <summary>
            /// Filled only from a caught exception's message. When it is non-empty, the HTTP
            /// handler answers 500 with AUTH_DB_LOOKUP_FAILED and never reads Schema.
            /// </summary>
            public string? Error { get; set; }
        }

        /// <summary>
        /// Resolves every setting before any server is built, so a bad configuration shows up at
        /// startup. It then awaits one run loop, which returns only when its host shuts down.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // The banner goes to stderr, not stdout, because in stdio mode stdout carries the MCP
            // protocol stream and any stray text there would corrupt it.
            LogToStderr("========================================");
            LogToStderr("  BestBackTester MCP Server startet...");
            LogToStderr("========================================");

            // Load configuration from appsettings.json, appsettings.local.json, and environment variables
            var cfg = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables()
                .Build();

            // Try to get connection string from config, fallback to env var or default
            string? configuredUserConn =
                cfg["BBT_DB_CONNECTION"] ??
                cfg["env:BBT_DB_CONNECTION"] ??
                cfg.GetConnectionString("Default");

            // If no connection string found, use default
            string connectionString = !string.IsNullOrWhiteSpace(configuredUserConn)
                ? configuredUserConn
                : "Server=localhost;Database=User_001;Uid=root;Pwd=;";

            // Auth DB (BBT) may live on a different MySQL instance than the default connection string.
            // Allow explicit override:
            // - BBT_AUTH_DB_CONNECTION (full connection string; may point to another host/port)
            // - BBT_AUTH_DB_SCHEMA (schema name; defaults to BBT)
            string? configuredAuthConn = cfg["BBT_AUTH_DB_CONNECTION"]
                                      ?? cfg["env:BBT_AUTH_DB_CONNECTION"]
                                      ?? Environment.GetEnvironmentVariable("BBT_AUTH_DB_CONNECTION");
            
            // Later configuration sources override earlier ones, so environment variables beat
            // appsettings.local.json, which beats appsettings.json. A key written as "env:NAME" is
            // read from a nested "env" section. Without an explicit auth connection, the user
            // connection is copied with only its Database replaced by the literal "BBT". For
            // example, "Server=h;Database=User_001;..." becomes the same server and credentials
            // with Database=BBT, even when BBT_AUTH_DB_SCHEMA names another schema.
            string authDbConnectionString = !string.IsNullOrWhiteSpace(configuredAuthConn)
                ? configuredAuthConn
                : DeriveAuthDbConnectionString(connectionString, "BBT");

            // The schema name is looked up in the same three places as the auth connection and
            // trimmed. It is later used to qualify the Users table in the lookup query, whatever
            // default database the auth connection has.
            string authDbSchemaName = (
                    cfg["BBT_AUTH_DB_SCHEMA"]
                    ?? cfg["env:BBT_AUTH_DB_SCHEMA"]
                    ?? Environment.GetEnvironmentVariable("BBT_AUTH_DB_SCHEMA")
                    ?? "BBT"
                ).Trim();

            // The ?? chain only catches missing keys. A configured value of spaces trims to an
            // empty string, so it has to be set back to "BBT" here.
            if (string.IsNullOrWhiteSpace(authDbSchemaName))
                authDbSchemaName = "BBT";

            // Optional: separate Data DB (SPX_* / event_typ). With neither set, the data tools report an error.
            string dataDbConnectionString = cfg["BBT_DATA_DB_CONNECTION"] ?? cfg["env:BBT_DATA_DB_CONNECTION"] ?? "";
            // Both data-DB values default to empty strings and are passed on unchanged to the
            // event and indicator-value tool constructors in both modes.
            string dataDbSchemaName = cfg["BBT_DATA_DB_SCHEMA"] ?? cfg["env:BBT_DATA_DB_SCHEMA"] ?? "";

            // The port is read only from the raw process environment, not from appsettings. A
            // missing or non-numeric value gives 5099, and no range check happens here, so a value
            // such as 70000 reaches Kestrel as it is.
            int httpPort = int.TryParse(Environment.GetEnvironmentVariable("BBT_MCP_PORT"), out var p) ? p : 5099;
            // An empty key does not mean open access. Any HTTP request that needs a key is
            // answered with 500 until one is configured.
            string mcpApiKey = cfg["BBT_MCP_API_KEY"] ?? cfg["env:BBT_MCP_API_KEY"] ?? Environment.GetEnvironmentVariable("BBT_MCP_API_KEY") ?? "";
            // stdio mode needs the exact argument "--stdio" or BBT_MCP_STDIO set to exactly "1".
            // Values such as "true" or "yes" leave the server in HTTP mode.
            bool useStdioMode = args.Contains("--stdio") || Environment.GetEnvironmentVariable("BBT_MCP_STDIO") == "1";
            bool useHttpMode = !useStdioMode;

            // Used only for the banner; the name is parsed from the text of the string and has no
            // effect on routing.
            string schema = ExtractSchemaFromConnectionString(connectionString);
            LogToStderr($"  Schema: {schema}");
            // Local wall-clock time for display, unlike the UTC start time reported in the build
            // info.
            LogToStderr($"  Zeit: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            LogToStderr($"  Modus: {(useHttpMode ? $"HTTP (Port {httpPort})" : "stdio")}");
            LogToStderr("========================================");

            // Only HTTP mode gets the API key and auth-database settings, because only it resolves
            // a user and schema per request; stdio always runs against the default connection.
            if (useHttpMode)
            {
                await RunHttpMode(connectionString, dataDbConnectionString, dataDbSchemaName, httpPort, mcpApiKey, authDbConnectionString, authDbSchemaName);
            }
            else
            {
                // stdio mode gets the data-DB settings so the event and indicator-value tools work
                // the same way as over HTTP.
                await RunStdioMode(connectionString, dataDbConnectionString, dataDbSchemaName);
            }
        }

        /// <summary>
        /// Replaces only the Database entry and keeps host, port, credentials and other options. A
        /// base string the builder cannot parse throws here, during startup, before any server
        /// exists.
        /// </summary>
        private static string DeriveAuthDbConnectionString(string baseUserConnString, string authDbSchemaName)
        {
            var b = new MySqlConnectionStringBuilder(baseUserConnString);
            b.Database = authDbSchemaName;
            // The builder serializes the string again, so key spelling and order can differ from
            // the input even though the values match.
            return b.ConnectionString;
        }

        /// <summary>
        /// Builds the ASP.NET Core app, registers default-schema singletons, configures Kestrel,
        /// maps the tool-call, tool-list, version, health and root routes, and then blocks in
        /// RunAsync. The singletons registered here serve every request that does not name a
        /// schema.
        /// </summary>
        private static async Task RunHttpMode(string connectionString, string dataDbConnectionString, string dataDbSchemaName, int port, string mcpApiKey, string authDbConnectionString, string authDbSchemaName)
        {
            // Called without arguments, so command-line flags are not fed into this configuration.
            // builder.Configuration uses the web host's default sources, which do not include
            // appsettings.local.json; BBT_MCP_HTTP:* and audit settings placed only in that file
            // are therefore not seen by the handler.
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Information);

            // Enterprise preflight config (mapped from appsettings section)
            builder.Services.Configure<Specs.Validation.BBT_PreflightEnterpriseOptions>(
                builder.Configuration.GetSection("BBT_PreflightEnterprise"));

            // The default database service is built before the container exists, so its logger
            // comes from a separate factory outside dependency injection.
            var logFactory = LoggerFactory.Create(b => b.AddConsole());
            var logger = logFactory.CreateLogger<Services.BBT_DatabaseService>();

            // Register services
            var dbService = new Services.BBT_DatabaseService(connectionString, logger);
            // Registered as a ready instance, so every type resolved from the root container
            // shares this one service and its default connection string.
            builder.Services.AddSingleton(dbService);
            // The audit service is resolved from this root container by the handler's audit step
            // even for schema-scoped requests, because the per-request overlay does not register
            // one.
            builder.Services.AddSingleton<DalvaRia.Services.BBT_McpAuditService>();
            builder.Services.AddSingleton<DalvaRia.Specs.BBT_StrategySpecParser>();
            builder.Services.AddSingleton<Specs.Validation.BBT_StrategySpecPreflightValidator>();
            // The container builds this service from the database service, the preflight
            // validator, the parser and a logger, the same four parts the overlay passes
            // explicitly below.
            builder.Services.AddSingleton<Services.BBT_StrategySpecApplyService>();
            builder.Services.AddSingleton<Services.BBT_StrategySpecExportService>();

            // Register tool services
            builder.Services.AddSingleton<Tools.BBT_StrategySpecSchemaTools>();
            // The container constructs these tool classes on first use, injecting the shared
            // default-schema database service.
            builder.Services.AddSingleton<Tools.BBT_StrategyTools>();
            builder.Services.AddSingleton<Tools.BBT_LegGroupTools>();
            builder.Services.AddSingleton<Tools.BBT_LegTools>();
            builder.Services.AddSingleton<Tools.BBT_TriggerTools>();
            // Event tools need DataDB connection (SPX_* + event_typ)
            builder.Services.AddSingleton<Tools.BBT_EventTools>(sp =>
            {
                // A factory is needed because the constructor also takes the two data-DB strings,
                // which the container cannot supply by itself.
                var db = sp.GetRequiredService<Services.BBT_DatabaseService>();
                return new Tools.BBT_EventTools(db, dataDbConnectionString, dataDbSchemaName);
            });
            // ApplyStrategySpec tools (special: spreads spec_json across individual parameters)
            builder.Services.AddSingleton<Tools.BBT_ApplySpecTools>();
            builder.Services.AddSingleton<Tools.BBT_SpecDebugTools>();
            // IndicatorValue tools (special: DB calls with DataDB connection)
            builder.Services.AddSingleton<Tools.BBT_IndicatorValueTools>(sp =>
            {
                // Same reason as the event tools: the data-DB connection and schema are captured
                // from the enclosing method's parameters.
                var db = sp.GetRequiredService<Services.BBT_DatabaseService>();
                return new Tools.BBT_IndicatorValueTools(db, dataDbConnectionString, dataDbSchemaName);
            });
            builder.Services.AddSingleton<Tools.BBT_PortfolioTools>();
            builder.Services.AddSingleton<Tools.BBT_RunStatsTools>();
            builder.Services.AddSingleton<Tools.BBT_RunExecutionTools>();
            builder.Services.AddSingleton<Tools.BBT_HelpTools>();

            // bind mode: localhost (127.0.0.1) or any (0.0.0.0)
            string bindMode = (
                    builder.Configuration["BBT_MCP_BIND"]
                    ?? builder.Configuration["env:BBT_MCP_BIND"]
                    ?? Environment.GetEnvironmentVariable("BBT_MCP_BIND")
                    ?? "localhost"
                ).Trim().ToLowerInvariant();

            // Only these four spellings open every interface; anything else, including typos,
            // stays on loopback. For example, " ANY " trims and lowercases to "any", while
            // "public" keeps the server on localhost.
            var bindAnyIp = bindMode is "any" or "0.0.0.0" or "*" or "all";

            // Configure HTTP server only (no gRPC)
            // Enterprise hardening: hard limit request bodies (prevents 50MB WAF / base64 payloads).
            builder.WebHost.ConfigureKestrel(options =>
            {
                if (bindAnyIp)
                    options.ListenAnyIP(port); // HTTP/1.1 + HTTP/2
                else
                    options.ListenLocalhost(port); // HTTP/1.1 + HTTP/2

                // Kestrel enforces this limit while the body is read, which also covers chunked
                // requests without a Content-Length. The handler's early check only catches
                // lengths the client declares.
                options.Limits.MaxRequestBodySize = 1_500_000; // 1.5 MB
            });

            // Registrations are fixed once the app is built. That is why schema routing builds a
            // separate ServiceCollection per request instead of changing this container.
            var app = builder.Build();

            // Computed once and shared by the version, health and root routes, so those routes
            // never touch the file system per request.
            var buildInfo = GetBuildInfo();

            // HTTP endpoint for tool calls
            app.MapPost("/mcp/tools/call", async (HttpContext ctx, IServiceProvider sp) =>
            {
                // The outer try turns any exception that escapes the steps below into a 500 whose
                // body carries the exception message.
                try
                {
                    // Fast-fail on large content-length (body will still be enforced by limit)
                    if (ctx.Request.ContentLength is long cl && cl > 1_500_000)
                    {
                        // Answers before any header check or body read, so an oversized declared
                        // upload costs nothing beyond the headers.
                        ctx.Response.StatusCode = 413;
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            error = "Payload Too Large",
                            details = new
                            {
                                maxBytes = 1_500_000L,
                                hint = "Use server_spec_buffer_* chunk upload for large apply_strategy_spec payloads."
                            }
                        });
                        return;
                    }

                    // Read from the raw environment on every request, not from
                    // builder.Configuration.
                    bool isProduction = string.Equals(
                        Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                        "Production",
                        StringComparison.OrdinalIgnoreCase);

                    // An explicit RequireApiKey setting wins. When it is unset, the key is
                    // required only in Production. For example, Production with no setting
                    // requires the key, while Production with RequireApiKey=false does not, unless
                    // a user-id header forces the check below. A value that does not parse as a
                    // bool throws and ends as a 500.
                    bool requireApiKey = builder.Configuration.GetValue<bool?>("BBT_MCP_HTTP:RequireApiKey") ?? isProduction;

                    // A missing or non-numeric header gives null. Zero or a negative number parses
                    // but does not count as a user identity, because the checks below test for
                    // values greater than zero.
                    long? userIdHeader = TryGetLongHeader(ctx, "X-BBT-UserId");
                    // Only the recognized true and false spellings count; anything else, such as
                    // "on", falls back to false, so the run and delete permissions stay off by
                    // default.
                    bool allowRunHeader = TryGetBoolHeader(ctx, "X-BBT-Allow-Run") ?? false;
                    bool allowDeletesHeader = TryGetBoolHeader(ctx, "X-BBT-Allow-Deletes") ?? false;

                    // X-BBT-UserId selects a user's schema, so it is taken only from a caller holding the API key.
                    if (requireApiKey || userIdHeader is > 0)
                    {
                        // Fail-closed: if server public, don't pretend security.
                        if (string.IsNullOrWhiteSpace(mcpApiKey))
                        {
                            // Answers 500 rather than 401: the server cannot check any key, so it
                            // refuses instead of letting a key-requiring request through
                            // unchecked.
                            ctx.Response.StatusCode = 500;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Server misconfiguration (BBT_MCP_API_KEY not configured).", details = new { publicMode = true } });
                            return;
                        }

                        // Only the first X-BBT-ApiKey value is compared, with exact,
                        // case-sensitive matching. Example: with RequireApiKey false and no user
                        // id, there is no key check; the same request with X-BBT-UserId: 7 must
                        // carry the matching key.
                        var providedKey = ctx.Request.Headers["X-BBT-ApiKey"].FirstOrDefault() ?? "";
                        if (!string.Equals(providedKey, mcpApiKey, StringComparison.Ordinal))
                        {
                            ctx.Response.StatusCode = 401;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Unauthorized (missing/invalid MCP api key)." });
                            return;
                        }
                    }
                    // Multi-User: wenn ein Custom-Schema (X-BBT-Schema) oder eine User-ID (X-BBT-UserId)
                    // im Request steht, müssen die Tools gegen dieses Schema ausgeführt werden.

                    // Multi-User policy (fail-closed):
                    // - User context is resolved EXCLUSIVELY from X-BBT-UserId.
                    // - X-BBT-Schema is optional and MUST match the schema of the authenticated user.
                    // - Direct schema usage without X-BBT-UserId is rejected (prevents trivial bypass).

                    var requestedSchemaHeader = ctx.Request.Headers["X-BBT-Schema"].FirstOrDefault();

                    // Allow direct schema header WITHOUT UserId only if explicitly enabled.
                    // Production: set BBT_MCP_HTTP:AllowSchemaHeaderWithoutUserId=false to enforce auth through UserId.
                    bool allowDirectSchemaHeader =
                        builder.Configuration.GetValue<bool>("BBT_MCP_HTTP:AllowSchemaHeaderWithoutUserId")
                        || Environment.GetEnvironmentVariable("BBT_MCP_ALLOW_SCHEMA_HEADER_WITHOUT_USERID") == "1";

                    // Ends up null when the request has neither a user id nor a schema header,
                    // which sends it down the default-schema path after the overlay block. A
                    // schema header alone is honoured only when AllowSchemaHeaderWithoutUserId or
                    // the matching environment flag is set.
                    string? resolvedSchema;
                    if (userIdHeader is > 0)
                    {
                        // Opens a fresh auth-database connection on every request that has a user
                        // id. Nothing is cached, so a changed username changes the routed schema
                        // on the next call.
                        var authLookup = await TryResolveUserSchemaFromAuthDbAsync(
                            authDbConnectionString,
                            authDbSchemaName,
                            userIdHeader.Value);

                        // A failed lookup is kept apart from an unknown user: a database error
                        // gives 500, and the request is never run against the default schema
                        // instead.
                        if (!string.IsNullOrWhiteSpace(authLookup.Error))
                        {
                            ctx.Response.StatusCode = 500;
                            await ctx.Response.WriteAsJsonAsync(new
                            {
                                error = "AUTH_DB_LOOKUP_FAILED",
                                message = authLookup.Error,
                                details = new
                                {
                                    hint = "Check MCP server DB credentials. Ensure BBT_AUTH_DB_CONNECTION (or BBT_DB_CONNECTION) includes correct password and can access the auth schema.",
                                    authSchema = authDbSchemaName
                                }
                            });
                            return;
                        }

                        resolvedSchema = authLookup.Schema;

                        // No matching row, or a blank username, means the id is not accepted, and
                        // the request stops with 401.
                        if (string.IsNullOrWhiteSpace(resolvedSchema))
                        {
                            ctx.Response.StatusCode = 401;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Unauthorized (unknown user_id)." });
                            return;
                        }

                        // Optional override must match the authenticated user's schema
                        if (!string.IsNullOrWhiteSpace(requestedSchemaHeader)
                            && !string.Equals(requestedSchemaHeader.Trim(), resolvedSchema, StringComparison.OrdinalIgnoreCase))
                        {
                            // The schema header is trimmed and compared case-insensitively, so
                            // "user_abc" matches a resolved "User_abc". The resolved value, not
                            // the header, is what the request uses from here on.
                            ctx.Response.StatusCode = 403;
                            await ctx.Response.WriteAsJsonAsync(new
                            {
                                error = "Forbidden (schema does not match authenticated user).",
                                details = new
                                {
                                    user_id = userIdHeader.Value,
                                    requested_schema = requestedSchemaHeader,
                                    resolved_schema = resolvedSchema
                                }
                            });
                            return;
                        }
                    }
                    else
                    {
                        // No user identity provided
                        if (!string.IsNullOrWhiteSpace(requestedSchemaHeader) && !allowDirectSchemaHeader)
                        {
                            // Stops schema-only requests unless direct schema headers are
                            // explicitly enabled. With the flag on, the trimmed header becomes the
                            // schema, and a blank header leaves the request on the default schema.
                            ctx.Response.StatusCode = 401;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Unauthorized (missing X-BBT-UserId for schema-scoped requests)." });
                            return;
                        }

                        // Dev/Test only: allow schema header without UserId (if explicitly enabled)
                        resolvedSchema = string.IsNullOrWhiteSpace(requestedSchemaHeader) ? null : requestedSchemaHeader.Trim();
                    }

                    // The body is read only after all header-based checks pass, so rejected
                    // requests never buffer or parse it.
                    using var reader = new StreamReader(ctx.Request.Body);
                    // If the body goes over Kestrel's 1.5 MB limit during this read, an exception
                    // is raised; the outer catch reports it as a 500.
                    var body = await reader.ReadToEndAsync();

                    ToolCallRequest request;
                    try
                    {
                        // Malformed JSON, a missing or empty name, or an arguments value of the
                        // wrong kind becomes a 400 carrying the parser's message.
                        request = ParseToolCallRequest(body);
                    }
                    catch (Exception ex)
                    {
                        ctx.Response.StatusCode = 400;
                        await ctx.Response.WriteAsJsonAsync(new { error = $"Invalid request body: {ex.Message}" });
                        return;
                    }

                    // Policy enforcement (fail-closed): run execution tools require X-BBT-Allow-Run=1
                    if (request.Name is "enqueue_strategy_run" or "enqueue_strategy_run_by_name")
                    {
                        // The tool-name match is exact and case-sensitive. It runs before schema
                        // routing, so both the default path and the overlay path are gated by
                        // X-BBT-Allow-Run.
                        if (!allowRunHeader)
                        {
                            ctx.Response.StatusCode = 403;
                            await ctx.Response.WriteAsJsonAsync(new { error = "Policy denied (run execution not allowed for this request)." });
                            return;
                        }
                    }

                    // A GUID in "N" format is 32 hex characters, and the first 10 are kept, for
                    // example "3f2a9c0e1b". The id is purely alphanumeric, which the body-dump
                    // file name relies on.
                    var requestId = Guid.NewGuid().ToString("N")[..10];
                    LogToStderr($"[{requestId}] Tool-Aufruf: {request.Name}");
                    // Runs before execution, so an apply_strategy_spec body is dumped to disk even
                    // if the tool later throws.
                    LogToolBodySummaryToConsole(requestId, request.Name, requestedSchema: resolvedSchema, rawBody: body);

                    // Local MCP audit of both branches (always-on by default; can be disabled via BBT_MCP_AUDIT_ENABLED=0)
                    async Task AuditAsync(Dictionary<string, JsonElement> auditArgs, string resultText)
                    {
                        // The setting is read on each call; only the exact string "0" turns
                        // auditing off, and any other value or a missing key keeps it on. The
                        // closure captures the request id, user id, schema and tool name of this
                        // request.
                        if (builder.Configuration["BBT_MCP_AUDIT_ENABLED"] == "0") return;
                        try
                        {
                            // Always resolved from the root provider, even for schema-scoped
                            // calls, because the overlay container built below has no audit
                            // service.
                            var audit = sp.GetRequiredService<Services.BBT_McpAuditService>();
                            await audit.TryWriteAsync(
                                requestId: requestId,
                                userId: userIdHeader,
                                schema: resolvedSchema?.Trim(),
                                toolName: request.Name,
                                args: auditArgs,
                                resultText: resultText);
                        }
                        catch
                        {
                            // swallow: audit must never break tool execution
                        }
                    }

                    // A schema from either the auth lookup or an allowed direct header takes this
                    // overlay path and returns inside it. The code after this block only runs for
                    // default-schema requests.
                    if (!string.IsNullOrWhiteSpace(resolvedSchema))
                    {
                        var schema = resolvedSchema.Trim();
                        // Checked for both header-supplied and auth-derived names before the name
                        // is placed into a connection string; a failure gives 400 and nothing
                        // runs.
                        if (!ProgramSchemaRouting.IsSafeSchemaName(schema))
                        {
                            ctx.Response.StatusCode = 400;
                            await ctx.Response.WriteAsJsonAsync(new { error = $"Invalid schema name '{schema}'." });
                            return;
                        }

                        LogToStderr($"  Custom Schema: {schema}");
                        // The resulting connection string feeds the per-request database service;
                        // the default singleton stays bound to its original schema.
                        var customConnString = ProgramSchemaRouting.BuildConnectionStringForSchema(connectionString, schema);

                        // Overlay container: override only DatabaseService.
                        var customSp = new ServiceCollection();

                        // A new logger factory per request, disposed when the handler returns,
                        // together with the loggers made from it.
                        using var customLoggerFactory = LoggerFactory.Create(b => b.AddConsole());
                        var customLogger = customLoggerFactory.CreateLogger<Services.BBT_DatabaseService>();

                        // This instance is the one every tool in the overlay receives, so all
                        // database work in this request goes to the routed schema.
                        var customDb = new Services.BBT_DatabaseService(customConnString, customLogger);
                        customSp.AddSingleton(customDb);

                        // Re-register DB-dependent tools so they resolve the overridden BBT_DatabaseService.
                        // (DI constructor injection otherwise keeps the default-schema instances.)
                        customSp.AddSingleton(new Tools.BBT_StrategyTools(customDb));
                        customSp.AddSingleton(new Tools.BBT_LegGroupTools(customDb));
                        customSp.AddSingleton(new Tools.BBT_LegTools(customDb));
                        customSp.AddSingleton(new Tools.BBT_TriggerTools(customDb));

                        // Apply/export/debug tools (apply_strategy_spec / export_strategy_spec / dry_run_apply_strategy_spec)
                        customSp.AddSingleton<Specs.BBT_StrategySpecParser>();
                        {
                            // Only AllowEveryMinuteScheduleWithoutThrottling is carried over from
                            // the BBT_PreflightEnterprise section. Any other option fields keep
                            // their defaults for schema-scoped requests, while the root container
                            // binds the whole section.
                            bool allowEveryMinuteWithoutThrottlingDefault = builder.Configuration.GetValue<bool>("BBT_PreflightEnterprise:AllowEveryMinuteScheduleWithoutThrottling");
                            customSp.AddSingleton<IOptions<Specs.Validation.BBT_PreflightEnterpriseOptions>>(
                                Options.Create(new Specs.Validation.BBT_PreflightEnterpriseOptions { AllowEveryMinuteScheduleWithoutThrottling = allowEveryMinuteWithoutThrottlingDefault }));
                        }
                        customSp.AddSingleton<Specs.Validation.BBT_StrategySpecPreflightValidator>();
                        var applyLogger = customLoggerFactory.CreateLogger<Services.BBT_StrategySpecApplyService>();
                        // The factory form passes customDb explicitly. The validator and parser
                        // still come from the overlay, so the apply service never reaches the
                        // default-schema database service.
                        customSp.AddSingleton(sp2 => new Services.BBT_StrategySpecApplyService(
                            customDb,
                            sp2.GetRequiredService<Specs.Validation.BBT_StrategySpecPreflightValidator>(),
                            sp2.GetRequiredService<Specs.BBT_StrategySpecParser>(),
                            applyLogger));
                        // Export service: best-effort for custom schemas
                        customSp.AddSingleton(new Services.BBT_StrategySpecExportService(customDb));
                        // Constructed by the overlay container, so every dependency these classes
                        // take must be registered in this collection, or resolving them fails at
                        // dispatch time.
                        customSp.AddSingleton<Tools.BBT_ApplySpecTools>();
                        customSp.AddSingleton<Tools.BBT_SpecDebugTools>();

                        // Indicator values + event/portfolio/run tools (DB-scoped)
                        customSp.AddSingleton(new Tools.BBT_IndicatorValueTools(customDb, dataDbConnectionString, dataDbSchemaName));
                        customSp.AddSingleton(new Tools.BBT_EventTools(customDb, dataDbConnectionString, dataDbSchemaName));
                        customSp.AddSingleton(new Tools.BBT_PortfolioTools(customDb));
                        // Run execution tools (enqueue_strategy_run*) are critical for schema-scoped flows.
                        customSp.AddSingleton(new Tools.BBT_RunStatsTools(customDb));
                        customSp.AddSingleton(new Tools.BBT_RunExecutionTools(customDb));
                        // Registered by type because, as far as this collection shows, they need
                        // no database service bound to the schema.
                        customSp.AddSingleton<Tools.BBT_HelpTools>();
                        customSp.AddSingleton<Tools.BBT_StrategySpecSchemaTools>();

                        // The provider and the disposable singletons it created are disposed when
                        // the handler exits, so no per-request instance outlives the call.
                        using var provider = customSp.BuildServiceProvider();

                        // A request without arguments still gets an empty dictionary, so the
                        // argument readers can rely on a non-null map.
                        var argsCustom = request.Arguments ?? new Dictionary<string, JsonElement>();

                        // Only apply_strategy_spec gets a rebuilt context_json; for every other
                        // tool the same dictionary comes back unchanged.
                        var argsCustomAugmented = InjectServerContextArgumentsIfApplicable(
                            argsCustom,
                            request.Name,
                            requestId,
                            userIdHeader,
                            allowDeletesHeader,
                            allowRunHeader);

                        var resultCustom = await BBT_ToolDispatcher.ExecuteToolAsync(provider, request.Name, argsCustomAugmented);
                        // Logs only when the result parses as a JSON object with "ok": false;
                        // plain-text results produce no failure line.
                        LogToolFailureToConsole(requestId, request.Name, requestedSchema: schema, resultText: resultCustom);
                        await AuditAsync(argsCustomAugmented, resultCustom);

                        // success is true whenever the tool returned at all; failures reported by
                        // the tool live inside result. result and resultText hold the same string,
                        // and resultJson is its parsed form or null.
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            success = true,
                            requestId,
                            result = resultCustom,
                            resultText = resultCustom,
                            resultJson = TryParseJsonResult(resultCustom)
                        });
                        // Without this return the request would also run a second time against the
                        // default schema below.
                        return;
                    }

                    // Execute tool (default schema)
                    var args = request.Arguments ?? new Dictionary<string, JsonElement>();

                    // Same context injection as the overlay path, so apply_strategy_spec sees
                    // identical header-derived fields whichever schema it runs against.
                    var argsAugmented = InjectServerContextArgumentsIfApplicable(
                        args,
                        request.Name,
                        requestId,
                        userIdHeader,
                        allowDeletesHeader,
                        allowRunHeader);

                    // Uses the root provider, whose tools share the default-schema database
                    // service registered at startup.
                    var result = await BBT_ToolDispatcher.ExecuteToolAsync(sp, request.Name, argsAugmented);
                    // A null schema leaves out the schema prefix in any failure line.
                    LogToolFailureToConsole(requestId, request.Name, requestedSchema: null, resultText: result);

                    await AuditAsync(argsAugmented, result);

                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        success = true,
                        requestId,
                        result,
                        resultText = result,
                        resultJson = TryParseJsonResult(result)
                    });
                }
                catch (Exception ex)
                {
                    // The exception message goes to both stderr and the client body.
                    LogToStderr($"  FEHLER: {ex.Message}");
                    ctx.Response.StatusCode = 500;
                    await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
                }
            });

            // HTTP endpoint to list available tools
            app.MapGet("/mcp/tools/list", (IServiceProvider sp) =>
            {
                // The catalogue comes from the dispatcher and does not depend on the caller's
                // schema or headers.
                var tools = BBT_ToolDispatcher.GetAvailableTools();
                return Results.Json(new { tools });
            });

            app.MapGet("/mcp/version", () => Results.Ok(buildInfo));

            // Health check
            app.MapGet("/health", () => Results.Ok(new
            {
                status = "healthy",
                timestamp = DateTime.Now,
                build = buildInfo
            }));

            // Root endpoint
            app.MapGet("/", () => Results.Ok(new
            {
                service = "BestBackTester MCP Server",
                mode = "HTTP",
                version = "1.0.0",
                build = buildInfo,
                endpoints = new[] { "/mcp/tools/call", "/mcp/tools/list", "/health" }
            }));

            // Logs the same build-info object the version route serves, so console output and the
            // route can be compared directly.
            LogToStderr("  Build: " + JsonSerializer.Serialize(buildInfo));
            LogToStderr($"  HTTP Server läuft auf http://{(bindAnyIp ? "0.0.0.0" : "localhost")}:{port} (BBT_MCP_BIND={bindMode})");
            LogToStderr("  Verfügbare Endpoints:");
            LogToStderr("    POST /mcp/tools/call - Tool ausführen");
            LogToStderr("    GET  /mcp/tools/list - Tools auflisten");
            LogToStderr("    GET  /mcp/version    - Build/Version Info");
            LogToStderr("    GET  /health         - Health-Check");
            LogToStderr("========================================");

            // Blocks until the host stops; nothing after this line runs while the server is
            // serving.
            await app.RunAsync();
        }

        /// <summary>
        /// Collects assembly identity by reflection and file metadata from disk into one anonymous
        /// object. Any failure outside the inner file block returns an error object instead of
        /// throwing, so the routes that use it never fail on it.
        /// </summary>
        private static object GetBuildInfo()
        {
            try
            {
                var asm = typeof(Program).Assembly;

                // Location can be empty, for example for single-file published apps; the
                // file-based fields then stay null.
                var asmLocation = asm.Location;

                // The first informational-version attribute wins; when there is none, the value is
                // null.
                var informationalVersion = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
                    .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault()?.InformationalVersion;

                var assemblyVersion = asm.GetName().Version?.ToString();
                string? fileVersion = null;
                string? productVersion = null;
                DateTime? fileLastWriteUtc = null;

                try
                {
                    // A separate try so that a file-system failure still leaves the
                    // reflection-based version fields in the result.
                    if (!string.IsNullOrWhiteSpace(asmLocation) && System.IO.File.Exists(asmLocation))
                    {
                        var fvi = FileVersionInfo.GetVersionInfo(asmLocation);
                        fileVersion = fvi.FileVersion;
                        productVersion = fvi.ProductVersion;
                        fileLastWriteUtc = System.IO.File.GetLastWriteTimeUtc(asmLocation);
                    }
                }
                catch
                {
                    // best-effort
                }

                // Timestamps use the round-trip "o" format, which keeps the UTC marker so clients
                // can parse them without ambiguity.
                return new
                {
                    assemblyName = asm.GetName().Name,
                    assemblyVersion,
                    informationalVersion,
                    fileVersion,
                    productVersion,
                    assemblyLocation = asmLocation,
                    assemblyLastWriteUtc = fileLastWriteUtc?.ToString("o"),
                    processId = Environment.ProcessId,
                    processStartedUtc = _processStartedUtc.ToString("o")
                };
            }
            catch (Exception ex)
            {
                return new { error = "build_info_failed", details = ex.Message };
            }
        }

        /// <summary>
        /// Reads only the first header value and trims it; " 42 " gives 42, while "42abc" or an
        /// empty header gives null.
        /// </summary>
        private static long? TryGetLongHeader(HttpContext ctx, string name)
        {
            var raw = ctx.Request.Headers[name].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (long.TryParse(raw.Trim(), out var v)) return v;
            return null;
        }

        /// <summary>
        /// Matching ignores case after trimming: "TRUE" gives true, "N" gives false, and "on" or
        /// "2" gives null, which callers turn into false.
        /// </summary>
        private static bool? TryGetBoolHeader(HttpContext ctx, string name)
        {
            var raw = ctx.Request.Headers[name].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim().ToLowerInvariant();
            if (s is "1" or "true" or "yes" or "y") return true;
            if (s is "0" or "false" or "no" or "n") return false;
            return null;
        }

        // NOTE: Auth schema resolution is now fail-fast.
        // If we can't reliably resolve the schema from the authenticated user_id, the request
        // is rejected upstream with a 500 (AUTH_DB_LOOKUP_FAILED). This avoids the worst bug:
        // silently executing tools against the default schema.

        /// <summary>
        /// Resolves the database schema from the user_id by querying the authentication database.
        /// Returns null if the user is unknown or the lookup fails.
        /// </summary>
        private static async Task<string?> ResolveUserSchemaFromAuthDbAsync(string baseUserConnString, long userId)
        {
            // Any error, including a connection failure, comes back as null, so callers cannot
            // tell a broken lookup from an unknown user.
            try
            {
                var b = new MySqlConnectionStringBuilder(baseUserConnString);
                // Always targets the literal BBT database and ignores the configured auth
                // connection and schema settings, unlike the Try variant below.
                b.Database = "BBT";

                await using var conn = new MySqlConnection(b.ConnectionString);
                await conn.OpenAsync();

                // The id is passed as a parameter, and the schema and table names are fixed in the
                // statement text.
                await using var cmd = new MySqlCommand("SELECT username FROM `BBT`.`Users` WHERE id=@id LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@id", userId);

                // ExecuteScalar returns the first column of the first row: null when no row
                // matches, DBNull when the username column is NULL.
                var val = await cmd.ExecuteScalarAsync();
                if (val == null || val == DBNull.Value)
                {
                    return null;
                }

                var username = Convert.ToString(val) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(username))
                {
                    return null;
                }

                // The schema name is derived from the username with the same sanitizing rule as
                // the Try variant.
                return SchemaFromUsername(username);
            }
            catch
            {
                // Soft-fail: treat lookup errors as unknown user rather than crashing the MCP HTTP endpoint.
                return null;
            }
        }

        /// <summary>
        /// Tries to resolve user schema and returns detailed result including any error message.
        /// </summary>
        private static async Task<BBT_AuthSchemaLookupResult> TryResolveUserSchemaFromAuthDbAsync(string authDbConnectionString, string authDbSchemaName, long userId)
        {
            // Starts with both fields null. Each return leaves Schema set, Error set, or both null
            // for an unknown user.
            var result = new BBT_AuthSchemaLookupResult();
            try
            {
                // The connection's default database is filled in only when the string has none.
                // The query below qualifies the table with the configured schema, so either way
                // the same table is read.
                var b = new MySqlConnectionStringBuilder(authDbConnectionString);
                if (string.IsNullOrWhiteSpace(b.Database))
                {
                    b.Database = authDbSchemaName;
                }

                await using var conn = new MySqlConnection(b.ConnectionString);
                await conn.OpenAsync();

                // Doubling backticks escapes the name inside a MySQL quoted identifier; for
                // example a`b becomes `a``b`. The identifier cannot be a parameter, so it is
                // interpolated.
                var safeAuthSchema = authDbSchemaName.Replace("`", "``");
                var sql = $"SELECT username FROM `{safeAuthSchema}`.`Users` WHERE id=@id LIMIT 1";
                await using var cmd = new MySqlCommand(sql, conn);
                // The id is bound as a parameter; a long value is sent as a 64-bit integer.
                cmd.Parameters.AddWithValue("@id", userId);

                // A missing row gives null and a NULL column gives DBNull; both mean an unknown
                // user, not an error.
                var val = await cmd.ExecuteScalarAsync();
                if (val == null || val == DBNull.Value)
                {
                    result.Schema = null;
                    return result;
                }

                var username = Convert.ToString(val) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(username))
                {
                    result.Schema = null;
                    return result;
                }

                result.Schema = SchemaFromUsername(username);
                return result;
            }
            catch (Exception ex)
            {
                // Only the message is kept, and the HTTP handler copies it into the 500 response
                // body.
                result.Error = ex.Message;
                return result;
            }
        }


        /// <summary>
        /// Converts username to schema name using the same logic as ConnectionFactory.SchemaFromUsername.
        /// </summary>
        private static string SchemaFromUsername(string username)
        {
            // Keep only letters, digits, underscore
            var chars = username.Select(c => (char.IsLetterOrDigit(c) || c == '_') ? c : '_').ToArray();
            // Trimming happens after replacement: "a.b!" becomes "a_b_" and then "a_b", giving
            // "User_a_b". char.IsLetterOrDigit also keeps non-ASCII letters. Usernames that differ
            // only in punctuation, such as "a.b" and "a-b", map to the same schema.
            var sanitized = new string(chars).Trim('_');
            // A username made only of symbols, such as "...", turns into "___" and then "", so it
            // falls back to "User_user".
            if (string.IsNullOrWhiteSpace(sanitized)) sanitized = "user";
            return "User_" + sanitized;
        }

        /// <summary>
        /// Rebuilds context_json for apply_strategy_spec so the request id, user id and the run and
        /// delete permissions always come from the server side. Other client-supplied context keys
        /// are merged in, and a new dictionary is returned, leaving the caller's dictionary
        /// unchanged.
        /// </summary>
        private static Dictionary<string, JsonElement> InjectServerContextArgumentsIfApplicable(
    Dictionary<string, JsonElement> args,
    string toolName,
    string requestId,
    long? userId,
    bool allowDeletes,
    bool allowRun)
        {
            // The tool-name check ignores case here, unlike the run-policy check in the handler.
            if (!string.Equals(toolName, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase))
            {
                // For other tools the same dictionary instance comes back, so callers must not
                // assume a copy.
                return args;
            }

            // Build trusted server-side context (never from client unless explicitly provided in context_json).
            var ctx = new System.Text.Json.Nodes.JsonObject
            {
                ["request_id"] = requestId,
                ["user_id"] = userId.HasValue ? userId.Value : null,
                ["allow_deletes"] = allowDeletes,
                ["allow_run_execution_tools"] = allowRun
            };

            // Merge optional client-provided context_json (non-trusted fields)
            if (args.TryGetValue("context_json", out var ctxEl)
                && (ctxEl.ValueKind == JsonValueKind.Object || ctxEl.ValueKind == JsonValueKind.String))
            {
                // Any parse error in the client context is swallowed, and the server-built fields
                // remain.
                try
                {
                    // Accepts the client context as an object or as JSON-encoded text; the string
                    // "{\"intent\":\"upsert\"}" and the object {"intent":"upsert"} end up the
                    // same.
                    var ctxRaw = ctxEl.ValueKind == JsonValueKind.String ? (ctxEl.GetString() ?? "") : ctxEl.GetRawText();
                    if (!string.IsNullOrWhiteSpace(ctxRaw))
                    {
                        var clientCtxNode = System.Text.Json.Nodes.JsonNode.Parse(ctxRaw);
                        // Arrays, numbers and other non-object roots are ignored, leaving only the
                        // server fields.
                        if (clientCtxNode is System.Text.Json.Nodes.JsonObject clientCtx)
                        {
                            foreach (var kv in clientCtx)
                            {
                                // never let clients override trusted fields
                                switch (kv.Key)
                                {
                                    // These four exact key spellings are skipped, so a client
                                    // value never replaces the ones set from headers; the match is
                                    // case-sensitive.
                                    case "request_id":
                                    case "user_id":
                                    case "allow_deletes":
                                    case "allow_run_execution_tools":
                                        continue;
                                }
                                // DeepClone is required because a JsonNode can have only one
                                // parent; assigning the node still owned by clientCtx would throw.
                                ctx[kv.Key] = kv.Value?.DeepClone();
                            }
                        }
                    }
                }
                catch
                {
                    // ignore invalid client ctx; server context remains authoritative
                }
            }

            // The context is serialized and parsed again to get a JsonElement, the value type the
            // argument dictionary holds.
            var ctxJson = ctx.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            // The document is disposed at method exit, so the element must be cloned to stay
            // readable afterwards.
            using var ctxDoc = JsonDocument.Parse(ctxJson);

            // The copy keeps a case-insensitive comparer, so an incoming key such as
            // "Context_Json" is the same slot and is replaced rather than duplicated.
            var merged = new Dictionary<string, JsonElement>(args, StringComparer.OrdinalIgnoreCase)
            {
                ["context_json"] = ctxDoc.RootElement.Clone()
            };

            return merged;
        }

        /// <summary>
        /// A cheap prefix check avoids exceptions for plain-text results: "Fehler: ..." gives null
        /// without parsing, while "{bad" reaches the parser and gives null through the catch. The
        /// root is cloned because the document is disposed.
        /// </summary>
        private static JsonElement? TryParseJsonResult(string resultText)
        {
            if (string.IsNullOrWhiteSpace(resultText)) return null;
            var t = resultText.Trim();
            if (!(t.StartsWith("{") || t.StartsWith("[")))
                return null;

            try
            {
                using var doc = JsonDocument.Parse(t);
                return doc.RootElement.Clone();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Logs a concise, actionable error line when a tool returns a JSON object with {"ok":false}.
        /// This keeps server console output readable while still surfacing failures.
        /// </summary>
        private static void LogToolFailureToConsole(string requestId, string toolName, string? requestedSchema, string resultText)
        {
            // Only a JSON object whose "ok" is the literal false counts as a failure; "ok":
            // "false" or "ok": 0 is ignored.
            var parsed = TryParseJsonResult(resultText);
            if (parsed is null) return;
            if (parsed.Value.ValueKind != JsonValueKind.Object) return;

            if (!parsed.Value.TryGetProperty("ok", out var okEl)) return;
            if (okEl.ValueKind != JsonValueKind.False) return;

            // Keep the prefix format stable: "[requestId] Tool-Aufruf: ..." already printed.
            // We append a compact FAIL line with key diagnostics.
            var schemaPrefix = string.IsNullOrWhiteSpace(requestedSchema) ? "" : $" schema='{requestedSchema}'";
            // error may be a string or an object; raw text keeps string quotes and object
            // structure in the log line.
            if (parsed.Value.TryGetProperty("error", out var err))
            {
                // error can be string or object
                LogToStderr($"[{requestId}]{schemaPrefix} TOOL FAIL '{toolName}': {err.GetRawText()}");
            }
            else
            {
                // With no error field, the whole result object is logged so the failure still has
                // some detail.
                LogToStderr($"[{requestId}]{schemaPrefix} TOOL FAIL '{toolName}': {parsed.Value.GetRawText()}");
            }
        }

        /// <summary>
        /// Console-only diagnostics for body parsing issues.
        /// Prints only a tiny summary for apply_strategy_spec so failures are readable in the server console.
        /// </summary>
        private static void LogToolBodySummaryToConsole(string requestId, string toolName, string? requestedSchema, string rawBody)
        {
            // Every other tool returns here without touching the body or the disk.
            if (!string.Equals(toolName, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase))
                return;

            // An empty body leaves nothing to summarize or dump.
            if (string.IsNullOrWhiteSpace(rawBody))
            {
                return;
            }

            var schemaPrefix = string.IsNullOrWhiteSpace(requestedSchema) ? "" : $" schema='{requestedSchema}'";

            // Keep this compact: one or two lines max.
            var bodyLen = rawBody.Length;

            // The dump is written before parsing, so even an unparsable body is saved to disk; the
            // parse failure itself is logged in the catch with the length only.
            try
            {
                // Always write full raw body to a dedicated dump folder for single root-cause analysis.
                // Console stays compact; disk keeps the entire payload.
                var dumpPath = TryWriteApplyStrategySpecBodyDump(requestId, rawBody);

                // rawBody is the whole request envelope, so root_keys usually lists name and
                // arguments, and spec_at_root shows spec_json placed beside them.
                using var doc = JsonDocument.Parse(rawBody);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    LogToStderr($"[{requestId}]{schemaPrefix} apply_strategy_spec BODY DEBUG: root_kind={root.ValueKind} length={bodyLen}");
                    return;
                }

                // Only keep essential root info + tiny snippet (no full arrays).
                var rootKeys = root.EnumerateObject().Select(p => p.Name).ToArray();

                // arguments counts as present here only when it is an object; an array or null
                // gives an empty argument_keys list.
                var hasArguments = root.TryGetProperty("arguments", out var argsEl) && argsEl.ValueKind == JsonValueKind.Object;
                var argKeys = hasArguments ? argsEl.EnumerateObject().Select(p => p.Name).ToArray() : Array.Empty<string>();

                var specInArguments = hasArguments && argsEl.TryGetProperty("spec_json", out _);
                var specAtRoot = root.TryGetProperty("spec_json", out _);

                // Reports the actual JSON kind of arguments, or "<missing>", which shows array or
                // string envelopes that the key list cannot.
                var argsKind = root.TryGetProperty("arguments", out var argsKindEl) ? argsKindEl.ValueKind.ToString() : "<missing>";

                // Tiny snippet: first bytes only, compressed.
                var snippet = rawBody ?? string.Empty;
                // Line breaks become spaces so the summary stays on one console line.
                snippet = snippet.Replace("\r", " ").Replace("\n", " ").Trim();
                // A 5,000-character body is logged as its first 900 characters followed by
                // "...(truncated)"; shorter bodies are logged whole.
                if (snippet.Length > 900) snippet = snippet.Substring(0, 900) + "...(truncated)";

                LogToStderr(
                    $"[{requestId}]{schemaPrefix} apply_strategy_spec BODY DEBUG: " +
                    $"length={bodyLen} arguments_kind={argsKind} " +
                    $"spec_in_arguments={specInArguments} spec_at_root={specAtRoot} " +
                    $"root_keys=[{string.Join(",", rootKeys)}] " +
                    $"argument_keys=[{string.Join(",", argKeys)}] " +
                    $"snippet='{snippet}'" +
                    (string.IsNullOrWhiteSpace(dumpPath) ? "" : $" body_dump='{dumpPath}'"));
            }
            catch (Exception ex)
            {
                LogToStderr($"[{requestId}]{schemaPrefix} apply_strategy_spec BODY DEBUG: length={bodyLen} parse_error='{ex.Message}'");
            }
        }

        /// <summary>
        /// Persists full raw request body for apply_strategy_spec into LocalMCP/logs/apply_strategy_spec.
        /// This is intended for deterministic root-cause debugging (request-level single source of truth).
        /// </summary>
        private static string? TryWriteApplyStrategySpecBodyDump(string requestId, string rawBody)
        {
            // Files land under the current working directory in LocalMCP/logs/apply_strategy_spec;
            // CreateDirectory does nothing if the folder already exists.
            try
            {
                var baseDir = Path.Combine(Directory.GetCurrentDirectory(), "LocalMCP", "logs", "apply_strategy_spec");
                Directory.CreateDirectory(baseDir);

                // Strip non-alnum from requestId for file system safety.
                var safeRequestId = new string((requestId ?? "").Where(ch => char.IsLetterOrDigit(ch)).ToArray());
                // The handler's ids are hex, so this timestamp fallback only applies to ids with
                // no letters or digits.
                if (string.IsNullOrWhiteSpace(safeRequestId))
                {
                    safeRequestId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff");
                }

                var file = Path.Combine(baseDir, safeRequestId + ".json");
                // An existing file with the same id is overwritten.
                File.WriteAllText(file, rawBody);
                return file;
            }
            catch (Exception ex)
            {
                // The failure is logged here and null is returned, so the caller simply leaves out
                // body_dump.
                LogToStderr($"[{requestId}] apply_strategy_spec BODY DEBUG: body_dump_write_failed='{ex.Message}'");
                return null;
            }
        }

        /// <summary>
        /// Throws JsonException or InvalidOperationException on bad input; the handler turns both
        /// into a 400 with the message.
        /// </summary>
        private static ToolCallRequest ParseToolCallRequest(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("Root must be a JSON object.");
            }

            if (!root.TryGetProperty("name", out var nameProp))
            {
                throw new InvalidOperationException("Missing field 'name'.");
            }

            // GetString throws when name is a number or an object, which also ends as a 400; a
            // JSON null returns null and is reported as empty.
            var name = nameProp.GetString();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidOperationException("Field 'name' is empty.");
            }

            // Keys ignore case, so "Strategy_Id" is found by a lookup of "strategy_id". If two
            // keys differ only in case, the later one wins.
            var argsDict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("arguments", out var argsProp))
            {
                if (argsProp.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in argsProp.EnumerateObject())
                    {
                        // Each value is cloned because the parsed document is disposed when this
                        // method returns.
                        argsDict[prop.Name] = prop.Value.Clone();
                    }
                }
                else if (argsProp.ValueKind != JsonValueKind.Null
                      && argsProp.ValueKind != JsonValueKind.Undefined
                      && argsProp.ValueKind != JsonValueKind.Array)
                {
                    // Arrays, even non-empty ones, are accepted and ignored, so "arguments":[1,2]
                    // gives an empty dictionary. Strings, numbers and booleans are rejected.
                    throw new InvalidOperationException("Field 'arguments' must be a JSON object (or null/[] for empty).");
                }
            }

            return new ToolCallRequest
            {
                Name = name,
                Arguments = argsDict
            };
        }

        /// <summary>
        /// Runs the MCP SDK over stdio on a generic host. Tool classes are discovered by attribute,
        /// and the two classes that need data-DB settings are wired to their registered instances.
        /// </summary>
        private static async Task RunStdioMode(string connectionString, string dataDbConnectionString, string dataDbSchemaName)
        {
            var builder = Host.CreateApplicationBuilder();

            builder.Logging.ClearProviders();
            builder.Logging.AddConsole(options =>
            {
                // A Trace threshold sends every console log level to stderr, keeping stdout free
                // for protocol messages.
                options.LogToStandardErrorThreshold = LogLevel.Trace;
            });
            // Only warnings and errors are logged, which keeps stderr quiet during normal tool
            // traffic.
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            // Register services
            builder.Services.AddSingleton(sp =>
            {
                // Unlike HTTP mode, the logger comes from the container, since the service is
                // created lazily through this factory.
                var logger = sp.GetRequiredService<ILogger<Services.BBT_DatabaseService>>();
                return new Services.BBT_DatabaseService(connectionString, logger);
            });
            builder.Services.AddSingleton<Tools.BBT_IndicatorValueTools>(sp =>
            {
                var db = sp.GetRequiredService<Services.BBT_DatabaseService>();
                return new Tools.BBT_IndicatorValueTools(db, dataDbConnectionString, dataDbSchemaName);
            });
            builder.Services.AddSingleton<Tools.BBT_EventTools>(sp =>
            {
                var db = sp.GetRequiredService<Services.BBT_DatabaseService>();
                return new Tools.BBT_EventTools(db, dataDbConnectionString, dataDbSchemaName);
            });
            // Binds the whole BBT_PreflightEnterprise section, the same as the HTTP root
            // container.
            builder.Services.Configure<Specs.Validation.BBT_PreflightEnterpriseOptions>(
                builder.Configuration.GetSection("BBT_PreflightEnterprise"));
            builder.Services.AddSingleton<Specs.BBT_StrategySpecParser>();
            builder.Services.AddSingleton<Specs.Validation.BBT_StrategySpecPreflightValidator>();
            builder.Services.AddSingleton<Services.BBT_StrategySpecApplyService>();
            builder.Services.AddSingleton<Services.BBT_StrategySpecExportService>();

            var mcpBuilder = builder.Services.AddMcpServer()
                .WithStdioServerTransport();

            // The SDK builds tool classes per call and ignores factory registrations, so the two
            // classes that need the Data-DB settings are served from their registered instances.
            var instanceToolTypes = new[] { typeof(Tools.BBT_IndicatorValueTools), typeof(Tools.BBT_EventTools) };
            // Every type in this assembly marked with McpServerToolType is registered, except the
            // two served from instances below.
            mcpBuilder.WithTools(typeof(Program).Assembly.GetTypes().Where(t =>
                t.IsDefined(typeof(McpServerToolTypeAttribute), false) && !instanceToolTypes.Contains(t)));
            // Each method marked as a tool on these two types becomes its own tool object bound to
            // the single container instance, so calls reuse the data-DB settings given to its
            // factory.
            foreach (var toolType in instanceToolTypes)
            {
                // GetMethods returns public methods only, so a non-public method with the tool
                // attribute is not exposed.
                foreach (var method in toolType.GetMethods().Where(m => m.IsDefined(typeof(McpServerToolAttribute), false)))
                {
                    // Each foreach iteration has its own method and toolType variables, so every
                    // lambda binds the method it was created for.
                    builder.Services.AddSingleton(sp => McpServerTool.Create(method, sp.GetRequiredService(toolType),
                        new McpServerToolCreateOptions { Services = sp }));
                }
            }

            var app = builder.Build();

            // Printed to stderr only after the host is built, so a registration error never shows
            // the ready message.
            LogToStderr("  MCP Server läuft! Tools sind bereit.");
            LogToStderr("========================================");

            await app.RunAsync();
        }

        /// <summary>
        /// Routes a tool name to one tool-class call, reading each parameter with the typed helpers
        /// below. Unknown names return a "Fehler" string instead of throwing. Missing required
        /// arguments fall back to defaults, so delete_strategy without strategy_id calls
        /// DeleteStrategy(0).
        /// </summary>
        private static async Task<string> ExecuteTool(
            IServiceProvider sp,
            string toolName,
            Dictionary<string, JsonElement> args)
        {
            // Map each tool to its service and parameters
            switch (toolName)
            {
                // Several labels share one block; the inner switch expression picks the call. Its
                // "_" arm only returns text, and any newly added label also needs an arm here.
                case "list_strategies":
                case "create_strategy":
                case "update_strategy":
                case "delete_strategy":
                case "show_strategy_details":
                    var svc = sp.GetRequiredService<Tools.BBT_StrategyTools>();
                    // The defaults for create_strategy are a trade fee of 1.5, margin off and
                    // time-series recording on; update_strategy uses nullable readers so that
                    // omitted fields can stay unchanged.
                    return toolName switch
                    {
                        "create_strategy" => await svc.CreateStrategy(
                            GetString(args, "name"),
                            GetNullableString(args, "symbol"),
                            GetNullableString(args, "backtest_start_date"),
                            GetNullableString(args, "backtest_end_date"),
                            GetDecimal(args, "trade_fee", 1.5m),
                            GetBool(args, "use_margin"),
                            GetNullableDecimal(args, "margin_value"),
                            GetBool(args, "record_timeseries", true)
                        ),
                        "update_strategy" => await svc.UpdateStrategy(
                            GetLong(args, "strategy_id"),
                            GetNullableString(args, "name"),
                            GetNullableString(args, "symbol"),
                            GetNullableString(args, "backtest_start_date"),
                            GetNullableString(args, "backtest_end_date"),
                            GetNullableDecimal(args, "trade_fee"),
                            GetNullableBool(args, "use_margin"),
                            GetNullableBool(args, "record_timeseries")
                        ),
                        "delete_strategy" => await svc.DeleteStrategy(GetLong(args, "strategy_id")),
                        "show_strategy_details" => await svc.ShowStrategyDetails(GetLong(args, "strategy_id")),
                        "list_strategies" => await svc.ListStrategies(),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "apply_strategy_spec":
                case "export_strategy_spec":
                    // Both spec tools run through the same tool class; apply gets special envelope
                    // handling, and export needs only the strategy id.
                    var svcApply = sp.GetRequiredService<Tools.BBT_ApplySpecTools>();

                    // Special handling: apply_strategy_spec is sensitive to schema drift and JSON-as-string mistakes.
                    // Prefer the canonical BBT_StrategySpec JSON (version/strategy/leg_groups/legs/indicators/triggers).
                    if (string.Equals(toolName, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase))
                    {
                        // Reads spec_json as raw text whether it arrived as an object or as a JSON
                        // string.
                        string specRaw = GetJsonOrString(args, "spec_json");

                        // Backward/robust fallback: some clients may send spec fields directly in arguments
                        // instead of arguments.spec_json.
                        if (string.IsNullOrWhiteSpace(specRaw) && LooksLikeStrategySpecArguments(args))
                        {
                            // Fallback: the whole argument map becomes the spec text. For example
                            // {"version":"1","strategy":{...},"legs":[...]} with no spec_json is
                            // applied as that spec.
                            specRaw = JsonSerializer.Serialize(args, new JsonSerializerOptions { WriteIndented = false });
                        }

                        // Enterprise/AI-safety: if the caller nests spec fields directly as siblings of spec_json
                        // (e.g. {spec_json:{version,strategy}, leg_groups:[...], legs:[...]}), merge missing fields in.
                        specRaw = Specs.BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments(specRaw, args, out var specWarnings);

                        // Important for Enterprise Preflight/AutoRepair decisions:
                        // context_json may be sent as a JSON object, JSON string, or sometimes omitted.
                        string contextRaw = GetJsonOrString(args, "context_json");

                        // When the arguments went through the context injection, contextRaw is the
                        // server-built object, including the header-derived user id and permission
                        // flags.
                        var result = await svcApply.ApplyStrategySpecJsonString(specRaw, contextRaw);

                        // Append merge warnings deterministically.
                        if (specWarnings.Count > 0)
                        {
                            // The merger's warnings are appended to a "warnings" array in the JSON
                            // result; a non-JSON result is returned unchanged.
                            result = TryAppendWarningsToToolResultJson(result, specWarnings);
                        }

                        return result;
                    }

                    if (string.Equals(toolName, "export_strategy_spec", StringComparison.OrdinalIgnoreCase))
                    {
                        return await svcApply.ExportStrategySpec(GetLong(args, "strategy_id"));
                    }

                    return $"Fehler: Unbekanntes Tool '{toolName}'";

                case "create_leg_group":
                case "update_leg_group":
                case "delete_leg_group":
                case "list_leg_groups":
                    var svcLegGroup = sp.GetRequiredService<Tools.BBT_LegGroupTools>();
                    // The defaults are name "Main", quantity 1 and contracts factor 1. The update
                    // call reads each field as nullable, and the clear_* flags blank fields that a
                    // null alone would leave untouched.
                    return toolName switch
                    {
                        "create_leg_group" => await svcLegGroup.CreateLegGroup(
                            GetLong(args, "strategy_id"),
                            GetString(args, "name", "Main"),
                            GetInt(args, "quantity", 1),
                            GetInt(args, "contracts_factor", 1),
                            GetNullableInt(args, "min_dte_days"),
                            GetNullableInt(args, "max_dte_days"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct"),
                            GetBool(args, "stop_loss_use_high", false),
                            GetNullableInt(args, "early_exit_ms"),
                            GetNullableDecimal(args, "slippage")
                        ),
                        "update_leg_group" => await svcLegGroup.UpdateLegGroup(
                            GetLong(args, "group_id"),
                            GetNullableString(args, "name"),
                            GetNullableInt(args, "quantity"),
                            GetNullableInt(args, "contracts_factor"),
                            GetNullableInt(args, "min_dte_days"),
                            GetNullableInt(args, "max_dte_days"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct"),
                            GetNullableBool(args, "stop_loss_use_high"),
                            GetNullableInt(args, "early_exit_ms"),
                            GetNullableDecimal(args, "slippage"),
                            GetNullableString(args, "dsl_exit_json"),
                            GetBool(args, "clear_min_dte", false),
                            GetBool(args, "clear_max_dte", false),
                            GetBool(args, "clear_stop_loss", false),
                            GetBool(args, "clear_take_profit", false),
                            GetBool(args, "clear_stop_loss_use_high", false),
                            GetBool(args, "clear_early_exit", false),
                            GetBool(args, "clear_slippage", false),
                            GetBool(args, "clear_dsl_exit_json", false)
                        ),
                        "delete_leg_group" => await svcLegGroup.DeleteLegGroup(GetLong(args, "group_id")),
                        "list_leg_groups" => await svcLegGroup.ListLegGroups(GetLong(args, "strategy_id")),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "create_leg":
                case "quick_sell_put":
                case "quick_sell_call":
                case "quick_buy_put":
                case "quick_buy_call":
                case "quick_protective_put":
                case "quick_protective_call":
                case "update_leg":
                case "delete_leg":
                case "list_legs":
                    var svcLeg = sp.GetRequiredService<Tools.BBT_LegTools>();
                    // For create_leg, a missing criterion_value1 or criterion_value2 becomes 0 and
                    // highest_in_range defaults to true; the quick_* variants need only a group id
                    // and a delta, plus an offset for the protective ones.
                    return toolName switch
                    {
                        "create_leg" => await svcLeg.CreateLeg(
                            GetLong(args, "group_id"),
                            GetString(args, "execution_type"),
                            GetString(args, "option_type"),
                            GetString(args, "criterion_name"),
                            GetDecimal(args, "criterion_value1"),
                            GetDecimal(args, "criterion_value2"),
                            GetBool(args, "highest_in_range", true),
                            GetNullableLong(args, "depend_leg_id"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct"),
                            GetBool(args, "stop_loss_use_high", false),
                            GetNullableDecimal(args, "slippage")
                        ),
                        "quick_sell_put" => await svcLeg.QuickSellPut(
                            GetLong(args, "group_id"),
                            GetDecimal(args, "delta"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct")
                        ),
                        "quick_sell_call" => await svcLeg.QuickSellCall(
                            GetLong(args, "group_id"),
                            GetDecimal(args, "delta"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct")
                        ),
                        "quick_buy_put" => await svcLeg.QuickBuyPut(
                            GetLong(args, "group_id"),
                            GetDecimal(args, "delta")
                        ),
                        "quick_buy_call" => await svcLeg.QuickBuyCall(
                            GetLong(args, "group_id"),
                            GetDecimal(args, "delta")
                        ),
                        "quick_protective_put" => await svcLeg.QuickProtectivePut(
                            GetLong(args, "group_id"),
                            GetLong(args, "short_put_leg_id"),
                            GetDecimal(args, "offset_points")
                        ),
                        "quick_protective_call" => await svcLeg.QuickProtectiveCall(
                            GetLong(args, "group_id"),
                            GetLong(args, "short_call_leg_id"),
                            GetDecimal(args, "offset_points")
                        ),
                        "update_leg" => await svcLeg.UpdateLeg(
                            GetLong(args, "leg_id"),
                            GetNullableString(args, "execution_type"),
                            GetNullableString(args, "option_type"),
                            GetNullableString(args, "criterion_name"),
                            GetNullableDecimal(args, "criterion_value1"),
                            GetNullableDecimal(args, "criterion_value2"),
                            GetNullableBool(args, "highest_in_range"),
                            GetNullableLong(args, "depend_leg_id"),
                            GetNullableDecimal(args, "stop_loss_pct"),
                            GetNullableDecimal(args, "take_profit_pct"),
                            GetNullableBool(args, "stop_loss_use_high"),
                            GetNullableDecimal(args, "slippage"),
                            GetNullableString(args, "dsl_exit_json"),
                            GetBool(args, "clear_depend_leg", false),
                            GetBool(args, "clear_stop_loss", false),
                            GetBool(args, "clear_take_profit", false),
                            GetBool(args, "clear_stop_loss_use_high", false),
                            GetBool(args, "clear_slippage", false),
                            GetBool(args, "clear_dsl_exit_json", false)
                        ),
                        "delete_leg" => await svcLeg.DeleteLeg(GetLong(args, "leg_id")),
                        "list_legs" => await svcLeg.ListLegs(GetLong(args, "group_id")),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "create_data_indicator":
                case "create_dsl_indicator":
                case "lint_dsl_json":
                case "get_dsl_schema":
                case "explain_dsl_json":
                case "create_weekday_trigger":
                case "create_date_range_trigger":
                case "create_simple_trigger":
                case "create_condition_trigger":
                case "create_interval_trigger":
                case "create_every_minute_when_true_trigger":
                case "validate_strategy_readiness":
                case "validate_strategy_semantics":
                case "list_indicators":
                case "list_indicators_and_triggers":
                case "update_indicator":
                case "delete_indicator":
                case "update_trigger":
                case "delete_trigger":
                    var svcTrigger = sp.GetRequiredService<Tools.BBT_TriggerTools>();
                    // Most trigger builders default fire_type to 3, while the condition trigger
                    // defaults to 1; the catalogue lists 1=MUST and 3=CAN. The weekday default
                    // bitmask is 62, which the catalogue's mapping gives as Monday to Friday.
                    // list_indicators and list_indicators_and_triggers call the same method.
                    return toolName switch
                    {
                        "create_data_indicator" => await svcTrigger.CreateDataIndicator(
                            GetLong(args, "strategy_id"),
                            GetString(args, "name"),
                            GetString(args, "data_source"),
                            GetNullableString(args, "ema_field"),
                            GetNullableString(args, "sma_field"),
                            GetNullableInt(args, "event_typ_id"),
                            GetInt(args, "accuracy_ms", 60000)
                        ),
                        "create_dsl_indicator" => await svcTrigger.CreateDslIndicator(
                            strategy_id: GetLong(args, "strategy_id"),
                            name: GetString(args, "name"),
                            dsl_json: GetJsonOrString(args, "dsl_json"),
                            accuracy_ms: GetInt(args, "accuracy_ms", 60000)
                        ),
                        "lint_dsl_json" => await svcTrigger.LintDslJson(
                            dsl_json: GetJsonOrString(args, "dsl_json")),
                        "get_dsl_schema" => await svcTrigger.GetDslSchema(),
                        "explain_dsl_json" => await svcTrigger.ExplainDslJson(
                            dsl_json: GetJsonOrString(args, "dsl_json")),
                        "create_weekday_trigger" => await svcTrigger.CreateWeekdayTrigger(
                            GetLong(args, "indicator_id"),
                            GetString(args, "name", "Weekday Trigger"),
                            GetString(args, "from_date"),
                            GetString(args, "to_date"),
                            GetInt(args, "weekday_bitmask", 62),
                            GetString(args, "times_of_day"),
                            GetInt(args, "fire_type", 3),
                            GetBool(args, "use_floating", false),
                            GetInt(args, "floating_max_duration_minutes", 0),
                            GetInt(args, "floating_max_attempts", 0),
                            GetInt(args, "floating_attempt_interval_ms", 60000),
                            GetBool(args, "use_closest", false),
                            GetInt(args, "allowed_time_span_ms", 0)
                        ),
                        "create_date_range_trigger" => await svcTrigger.CreateDateRangeTrigger(
                            GetLong(args, "indicator_id"),
                            GetString(args, "name", "Date Range Trigger"),
                            GetString(args, "from_date"),
                            GetString(args, "to_date"),
                            GetString(args, "times_of_day"),
                            GetInt(args, "fire_type", 3),
                            GetBool(args, "use_floating", false),
                            GetInt(args, "floating_max_duration_minutes", 0),
                            GetInt(args, "floating_max_attempts", 0),
                            GetInt(args, "floating_attempt_interval_ms", 60000),
                            GetBool(args, "use_closest", false),
                            GetInt(args, "allowed_time_span_ms", 0)
                        ),
                        "create_simple_trigger" => await svcTrigger.CreateSimpleTrigger(
                            GetLong(args, "indicator_id"),
                            GetString(args, "name", "Simple Trigger"),
                            GetString(args, "timestamps"),
                            GetInt(args, "fire_type", 3),
                            GetBool(args, "use_floating", false),
                            GetInt(args, "floating_max_duration_minutes", 0),
                            GetInt(args, "floating_max_attempts", 0),
                            GetInt(args, "floating_attempt_interval_ms", 60000),
                            GetBool(args, "use_closest", false),
                            GetInt(args, "allowed_time_span_ms", 0)
                        ),
                        "create_condition_trigger" => await svcTrigger.CreateConditionTrigger(
                            GetLong(args, "indicator_id"),
                            GetLong(args, "dependent_indicator_id"),
                            GetString(args, "condition"),
                            GetString(args, "name", "Condition Trigger"),
                            GetInt(args, "fire_type", 1),
                            GetBool(args, "compare_to_value", false),
                            GetNullableDecimal(args, "target_value"),
                            GetNullableString(args, "target_value_unit"),
                            GetInt(args, "interval_ms", 0)
                        ),
                        "create_interval_trigger" => await svcTrigger.CreateIntervalTrigger(
                            GetLong(args, "indicator_id"),
                            GetString(args, "name", "Interval Trigger"),
                            GetInt(args, "interval_minutes", 3),
                            GetInt(args, "max_hits_per_day", 0),
                            GetString(args, "inner_trigger_type", "BBT_WeekDayTrigger"),
                            GetJsonOrString(args, "inner_trigger_json", "{}"),
                            GetInt(args, "fire_type", 3)
                        ),
                        "create_every_minute_when_true_trigger" => await svcTrigger.CreateEveryMinuteWhenTrueTrigger(
                            indicator_id: GetLong(args, "indicator_id"),
                            name: GetString(args, "name", "Every Minute When True"),
                            min_gap_minutes: GetInt(args, "min_gap_minutes", 0),
                            max_hits_per_day: GetInt(args, "max_hits_per_day", 0),
                            session_start: GetString(args, "session_start", "09:30"),
                            session_end: GetString(args, "session_end", "16:00"),
                            fire_type: GetInt(args, "fire_type", 3)
                        ),
                        "validate_strategy_readiness" => await svcTrigger.ValidateStrategyReadiness(
                            GetLong(args, "strategy_id")
                        ),
                        "validate_strategy_semantics" => await svcTrigger.ValidateStrategySemantics(
                            GetLong(args, "strategy_id")
                        ),
                        "list_indicators" => await svcTrigger.ListIndicatorsAndTriggers(
                            GetLong(args, "strategy_id")
                        ),
                        "list_indicators_and_triggers" => await svcTrigger.ListIndicatorsAndTriggers(
                            GetLong(args, "strategy_id")
                        ),
                        "update_indicator" => await svcTrigger.UpdateIndicator(
                            GetLong(args, "indicator_id"),
                            GetNullableString(args, "name"),
                            GetNullableInt(args, "accuracy_ms")
                        ),
                        "delete_indicator" => await svcTrigger.DeleteIndicator(
                            GetLong(args, "indicator_id")
                        ),
                        "update_trigger" => await svcTrigger.UpdateTrigger(
                            GetLong(args, "trigger_id"),
                            GetNullableString(args, "name"),
                            GetNullableString(args, "trigger_json")
                        ),
                        "delete_trigger" => await svcTrigger.DeleteTrigger(
                            GetLong(args, "trigger_id")
                        ),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "list_event_types":
                case "resolve_event_type_id":
                    // Both event tools are resolved from the provider, so they carry whatever
                    // data-DB settings their registration supplied.
                    var svcEvents = sp.GetRequiredService<Tools.BBT_EventTools>();
                    return toolName switch
                    {
                        "list_event_types" => await svcEvents.ListEventTypes(),
                        "resolve_event_type_id" => await svcEvents.ResolveEventTypeId(
                            GetString(args, "query"),
                            GetBool(args, "exact", false)
                        ),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "generate_indicator_values":
                    var svcIndicatorValues = sp.GetRequiredService<Tools.BBT_IndicatorValueTools>();
                    // force_recompute defaults to false, so existing indicator values are kept
                    // unless the caller asks to recompute.
                    return await svcIndicatorValues.GenerateIndicatorValues(
                        GetLong(args, "indicator_id"),
                        GetBool(args, "force_recompute", false)
                    );

                case "list_portfolios":
                case "get_portfolio":
                case "create_portfolio":
                case "update_portfolio":
                case "delete_portfolio":
                case "list_portfolio_runs":
                case "add_run_to_portfolio":
                case "remove_run_from_portfolio":
                case "clear_portfolio_runs":
                case "list_runs":
                case "get_run":
                    var svcPortfolio = sp.GetRequiredService<Tools.BBT_PortfolioTools>();
                    // The list limits default to 100 portfolios, 200 portfolio runs and 50 runs.
                    // list_runs takes a nullable strategy id, so omitting it means no strategy
                    // filter.
                    return toolName switch
                    {
                        "list_portfolios" => await svcPortfolio.ListPortfolios(GetInt(args, "limit", 100)),
                        "get_portfolio" => await svcPortfolio.GetPortfolio(GetLong(args, "portfolio_id")),
                        "create_portfolio" => await svcPortfolio.CreatePortfolio(
                            GetString(args, "name"),
                            GetNullableString(args, "description")
                        ),
                        "update_portfolio" => await svcPortfolio.UpdatePortfolio(
                            GetLong(args, "portfolio_id"),
                            GetNullableString(args, "name"),
                            GetNullableString(args, "description"),
                            GetBool(args, "clear_description", false)
                        ),
                        "delete_portfolio" => await svcPortfolio.DeletePortfolio(GetLong(args, "portfolio_id")),
                        "list_portfolio_runs" => await svcPortfolio.ListPortfolioRuns(
                            GetLong(args, "portfolio_id"),
                            GetInt(args, "limit", 200)
                        ),
                        "add_run_to_portfolio" => await svcPortfolio.AddRunToPortfolio(
                            GetLong(args, "portfolio_id"),
                            GetLong(args, "run_id")
                        ),
                        "remove_run_from_portfolio" => await svcPortfolio.RemoveRunFromPortfolio(
                            GetLong(args, "portfolio_id"),
                            GetLong(args, "run_id")
                        ),
                        "clear_portfolio_runs" => await svcPortfolio.ClearPortfolioRuns(GetLong(args, "portfolio_id")),
                        "list_runs" => await svcPortfolio.ListRuns(
                            GetNullableLong(args, "strategy_id"),
                            GetNullableString(args, "status"),
                            GetInt(args, "limit", 50)
                        ),
                        "get_run" => await svcPortfolio.GetRun(GetLong(args, "run_id")),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "get_run_summary":
                    var svcRunStats = sp.GetRequiredService<Tools.BBT_RunStatsTools>();
                    // Fees, slippage and the loss cap default to on, the start capital to 10000,
                    // and every filter to off; the filter lists stay null when absent or not
                    // arrays.
                    return await svcRunStats.GetRunSummary(
                        run_id: GetLong(args, "run_id"),
                        use_slippage: GetBool(args, "use_slippage", true),
                        use_fees: GetBool(args, "use_fees", true),
                        cap_non_opening_losses_at_sl: GetBool(args, "cap_non_opening_losses_at_sl", true),
                        start_capital: GetDouble(args, "start_capital", 10000.0),
                        use_weekday_filter: GetBool(args, "use_weekday_filter", false),
                        selected_weekdays: GetNullableIntArray(args, "selected_weekdays"),
                        use_time_filter: GetBool(args, "use_time_filter", false),
                        selected_times: GetNullableStringArray(args, "selected_times"),
                        use_date_filter: GetBool(args, "use_date_filter", false),
                        date_from: GetNullableString(args, "date_from"),
                        date_to: GetNullableString(args, "date_to")
                    );

                case "enqueue_strategy_run":
                case "enqueue_strategy_run_by_name":
                    // Here user_id comes from the tool arguments, not from the X-BBT-UserId
                    // header.
                    var svcRun = sp.GetRequiredService<Tools.BBT_RunExecutionTools>();
                    return toolName switch
                    {
                        "enqueue_strategy_run" => await svcRun.EnqueueStrategyRun(
                            GetLong(args, "strategy_id"),
                            GetNullableLong(args, "user_id"),
                            GetInt(args, "priority", 0)
                        ),
                        "enqueue_strategy_run_by_name" => await svcRun.EnqueueStrategyRunByName(
                            GetString(args, "strategy_name"),
                            GetNullableLong(args, "user_id"),
                            GetInt(args, "priority", 0)
                        ),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "help":
                case "help_overview":
                case "help_examples":
                case "help_dsl":
                case "help_triggers":
                case "help_leg_criteria":
                case "help_legs":
                    var svcHelp = sp.GetRequiredService<Tools.BBT_HelpTools>();

                    // "help" and "help_overview" return the same text; these calls are
                    // synchronous, so nothing is awaited.
                    return toolName switch
                    {
                        "help" => svcHelp.HelpOverview(),
                        "help_overview" => svcHelp.HelpOverview(),
                        "help_examples" => svcHelp.HelpExamples(),
                        "help_dsl" => svcHelp.HelpDsl(),
                        "help_triggers" => svcHelp.HelpTriggers(),
                        "help_leg_criteria" => svcHelp.HelpLegCriteria(),
                        "help_legs" => svcHelp.HelpLegs(),
                        _ => $"Fehler: Unbekanntes Tool '{toolName}'"
                    };

                case "get_strategy_spec_schema":
                    var svcSpecSchema = sp.GetRequiredService<Tools.BBT_StrategySpecSchemaTools>();
                    return await svcSpecSchema.GetStrategySpecSchema();

                case "dry_run_apply_strategy_spec":
                    var svcSpecDebug = sp.GetRequiredService<Tools.BBT_SpecDebugTools>();
                    // spec_json is read with GetString, so an object value gives an empty string,
                    // unlike apply_strategy_spec, which also accepts objects.
                    return svcSpecDebug.DryRunApplyStrategySpec(
                        GetString(args, "spec_json"),
                        GetBool(args, "include_specs", false)
                    );

                default:
                    // Unknown names get a text error, not an exception, so the caller still sees a
                    // normal result string.
                    return $"Fehler: Unbekanntes Tool '{toolName}'";
            }
        }

        /// <summary>
        /// A fixed catalogue of anonymous objects whose parameters are built with P. It is kept by
        /// hand apart from the switch above: "help" and "list_indicators" are routed there but not
        /// listed here, so both must be updated together.
        /// </summary>
        private static List<object> GetAvailableTools()
        {
            // A new list is built on each call, so callers may change the returned list without
            // affecting later calls.
            return new List<object>
            {
                // Strategy tools
                new { name = "list_strategies", description = "Listet alle Strategien auf.", parameters = Array.Empty<object>() },
                new { name = "create_strategy", description = "Erstellt eine neue Strategie. ENTERPRISE: Wenn Zeitraum/Fee/Margin/Timeseries nicht angegeben sind, werden sinnvolle Defaults serverseitig gesetzt (ohne Rückfragen). Für extrem komplexe Strategien nutze bevorzugt apply_strategy_spec.", parameters = new[] { P("name","string",true,"Strategie-Name."), P("symbol","string",false,"Symbol (z.B. SPXW).","SPXW"), P("backtest_start_date","string",false,"Startdatum (YYYY-MM-DD).","2022-07-01"), P("backtest_end_date","string",false,"Enddatum (YYYY-MM-DD).","2025-12-01"), P("trade_fee","decimal",false,"Gebühr pro Trade.","1.5"), P("use_margin","bool",false,"Margin verwenden.","false"), P("margin_value","decimal|null",false,"Margin-Wert (optional)."), P("record_timeseries","bool",false,"Timeseries speichern.","true") } },
                new { name = "update_strategy", description = "Aktualisiert eine bestehende Strategie.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },
                new { name = "delete_strategy", description = "Löscht eine Strategie.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },
                new { name = "show_strategy_details", description = "Zeigt Details einer Strategie.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },

                // Strategy Spec (enterprise apply/upsert)
                new { name = "apply_strategy_spec", description = "Enterprise: Upsert/Patch einer kompletten Strategie als deklaratives Spec-JSON (idempotent über keys). WICHTIG (AI/Clients): Übergib spec_json als JSON-OBJEKT (nicht als String!) und OHNE Markdown-Code-Fences (kein ```json ... ```). WICHTIG (HTTP-Envelope): Alle Spec-Felder (leg_groups/legs/indicators/triggers/...) müssen INNERHALB von spec_json liegen. Sende NIEMALS arguments.legs/arguments.indicators/arguments.triggers separat – das ist ein häufiger Client/AI-Fehler und führt sonst zu 'leeren' Strategien. Liefert id_map. Spec v1 Kernfelder: {version:'1', strategy:{key,name,symbol,..., require_exit?}, leg_groups:[{key,..., dsl_exit_json?}], legs:[{key,group_key,..., dsl_exit_json?}], indicators:[{key,kind:data|dsl,..., expect?}], triggers:[{key,type:weekday|date_range|simple|condition|interval|schedule,...}]}. LEGS: Für relative Leg-Kriterien ('Leg to Leg ...') MUSS legs[].depend_leg_key gesetzt sein (Key des Referenz-Legs), sonst ist ein Spread/Iron-Condor nicht deterministisch beschreibbar. DSL EXIT: dsl_exit_json ist eine DSL Spec (oder Wrapper {dslSpec:{...}}) mit outputType='Bool' (0/1). Server normalisiert Exit-DSL automatisch auf persistValuesToDatabase=false. ENTERPRISE CONTRACTS: strategy.require_exit=true erzwingt, dass eine DSL Exit Condition existiert (leg_groups[].dsl_exit_json oder legs[].dsl_exit_json), sonst Preflight Error. GATE INDICATORS: Wenn indicators[].expect.series='pulse_01' gesetzt ist, muss ein condition trigger existieren (Equals 1), sonst Preflight Error. TIMING: Feste Uhrzeit(en) an bestimmten Wochentagen => type='weekday' + weekday_bitmask + times_of_day=['HH:mm'] (Beispiel: Mo–Mi 10:05). weekday_bitmask Mapping: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64. Beispiele: Mo=2, Mo+Mi+Fr=42, Mo–Mi=14, Mo–Fr=62, Alle=127. STRICT TRIGGER CONTRACT: Trigger-Typen dürfen keine fremden Felder mischen. Insbesondere: condition darf KEINE Scheduling-Felder enthalten (times_of_day/from_date/to_date/weekday_bitmask/schedule/...). Diese Mischung wird strikt abgelehnt.", parameters = new[] { P("spec_json","object|string",true,"Strategy Spec JSON (version 1) als JSON-Objekt (bevorzugt). Für Legacy-Clients wird auch ein JSON-String akzeptiert. Niemals als ```json ... ``` senden."), P("context_json","object|string|null",false,"Optional: server-trusted context (Multi-User policy gates, apply intent, enterprise_policy flags). In HTTP mode critical fields are overwritten from headers.") } },
                new { name = "dry_run_apply_strategy_spec", description = "Dry-Run für apply_strategy_spec (ohne DB). Ideal, um deterministisch zu prüfen, ob ein exported_spec.json den Preflight besteht (inkl. Canonicalization/AutoRepair).", parameters = new[] { P("spec_json","string",true,"Spec JSON String (V1)."), P("include_specs","bool",false,"Wenn true, enthält das Ergebnis canonical_spec_json / repaired_spec_json (kann groß sein).","false") } },
                new { name = "export_strategy_spec", description = "Exportiert eine Strategie als Spec-JSON (version 1) für Roundtrip mit apply_strategy_spec.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },

                // Leg Group tools
                new { name = "create_leg_group", description = "Erstellt eine neue LegGroup.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie."), P("name","string",false,"Name der Gruppe.","Main"), P("quantity","int",false,"Anzahl Kontrakte.","1"), P("contracts_factor","int",false,"ContractsFactor für Auto-Skalierung (nur ganze Zahlen >=1).","1"), P("min_dte_days","int|null",false,"Minimale Restlaufzeit (Tage)."), P("max_dte_days","int|null",false,"Maximale Restlaufzeit (Tage)."), P("stop_loss_pct","decimal|null",false,"StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200%. NICHT 150 schreiben."), P("take_profit_pct","decimal|null",false,"TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100%."), P("early_exit_ms","int|null",false,"Früher Exit in ms (optional)."), P("slippage","decimal|null",false,"Slippage (optional).") } },
                new { name = "update_leg_group", description = "Aktualisiert eine LegGroup.", parameters = new[] { P("group_id","long",true,"ID der LegGroup.") } },
                new { name = "delete_leg_group", description = "Löscht eine LegGroup (inkl. Legs).", parameters = new[] { P("group_id","long",true,"ID der LegGroup.") } },
                new { name = "list_leg_groups", description = "Listet LegGroups einer Strategie.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },

                // Leg tools
                new { name = "create_leg", description = "Erstellt ein Leg (Options-Position) in einer LegGroup. WICHTIG: Delta/Offsets bei Puts werden automatisch negativ gemacht – du gibst immer positive Werte an.", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("execution_type","string",true,"Execution: Sell=SHORT (Prämie kassieren), Buy=LONG (Prämie zahlen).",null,new[]{"Sell","Buy"}), P("option_type","string",true,"Option Type: P=Put, C=Call.",null,new[]{"P","C"}), P("criterion_name","string",true,"Auswahlkriterium. Für Spreads/Iron Condor ist meist 'Leg to Leg …' korrekt (benötigt depend_leg_id).",null,new[]{"Delta","Percentage (OTM)","Fixed Premium","Premium Range","Strike Offset","Leg to Leg Strike Offset","Leg to Leg Strike Offset Closest","Leg to Leg Strike MaxOffset maxPrice"}), P("criterion_value1","decimal",true,"Kriterium Wert 1. Beispiele: Delta=0.10 (10D), Strike Offset=100 (Punkte), Premium Range Min=1.0.","0.10"), P("criterion_value2","decimal",false,"Kriterium Wert 2 (nur bei manchen Kriterien). Beispiele: Premium Range Max=2.0; MaxOffset maxPrice=0.15 (Preis).","0"), P("highest_in_range","bool",false,"Nur bei Premium Range: true=höchste Prämie im Bereich, false=niedrigste.","true"), P("depend_leg_id","long|null",false,"Nur bei 'Leg to Leg …' Kriterien: ID des Referenz-Legs.") } },
                new { name = "update_leg", description = "Aktualisiert ein Leg.", parameters = new[] { P("leg_id","long",true,"ID des Legs.") } },
                new { name = "delete_leg", description = "Löscht ein Leg.", parameters = new[] { P("leg_id","long",true,"ID des Legs.") } },
                new { name = "list_legs", description = "Listet Legs einer LegGroup.", parameters = new[] { P("group_id","long",true,"ID der LegGroup.") } },

                // Quick Leg tools
                new { name = "quick_sell_put", description="Schnell: erstellt ein Sell Put Leg anhand Delta. WICHTIG: Delta immer positiv angeben (z.B. 0.10); Put-Vorzeichen wird intern automatisch korrekt gesetzt.", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("delta","decimal",true,"Delta (z.B. 0.10 = 10 Delta).","0.10") } },
                new { name = "quick_sell_call", description="Schnell: erstellt ein Sell Call Leg anhand Delta. Delta positiv angeben (z.B. 0.10).", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("delta","decimal",true,"Delta (z.B. 0.10 = 10 Delta).","0.10") } },
                new { name = "quick_buy_put", description="Schnell: erstellt ein Buy Put Leg anhand Delta. Delta positiv angeben (z.B. 0.50 = ATM).", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("delta","decimal",true,"Delta (z.B. 0.50 = ATM).","0.50") } },
                new { name = "quick_buy_call", description="Schnell: erstellt ein Buy Call Leg anhand Delta. Delta positiv angeben (z.B. 0.50 = ATM).", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("delta","decimal",true,"Delta (z.B. 0.50 = ATM).","0.50") } },
                new { name = "quick_protective_put", description="Erstellt Long Put als Absicherung zu einem Short Put.", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("short_put_leg_id","long",true,"ID des Short Put Legs."), P("offset_points","decimal",true,"Abstand in Punkten.") } },
                new { name = "quick_protective_call", description="Erstellt Long Call als Absicherung zu einem Short Call.", parameters = new[] { P("group_id","long",true,"ID der LegGroup."), P("short_call_leg_id","long",true,"ID des Short Call Legs."), P("offset_points","decimal",true,"Abstand in Punkten.") } },

                // Indicator tools
                new { name = "create_data_indicator", description = "Erstellt einen Data-Indikator als WERTQUELLE (Marktdaten wie SPX_MINUTE/EMA/SMA). Nicht nur für Zeittrigger verwenden.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie."), P("name","string",true,"Name des Indikators."), P("data_source","string",true,"Datenquelle (SPX_MINUTE, SPX_SECOND, SPX_EMA, SPX_SMA, SPX_FLUCTUATION, BBT_EVENT)."), P("ema_field","string|null",false,"Bei SPX_EMA: ema_5/ema_20/ema_40."), P("sma_field","string|null",false,"Bei SPX_SMA: sma_5/sma_20/sma_40."), P("event_typ_id","int|null",false,"Bei BBT_EVENT: event_typ_id (z.B. 4=FED)."), P("accuracy_ms","int",false,"Genauigkeit in ms.","60000") } },
                new { name="list_event_types", description="Listet Event-Typen (event_typ) aus der Data-DB. Use-Case: 'FED' -> event_typ_id finden.", parameters=Array.Empty<object>() },
                new { name="resolve_event_type_id", description="Löst event_typ_id über Name/Keyword auf (z.B. query='FED'). Liefert candidates + bestMatch.", parameters=new[]{ P("query","string",true,"Suchtext, z.B. 'FED' oder 'Handels-freie Tage'."), P("exact","bool",false,"Nur exakte Matches akzeptieren (case-insensitive).","false") } },
                new { name = "create_dsl_indicator", description = "Erstellt einen DSL-Indikator. Empfohlen: vorher help_dsl lesen.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie."), P("name","string",true,"Name des Indikators."), P("dsl_json","string|object",true,"DSL Spec JSON (direkt oder {dslSpec:{...}})."), P("accuracy_ms","int",false,"Genauigkeit in ms.","60000") } },
                new { name="lint_dsl_json", description="Prüft DSL JSON und liefert Warnungen/Empfehlungen (z.B. Overnight Gap muss SPX_EOD nutzen).", parameters=new[] {
                    P("dsl_json","string|object",true,"DSL Spec JSON (direkt oder {dslSpec:{...}}).")
                }},
                new { name="get_dsl_schema", description="Gibt die DSL-Spezifikation als JSON zurück (Nodes, Operatoren, Datenquellen, Limits).", parameters=Array.Empty<object>() },
new { name="explain_dsl_json", description="Erklärt DSL JSON in verständlichen Worten (inkl. verwendete Datenquellen) und gibt Hinweise zurück.", parameters=new[] {
                    P("dsl_json","string|object",true,"DSL Spec JSON (direkt oder {dslSpec:{...}}).")
                }},
new { name="generate_indicator_values", description="Berechnet und persistiert indicator_value für einen Indikator (ohne Run).", parameters=new[] {
                    P("indicator_id","long",true,"Indikator-ID."),
                    P("force_recompute","bool",false,"Neu berechnen auch wenn Werte existieren.","false")
                }},
                new { name = "update_indicator", description = "Aktualisiert einen Indikator.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID.") } },
                new { name = "delete_indicator", description = "Löscht einen Indikator (inkl. Trigger).", parameters = new[] { P("indicator_id","long",true,"Indikator-ID.") } },
                new { name = "list_indicators_and_triggers", description = "Listet Indikatoren und Trigger einer Strategie.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },
                
                // Trigger tools
                new { name = "create_weekday_trigger", description = "Erstellt wiederkehrende Trigger nach Wochentagen + Uhrzeit(en). weekday_bitmask Mapping: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64. Beispiele: Mo=2, Mo+Mi+Fr=42, Mo–Mi=14, Mo–Fr=62, Alle=127.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID."), P("name","string",true,"Name des Triggers."), P("from_date","string",true,"Startdatum YYYY-MM-DD."), P("to_date","string",true,"Enddatum YYYY-MM-DD."), P("weekday_bitmask","int",true,"Bitmask Mapping: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64. Beispiele: Mo=2, Mo+Mi+Fr=42, Mo–Mi=14, Mo–Fr=62, Alle=127.","62"), P("times_of_day","string",true,"Zeiten HH:mm, kommasepariert (z.B. '09:35' oder '09:35,10:15').","09:35"), P("fire_type","int",false,"FireType: 1=MUST, 2=NOT, 3=CAN. Standard ist CAN.","3",new object[]{1,2,3}) } },
                new { name = "create_date_range_trigger", description = "Erstellt Trigger: jeden Tag im Datumsbereich zu Zeiten. Hinweis: NICHT als 'Fülltrigger' für fehlende Timestamps verwenden.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID."), P("name","string",false,"Name des Triggers.","Date Range Trigger"), P("from_date","string",true,"Startdatum (YYYY-MM-DD)."), P("to_date","string",true,"Enddatum (YYYY-MM-DD)."), P("times_of_day","string",true,"Zeiten HH:mm, kommasepariert (z.B. '09:35,10:00')."), P("fire_type","int",false,"1=MUST,2=NOT,3=CAN","3"), P("use_floating","bool",false,"Wenn true: Floating Retry aktiv.","false"), P("use_closest","bool",false,"Wenn true: Closest-Floor Relevanz.","false"), P("allowed_time_span_ms","int",false,"Toleranz für Closest (ms).","0") } },
                new { name = "create_simple_trigger", description = "Erstellt Trigger für konkrete Zeitpunkte.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID."), P("timestamps","string",true,"Zeitpunkte YYYY-MM-DD HH:mm, kommasepariert.") } },
                new { name = "create_every_minute_when_true_trigger", description = "Erstellt einen UniversalTrigger, der jede Minute im Backtest-Zeitraum prüft (FromTo + intervalMs=60000) – gedacht für 'immer wenn Indikatoren true'. Optional mit Trade-basiertem Interval/MaxHits.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID (Host)."), P("name","string",true,"Name des Triggers."), P("min_gap_minutes","int",false,"Mindestabstand zwischen tatsächlichen Trades (Minuten). 0 = kein Gap.","0"), P("max_hits_per_day","int",false,"Max Trades pro Tag (0 = unendlich). Pro Timestamp zählt 1.","0"), P("session_start","string",false,"Session Start HH:mm.","09:30"), P("session_end","string",false,"Session End HH:mm.","16:00"), P("fire_type","int",false,"1=MUST,2=NOT,3=CAN","3") } },
                new { name = "create_interval_trigger", description = "Erstellt einen Interval-Trigger (throttelt TRUE-Hits) als UniversalTrigger-Untertrigger.", parameters = new[] { P("indicator_id","long",true,"Indikator-ID."), P("name","string",true,"Name des Triggers."), P("interval_minutes","int",true,"Mindestabstand zwischen TRUE-Hits (Minuten).","3"), P("max_hits_per_day","int",false,"Max TRUE-Hits pro Tag (0 = unendlich).","0"), P("inner_trigger_type","string",false,"Innerer Trigger-Typ (z.B. BBT_WeekDayTrigger, BBT_DependentTrigger).","BBT_WeekDayTrigger"), P("inner_trigger_json","string|object",false,"JSON-Konfiguration des inneren Triggers (String oder Objekt).","{}"), P("fire_type","int",false,"1=MUST,2=NOT,3=CAN","3") } },
                new { name = "create_condition_trigger", description = "Erstellt einen Condition-Trigger (DependentTrigger). dependent_indicator_id ist die Timestamp-Quelle; die Bedingung liegt auf indicator_id (z.B. DSL-Indikator). Optionaler Vergleich gegen festen Wert (compare_to_value/target_value).", parameters = new[] { P("indicator_id","long",true,"Indikator-ID (auf den der Condition-Trigger gesetzt wird; meist der Vergleichs-Indikator ohne eigenen Zeittrigger)."), P("dependent_indicator_id","long",true,"Indikator-ID, der die Timestamps liefert (muss echte Zeitpunkte generieren, z.B. Weekday-Trigger)."), P("condition","string",true,"GreaterThan/LessThan/GreaterEqualThan/LessEqualThan/Equals."), P("name","string",false,"Name des Triggers.","Condition Trigger"), P("fire_type","int",false,"1=MUST,2=NOT,3=CAN","1"), P("compare_to_value","bool",false,"Wenn true: vergleicht gegen target_value statt gegen dependent-Indikatorwert. Timestamps bleiben vom dependent_indicator.","false"), P("target_value","decimal|null",false,"Nur wenn compare_to_value=true: fester Vergleichswert (Decimal).","20"), P("interval_ms","int",false,"Prüf-Intervall in ms (0 = alle Timestamps des dependent).","0") } },
                new { name = "validate_strategy_readiness", description = "Objektiver Server-Check: prüft ob Strategie run-ready ist (Indikatoren/Trigger/Zeitplan-Trigger). Liefert JSON.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },
                new { name = "validate_strategy_semantics", description = "Enterprise Semantik-Check: fireType Regeln, Condition vs Schedule, dependentIndicator Timestamp-Quelle, LegGroup->Legs. Liefert JSON.", parameters = new[] { P("strategy_id","long",true,"ID der Strategie.") } },
                new { name = "update_trigger", description = "Aktualisiert einen Trigger.", parameters = new[] { P("trigger_id","long",true,"Trigger-ID.") } },
                new { name = "delete_trigger", description = "Löscht einen Trigger.", parameters = new[] { P("trigger_id","long",true,"Trigger-ID.") } },

                // Portfolio & Run
                new { name = "list_portfolios", description = "Listet Portfolios auf.", parameters = new[] { P("limit","int",false,"Limit.","100") } },
                new { name = "get_portfolio", description = "Zeigt Portfolio-Details.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID.") } },
                new { name = "create_portfolio", description = "Erstellt Portfolio.", parameters = new[] { P("name","string",true,"Name."), P("description","string|null",false,"Beschreibung.") } },
                new { name = "update_portfolio", description = "Aktualisiert Portfolio.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID.") } },
                new { name = "delete_portfolio", description = "Löscht Portfolio.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID.") } },
                new { name = "list_portfolio_runs", description = "Listet Runs in einem Portfolio.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID."), P("limit","int",false,"Limit.","200") } },
                new { name = "add_run_to_portfolio", description = "Fügt Run zu Portfolio hinzu.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID."), P("run_id","long",true,"Run-ID.") } },
                new { name = "remove_run_from_portfolio", description = "Entfernt Run aus Portfolio.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID."), P("run_id","long",true,"Run-ID.") } },
                new { name = "clear_portfolio_runs", description = "Entfernt alle Runs aus Portfolio.", parameters = new[] { P("portfolio_id","long",true,"Portfolio-ID.") } },
                new { name = "list_runs", description = "Listet Runs (read-only).", parameters = new[] { P("strategy_id","long|null",false,"Optional: filter auf Strategie."), P("status","string|null",false,"Optional: status."), P("limit","int",false,"Limit.","50") } },
                new { name = "get_run", description = "Zeigt Run (read-only).", parameters = new[] { P("run_id","long",true,"Run-ID.") } },
                new { name = "get_run_summary", description = "Berechnet Run-Statistiken (wie UI).", parameters = new[] { P("run_id","long",true,"Run-ID.") } },
                new { name = "enqueue_strategy_run", description = "Startet Backtest-Run über Job-Queue.", parameters = new[] { P("strategy_id","long",true,"Strategie-ID."), P("user_id","long|null",false,"Optional: user."), P("priority","int",false,"Priority.","0") } },
                new { name = "enqueue_strategy_run_by_name", description = "Startet Backtest-Run über Job-Queue anhand Strategie-Name.", parameters = new[] { P("strategy_name","string",true,"Strategie-Name."), P("user_id","long|null",false,"Optional: user."), P("priority","int",false,"Priority.","0") } },
                
                // Help tools
                new { name = "help_overview", description = "Grundübersicht über Konzepte.", parameters = Array.Empty<object>() },
                new { name = "help_examples", description = "Beispiele für typische Strategien.", parameters = Array.Empty<object>() },
                new { name = "help_dsl", description = "DSL-Regeln, Datenquellen und Profi-Patterns (Overnight Gap via SPX_EOD).", parameters = Array.Empty<object>() },
                new { name = "help_triggers", description = "Trigger-Typen erklärt.", parameters = Array.Empty<object>() },
                new { name = "help_legs", description = "Kurzreferenz: Legs (Buy/Sell, Put/Call, Kriterien, Delta, weekday_bitmask).", parameters = Array.Empty<object>() },
                new { name = "help_leg_criteria", description = "Leg-Kriterien erklärt.", parameters = Array.Empty<object>() },
                new { name = "get_strategy_spec_schema", description = "Gibt das serverseitige Schema/Contract für apply_strategy_spec zurück (Spec v1).", parameters = Array.Empty<object>() }
            };
        }

        // ==================== HELPER METHODS ====================

        private static string GetString(Dictionary<string, JsonElement> args, string key, string defaultValue = "")
        {
            // Only JSON strings count; a number, a boolean or null gives the default, so "name":
            // 42 reads as "".
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? defaultValue ?? "") : (defaultValue ?? "");
        }

        /// <summary>
        /// Liest einen Parameter als String. Unterstützt JSON-Objekte/Arrays (wird serialisiert),
        /// Strings (wird direkt zurückgegeben) oder null (gibt defaultValue zurück).
        /// </summary>
        private static string GetJsonOrString(Dictionary<string, JsonElement> args, string key, string defaultValue = "")
        {
            // A missing key gives the default, which for inner_trigger_json is "{}".
            if (!args.TryGetValue(key, out var v))
            {
                return defaultValue;
            }

            // A string is returned as it is, even when it holds JSON text, so string-encoded specs
            // stay as they are.
            if (v.ValueKind == JsonValueKind.String)
            {
                return v.GetString() ?? defaultValue;
            }

            // The raw text keeps the client's exact formatting and number spelling instead of a
            // serialized-again form.
            if (v.ValueKind == JsonValueKind.Object || v.ValueKind == JsonValueKind.Array)
            {
                // This handles both {"key": "value"} and ["item1", "item2"] formats.
                // IMPORTANT: preserve the exact raw JSON text (do NOT re-serialize).
                // This keeps AI/clients stable and avoids any accidental normalization.
                return v.GetRawText();
            }

            // Numbers, booleans and null all give the default.
            return defaultValue;
        }
        
        /// <summary>
        /// If result is a JSON object string, append warnings to root.warnings.
        /// Deterministic and non-fatal.
        /// </summary>
        private static string TryAppendWarningsToToolResultJson(string toolResultText, IReadOnlyList<string> warningsToAdd)
        {
            // With no warnings, or an empty result, the text is returned untouched, without
            // parsing.
            if (warningsToAdd == null || warningsToAdd.Count == 0) return toolResultText;
            if (string.IsNullOrWhiteSpace(toolResultText)) return toolResultText;

            var trimmed = toolResultText.Trim();
            // Arrays and plain text cannot take a "warnings" property, so they pass through
            // unchanged.
            if (!trimmed.StartsWith("{", StringComparison.Ordinal))
                return toolResultText;

            try
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(trimmed);
                if (node is not System.Text.Json.Nodes.JsonObject obj) return toolResultText;

                System.Text.Json.Nodes.JsonArray warningsArr;
                // An existing "warnings" array is appended to; any other value under that key,
                // such as a string, is replaced by a new array.
                if (obj["warnings"] is System.Text.Json.Nodes.JsonArray existing)
                {
                    warningsArr = existing;
                }
                else
                {
                    warningsArr = new System.Text.Json.Nodes.JsonArray();
                    obj["warnings"] = warningsArr;
                }

                foreach (var w in warningsToAdd)
                {
                    warningsArr.Add(w);
                }

                // The output is written again in compact form, so the original whitespace of the
                // result is lost.
                return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
            }
            catch
            {
                return toolResultText;
            }
        }

        /// <summary>
        /// True only when "strategy" is an object, there is no spec_json key, and any "version" is
        /// a string or a number. For example {"strategy":{},"version":true} gives false. A
        /// spec_json key that is present but null also gives false.
        /// </summary>
        private static bool LooksLikeStrategySpecArguments(Dictionary<string, JsonElement> args)
        {
            // Heuristic: a spec-like payload at top-level typically includes "strategy" object and possibly "version".
            // We keep this conservative to avoid misinterpreting ordinary tool calls.
            if (!args.TryGetValue("strategy", out var strategy) || strategy.ValueKind != JsonValueKind.Object)
                return false;

            // If a 'spec_json' exists, this is not the fallback branch.
            if (args.TryGetValue("spec_json", out _))
                return false;

            // Optional: accept explicit version strings/numbers to bias towards spec detection.
            if (args.TryGetValue("version", out var ver))
            {
                if (ver.ValueKind != JsonValueKind.String && ver.ValueKind != JsonValueKind.Number)
                    return false;
            }

            return true;
        }

        private static string? GetNullableString(Dictionary<string, JsonElement> args, string key)
        {
            // Non-string values give null, the same as a missing key, so callers cannot tell the
            // two apart.
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        private static int GetInt(Dictionary<string, JsonElement> args, string key, int defaultValue = 0)
        {
            // GetInt32 throws for fractional or out-of-range numbers, such as 1.5 or 3000000000,
            // and the exception reaches the caller instead of falling back to the default.
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : defaultValue;
        }

        private static int? GetNullableInt(Dictionary<string, JsonElement> args, string key)
        {
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
        }

        private static long GetLong(Dictionary<string, JsonElement> args, string key, long defaultValue = 0)
        {
            // The same throwing behaviour as GetInt, but with a 64-bit range.
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : defaultValue;
        }

        private static long? GetNullableLong(Dictionary<string, JsonElement> args, string key)
        {
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
        }

        private static decimal GetDecimal(Dictionary<string, JsonElement> args, string key, decimal defaultValue = 0)
        {
            // GetDecimal throws when the number cannot be held as a decimal, so values outside
            // decimal's range are not clamped.
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : defaultValue;
        }

        private static decimal? GetNullableDecimal(Dictionary<string, JsonElement> args, string key)
        {
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
        }

        /// <summary>
        /// Only JSON true or false count; the string "true" or the number 1 gives the default.
        /// </summary>
        private static bool GetBool(Dictionary<string, JsonElement> args, string key, bool defaultValue = false)
        {
            if (args.TryGetValue(key, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
            }
            return defaultValue;
        }

        private static bool? GetNullableBool(Dictionary<string, JsonElement> args, string key)
        {
            if (args.TryGetValue(key, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
            }
            return null;
        }

        private static double GetDouble(Dictionary<string, JsonElement> args, string key, double defaultValue = 0.0)
        {
            // Uses TryGetDouble, so unlike the integer readers it falls back to the default
            // instead of throwing.
            return args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Non-string elements are skipped, so ["09:35",5] gives ["09:35"]. A missing key or a
        /// non-array gives null, while an empty array gives an empty array.
        /// </summary>
        private static string[]? GetNullableStringArray(Dictionary<string, JsonElement> args, string key)
        {
            if (!args.TryGetValue(key, out var v))
            {
                return null;
            }

            if (v.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var items = new List<string>();
            foreach (var element in v.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    items.Add(element.GetString() ?? "");
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Fractional or out-of-range numbers are skipped without notice, so [1,2.5,3] gives [1,3].
        /// </summary>
        private static int[]? GetNullableIntArray(Dictionary<string, JsonElement> args, string key)
        {
            if (!args.TryGetValue(key, out var v))
            {
                return null;
            }

            if (v.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var items = new List<int>();
            foreach (var element in v.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value))
                {
                    items.Add(value);
                }
            }
            return items.ToArray();
        }

        private static void LogToStderr(string message)
        {
            // Every log line goes to stderr so that stdout stays free for stdio protocol traffic.
            Console.Error.WriteLine(message);
        }

        /// <summary>
        /// A plain split on ';' where the first Database= or Initial Catalog= entry wins, so
        /// "Server=h;Database=User_001" gives "User_001". Spaced keys such as "Database = x" are
        /// not matched, and "Unbekannt" is returned when there is no match.
        /// </summary>
        private static string ExtractSchemaFromConnectionString(string connectionString)
        {
            var parts = connectionString.Split(';');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                if (trimmed.StartsWith("Database=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring("Database=".Length);
                }
                else if (trimmed.StartsWith("Initial Catalog=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed.Substring("Initial Catalog=".Length);
                }
            }
            return "Unbekannt";
        }

        // ==================== TOOL PARAMETER DESCRIPTORS (for /mcp/tools/list) ====================

        // Used by GetAvailableTools() to provide structured parameters that clients can use to generate arguments.
        internal static object P(string name, string type, bool required, string description, string? example = null, object[]? @enum = null)
            => new { name, type, required, description, example, @enum };
    }
}
