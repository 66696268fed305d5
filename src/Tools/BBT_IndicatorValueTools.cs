/*
 * Exposes three MCP tools over indicator values kept in a MySQL user schema: one computes DSL
 * indicator values and upserts them, and two read back the stored debug series. Generation loads
 * the indicator row, then its strategy's backtest date range, parses the DSL spec, and skips the
 * work if values already exist unless forced. It then computes the values against a separate data
 * database and writes the main and debug series in batches. Two databases are involved: the user
 * connection from the database service holds the indicator tables, and only a connection string
 * for the data database is handed to the engine. Validation failures come back as indented JSON
 * with success=false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BestBackTester;
using DalvaRia.Services;
using ModelContextProtocol.Server;
using MySql.Data.MySqlClient;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class BBT_IndicatorValueTools
{
    /// <summary>
    /// Source of opened user-schema connections, and of the user connection string from which a
    /// data connection can be derived.
    /// </summary>
    private readonly BBT_DatabaseService _db;
    /// <summary>
    /// Explicit data database connection string; when set it takes precedence over the schema name.
    /// </summary>
    private readonly string _dataDbConnectionString;
    /// <summary>
    /// Data schema name, used only when no explicit data connection string is set.
    /// </summary>
    private readonly string _dataDbSchemaName;

    public BBT_IndicatorValueTools(
        BBT_DatabaseService db,
        string dataDbConnectionString,
        string dataDbSchemaName)
    {
        _db = db;
        _dataDbConnectionString = dataDbConnectionString;
        // Null is stored as empty so that later whitespace checks treat a missing schema the same
        // as an unset one.
        _dataDbSchemaName = dataDbSchemaName ?? "";
    }

    [McpServerTool(Name = "generate_indicator_values"), Description(
         "Berechnet und persistiert indicator_value für einen Indikator.\r\n\r\n" +
         "Use-Case:\r\n" +
         "- DSL-Indikator wurde angelegt (create_dsl_indicator)\r\n" +
         "- UI-Button 'Generate' soll Werte sofort erzeugen, ohne einen Backtest-Run zu starten.\r\n\r\n" +
         "Hinweis:\r\n" +
         "- Unterstützt aktuell DSL-Indikatoren (type='BBT_DslIndicator').")]
    public async Task<string> GenerateIndicatorValues(
        [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id,
        [Description("Wenn true: löscht nicht, aber berechnet neu und überschreibt via Upsert (auch wenn bereits Werte existieren).")] bool force_recompute = false)
    {
        // Checked before any database or configuration work, so a bad id never opens a connection.
        if (indicator_id <= 0)
        {
            return JsonSerializer.Serialize(new { success = false, error = "indicator_id muss > 0 sein." }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // Resolved before the user connection is opened; on failure, the resolver's message
        // explains which setting is missing.
        var effectiveDataConnectionString = ResolveEffectiveDataDbConnectionString(out var resolveError);
        if (string.IsNullOrWhiteSpace(effectiveDataConnectionString))
        {
            return JsonSerializer.Serialize(new { success = false, error = resolveError ?? "Daten-DB Connection nicht konfiguriert." }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // This single user connection serves every read and write below: strategy_indicator,
        // strategy, indicator_value and indicator_value_debug.
        await using var conn = await _db.CreateOpenUserConnectionAsync();

        // 1) Indikator laden
        string indicatorType;
        string? indicatorConfigJson;
        long strategyId;
        int? accuracyMs;

        // The reader lives inside this block so it is disposed before the next command runs on the
        // same connection, since a MySQL connection allows only one open reader at a time.
        await using (var cmd = new MySqlCommand("SELECT strategy_id, type, config_json, accuracy_ms FROM strategy_indicator WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", indicator_id);
            await using var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync();
            BBT_FileLogger.Log("[SQL_EXECUTE] GenerateIndicatorValues:LoadIndicator");
            if (!await reader.ReadAsync())
                return JsonSerializer.Serialize(new { success = false, error = $"Indikator {indicator_id} nicht gefunden." }, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            // strategy_id is read without a null check, while a null type becomes empty so the
            // type check below fails with a readable message.
            strategyId = reader.GetInt64("strategy_id");
            indicatorType = reader.IsDBNull(reader.GetOrdinal("type")) ? "" : reader.GetString("type");
            indicatorConfigJson = reader.IsDBNull(reader.GetOrdinal("config_json")) ? null : reader.GetString("config_json");
            // accuracy_ms is only echoed back in the result and plays no part in the computation.
            accuracyMs = reader.IsDBNull(reader.GetOrdinal("accuracy_ms")) ? null : reader.GetInt32("accuracy_ms");
        }

        // Only DSL indicators can be generated here; the match ignores case.
        if (!string.Equals(indicatorType, "BBT_DslIndicator", StringComparison.OrdinalIgnoreCase))
        {
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = "generate_indicator_values unterstützt aktuell nur type='BBT_DslIndicator'. Gefunden: '" + indicatorType + "'."
            }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // A DSL indicator without config_json has no spec to compute from.
        if (string.IsNullOrWhiteSpace(indicatorConfigJson))
        {
            return JsonSerializer.Serialize(new { success = false, error = "Indikator config_json ist leer (DSL Spec fehlt)." }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // 2) Strategy laden für Backtest Zeitraum
        string? strategyConfigJson;
        // If no strategy row exists, ExecuteScalarAsync yields null and the config is treated as
        // empty; the range parser then reports the missing dates.
        await using (var cmd = new MySqlCommand("SELECT config_json FROM strategy WHERE id=@sid", conn))
        {
            cmd.Parameters.AddWithValue("@sid", strategyId);
            var obj = await cmd.ExecuteScalarAsync();
            BBT_FileLogger.Log("[SQL_EXECUTE] GenerateIndicatorValues:LoadStrategy");
            // Both DBNull and a non-string value end up as null.
            strategyConfigJson = obj is DBNull ? null : obj as string;
        }

        // The range may come back swapped into order; only missing or unparseable dates fail here.
        if (!TryParseBacktestRange(strategyConfigJson, out var startDate, out var endDate, out var rangeError))
        {
            return JsonSerializer.Serialize(new { success = false, error = rangeError ?? "Backtest-Zeitraum konnte nicht gelesen werden." }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // 3) DSL Spec parsen + rechnen
        BBT_DslSpec spec;
        try
        {
            // Any exception from spec parsing is turned into an error result carrying the
            // exception message.
            spec = BBT_DslSpec.ParseFromConfigJson(indicatorConfigJson);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, error = "DSL Spec parse error: " + ex.Message }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // Optional: wenn schon Werte existieren und force_recompute false -> skip
        var existingCount = await CountIndicatorValues(conn, indicator_id);
        // Skips when any row exists and neither the parameter nor the spec's ForceRecompute flag
        // asks for recomputation. Forcing does not delete anything, so stored timestamps absent
        // from the new result keep their old values.
        if (existingCount > 0 && !force_recompute && !spec.ForceRecompute)
        {
            return JsonSerializer.Serialize(new
            {
                success = true,
                skipped = true,
                reason = "indicator_value existiert bereits. Setze force_recompute=true oder spec.forceRecompute=true um neu zu berechnen.",
                indicator_id,
                existing_count = existingCount
            }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        // The engine sees only whole dates; the time-of-day resolution of the results comes from
        // the engine.
        var ctx = new BBT_DslBacktestContext(startDate, endDate);
        // The engine receives the data connection string, not the open user connection, and
        // returns the main series plus named debug series.
        var computedWithDebug = BBT_DslEngine.ComputeValuesWithDebug(effectiveDataConnectionString, ctx, spec);
        // The main series, keyed by timestamp, is what gets upserted into indicator_value.
        var values = computedWithDebug.Main;

        // 4) Upsert
        var upserted = await UpsertIndicatorValues(conn, indicator_id, values);

        // Optional: DSL debug outputs persistieren (debug_name)
        var debugUpserted = 0;
        // Debug series are written only when the spec declares debug outputs and the engine
        // actually produced some.
        if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0 && computedWithDebug.DebugOutputs.Count > 0)
        {
            debugUpserted = await UpsertIndicatorDebugValues(conn, indicator_id, computedWithDebug.DebugOutputs);
        }

        // upserted is MySQL's affected-row total, not a row count: with ON DUPLICATE KEY UPDATE, a
        // new row counts 1, a changed row 2 and an unchanged row 0. It can therefore differ from
        // computed_rows; for example, 10 values that all overwrite different stored values report
        // 20.
        return JsonSerializer.Serialize(new
        {
            success = true,
            indicator_id = indicator_id,
            strategy_id = strategyId,
            accuracy_ms = accuracyMs,
            start = startDate.ToString("yyyy-MM-dd"),
            end = endDate.ToString("yyyy-MM-dd"),
            computed_rows = values.Count,
            upserted = upserted,
            debug_upserted = debugUpserted
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Summarises debug series per name so a caller can discover which names
    /// get_indicator_debug_values accepts.
    /// </summary>
    [McpServerTool(Name = "list_indicator_debug_outputs"), Description(
         "Listet die verfügbaren Debug-Output Namen (indicator_value_debug.debug_name) für einen Indikator.")]
    public async Task<string> ListIndicatorDebugOutputs(
        [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id)
    {
        if (indicator_id <= 0)
        {
            return JsonSerializer.Serialize(new { success = false, error = "indicator_id muss > 0 sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        await using var conn = await _db.CreateOpenUserConnectionAsync();

        var outputs = new List<object>();

        // One result row per debug_name, with its point count and first and last timestamp,
        // ordered by name.
        await using (var cmd = new MySqlCommand(
            "SELECT debug_name, COUNT(*) AS cnt, MIN(ts) AS min_ts, MAX(ts) AS max_ts FROM indicator_value_debug WHERE indicator_id=@iid GROUP BY debug_name ORDER BY debug_name",
            conn))
        {
            cmd.Parameters.AddWithValue("@iid", indicator_id);
            await using var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                var name = reader.GetString("debug_name");
                // The null guards on the aggregates are defensive, since each group produced by
                // GROUP BY has at least one row.
                var cnt = reader.IsDBNull(reader.GetOrdinal("cnt")) ? 0L : reader.GetInt64("cnt");
                DateTime? minTs = reader.IsDBNull(reader.GetOrdinal("min_ts")) ? null : reader.GetDateTime("min_ts");
                DateTime? maxTs = reader.IsDBNull(reader.GetOrdinal("max_ts")) ? null : reader.GetDateTime("max_ts");

                outputs.Add(new
                {
                    debug_name = name,
                    points = cnt,
                    min_ts = minTs,
                    max_ts = maxTs
                });
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            indicator_id = indicator_id,
            outputs = outputs
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "get_indicator_debug_values"), Description(
         "Liest Werte aus indicator_value_debug für einen Indikator+debug_name. Optional: Zeitfenster/Limit.")]
    public async Task<string> GetIndicatorDebugValues(
        [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id,
        [Description("Name der Debug-Serie (debug_name)")] string debug_name,
        [Description("Optional: Start-Timestamp ISO (yyyy-MM-ddTHH:mm:ss)")] string? from_ts = null,
        [Description("Optional: End-Timestamp ISO (yyyy-MM-ddTHH:mm:ss)")] string? to_ts = null,
        [Description("Max Anzahl Rows (Default 5000)")] int limit = 5000)
    {
        if (indicator_id <= 0)
        {
            return JsonSerializer.Serialize(new { success = false, error = "indicator_id muss > 0 sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        if (string.IsNullOrWhiteSpace(debug_name))
        {
            return JsonSerializer.Serialize(new { success = false, error = "debug_name ist Pflicht." }, new JsonSerializerOptions { WriteIndented = true });
        }

        // Any limit outside 1..50000 falls back to the default rather than being clamped; for
        // example, both 0 and 60000 become 5000.
        if (limit <= 0 || limit > 50000) limit = 5000;

        DateTime? from = null;
        DateTime? to = null;
        // Timestamps are parsed with the current culture, and unparseable input is silently
        // dropped, which widens the window instead of failing.
        if (!string.IsNullOrWhiteSpace(from_ts) && DateTime.TryParse(from_ts, out var f)) from = f;
        if (!string.IsNullOrWhiteSpace(to_ts) && DateTime.TryParse(to_ts, out var t)) to = t;

        await using var conn = await _db.CreateOpenUserConnectionAsync();

        var rows = new List<object>();

        // Optional bounds are appended only when parsed; both are inclusive, and LIMIT is applied
        // after ascending ordering, so the earliest rows are returned.
        var sql = "SELECT ts, value FROM indicator_value_debug WHERE indicator_id=@iid AND debug_name=@name " +
                  (from.HasValue ? "AND ts>=@from " : "") +
                  (to.HasValue ? "AND ts<=@to " : "") +
                  "ORDER BY ts ASC LIMIT @lim";

        await using (var cmd = new MySqlCommand(sql, conn))
        {
            cmd.Parameters.AddWithValue("@iid", indicator_id);
            // The trimmed name is used both for matching and in the response, so surrounding
            // spaces in the input are ignored.
            cmd.Parameters.AddWithValue("@name", debug_name.Trim());
            if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value);
            if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value);
            cmd.Parameters.AddWithValue("@lim", limit);

            await using var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // ts is read without a null check; a null value column comes through as JSON null.
                var ts = reader.GetDateTime("ts");
                decimal? value = reader.IsDBNull(reader.GetOrdinal("value")) ? null : reader.GetDecimal("value");
                rows.Add(new
                {
                    ts,
                    value
                });
            }
        }

        return JsonSerializer.Serialize(new
        {
            success = true,
            indicator_id = indicator_id,
            debug_name = debug_name.Trim(),
            count = rows.Count,
            values = rows
        }, new JsonSerializerOptions { WriteIndented = true });
    }


    /// <summary>
    /// Resolution order: the explicit connection string; otherwise the user schema connection
    /// string with only its Database replaced by the configured schema; otherwise null with an
    /// explanatory error.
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
                // The builder throws on a malformed user connection string; that case becomes an
                // error message instead of an exception.
                var builder = new MySqlConnectionStringBuilder(_db.UserSchemaConnectionString);
                builder.Database = _dataDbSchemaName;
                return builder.ConnectionString;
            }
            catch (Exception ex)
            {
                error = "Konnte Data-DB Connection nicht aus dem User-ConnectionString ableiten. " +
                        "Bitte prüfe BBT_DATA_DB_SCHEMA bzw. setze BBT_DATA_DB_CONNECTION explizit. " +
                        "Details: " + ex.Message;
                return null;
            }
        }

        error =
            "Daten-DB ist nicht konfiguriert. Setze im MCP Server ENTWEDER:\n" +
            "- BBT_DATA_DB_SCHEMA (empfohlen, z.B. spx_options_backtest) ODER\n" +
            "- BBT_DATA_DB_CONNECTION (voller Connection String).\n" +
            "Hinweis: User-Schema (indicator_value) kommt automatisch über den Header (X-BBT-Connection).";

        return null;
    }

    /// <summary>
    /// Counts every stored main value for the indicator; a null scalar is treated as zero.
    /// </summary>
    private static async Task<long> CountIndicatorValues(MySqlConnection conn, long indicatorId)
    {
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM indicator_value WHERE indicator_id=@iid", conn);
        cmd.Parameters.AddWithValue("@iid", indicatorId);
        var obj = await cmd.ExecuteScalarAsync();
        return obj == null ? 0 : Convert.ToInt64(obj);
    }

    /// <summary>
    /// Sorts by timestamp and writes the series in multi-row INSERT statements of at most 500 rows.
    /// For example, 1234 values become three statements of 500, 500 and 234 rows, each using 2
    /// parameters per row plus the shared indicator id.
    /// </summary>
    private static async Task<int> UpsertIndicatorValues(MySqlConnection conn, long indicatorId, IReadOnlyDictionary<DateTime, decimal?> values)
    {
        // sortierte Liste
        var ordered = values.OrderBy(k => k.Key).ToList();

        int totalUpserted = 0;
        const int batchSize = 500;

        for (int offset = 0; offset < ordered.Count; offset += batchSize)
        {
            // The final batch takes only the remainder, so GetRange never reads past the list.
            var take = Math.Min(batchSize, ordered.Count - offset);
            var batch = ordered.GetRange(offset, take);

            var sb = new System.Text.StringBuilder();
            sb.Append("INSERT INTO indicator_value (indicator_id, ts, value) VALUES ");

            var rows = new List<string>(batch.Count);

            // A fresh command per batch lets the parameter names @ts0, @v0 and so on restart at
            // zero without clashing with the previous batch.
            await using var cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.AddWithValue("@indicator_id", indicatorId);

            for (int i = 0; i < batch.Count; i++)
            {
                var ts = batch[i].Key;
                var v = batch[i].Value;

                var tsParam = $"@ts{i}";
                var vParam = $"@v{i}";

                rows.Add($"(@indicator_id, {tsParam}, {vParam})");

                cmd.Parameters.Add(tsParam, MySqlDbType.DateTime).Value = ts;
                // A null computed value is stored as SQL NULL rather than skipped, so the
                // timestamp still gets a row.
                if (v == null) cmd.Parameters.Add(vParam, MySqlDbType.Decimal).Value = DBNull.Value;
                else cmd.Parameters.Add(vParam, MySqlDbType.Decimal).Value = v.Value;
            }

            sb.Append(string.Join(",", rows));
            // Rows that collide on a unique key keep their key and have only value replaced;
            // without such a key on the table, every row is inserted as new.
            sb.Append(" ON DUPLICATE KEY UPDATE value=VALUES(value)");

            cmd.CommandText = sb.ToString();
            // Affected rows follow MySQL upsert counting, so the sum reflects inserts and changed
            // rows rather than the batch size.
            var affected = await cmd.ExecuteNonQueryAsync();
            BBT_FileLogger.Log("[SQL_EXECUTE] UpsertIndicatorValues");
            totalUpserted += affected;
        }

        return totalUpserted;
    }

    /// <summary>
    /// Writes each named debug series separately in batches of at most 300 rows; the indicator id
    /// and debug name are shared parameters within each statement. Returns the summed MySQL
    /// affected-row count across all series.
    /// </summary>
    private static async Task<int> UpsertIndicatorDebugValues(
        MySqlConnection conn,
        long indicatorId,
        IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> debugOutputs)
    {
        int totalUpserted = 0;

        foreach (var kv in debugOutputs)
        {
            var debugName = kv.Key;
            var series = kv.Value;
            // Each series is sorted on its own, so batches never mix timestamps from different
            // debug names.
            var ordered = series.OrderBy(x => x.Key).ToList();

            const int batchSize = 300;
            for (int offset = 0; offset < ordered.Count; offset += batchSize)
            {
                var take = Math.Min(batchSize, ordered.Count - offset);
                var batch = ordered.GetRange(offset, take);

                var rows = new List<string>(batch.Count);

                await using var cmd = new MySqlCommand();
                cmd.Connection = conn;
                cmd.Parameters.AddWithValue("@indicator_id", indicatorId);
                cmd.Parameters.AddWithValue("@debug_name", debugName);

                for (int i = 0; i < batch.Count; i++)
                {
                    var ts = batch[i].Key;
                    var v = batch[i].Value;

                    var tsParam = $"@ts{i}";
                    var vParam = $"@v{i}";

                    rows.Add($"(@indicator_id, @debug_name, {tsParam}, {vParam})");

                    cmd.Parameters.Add(tsParam, MySqlDbType.DateTime).Value = ts;
                    if (v == null) cmd.Parameters.Add(vParam, MySqlDbType.Decimal).Value = DBNull.Value;
                    else cmd.Parameters.Add(vParam, MySqlDbType.Decimal).Value = v.Value;
                }

                // Same upsert pattern as the main values, with debug_name as part of each row.
                cmd.CommandText =
                    "INSERT INTO indicator_value_debug (indicator_id, debug_name, ts, value) VALUES " +
                    string.Join(",", rows) +
                    " ON DUPLICATE KEY UPDATE value=VALUES(value)";

                var affected = await cmd.ExecuteNonQueryAsync();
                totalUpserted += affected;
            }
        }

        return totalUpserted;
    }

    /// <summary>
    /// Reads backtestStartDate and backtestEndDate as strings from the strategy config. A missing,
    /// non-string or unparseable date leaves DateOnly.MinValue and fails the check below, and a
    /// reversed range is returned in order rather than rejected.
    /// </summary>
    private static bool TryParseBacktestRange(string? strategyConfigJson, out DateOnly startDate, out DateOnly endDate, out string? error)
    {
        startDate = DateOnly.MinValue;
        endDate = DateOnly.MinValue;
        error = null;

        if (string.IsNullOrWhiteSpace(strategyConfigJson))
        {
            error = "Strategy config_json ist leer. backtestStartDate/backtestEndDate fehlen.";
            return false;
        }

        try
        {
            // Invalid JSON throws here; a root that is not an object makes TryGetProperty throw.
            // Both cases are caught below.
            using var doc = JsonDocument.Parse(strategyConfigJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("backtestStartDate", out var startProp) && startProp.ValueKind == JsonValueKind.String)
            {
                var str = startProp.GetString();
                // DateOnly.TryParse uses the current culture, so accepted formats depend on the
                // host settings.
                if (!string.IsNullOrWhiteSpace(str) && DateOnly.TryParse(str, out var d))
                {
                    startDate = d;
                }
            }

            if (root.TryGetProperty("backtestEndDate", out var endProp) && endProp.ValueKind == JsonValueKind.String)
            {
                var str = endProp.GetString();
                if (!string.IsNullOrWhiteSpace(str) && DateOnly.TryParse(str, out var d))
                {
                    endDate = d;
                }
            }
        }
        catch (Exception ex)
        {
            error = "Strategy config_json parse error: " + ex.Message;
            return false;
        }

        // MinValue serves as the "not found" marker, so a date equal to DateOnly.MinValue is also
        // treated as missing.
        if (startDate == DateOnly.MinValue || endDate == DateOnly.MinValue)
        {
            error = "Strategy config_json enthält keine gültigen backtestStartDate/backtestEndDate.";
            return false;
        }

        // When the end date precedes the start date, the two are swapped so the engine always
        // receives start <= end.
        if (endDate < startDate)
        {
            var tmp = endDate;
            endDate = startDate;
            startDate = tmp;
        }

        return true;
    }
}
