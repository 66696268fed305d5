using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRia.Specs;

/// <summary>
/// Takes spec fields that a client sent beside spec_json instead of inside it
/// ({spec_json:{version,strategy}, legs:[...]}) into the spec, when the spec lacks them.
/// </summary>
public static class BBT_StrategySpecEnvelopeMerger
{
    // The spec root fields and mutation options of get_strategy_spec_schema.
    private static readonly string[] SpecFields =
    {
        "version", "strategy", "leg_groups", "legs", "indicators", "triggers",
        "apply_mode", "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs", "enterprise_policy"
    };

    /// <summary>Returns the merged JSON, or <paramref name="specJson"/> unchanged when nothing is merged or it is no JSON object.</summary>
    public static string MergeMissingSpecFieldsFromSiblingArguments(string specJson, Dictionary<string, JsonElement> args, out List<string> warnings)
    {
        warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(specJson) || args == null)
        {
            return specJson;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(specJson) as JsonObject;
        }
        catch (JsonException)
        {
            return specJson;
        }
        if (root == null)
        {
            return specJson;
        }

        foreach (var field in SpecFields)
        {
            if (!args.TryGetValue(field, out var sibling)
                || sibling.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                || root[field] != null)
            {
                continue;
            }
            root[field] = JsonNode.Parse(sibling.GetRawText());
            warnings.Add($"Spec-Feld '{field}' lag neben spec_json statt darin und wurde in die Spec übernommen. Alle Spec-Felder gehören INNERHALB von spec_json.");
        }

        return warnings.Count == 0 ? specJson : root.ToJsonString();
    }
}
