namespace DalvaRia.Triggers;

public static class BBT_UniversalTriggerInspector
{
    public static string? TryGetIntervalInnerTriggerType(string? triggerJson)
        => throw new NotImplementedException("Database service: strategies, leg groups, legs, indicators and triggers");
}
