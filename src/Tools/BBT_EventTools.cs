/*
 * Provides two MCP tools over the event_typ table in the data database: one lists every row, the
 * other searches by name. Both first resolve the data connection string. An explicit one is
 * preferred; otherwise it is derived from the database service's user schema connection with the
 * configured schema name. If neither works, the tool returns ok=false with the reason. Each call
 * opens its own connection, maps NULL columns to 0 or an empty string, and returns indented JSON.
 */
using System.ComponentModel;
using System.Text.Json;
using DalvaRia.Services;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;
using BestBackTester;

namespace DalvaRia.Tools
{
    /// <summary>
    /// Shared reference data tools (Data-DB).
    ///
    /// Important: event_typ is a GLOBAL table (Data-DB), not per-user.
    /// </summary>
    [McpServerToolType]
    public sealed class BBT_EventTools
    {
        /// <summary>
        /// Read only for its user schema connection string, and only when no explicit data
        /// connection string is set.
        /// </summary>
        private readonly BBT_DatabaseService _db;
        /// <summary>
        /// When non-blank, this is used as is and the schema name is ignored.
        /// </summary>
        private readonly string _dataDbConnectionString;
        private readonly string _dataDbSchemaName;

        public BBT_EventTools(BBT_DatabaseService db, string dataDbConnectionString, string dataDbSchemaName)
        {
            _db = db;
            _dataDbConnectionString = dataDbConnectionString;
            // Null becomes empty so the resolver's blank check treats it as not configured.
            _dataDbSchemaName = dataDbSchemaName ?? "";
        }

        [McpServerTool(Name = "list_event_types")]
        [Description("Listet alle Event-Typen (event_typ) aus der Data-DB. Use-Case: 'FED' -> event_typ_id auflösen.")]
        public async Task<string> ListEventTypes()
        {
            // A blank result means resolution failed; resolveError then holds the reason, with a
            // generic message as fallback.
            var effectiveDataConnectionString = ResolveEffectiveDataDbConnectionString(out var resolveError);
            if (string.IsNullOrWhiteSpace(effectiveDataConnectionString))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = resolveError ?? "Daten-DB Connection nicht konfiguriert."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            var items = new List<object>();
            // await using closes the connection when the method ends, also when the query or
            // reading throws.
            await using var connection = new MySqlConnection(effectiveDataConnectionString);
            await connection.OpenAsync();

            await using var command = new MySqlCommand(
                "SELECT id, name, importance, expectation FROM event_typ ORDER BY id ASC;", connection);
            await using var reader = (MySqlDataReader)await command.ExecuteReaderAsync();
            // The log entry comes after execution, so a query that throws is never logged here.
            BBT_FileLogger.Log("[SQL_EXECUTE] ListEventTypes", BBT_FileLogger.LOGTYPE.SQL);

            while (await reader.ReadAsync())
            {
                // Each column is checked for NULL before reading: NULL id, importance or
                // expectation becomes 0, and a NULL name becomes "".
                var id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
                var name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
                var importance = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
                var expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");

                items.Add(new { id, name, importance, expectation });
            }

            // An empty table still gives ok=true with count 0 and an empty items array.
            return JsonSerializer.Serialize(new { ok = true, count = items.Count, items }, new JsonSerializerOptions { WriteIndented = true });
        }

        [McpServerTool(Name = "resolve_event_type_id")]
        [Description("Löst eine event_typ_id über Name/Keyword auf (z.B. query='FED'). Liefert candidates + bestMatch.")]
        public async Task<string> ResolveEventTypeId(
            [Description("Suchtext, z.B. 'FED' oder 'Handels-freie Tage'")] string query,
            [Description("Wenn true: nur exakte (case-insensitive) Matches akzeptieren")] bool exact = false)
        {
            // A null query becomes empty. The trimmed text is both the search value and the query
            // echoed in the result.
            var q = (query ?? "").Trim();
            if (string.IsNullOrWhiteSpace(q))
            {
                return JsonSerializer.Serialize(new { ok = false, error = "query darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
            }

            var effectiveDataConnectionString = ResolveEffectiveDataDbConnectionString(out var resolveError);
            if (string.IsNullOrWhiteSpace(effectiveDataConnectionString))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = resolveError ?? "Daten-DB Connection nicht konfiguriert."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Exact mode compares lowercased names for equality; otherwise it is a substring
            // match, so "fed" matches any name containing "FED". q is bound as a parameter, but %
            // and _ inside it still act as LIKE wildcards.
            var sql = exact
                ? "SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name)=LOWER(@q) ORDER BY id ASC;"
                : "SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name) LIKE CONCAT('%', LOWER(@q), '%') ORDER BY id ASC;";

            await using var connection = new MySqlConnection(effectiveDataConnectionString);
            await connection.OpenAsync();

            var candidates = new List<object>();

            // The command and reader are disposed at the end of this block, before the result is
            // built. The connection stays open until the method returns.
            await using (var command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@q", q);
                await using var reader = (MySqlDataReader)await command.ExecuteReaderAsync();
                BBT_FileLogger.Log("[SQL_EXECUTE] ResolveEventTypeId", BBT_FileLogger.LOGTYPE.SQL);

                while (await reader.ReadAsync())
                {
                    var id = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
                    var name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
                    var importance = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
                    var expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");

                    candidates.Add(new { id, name, importance, expectation });
                }
            }

            // bestMatch is set only when exactly one row matched. For example, "FED" matching two
            // names leaves it null, which is serialized as null.
            object? bestMatch = null;
            if (candidates.Count == 1)
            {
                bestMatch = candidates[0];
            }

            return JsonSerializer.Serialize(new
            {
                ok = true,
                query = q,
                exact,
                count = candidates.Count,
                bestMatch,
                candidates
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Tries the explicit connection string first, then the schema name applied to the user
        /// connection string, and otherwise returns null. error is null only on success.
        /// </summary>
        private string? ResolveEffectiveDataDbConnectionString(out string? error)
        {
            error = null;

            if (!string.IsNullOrWhiteSpace(_dataDbConnectionString))
            {
                return _dataDbConnectionString;
            }

            if (!string.IsNullOrWhiteSpace(_dataDbSchemaName))
            {
                try
                {
                    // Host, credentials and other settings come from the user schema connection
                    // and only the database is swapped. A malformed user string makes the builder
                    // throw, and the exception message goes into the error text.
                    var builder = new MySqlConnectionStringBuilder(_db.UserSchemaConnectionString);
                    builder.Database = _dataDbSchemaName;
                    return builder.ConnectionString;
                }
                catch (Exception ex)
                {
                    error = "Konnte Data-DB Connection nicht aus dem User-ConnectionString ableiten. Bitte prüfe BBT_DATA_DB_SCHEMA bzw. setze BBT_DATA_DB_CONNECTION explizit. Details: " + ex.Message;
                    return null;
                }
            }

            // Reached only when both settings are blank, so the message names both options.
            error = "Daten-DB ist nicht konfiguriert. Setze im MCP Server ENTWEDER:\n" +
                    "- BBT_DATA_DB_SCHEMA (empfohlen, z.B. spx_options_backtest) ODER\n" +
                    "- BBT_DATA_DB_CONNECTION (voller Connection String).\n" +
                    "Hinweis: User-Schema (indicator_value) kommt automatisch über den Header (X-BBT-Connection).";
            return null;
        }
    }
}
