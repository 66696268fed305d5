using System.Text.Json;

namespace DalvaRia.Triggers;

public static class BBT_UniversalTriggerInspector
{
    /// <summary>
    /// Reads a UniversalTrigger JSON whose mainTriggerJson (a JSON string) holds an interval trigger
    /// {intervalMs, maxHitsPerDay, innerTriggerType, innerTriggerJson} and returns innerTriggerType;
    /// null on anything else.
    /// </summary>
    public static string? TryGetIntervalInnerTriggerType(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson)) return null;

        try
        {
            using var doc = JsonDocument.Parse(triggerJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("mainTriggerJson", out var mainJson) || mainJson.ValueKind != JsonValueKind.String) return null;

            using var inner = JsonDocument.Parse(mainJson.GetString() ?? "");
            if (inner.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!inner.RootElement.TryGetProperty("innerTriggerType", out var innerType)) return null;
            return innerType.ValueKind == JsonValueKind.String ? innerType.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
