namespace DalvaRia.Specs;

/// <summary>
/// The leg criterion names a spec may use: the create_leg tool's list without
/// 'Percentage (OTM)', which is not implemented and rejected. Common aliases and other spellings
/// resolve to the canonical name.
/// </summary>
public static class BBT_LegCriterionNameCatalog
{
    public const string NotImplementedName = "Percentage (OTM)";

    public static IReadOnlyList<string> CanonicalNames { get; } = new[]
    {
        "Delta",
        "Fixed Premium",
        "Premium Range",
        "Strike Offset",
        "Leg to Leg Strike Offset",
        "Leg to Leg Strike Offset Closest",
        "Leg to Leg Strike MaxOffset maxPrice"
    };

    // Keys are spellings reduced to lower-case letters and digits ("strike_offset" -> "strikeoffset").
    private static readonly Dictionary<string, string> Aliases = BuildAliases();

    /// <summary>The canonical name for a canonical name, another spelling of it or an alias; null if unknown.</summary>
    public static string? Resolve(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return Aliases.TryGetValue(Squash(name), out var canonical) ? canonical : null;
    }

    /// <summary>True for 'Percentage (OTM)' in any spelling.</summary>
    public static bool IsNotImplemented(string? name)
        => !string.IsNullOrWhiteSpace(name) && (Squash(name) == Squash(NotImplementedName) || Squash(name) == "percentotm");

    private static Dictionary<string, string> BuildAliases()
    {
        var map = CanonicalNames.ToDictionary(Squash, n => n);
        map["premium"] = "Fixed Premium";
        map["strikeoffsetpoints"] = "Strike Offset";
        map["legtolegstrikeoffsetpoints"] = "Leg to Leg Strike Offset";
        return map;
    }

    private static string Squash(string name)
        => new string(name.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
