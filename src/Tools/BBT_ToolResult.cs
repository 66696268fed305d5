/*
 * Builds the JSON string each tool returns: every public overload turns its arguments into a list
 * of key/value pairs and passes it to Build, which adds the ok flag, drops null entries and
 * serializes the result. The Ok overloads differ only in which keys they emit, and Error makes ok
 * false by including an error key.
 */
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DalvaRia.Tools;

/// <summary>
/// Uniform JSON result of every tool: root <c>ok</c>, on failure <c>error</c> {code, message},
/// on success a <c>warnings</c> array (always present) plus whatever the call passes.
/// Null values are left out.
/// </summary>
public static class BBT_ToolResult
{
    private static readonly JsonSerializerOptions _json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Priority 1 makes the compiler choose this overload when a call also fits the nextSteps or
    /// type variants, so positional calls such as Ok("x", 1, "n") are not ambiguous.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static string Ok(string entityType, long? id = null, string? name = null, object? data = null,
                            IEnumerable<string>? warnings = null, IEnumerable<string>? next_steps = null, object? items = null)
        => Build(("entityType", entityType), ("id", id), ("name", name), ("data", data), ("items", items),
                 ("warnings", warnings), ("next_steps", next_steps));

    public static string Ok(string entityType, long? id = null, string? name = null, object? data = null,
                            IEnumerable<string>? warnings = null, IEnumerable<string>? nextSteps = null)
        => Ok(entityType, id, name, data, warnings, next_steps: nextSteps);

    public static string Ok(string type, long? id = null, string? name = null, object? items = null,
                            IEnumerable<string>? next = null, object? data = null)
        => Build(("type", type), ("id", id), ("name", name), ("items", items), ("data", data),
                 ("warnings", null), ("next_steps", next));

    public static string Ok(string tool, long runId, IEnumerable<string>? warnings, IEnumerable<string>? fixes,
                            IEnumerable<string>? notes, object? data)
        => Build(("tool", tool), ("runId", runId), ("data", data), ("warnings", warnings),
                 ("fixes", fixes), ("notes", notes));

    /// <summary>
    /// The result has no warnings key, because Build only adds that key when a field names it.
    /// </summary>
    public static string Error(string code, string message, object? data = null)
        => Build(("error", new { code, message }), ("data", data));

    private static string Build(params (string Key, object? Value)[] fields)
    {
        var root = new Dictionary<string, object?> { ["ok"] = !fields.Any(f => f.Key == "error") };
        foreach (var (key, value) in fields)
        {
            // A null warnings value still becomes an empty array, so Ok("trade") yields ok true,
            // entityType "trade" and warnings []. Every other null value is left out.
            if (key == "warnings")
                root[key] = value ?? Array.Empty<string>();
            else if (value != null)
                root[key] = value;
        }
        return JsonSerializer.Serialize(root, _json);
    }
}
