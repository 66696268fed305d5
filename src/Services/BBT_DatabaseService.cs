using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Data access for one user schema (strategies, leg groups, legs, indicators, triggers).
/// Portfolios, runs, the run queue and the auth DB live in BBT_DatabaseService.Runs.cs.
/// </summary>
public partial class BBT_DatabaseService
{
    private readonly ILogger<BBT_DatabaseService> _logger;

    public BBT_DatabaseService(string connectionString, ILogger<BBT_DatabaseService> logger)
    {
        UserSchemaConnectionString = connectionString;
        _logger = logger;
    }

    public string UserSchemaConnectionString { get; }

    public async Task<MySqlConnection> CreateOpenUserConnectionAsync()
    {
        var conn = new MySqlConnection(UserSchemaConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    private const string Issue3 = "Database service: strategies, leg groups, legs, indicators and triggers";

    public Task<List<StrategyInfo>> ListStrategiesAsync() => throw new NotImplementedException(Issue3);
    public Task<StrategyInfo?> GetStrategyByIdAsync(long strategyId) => throw new NotImplementedException(Issue3);
    public Task<long> CreateStrategyAsync(string name, string optionSymbol, string configJson) => throw new NotImplementedException(Issue3);
    public Task<bool> UpdateStrategyAsync(long strategyId, string? name = null, string? optionSymbol = null, string? configJson = null) => throw new NotImplementedException(Issue3);
    public Task<bool> DeleteStrategyAsync(long strategyId) => throw new NotImplementedException(Issue3);

    public Task<List<LegGroupInfo>> ListLegGroupsAsync(long strategyId) => throw new NotImplementedException(Issue3);
    public Task<long> CreateLegGroupAsync(long strategyId, string name, int quantity, int contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh, int? earlyExitMs, decimal? slippage) => throw new NotImplementedException(Issue3);
    public Task<bool> UpdateLegGroupAsync(long groupId, string? name, int? quantity, int? contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh, int? earlyExitMs, decimal? slippage, string? dslExitJson,
        bool clearMinDte, bool clearMaxDte, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh, bool clearEarlyExit,
        bool clearSlippage, bool clearDslExitJson) => throw new NotImplementedException(Issue3);
    public Task<bool> DeleteLegGroupAsync(long groupId) => throw new NotImplementedException(Issue3);

    public Task<List<LegInfo>> ListLegsAsync(long groupId) => throw new NotImplementedException(Issue3);
    public Task<long> CreateLegAsync(long groupId, string executionType, string optionType, string criterionName, decimal criterionValue1,
        decimal criterionValue2, bool highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh,
        decimal? slippage) => throw new NotImplementedException(Issue3);
    public Task<bool> UpdateLegAsync(long legId, string? executionType, string? optionType, string? criterionName, decimal? criterionValue1,
        decimal? criterionValue2, bool? highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh,
        decimal? slippage, string? dslExitJson, bool clearDependLeg, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh,
        bool clearSlippage, bool clearDslExitJson) => throw new NotImplementedException(Issue3);
    public Task<bool> DeleteLegAsync(long legId) => throw new NotImplementedException(Issue3);

    public Task<List<IndicatorInfo>> ListIndicatorsAsync(long strategyId) => throw new NotImplementedException(Issue3);
    public Task<IndicatorInfo?> GetIndicatorDetailAsync(long indicatorId) => throw new NotImplementedException(Issue3);
    public Task<long> CreateIndicatorAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs, string configJson) => throw new NotImplementedException(Issue3);
    public Task<bool> UpdateIndicatorAsync(long indicatorId, string? name, int? accuracyMs) => throw new NotImplementedException(Issue3);
    public Task<bool> DeleteIndicatorAsync(long indicatorId) => throw new NotImplementedException(Issue3);

    public Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId) => throw new NotImplementedException(Issue3);
    public Task<long> CreateTriggerAsync(long indicatorId, string name, string triggerType, string triggerJson) => throw new NotImplementedException(Issue3);
    public Task<bool> UpdateTriggerAsync(long triggerId, string? name, string? triggerJson) => throw new NotImplementedException(Issue3);
    public Task<bool> DeleteTriggerAsync(long triggerId) => throw new NotImplementedException(Issue3);
}
