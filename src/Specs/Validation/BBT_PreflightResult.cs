using System.Text.Json.Nodes;

namespace DalvaRia.Specs.Validation;

public class BBT_PreflightResult
{
    public bool IsOk { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public object? ErrorDetails { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = new List<string>();
    public IReadOnlyList<object> WarningObjects { get; set; } = new List<object>();

    /// <summary>The fixes the validator suggests for its errors; applied by BBT_StrategySpecAutoRepair.</summary>
    public IReadOnlyList<BBT_PreflightFix> Fixes { get; set; } = new List<BBT_PreflightFix>();
}

/// <summary>Set <c>{Collection}[{Index}].{Property}</c> of the spec to <see cref="Value"/>.</summary>
public class BBT_PreflightFix
{
    public BBT_PreflightFix(string collection, int index, string property, JsonNode? value, string description)
    {
        Collection = collection;
        Index = index;
        Property = property;
        Value = value;
        Description = description;
    }

    public string Collection { get; }
    public int Index { get; }
    public string Property { get; }
    public JsonNode? Value { get; }

    /// <summary>The log line of the repair.</summary>
    public string Description { get; }

    public string Path => $"{Collection}[{Index}].{Property}";
}
