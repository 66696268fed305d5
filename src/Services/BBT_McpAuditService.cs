/*
 * Records one audit row per MCP tool call in the `BBT`.`mcp_audit_log` MySQL table, and creates
 * the table on first use. TryWriteAsync runs EnsureSchemaAsync once per instance, guarded by a
 * volatile flag. It then builds a SHA-256 hash of spec_json for apply_strategy_spec calls and
 * reads `ok` and the warnings count from the tool result when the result is a JSON object. Finally
 * it inserts the row through the database service's auth-DB connection. Every exception along this
 * path is caught and logged as a warning, so callers never see an audit failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalvaRia.Services;

/// <summary>
/// מתעד שימוש ב-MCP בטבלה ייעודית ב-`BBT`. כשל בכתיבה נרשם בלוג בלבד ואינו מופל.
/// </summary>
public sealed class BBT_McpAuditService
{
    private readonly BBT_DatabaseService _db;
    private readonly ILogger<BBT_McpAuditService> _logger;
    /// <summary>
    /// Set only after EnsureSchemaAsync returns without throwing, so a failed create is retried on
    /// the next write. Two concurrent first calls may both run the CREATE statement; IF NOT EXISTS
    /// makes the second one a no-op.
    /// </summary>
    private volatile bool _schemaEnsured;

    public BBT_McpAuditService(BBT_DatabaseService db, ILogger<BBT_McpAuditService>? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        // With no logger supplied, audit failures are discarded without any trace.
        _logger = logger ?? NullLogger<BBT_McpAuditService>.Instance;
    }

    public async Task TryWriteAsync(
        string requestId,
        long? userId,
        string? schema,
        string toolName,
        Dictionary<string, JsonElement> args,
        string resultText)
    {
        try
        {
            if (!_schemaEnsured)
            {
                await EnsureSchemaAsync();
                _schemaEnsured = true;
            }

            // שמירת גיבוב בלבד עבור spec_json — בלי לאחסן את ה-spec עצמו בביקורת
            string? specHash = null;
            // The tool name is matched case-insensitively. Only this one tool gets a hash, and
            // only when its arguments contain spec_json; otherwise spec_sha256 is stored as NULL.
            if (string.Equals(toolName, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase)
                && args.TryGetValue("spec_json", out var specEl))
            {
                // Objects and arrays are hashed on their raw JSON text as received, so whitespace
                // or key order changes the hash. Strings are hashed on their unescaped content,
                // and other kinds on ToString, so the number 5 hashes as "5".
                string raw = specEl.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                    ? specEl.GetRawText()
                    : specEl.ValueKind == JsonValueKind.String ? (specEl.GetString() ?? "") : (specEl.ToString() ?? "");
                specHash = Sha256Hex(raw);
            }

            // Both stay null and are written as SQL NULL when the result is not a JSON object or
            // lacks the field with the expected kind. For example, "ok": "true" given as a string
            // leaves ok null.
            bool? ok = null;
            int? warningsCount = null;
            try
            {
                var parsed = JsonSerializer.Deserialize<JsonElement>(resultText);
                if (parsed.ValueKind == JsonValueKind.Object)
                {
                    if (parsed.TryGetProperty("ok", out var okEl) && (okEl.ValueKind is JsonValueKind.True or JsonValueKind.False))
                        ok = okEl.GetBoolean();
                    if (parsed.TryGetProperty("warnings", out var wEl) && wEl.ValueKind == JsonValueKind.Array)
                        warningsCount = wEl.GetArrayLength();
                }
            }
            catch
            {
                // בלי הפלת התהליך — לא כל תשובת כלי חייבת להיות JSON
            }

            // created_utc comes from the MySQL server clock through UTC_TIMESTAMP(), not from this
            // process.
            await _db.ExecuteInAuthDbAsync(async conn =>
            {
                var cmd = new MySqlCommand(@"
INSERT INTO `BBT`.`mcp_audit_log`
(`created_utc`,`request_id`,`user_id`,`schema_name`,`tool_name`,`ok`,`warnings_count`,`spec_sha256`)
VALUES (UTC_TIMESTAMP(), @rid, @uid, @schema, @tool, @ok, @warnings, @spechash)
", conn);
                cmd.Parameters.AddWithValue("@rid", requestId);
                // Nullable values are mapped to DBNull so the nullable columns receive NULL
                // instead of a parameter error.
                cmd.Parameters.AddWithValue("@uid", userId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@schema", schema ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@tool", toolName);
                cmd.Parameters.AddWithValue("@ok", ok ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@warnings", warningsCount ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@spechash", specHash ?? (object)DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            });
        }
        catch (Exception ex)
        {
            // Failures in schema creation, hashing and the insert all land here, so an audit
            // problem never interrupts the tool call.
            _logger.LogWarning(ex, "MCP audit write failed (ignored). tool={Tool} request_id={RequestId}", toolName, requestId);
        }
    }

    private async Task EnsureSchemaAsync()
    {
        await _db.ExecuteInAuthDbAsync(async conn =>
        {
            // Columns match the insert in TryWriteAsync. spec_sha256 is CHAR(64) to hold the
            // 64-character hex digest, and the three secondary keys support lookups by request,
            // user and time.
            var cmd = new MySqlCommand(@"
CREATE TABLE IF NOT EXISTS `BBT`.`mcp_audit_log` (
  `id` BIGINT NOT NULL AUTO_INCREMENT,
  `created_utc` DATETIME NOT NULL,
  `request_id` VARCHAR(64) NOT NULL,
  `user_id` BIGINT NULL,
  `schema_name` VARCHAR(128) NULL,
  `tool_name` VARCHAR(128) NOT NULL,
  `ok` TINYINT(1) NULL,
  `warnings_count` INT NULL,
  `spec_sha256` CHAR(64) NULL,
  PRIMARY KEY (`id`),
  KEY `idx_mcp_audit_request` (`request_id`),
  KEY `idx_mcp_audit_user` (`user_id`),
  KEY `idx_mcp_audit_created` (`created_utc`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
", conn);
            await cmd.ExecuteNonQueryAsync();
        });
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns lowercase hex, 32 bytes becoming 64
    /// characters. A null input is hashed as the empty string.
    /// </summary>
    private static string Sha256Hex(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
