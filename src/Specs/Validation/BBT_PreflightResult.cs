namespace DalvaRia.Specs.Validation;

public class BBT_PreflightResult
{
    public bool IsOk { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public object? ErrorDetails { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = new List<string>();
    public IReadOnlyList<object> WarningObjects { get; set; } = new List<object>();
}
