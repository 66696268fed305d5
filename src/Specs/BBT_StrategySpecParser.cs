using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>
/// Parses spec v1 JSON and checks its root shape: a JSON object with version '1', a strategy
/// object and the arrays leg_groups, legs, indicators and triggers (of objects). The rules inside
/// the entities are the preflight validator's.
/// </summary>
public class BBT_StrategySpecParser
{
    private static readonly string[] RootArrays = { "leg_groups", "legs", "indicators", "triggers" };

    public bool TryParseV1(string json, [NotNullWhen(true)] out BBT_StrategySpec? spec, out string? errorCode, out string? errorMessage, out object? errorDetails)
    {
        spec = null;
        errorCode = null;
        errorMessage = null;
        errorDetails = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            errorCode = "SPEC_PARSE_ERROR";
            errorMessage = "spec_json ist leer.";
            return false;
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(json);
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            errorCode = "SPEC_PARSE_ERROR";
            errorMessage = "spec_json ist kein gültiges JSON.";
            errorDetails = new { details = ex.Message };
            return false;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            errorCode = "SPEC_PARSE_ERROR";
            errorMessage = "spec_json muss ein JSON-Objekt sein.";
            errorDetails = new { received = root.ValueKind.ToString() };
            return false;
        }

        if (!root.TryGetProperty("version", out var version) || version.ValueKind == JsonValueKind.Null)
        {
            return Missing("version", out errorCode, out errorMessage, out errorDetails);
        }

        // version '1'; the number 1 is taken as the same version.
        var versionText = version.ValueKind == JsonValueKind.String ? (version.GetString() ?? "").Trim() : version.GetRawText();
        if (versionText != "1")
        {
            errorCode = "SPEC_VERSION_UNSUPPORTED";
            errorMessage = $"Spec-Version '{versionText}' wird nicht unterstützt. Erlaubt: '1'.";
            errorDetails = new { received = versionText, supported = new[] { "1" } };
            return false;
        }

        if (!root.TryGetProperty("strategy", out var strategy) || strategy.ValueKind == JsonValueKind.Null)
        {
            return Missing("strategy", out errorCode, out errorMessage, out errorDetails);
        }
        if (strategy.ValueKind != JsonValueKind.Object)
        {
            return WrongType("strategy", "object", strategy, out errorCode, out errorMessage, out errorDetails);
        }

        foreach (var name in RootArrays)
        {
            if (!root.TryGetProperty(name, out var arr) || arr.ValueKind == JsonValueKind.Null)
            {
                return Missing(name, out errorCode, out errorMessage, out errorDetails);
            }
            if (arr.ValueKind != JsonValueKind.Array)
            {
                return WrongType(name, "array", arr, out errorCode, out errorMessage, out errorDetails);
            }
            int i = 0;
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    return WrongType($"{name}[{i}]", "object", item, out errorCode, out errorMessage, out errorDetails);
                }
                i++;
            }
        }

        spec = new BBT_StrategySpec(root);
        return true;
    }

    private static bool Missing(string field, out string? errorCode, out string? errorMessage, out object? errorDetails)
    {
        errorCode = "SPEC_MISSING_REQUIRED_FIELD";
        errorMessage = $"Pflichtfeld '{field}' fehlt in der Spec (Kernfelder: version, strategy, leg_groups, legs, indicators, triggers).";
        errorDetails = new { path = field };
        return false;
    }

    private static bool WrongType(string path, string expected, JsonElement value, out string? errorCode, out string? errorMessage, out object? errorDetails)
    {
        errorCode = "SPEC_INVALID_FIELD_TYPE";
        errorMessage = $"'{path}' muss vom Typ {expected} sein.";
        errorDetails = new { path, expected, received = value.ValueKind.ToString() };
        return false;
    }
}
