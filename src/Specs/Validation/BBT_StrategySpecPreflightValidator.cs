using Microsoft.Extensions.Options;

namespace DalvaRia.Specs.Validation;

public class BBT_StrategySpecPreflightValidator
{
    private readonly BBT_PreflightEnterpriseOptions _options;

    public BBT_StrategySpecPreflightValidator(IOptions<BBT_PreflightEnterpriseOptions> options)
    {
        _options = options.Value;
    }

    public BBT_PreflightResult Validate(BBT_StrategySpec spec) => throw new NotImplementedException("Strategy spec v1: parse, canonicalize, preflight and auto-repair");
}
