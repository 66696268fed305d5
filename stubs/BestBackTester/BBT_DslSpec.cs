// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

namespace BestBackTester;

public enum BBT_DslOutputType
{
    Decimal,
    Bool,
    Int
}

public enum BBT_DslNullHandling
{
    PropagateNulls
}

public sealed class BBT_DslSession
{
    public TimeOnly SessionOpen { get; init; } = new(9, 30);
    public TimeOnly SessionClose { get; init; } = new(16, 0);
}

/// <summary>An extra named series computed beside the main expression.</summary>
public sealed class BBT_DslDebugOutput
{
    public string Name { get; init; } = "";
    public BBT_DslOutputType OutputType { get; init; }
    public BBT_DslExpression Expression { get; init; } = null!;
}

/// <summary>A parsed DSL indicator spec.</summary>
public sealed class BBT_DslSpec
{
    public string EngineVersion { get; init; } = "1";
    public BBT_DslOutputType OutputType { get; init; }
    public BBT_DslNullHandling NullHandling { get; init; }
    public bool ForceRecompute { get; init; }
    public bool PersistValuesToDatabase { get; init; } = true;
    public BBT_DslSession Session { get; init; } = new();
    public List<BBT_DslDebugOutput>? DebugOutputs { get; init; }
    public BBT_DslExpression Expression { get; init; } = null!;

    /// <summary>Parses the stored wrapper {"dslSpec":{…}}, a {"dsl_spec":{…}} wrapper or the bare spec; throws on JSON that does not fit.</summary>
    public static BBT_DslSpec ParseFromConfigJson(string configJson)
        => BBT_DslParser.ParseSpec(configJson);
}
