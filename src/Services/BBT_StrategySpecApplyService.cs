using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using Microsoft.Extensions.Logging;

namespace DalvaRia.Services;

public class BBT_StrategySpecApplyService
{
    private readonly BBT_DatabaseService _db;
    private readonly BBT_StrategySpecPreflightValidator _validator;
    private readonly BBT_StrategySpecParser _parser;
    private readonly ILogger<BBT_StrategySpecApplyService> _logger;

    public BBT_StrategySpecApplyService(BBT_DatabaseService db, BBT_StrategySpecPreflightValidator validator, BBT_StrategySpecParser parser, ILogger<BBT_StrategySpecApplyService> logger)
    {
        _db = db;
        _validator = validator;
        _parser = parser;
        _logger = logger;
    }

    public Task<string> ApplyAsync(BBT_StrategySpec spec, BBT_ApplyContext? ctx) => throw new NotImplementedException("Strategy spec v1: apply and export");
}
