using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

/// <summary>Applies the fixes a preflight result suggests (BBT_PreflightResult.Fixes), one log line each.</summary>
public static class BBT_StrategySpecAutoRepair
{
    public static bool TryApplyFixSuggestions(BBT_StrategySpec spec, BBT_PreflightResult preflight, out string patchedJson, out IEnumerable<string> log)
    {
        var lines = new List<string>();
        log = lines;
        patchedJson = spec.RootRaw.GetRawText();

        if (preflight.Fixes.Count == 0 || JsonNode.Parse(patchedJson) is not JsonObject root)
        {
            return false;
        }

        foreach (var fix in preflight.Fixes)
        {
            if (root[fix.Collection] is JsonArray items && fix.Index < items.Count && items[fix.Index] is JsonObject entity)
            {
                entity[fix.Property] = fix.Value?.DeepClone();
                lines.Add(fix.Description);
            }
        }

        if (lines.Count == 0)
        {
            return false;
        }

        patchedJson = root.ToJsonString();
        return true;
    }
}
