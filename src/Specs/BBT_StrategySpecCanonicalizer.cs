using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRia.Specs;

/// <summary>
/// Removes redundant indicators from a spec: an indicator is redundant when an earlier one of the
/// same role has the same definition (all fields but key and name) and the same triggers (all
/// fields but key, name and indicator_key). The redundant indicator and its triggers are removed
/// and every dependent_indicator_key naming it then names the kept indicator, so the spec means
/// the same as before.
/// </summary>
public static class BBT_StrategySpecCanonicalizer
{
    private static readonly string[] ScheduleTriggerTypes = { "weekday", "date_range", "simple", "schedule" };

    /// <summary>Gate indicators: indicators[].expect.series = 'pulse_01'.</summary>
    public static bool TryCanonicalizeRedundantGateIndicators(string specJson, out string canonicalizedJson, out IEnumerable<string> log)
        => RemoveRedundantIndicators(specJson, "Gate-Indikator",
            (indicator, _) => indicator["expect"] is JsonObject expect
                              && string.Equals(ReadString(expect, "series"), "pulse_01", StringComparison.OrdinalIgnoreCase),
            out canonicalizedJson, out log);

    /// <summary>Schedule hosts: indicators that carry only schedule triggers (weekday, date_range, simple, schedule).</summary>
    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalizedJson, out IEnumerable<string> log)
        => RemoveRedundantIndicators(specJson, "Schedule-Host",
            (_, triggers) => triggers.Count > 0 && triggers.All(t => ScheduleTriggerTypes.Contains(ReadString(t, "type")?.Trim().ToLowerInvariant())),
            out canonicalizedJson, out log);

    private static bool RemoveRedundantIndicators(string specJson, string role, Func<JsonObject, List<JsonObject>, bool> isCandidate,
        out string canonicalizedJson, out IEnumerable<string> log)
    {
        var lines = new List<string>();
        log = lines;
        canonicalizedJson = specJson;

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(specJson) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        if (root?["indicators"] is not JsonArray indicators || root["triggers"] is not JsonArray triggers)
        {
            return false;
        }

        var kept = new List<JsonObject>();
        foreach (var indicator in indicators.OfType<JsonObject>().ToList())
        {
            var key = ReadString(indicator, "key");
            if (string.IsNullOrWhiteSpace(key) || !isCandidate(indicator, TriggersOf(triggers, key)))
            {
                continue;
            }

            var keptMatch = kept.FirstOrDefault(k =>
                Signature(indicator) == Signature(k)
                && TriggerSignature(triggers, key, ReadString(k, "key")!) == TriggerSignature(triggers, ReadString(k, "key")!, ReadString(k, "key")!));
            if (keptMatch == null)
            {
                kept.Add(indicator);
                continue;
            }

            var keptKey = ReadString(keptMatch, "key")!;
            var removedTriggers = TriggersOf(triggers, key);
            foreach (var t in removedTriggers)
            {
                triggers.Remove(t);
            }
            int rewired = 0;
            foreach (var t in triggers.OfType<JsonObject>())
            {
                if (ReadString(t, "dependent_indicator_key") == key)
                {
                    t["dependent_indicator_key"] = keptKey;
                    rewired++;
                }
            }
            indicators.Remove(indicator);
            lines.Add($"{role} '{key}' ist redundant zu '{keptKey}' (gleiche Definition und Trigger) und wurde entfernt; "
                      + $"{removedTriggers.Count} Trigger entfernt, {rewired} dependent_indicator_key auf '{keptKey}' umgestellt.");
        }

        if (lines.Count == 0)
        {
            return false;
        }

        canonicalizedJson = root.ToJsonString();
        return true;
    }

    private static List<JsonObject> TriggersOf(JsonArray triggers, string indicatorKey)
        => triggers.OfType<JsonObject>().Where(t => ReadString(t, "indicator_key") == indicatorKey).ToList();

    /// <summary>The indicator without key and name; DSL JSON given as string compared as JSON.</summary>
    private static string Signature(JsonObject indicator)
    {
        var copy = indicator.DeepClone().AsObject();
        copy.Remove("key");
        copy.Remove("name");
        if (copy["dsl_json"] is JsonValue v && v.GetValueKind() == JsonValueKind.String)
        {
            try
            {
                copy["dsl_json"] = JsonNode.Parse(v.GetValue<string>());
            }
            catch (JsonException)
            {
            }
        }
        return Canonical(copy);
    }

    /// <summary>The indicator's triggers without key, name and indicator_key, self references named as <paramref name="asKey"/>, in a stable order.</summary>
    private static string TriggerSignature(JsonArray triggers, string indicatorKey, string asKey)
        => string.Join("\n", TriggersOf(triggers, indicatorKey).Select(t =>
        {
            var copy = t.DeepClone().AsObject();
            copy.Remove("key");
            copy.Remove("name");
            copy.Remove("indicator_key");
            if (ReadString(copy, "dependent_indicator_key") == indicatorKey)
            {
                copy["dependent_indicator_key"] = asKey;
            }
            return Canonical(copy);
        }).OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>Compact JSON with object properties in ordinal order.</summary>
    private static string Canonical(JsonNode? node) => node switch
    {
        null => "null",
        JsonObject o => "{" + string.Join(",", o.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => JsonSerializer.Serialize(p.Key) + ":" + Canonical(p.Value))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(Canonical)) + "]",
        _ => node.ToJsonString()
    };

    private static string? ReadString(JsonObject obj, string name)
        => obj[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}
