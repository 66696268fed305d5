/*
 * Reads the context of one apply call from JSON text into typed properties, accepting loose input.
 * Text fields accept strings or numbers, user_id accepts a number or a numeric string, and flags
 * are true only for JSON true or a string that parses as true. Missing or other values become null
 * or false. enterprise_policy is kept only when it is an object.
 */
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>Server-trusted context of one apply_strategy_spec call (context_json).</summary>
public class BBT_ApplyContext
{
    public string? RequestId { get; set; }
    public long? UserId { get; set; }
    public bool AllowDeletes { get; set; }
    public bool AllowRunExecutionTools { get; set; }
    public string? StrategyApplyIntent { get; set; }
    public JsonElement? EnterprisePolicy { get; set; }

    /// <summary>The context from its JSON text; null for blank input, invalid JSON or anything but an object. Never throws.</summary>
    public static BBT_ApplyContext? TryParse(string? contextJson)
    {
        if (string.IsNullOrWhiteSpace(contextJson))
        {
            return null;
        }

        try
        {
            // The policy element is cloned because the document is disposed when this block ends,
            // while the clone stays valid.
            using var doc = JsonDocument.Parse(contextJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Example: 42 or "42" gives user 42; 4.5, "abc" or true gives null.
            return new BBT_ApplyContext
            {
                RequestId = ReadText(root, "request_id"),
                UserId = root.TryGetProperty("user_id", out var u)
                         && (u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var n)
                             || u.ValueKind == JsonValueKind.String && long.TryParse(u.GetString(), out n))
                    ? n : null,
                AllowDeletes = ReadBool(root, "allow_deletes"),
                AllowRunExecutionTools = ReadBool(root, "allow_run_execution_tools"),
                StrategyApplyIntent = ReadText(root, "strategy_apply_intent"),
                EnterprisePolicy = root.TryGetProperty("enterprise_policy", out var p) && p.ValueKind == JsonValueKind.Object ? p.Clone() : null
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A number is kept as its raw text, so 123 becomes "123".
    /// </summary>
    private static string? ReadText(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Example: true, "true" and "True" give true; 1, "yes" or a missing property give false.
    /// </summary>
    private static bool ReadBool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return false;
        return v.ValueKind == JsonValueKind.True
               || v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b;
    }
}
