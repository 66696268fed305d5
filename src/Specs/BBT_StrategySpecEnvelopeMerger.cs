using System.Text.Json;

namespace DalvaRia.Specs;

public static class BBT_StrategySpecEnvelopeMerger
{
    public static string MergeMissingSpecFieldsFromSiblingArguments(string specJson, Dictionary<string, JsonElement> args, out List<string> warnings)
        => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
