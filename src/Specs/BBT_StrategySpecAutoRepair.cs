using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

public static class BBT_StrategySpecAutoRepair
{
    public static bool TryApplyFixSuggestions(BBT_StrategySpec spec, BBT_PreflightResult preflight, out string patchedJson, out IEnumerable<string> log)
        => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
