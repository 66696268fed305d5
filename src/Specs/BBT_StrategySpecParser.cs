using System.Diagnostics.CodeAnalysis;

namespace DalvaRia.Specs;

public class BBT_StrategySpecParser
{
    public bool TryParseV1(string json, [NotNullWhen(true)] out BBT_StrategySpec? spec, out string? errorCode, out string? errorMessage, out object? errorDetails)
        => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
