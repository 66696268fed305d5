using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Strategy spec v1 keys (spec_key columns) for apply_strategy_spec and export_strategy_spec.
/// kind is one of "strategy", "leg_group", "leg", "indicator", "trigger".
/// </summary>
public partial class BBT_DatabaseService
{
    /// <summary>
    /// Returns the lowest id when several strategies share the spec_key, and null when no row
    /// matches or the id read back is NULL.
    /// </summary>
    public async Task<long?> FindStrategyIdBySpecKeyAsync(string specKey)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand("SELECT id FROM strategy WHERE spec_key = @key ORDER BY id LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@key", specKey);
        var id = await cmd.ExecuteScalarAsync();
        return id == null || id is DBNull ? null : Convert.ToInt64(id);
    }

    /// <summary>id → spec_key (null when the entity has none) of one kind of entity of a strategy, ordered by id.</summary>
    public async Task<Dictionary<long, string?>> ListSpecKeysAsync(long strategyId, string kind)
    {
        // Leg and trigger rows have no strategy_id of their own, so they are reached through their
        // leg group or indicator. An unknown kind throws before any connection is opened.
        var sql = kind switch
        {
            "strategy" => "SELECT id, spec_key FROM strategy WHERE id = @id",
            "leg_group" => "SELECT id, spec_key FROM strategy_leg_group WHERE strategy_id = @id ORDER BY id",
            "leg" => "SELECT l.id, l.spec_key FROM strategy_leg l JOIN strategy_leg_group g ON g.id = l.group_id WHERE g.strategy_id = @id ORDER BY l.id",
            "indicator" => "SELECT id, spec_key FROM strategy_indicator WHERE strategy_id = @id ORDER BY id",
            "trigger" => "SELECT t.id, t.spec_key FROM strategy_trigger t JOIN strategy_indicator i ON i.id = t.indicator_id WHERE i.strategy_id = @id ORDER BY t.id",
            _ => throw new ArgumentException($"Unknown kind '{kind}'.", nameof(kind))
        };

        var keys = new Dictionary<long, string?>();
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", strategyId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The indexer is used rather than Add, so a repeated id keeps the last row's key
            // instead of throwing.
            keys[reader.GetInt64(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);
        }
        return keys;
    }

    public async Task SetSpecKeyAsync(string kind, long id, string specKey)
    {
        // The table name comes only from this fixed map, never from the caller's string, because
        // it is interpolated into the UPDATE rather than bound as a parameter.
        var table = kind switch
        {
            "strategy" => "strategy",
            "leg_group" => "strategy_leg_group",
            "leg" => "strategy_leg",
            "indicator" => "strategy_indicator",
            "trigger" => "strategy_trigger",
            _ => throw new ArgumentException($"Unknown kind '{kind}'.", nameof(kind))
        };

        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand($"UPDATE {table} SET spec_key = @key WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@key", specKey);
        cmd.Parameters.AddWithValue("@id", id);
        // An id that matches no row updates nothing and raises no error.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Type, indicator type and config_json of an indicator (a changed data source or DSL in a spec).</summary>
    public async Task<bool> UpdateIndicatorDefinitionAsync(long indicatorId, string type, string indicatorType, string configJson)
    {
        await using var conn = await CreateOpenUserConnectionAsync();
        await using var cmd = new MySqlCommand(
            "UPDATE strategy_indicator SET type = @type, indicator_type = @indicatorType, config_json = @config WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@type", type);
        cmd.Parameters.AddWithValue("@indicatorType", indicatorType);
        cmd.Parameters.AddWithValue("@config", configJson);
        cmd.Parameters.AddWithValue("@id", indicatorId);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }
}
