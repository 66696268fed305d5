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

    /// <summary>
    /// Every call opens a new connection. The caller owns it and must dispose it, as each method
    /// here does with await using.
    /// </summary>
    public async Task<MySqlConnection> CreateOpenUserConnectionAsync()
    {
        var conn = new MySqlConnection(UserSchemaConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    public async Task<List<StrategyInfo>> ListStrategiesAsync()
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, name, option_symbol, config_json, created_at FROM strategy ORDER BY id", conn);
        // The cast gives access to the MySqlDataReader getters that take a column name, which
        // ReadStrategy and the Nullable helpers rely on.
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        var list = new List<StrategyInfo>();
        while (await r.ReadAsync()) list.Add(ReadStrategy(r));
        return list;
    }

    public async Task<StrategyInfo?> GetStrategyByIdAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, name, option_symbol, config_json, created_at FROM strategy WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", strategyId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? ReadStrategy(r) : null;
    }

    /// <summary>
    /// Returns the auto-increment id of the row this command inserted, which is only set once
    /// ExecuteNonQueryAsync has run.
    /// </summary>
    public async Task<long> CreateStrategyAsync(string name, string optionSymbol, string configJson)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "INSERT INTO strategy (name, option_symbol, config_json) VALUES (@name, @symbol, @config)", conn);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@symbol", optionSymbol);
        cmd.Parameters.AddWithValue("@config", configJson);
        await cmd.ExecuteNonQueryAsync();
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// A null argument leaves its column unchanged, so none of these columns can be cleared here.
    /// With all three null no query runs and false is returned.
    /// </summary>
    public async Task<bool> UpdateStrategyAsync(long strategyId, string? name = null, string? optionSymbol = null, string? configJson = null)
    {
        var set = new UpdateSet();
        set.Value("name", name);
        set.Value("option_symbol", optionSymbol);
        set.Value("config_json", configJson);
        return await ExecuteUpdateAsync("strategy", strategyId, set);
    }

    public Task<bool> DeleteStrategyAsync(long strategyId) => ExecuteDeleteAsync("strategy", strategyId);

    /// <summary>
    /// name, quantity, contracts_factor and stop_loss_use_high are read without a null check, so
    /// they must never be NULL or reading that row throws.
    /// </summary>
    public async Task<List<LegGroupInfo>> ListLegGroupsAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, " +
            "stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json FROM strategy_leg_group WHERE strategy_id = @id ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@id", strategyId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        var list = new List<LegGroupInfo>();
        while (await r.ReadAsync())
        {
            list.Add(new LegGroupInfo
            {
                Id = r.GetInt64("id"),
                StrategyId = r.GetInt64("strategy_id"),
                Name = r.GetString("name"),
                Quantity = r.GetInt32("quantity"),
                ContractsFactor = r.GetInt32("contracts_factor"),
                MinDteDays = NullableInt(r, "min_dte_days"),
                MaxDteDays = NullableInt(r, "max_dte_days"),
                StopLossPct = NullableDecimal(r, "stop_loss_pct"),
                TakeProfitPct = NullableDecimal(r, "take_profit_pct"),
                StopLossUseHigh = r.GetBoolean("stop_loss_use_high"),
                EarlyExitMs = NullableInt(r, "early_exit_ms"),
                Slippage = NullableDecimal(r, "slippage"),
                DslExitJson = NullableString(r, "dsl_exit_json")
            });
        }
        return list;
    }

    /// <summary>
    /// dsl_exit_json is left out of the insert and can only be set afterwards through
    /// UpdateLegGroupAsync.
    /// </summary>
    public async Task<long> CreateLegGroupAsync(long strategyId, string name, int quantity, int contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh, int? earlyExitMs, decimal? slippage)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "INSERT INTO strategy_leg_group (strategy_id, name, quantity, contracts_factor, min_dte_days, max_dte_days, stop_loss_pct, " +
            "take_profit_pct, stop_loss_use_high, early_exit_ms, slippage) VALUES (@strategy_id, @name, @quantity, @contracts_factor, " +
            "@min_dte, @max_dte, @sl, @tp, @sl_high, @early_exit, @slippage)", conn);
        cmd.Parameters.AddWithValue("@strategy_id", strategyId);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@quantity", quantity);
        cmd.Parameters.AddWithValue("@contracts_factor", contractsFactor);
        cmd.Parameters.AddWithValue("@min_dte", minDteDays);
        cmd.Parameters.AddWithValue("@max_dte", maxDteDays);
        cmd.Parameters.AddWithValue("@sl", stopLossPct);
        cmd.Parameters.AddWithValue("@tp", takeProfitPct);
        cmd.Parameters.AddWithValue("@sl_high", stopLossUseHigh);
        cmd.Parameters.AddWithValue("@early_exit", earlyExitMs);
        cmd.Parameters.AddWithValue("@slippage", slippage);
        await cmd.ExecuteNonQueryAsync();
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// null leaves a column unchanged. A clear flag wins over a value given for the same column
    /// (clearStopLossUseHigh resets to false instead of NULL).
    /// </summary>
    public async Task<bool> UpdateLegGroupAsync(long groupId, string? name, int? quantity, int? contractsFactor, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh, int? earlyExitMs, decimal? slippage, string? dslExitJson,
        bool clearMinDte, bool clearMaxDte, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh, bool clearEarlyExit,
        bool clearSlippage, bool clearDslExitJson)
    {
        var set = new UpdateSet();
        set.Value("name", name);
        set.Value("quantity", quantity);
        set.Value("contracts_factor", contractsFactor);
        // A clear flag stores NULL even when a value is also given for the same column.
        set.Value("min_dte_days", minDteDays, clearMinDte);
        set.Value("max_dte_days", maxDteDays, clearMaxDte);
        set.Value("stop_loss_pct", stopLossPct, clearStopLoss);
        set.Value("take_profit_pct", takeProfitPct, clearTakeProfit);
        // ListLegGroupsAsync reads stop_loss_use_high with GetBoolean and no null check. Clearing
        // therefore writes false, because a NULL here would make that read throw.
        set.Value("stop_loss_use_high", clearStopLossUseHigh ? false : stopLossUseHigh);
        set.Value("early_exit_ms", earlyExitMs, clearEarlyExit);
        set.Value("slippage", slippage, clearSlippage);
        set.Value("dsl_exit_json", dslExitJson, clearDslExitJson);
        return await ExecuteUpdateAsync("strategy_leg_group", groupId, set);
    }

    public Task<bool> DeleteLegGroupAsync(long groupId) => ExecuteDeleteAsync("strategy_leg_group", groupId);

    /// <summary>
    /// criterion_value1, criterion_value2, highest_in_range and stop_loss_use_high are read without
    /// a null check and must never be NULL. criterion_name and depend_leg_id may be NULL.
    /// </summary>
    public async Task<List<LegInfo>> ListLegsAsync(long groupId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, group_id, execution_type, option_type, criterion_name, criterion_value1, criterion_value2, highest_in_range, " +
            "depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json FROM strategy_leg " +
            "WHERE group_id = @id ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@id", groupId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        var list = new List<LegInfo>();
        while (await r.ReadAsync())
        {
            list.Add(new LegInfo
            {
                Id = r.GetInt64("id"),
                GroupId = r.GetInt64("group_id"),
                ExecutionType = r.GetString("execution_type"),
                OptionType = r.GetString("option_type"),
                CriterionName = NullableString(r, "criterion_name"),
                CriterionValue1 = r.GetDecimal("criterion_value1"),
                CriterionValue2 = r.GetDecimal("criterion_value2"),
                HighestInRange = r.GetBoolean("highest_in_range"),
                DependLegId = r.IsDBNull(r.GetOrdinal("depend_leg_id")) ? null : r.GetInt64("depend_leg_id"),
                StopLossPct = NullableDecimal(r, "stop_loss_pct"),
                TakeProfitPct = NullableDecimal(r, "take_profit_pct"),
                StopLossUseHigh = r.GetBoolean("stop_loss_use_high"),
                Slippage = NullableDecimal(r, "slippage"),
                DslExitJson = NullableString(r, "dsl_exit_json")
            });
        }
        return list;
    }

    /// <summary>The option type and criterion stored for a leg; null for an unknown leg.</summary>
    public async Task<(string OptionType, string? CriterionName)?> GetLegOptionAndCriterionAsync(long legId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand("SELECT option_type, criterion_name FROM strategy_leg WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", legId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? (r.GetString("option_type"), NullableString(r, "criterion_name")) : null;
    }

    /// <summary>
    /// dsl_exit_json is left out of the insert and can only be set afterwards through
    /// UpdateLegAsync. A null dependLegId leaves depend_leg_id NULL, which reads back as no
    /// DependLegId.
    /// </summary>
    public async Task<long> CreateLegAsync(long groupId, string executionType, string optionType, string criterionName, decimal criterionValue1,
        decimal criterionValue2, bool highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh,
        decimal? slippage)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "INSERT INTO strategy_leg (group_id, execution_type, option_type, criterion_name, criterion_value1, criterion_value2, " +
            "highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage) VALUES (@group_id, @exec, " +
            "@option, @criterion, @v1, @v2, @highest, @depend, @sl, @tp, @sl_high, @slippage)", conn);
        cmd.Parameters.AddWithValue("@group_id", groupId);
        cmd.Parameters.AddWithValue("@exec", executionType);
        cmd.Parameters.AddWithValue("@option", optionType);
        cmd.Parameters.AddWithValue("@criterion", criterionName);
        cmd.Parameters.AddWithValue("@v1", criterionValue1);
        cmd.Parameters.AddWithValue("@v2", criterionValue2);
        cmd.Parameters.AddWithValue("@highest", highestInRange);
        cmd.Parameters.AddWithValue("@depend", dependLegId);
        cmd.Parameters.AddWithValue("@sl", stopLossPct);
        cmd.Parameters.AddWithValue("@tp", takeProfitPct);
        cmd.Parameters.AddWithValue("@sl_high", stopLossUseHigh);
        cmd.Parameters.AddWithValue("@slippage", slippage);
        await cmd.ExecuteNonQueryAsync();
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// null leaves a column unchanged. A clear flag wins over a value given for the same column
    /// (clearStopLossUseHigh resets to false instead of NULL).
    /// </summary>
    public async Task<bool> UpdateLegAsync(long legId, string? executionType, string? optionType, string? criterionName, decimal? criterionValue1,
        decimal? criterionValue2, bool? highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh,
        decimal? slippage, string? dslExitJson, bool clearDependLeg, bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh,
        bool clearSlippage, bool clearDslExitJson)
    {
        var set = new UpdateSet();
        set.Value("execution_type", executionType);
        set.Value("option_type", optionType);
        set.Value("criterion_name", criterionName);
        set.Value("criterion_value1", criterionValue1);
        set.Value("criterion_value2", criterionValue2);
        set.Value("highest_in_range", highestInRange);
        // clearDependLeg stores NULL and detaches the leg even when dependLegId is also given.
        set.Value("depend_leg_id", dependLegId, clearDependLeg);
        set.Value("stop_loss_pct", stopLossPct, clearStopLoss);
        set.Value("take_profit_pct", takeProfitPct, clearTakeProfit);
        // This is written as false rather than NULL for the same reason as in UpdateLegGroupAsync:
        // ListLegsAsync reads the column with GetBoolean and no null check.
        set.Value("stop_loss_use_high", clearStopLossUseHigh ? false : stopLossUseHigh);
        set.Value("slippage", slippage, clearSlippage);
        set.Value("dsl_exit_json", dslExitJson, clearDslExitJson);
        return await ExecuteUpdateAsync("strategy_leg", legId, set);
    }

    public Task<bool> DeleteLegAsync(long legId) => ExecuteDeleteAsync("strategy_leg", legId);

    public async Task<List<IndicatorInfo>> ListIndicatorsAsync(long strategyId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, strategy_id, name, type, indicator_type, accuracy_ms, config_json FROM strategy_indicator " +
            "WHERE strategy_id = @id ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@id", strategyId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        var list = new List<IndicatorInfo>();
        while (await r.ReadAsync()) list.Add(ReadIndicator(r));
        return list;
    }

    public async Task<IndicatorInfo?> GetIndicatorDetailAsync(long indicatorId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, strategy_id, name, type, indicator_type, accuracy_ms, config_json FROM strategy_indicator WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", indicatorId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? ReadIndicator(r) : null;
    }

    /// <summary>
    /// type, indicator_type and config_json are set here. UpdateIndicatorAsync cannot change them;
    /// only UpdateIndicatorDefinitionAsync can.
    /// </summary>
    public async Task<long> CreateIndicatorAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs, string configJson)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "INSERT INTO strategy_indicator (strategy_id, name, type, indicator_type, accuracy_ms, config_json) " +
            "VALUES (@strategy_id, @name, @type, @indicator_type, @accuracy_ms, @config)", conn);
        cmd.Parameters.AddWithValue("@strategy_id", strategyId);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@indicator_type", indicatorType);
        cmd.Parameters.AddWithValue("@accuracy_ms", accuracyMs);
        cmd.Parameters.AddWithValue("@config", configJson);
        await cmd.ExecuteNonQueryAsync();
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// Only name and accuracy_ms can change here, and neither can be cleared to NULL.
    /// </summary>
    public async Task<bool> UpdateIndicatorAsync(long indicatorId, string? name, int? accuracyMs)
    {
        var set = new UpdateSet();
        set.Value("name", name);
        set.Value("accuracy_ms", accuracyMs);
        return await ExecuteUpdateAsync("strategy_indicator", indicatorId, set);
    }

    public Task<bool> DeleteIndicatorAsync(long indicatorId) => ExecuteDeleteAsync("strategy_indicator", indicatorId);

    public async Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "SELECT id, indicator_id, trigger_name, trigger_type, trigger_json FROM strategy_trigger WHERE indicator_id = @id ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@id", indicatorId);
        await using var r = (MySqlDataReader)await cmd.ExecuteReaderAsync();
        var list = new List<TriggerInfo>();
        while (await r.ReadAsync())
        {
            list.Add(new TriggerInfo
            {
                Id = r.GetInt64("id"),
                IndicatorId = r.GetInt64("indicator_id"),
                TriggerName = NullableString(r, "trigger_name"),
                TriggerType = NullableString(r, "trigger_type"),
                TriggerJson = NullableString(r, "trigger_json")
            });
        }
        return list;
    }

    public async Task<long> CreateTriggerAsync(long indicatorId, string name, string triggerType, string triggerJson)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "INSERT INTO strategy_trigger (indicator_id, trigger_name, trigger_type, trigger_json) VALUES (@indicator_id, @name, @type, @json)", conn);
        cmd.Parameters.AddWithValue("@indicator_id", indicatorId);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@type", triggerType);
        cmd.Parameters.AddWithValue("@json", triggerJson);
        await cmd.ExecuteNonQueryAsync();
        return cmd.LastInsertedId;
    }

    /// <summary>
    /// trigger_type is fixed at creation. Only the name and the JSON can change, and neither can be
    /// cleared.
    /// </summary>
    public async Task<bool> UpdateTriggerAsync(long triggerId, string? name, string? triggerJson)
    {
        var set = new UpdateSet();
        set.Value("trigger_name", name);
        set.Value("trigger_json", triggerJson);
        return await ExecuteUpdateAsync("strategy_trigger", triggerId, set);
    }

    public Task<bool> DeleteTriggerAsync(long triggerId) => ExecuteDeleteAsync("strategy_trigger", triggerId);

    /// <summary>The SET part of an UPDATE: only the columns given (or cleared) take part.</summary>
    private sealed class UpdateSet
    {
        public List<(string Column, object? Value)> Columns { get; } = new();

        public void Value(string column, object? value, bool clear = false)
        {
            // The clear flag is checked first, so it wins over a value. A null value without clear
            // adds no entry at all.
            if (clear) Columns.Add((column, null));
            else if (value != null) Columns.Add((column, value));
        }
    }

    /// <summary>Runs the UPDATE by id; false when nothing was given or the row does not exist.</summary>
    private async Task<bool> ExecuteUpdateAsync(string table, long id, UpdateSet set)
    {
        // With no columns no connection is opened and false is returned, which is the same result
        // as a missing row.
        if (set.Columns.Count == 0) return false;

        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand { Connection = conn };
        var assignments = new List<string>();
        for (int i = 0; i < set.Columns.Count; i++)
        {
            // Column names are interpolated and come only from the literals in this class; values
            // are always bound. Example: name and quantity give "name = @p0, quantity = @p1".
            assignments.Add($"{set.Columns[i].Column} = @p{i}");
            cmd.Parameters.AddWithValue($"@p{i}", set.Columns[i].Value);
        }
        cmd.CommandText = $"UPDATE {table} SET {string.Join(", ", assignments)} WHERE id = @id";
        // @id is added after the numbered parameters, and its name cannot clash with any @pN.
        cmd.Parameters.AddWithValue("@id", id);
        // Affected rows count the matched rows (MySql.Data default), so an unchanged row still counts.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>Deletes one row by id; the child rows go with it through ON DELETE CASCADE.</summary>
    private async Task<bool> ExecuteDeleteAsync(string table, long id)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        // The table name is interpolated and comes only from the literals passed by the Delete
        // methods above.
        await using var cmd = new MySqlCommand($"DELETE FROM {table} WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// name, option_symbol and created_at must not be NULL; only config_json is read as nullable.
    /// </summary>
    private static StrategyInfo ReadStrategy(MySqlDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        Name = r.GetString("name"),
        OptionSymbol = r.GetString("option_symbol"),
        ConfigJson = NullableString(r, "config_json"),
        CreatedAt = r.GetDateTime("created_at")
    };

    /// <summary>
    /// name and type must not be NULL; indicator_type, accuracy_ms and config_json may be NULL.
    /// </summary>
    private static IndicatorInfo ReadIndicator(MySqlDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        StrategyId = r.GetInt64("strategy_id"),
        Name = r.GetString("name"),
        Type = r.GetString("type"),
        IndicatorType = NullableString(r, "indicator_type"),
        AccuracyMs = NullableInt(r, "accuracy_ms"),
        ConfigJson = NullableString(r, "config_json")
    };

    /// <summary>
    /// Each helper looks its column up by name, so the column must appear in the SELECT list or
    /// GetOrdinal throws.
    /// </summary>
    private static string? NullableString(MySqlDataReader r, string column)
        => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetString(column);

    private static int? NullableInt(MySqlDataReader r, string column)
        => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetInt32(column);

    private static decimal? NullableDecimal(MySqlDataReader r, string column)
        => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetDecimal(column);
}
