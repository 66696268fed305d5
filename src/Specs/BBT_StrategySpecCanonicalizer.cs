namespace DalvaRia.Specs;

public static class BBT_StrategySpecCanonicalizer
{
    public static bool TryCanonicalizeRedundantGateIndicators(string specJson, out string canonicalizedJson, out IEnumerable<string> log)
        => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");

    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalizedJson, out IEnumerable<string> log)
        => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
