namespace DalvaRia.Specs;

public static class BBT_LegCriterionNameCatalog
{
    public static IReadOnlyList<string> CanonicalNames => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
