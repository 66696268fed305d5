// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

using MySql.Data.MySqlClient;

namespace BestBackTester;

/// <summary>The backtest range the engine computes a DSL spec over.</summary>
public sealed class BBT_DslBacktestContext
{
    public BBT_DslBacktestContext(DateOnly startDate, DateOnly endDate)
    {
        StartDate = startDate;
        EndDate = endDate;
    }

    public DateOnly StartDate { get; }
    public DateOnly EndDate { get; }
}

public sealed class BBT_DslComputeResult
{
    public IReadOnlyDictionary<DateTime, decimal?> Main { get; init; } = new Dictionary<DateTime, decimal?>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> DebugOutputs { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>();
}

/// <summary>
/// Computes a DSL spec over the backtest range: one value per minute of index_data that lies in a
/// session (SessionOpen..SessionClose) of a day StartDate..EndDate. Every node becomes one value per
/// such minute; a null input gives a null result (PropagateNulls), comparisons and logic give 1/0.
/// Minute offsets and windows count minutes of this series, across session boundaries; session
/// offsets and windows take the same minute of earlier sessions. Nothing before StartDate is read
/// (except the history of intraday_bucket_stat), so the first session has no earlier one.
/// </summary>
public static class BBT_DslEngine
{
    // Fields a source may name; only these ever become column names in the SQL.
    private static readonly Dictionary<string, string[]> MinuteFieldsBySource = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SPX_MINUTE"] = new[] { "value", "open", "high", "low", "close", "volume", "count" },
        ["SPX_EMA"] = new[] { "ema_5", "ema_20", "ema_40" },
        ["SPX_SMA"] = new[] { "sma_5", "sma_20", "sma_40" },
        ["SPX_FLUCTUATION"] = new[] { "fluc_5", "fluc_20", "fluc_40" },
    };

    public static BBT_DslComputeResult ComputeValuesWithDebug(string dataDbConnectionString, BBT_DslBacktestContext ctx, BBT_DslSpec spec)
    {
        using var conn = new MySqlConnection(dataDbConnectionString);
        conn.Open();
        var run = new Run(conn, ctx, spec.Session);

        var debug = new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>();
        foreach (var output in spec.DebugOutputs ?? new List<BBT_DslDebugOutput>())
        {
            debug[output.Name] = run.Series(output.Expression, output.OutputType);
        }

        return new BBT_DslComputeResult { Main = run.Series(spec.Expression, spec.OutputType), DebugOutputs = debug };
    }

    private sealed class Run
    {
        private readonly MySqlConnection _conn;
        private readonly BBT_DslBacktestContext _ctx;
        private readonly BBT_DslSession _session;
        private readonly List<DateTime> _ts = new();
        private readonly List<int> _sessionOf = new();
        private readonly List<int> _sessionStart = new();
        private readonly List<int> _sessionEnd = new();
        private readonly Dictionary<DateTime, int> _index = new();
        private readonly Dictionary<string, decimal?[]> _minute = new(StringComparer.OrdinalIgnoreCase);

        public Run(MySqlConnection conn, BBT_DslBacktestContext ctx, BBT_DslSession session)
        {
            _conn = conn;
            _ctx = ctx;
            _session = session;

            var fields = MinuteFieldsBySource.Values.SelectMany(f => f).ToArray();
            var columns = fields.Select(f => new List<decimal?>()).ToArray();
            var sql = "SELECT ts, " + string.Join(", ", fields.Select(f => "`" + f + "`")) +
                      " FROM index_data WHERE ts >= @from AND ts < @to ORDER BY ts";
            foreach (var row in Query(sql, ("@from", Day(ctx.StartDate)), ("@to", Day(ctx.EndDate.AddDays(1)))))
            {
                var ts = (DateTime)row[0]!;
                if (!InSession(ts)) continue;

                if (_ts.Count == 0 || _ts[^1].Date != ts.Date)
                {
                    if (_ts.Count > 0) _sessionEnd.Add(_ts.Count - 1);
                    _sessionStart.Add(_ts.Count);
                }
                _index[ts] = _ts.Count;
                _ts.Add(ts);
                _sessionOf.Add(_sessionStart.Count - 1);
                for (int c = 0; c < fields.Length; c++) columns[c].Add(Dec(row[c + 1]));
            }
            if (_ts.Count > 0) _sessionEnd.Add(_ts.Count - 1);
            for (int c = 0; c < fields.Length; c++) _minute[fields[c]] = columns[c].ToArray();
        }

        public IReadOnlyDictionary<DateTime, decimal?> Series(BBT_DslExpression expression, BBT_DslOutputType outputType)
        {
            var values = Eval(expression);
            var series = new Dictionary<DateTime, decimal?>(_ts.Count);
            for (int i = 0; i < _ts.Count; i++)
            {
                series[_ts[i]] = values[i] is not decimal v ? null : outputType switch
                {
                    BBT_DslOutputType.Bool => v != 0 ? 1m : 0m,
                    BBT_DslOutputType.Int => decimal.Truncate(v),
                    _ => v
                };
            }
            return series;
        }

        private decimal?[] Eval(BBT_DslExpression expression) => expression switch
        {
            BBT_DslConstantExpression c => Map(_ => c.Value),
            BBT_DslConstantBoolExpression b => Map(_ => b.Value ? 1m : 0m),
            BBT_DslSourceExpression src => Source(src),
            BBT_DslSessionValueExpression sv => SessionValue(sv),
            BBT_DslSessionMsExpression => Map(i => (decimal)(_ts[i].TimeOfDay - _session.SessionOpen.ToTimeSpan()).TotalMilliseconds),
            BBT_DslMsOfDayExpression => Map(i => (decimal)_ts[i].TimeOfDay.TotalMilliseconds),
            BBT_DslUnaryExpression u => Unary(u),
            BBT_DslBinaryExpression b => Binary(b),
            BBT_DslCrossUpExpression cu => Cross(cu.Left, cu.Right, up: true),
            BBT_DslCrossDownExpression cd => Cross(cd.Left, cd.Right, up: false),
            BBT_DslIfExpression f => If(f),
            BBT_DslShiftExpression sh => Shift(sh.Expression, sh.Offset, (now, then) => then),
            BBT_DslPctChangeExpression pc => Shift(pc.Expression, pc.Offset,
                (now, then) => now == null || then == null || then == 0 ? null : (now - then) / then),
            BBT_DslRollingExpression r => Rolling(r),
            BBT_DslEmaExpression e => Ema(e),
            BBT_DslOpeningRangeExpression o => OpeningRange(o),
            BBT_DslIntradayBucketStatExpression ibs => BucketStat(ibs),
            BBT_DslOptionQuoteExpression oq => OptionQuote(oq),
            _ => throw new NotSupportedException("DSL: Ausdruck " + expression.GetType().Name + " wird nicht unterstützt.")
        };

        private decimal?[] Source(BBT_DslSourceExpression src)
        {
            var source = src.DataSource.Trim().ToUpperInvariant();
            var field = src.Field?.Trim().ToLowerInvariant();

            if (MinuteFieldsBySource.TryGetValue(source, out var allowed))
            {
                // Without a field: value, or the *_20 field of the indicator sources.
                field ??= source == "SPX_MINUTE" ? "value" : allowed[1];
                if (!allowed.Contains(field)) throw UnknownField(source, field);
                return _minute[field];
            }

            switch (source)
            {
                case "SPX_SECOND":
                {
                    // The second row stamped exactly at the minute.
                    field ??= "value";
                    if (!MinuteFieldsBySource["SPX_MINUTE"].Contains(field)) throw UnknownField(source, field);
                    var bySecond = Query("SELECT ts, `" + field + "` FROM index_data_seconds WHERE ts >= @from AND ts < @to AND SECOND(ts) = 0",
                            ("@from", Day(_ctx.StartDate)), ("@to", Day(_ctx.EndDate.AddDays(1))))
                        .ToDictionary(r => (DateTime)r[0]!, r => Dec(r[1]));
                    return Map(i => bySecond.GetValueOrDefault(_ts[i]));
                }
                case "SPX_EOD":
                {
                    if (field != "open" && field != "close") throw UnknownField(source, field ?? "");
                    var byDay = Query("SELECT trade_date, `" + field + "` FROM index_data_eod WHERE trade_date BETWEEN @from AND @to",
                            ("@from", Day(_ctx.StartDate)), ("@to", Day(_ctx.EndDate)))
                        .ToDictionary(r => ((DateTime)r[0]!).Date, r => Dec(r[1]));
                    return Map(i => byDay.GetValueOrDefault(_ts[i].Date));
                }
                case "BBT_EVENT":
                {
                    // field is the event_typ_id; 1 on its event days, else 0.
                    if (!int.TryParse(field, out var eventTypId)) throw UnknownField(source, field ?? "");
                    var days = Query("SELECT event_date FROM events WHERE event_typ_id = @typ AND event_date BETWEEN @from AND @to",
                            ("@typ", eventTypId), ("@from", Day(_ctx.StartDate)), ("@to", Day(_ctx.EndDate)))
                        .Select(r => ((DateTime)r[0]!).Date).ToHashSet();
                    return Map(i => days.Contains(_ts[i].Date) ? 1m : 0m);
                }
            }

            throw new ArgumentException("DSL: unbekannte data_source '" + src.DataSource + "'.");
        }

        private decimal?[] SessionValue(BBT_DslSessionValueExpression sv)
        {
            var x = Eval(sv.Expression);
            var count = _sessionStart.Count;
            return sv.Mode.Trim().ToLowerInvariant() switch
            {
                "session_open" => Map(i => x[_sessionStart[_sessionOf[i]]]),
                "session_close" => Map(i => x[_sessionEnd[_sessionOf[i]]]),
                "prev_session_close" => Map(i => _sessionOf[i] > 0 ? x[_sessionEnd[_sessionOf[i] - 1]] : null),
                "next_session_open" => Map(i => _sessionOf[i] + 1 < count ? x[_sessionStart[_sessionOf[i] + 1]] : null),
                _ => throw new ArgumentException("DSL: unbekannter session_value mode '" + sv.Mode + "'.")
            };
        }

        private decimal?[] Unary(BBT_DslUnaryExpression u)
        {
            var x = Eval(u.Argument);
            return u.Operator.Trim().ToLowerInvariant() switch
            {
                "abs" => Map(i => x[i] is decimal v ? Math.Abs(v) : null),
                "neg" => Map(i => -x[i]),
                "not" => Map(i => x[i] is decimal v ? (v == 0 ? 1m : 0m) : null),
                _ => throw new ArgumentException("DSL: unbekannter unary op '" + u.Operator + "'.")
            };
        }

        private decimal?[] Binary(BBT_DslBinaryExpression b)
        {
            var l = Eval(b.Left);
            var r = Eval(b.Right);
            Func<decimal, decimal, decimal?> op = b.Operator.Trim().ToLowerInvariant() switch
            {
                "add" or "+" => (x, y) => x + y,
                "sub" or "-" => (x, y) => x - y,
                "mul" or "*" => (x, y) => x * y,
                "div" or "/" => (x, y) => y == 0 ? null : x / y,
                "and" or "&&" => (x, y) => x != 0 && y != 0 ? 1 : 0,
                "or" or "||" => (x, y) => x != 0 || y != 0 ? 1 : 0,
                "gt" or ">" => (x, y) => x > y ? 1 : 0,
                "gte" or ">=" => (x, y) => x >= y ? 1 : 0,
                "lt" or "<" => (x, y) => x < y ? 1 : 0,
                "lte" or "<=" => (x, y) => x <= y ? 1 : 0,
                "eq" or "==" => (x, y) => x == y ? 1 : 0,
                "neq" or "!=" => (x, y) => x != y ? 1 : 0,
                _ => throw new ArgumentException("DSL: unbekannter binary op '" + b.Operator + "'.")
            };
            return Map(i => l[i] is decimal x && r[i] is decimal y ? op(x, y) : null);
        }

        private decimal?[] Cross(BBT_DslExpression left, BBT_DslExpression right, bool up)
        {
            var l = Eval(left);
            var r = Eval(right);
            return Map(i =>
            {
                if (i == 0 || l[i] is not decimal ln || r[i] is not decimal rn || l[i - 1] is not decimal lp || r[i - 1] is not decimal rp)
                    return null;
                return (up ? ln > rn && lp <= rp : ln < rn && lp >= rp) ? 1m : 0m;
            });
        }

        private decimal?[] If(BBT_DslIfExpression f)
        {
            var c = Eval(f.Condition);
            var t = Eval(f.ThenExpression);
            var e = Eval(f.ElseExpression);
            return Map(i => c[i] is decimal v ? (v != 0 ? t[i] : e[i]) : null);
        }

        private decimal?[] Shift(BBT_DslExpression expression, BBT_DslOffset offset, Func<decimal?, decimal?, decimal?> combine)
        {
            var x = Eval(expression);
            return Map(i =>
            {
                var j = offset.Minutes is int minutes ? i - minutes : SameMinuteBack(i, offset.Sessions ?? 0);
                return j < 0 ? null : combine(x[i], x[j]);
            });
        }

        private decimal?[] Rolling(BBT_DslRollingExpression r)
        {
            var x = Eval(r.Expression);
            var size = r.Window.Size;
            var bySession = r.Window.Unit.Trim().StartsWith("session", StringComparison.OrdinalIgnoreCase);
            var op = r.Operator.Trim().ToLowerInvariant();
            return Map(i =>
            {
                var window = new List<decimal>(size);
                for (int k = 0; k < size; k++)
                {
                    var j = bySession ? SameMinuteBack(i, k) : i - k;
                    if (j < 0 || x[j] is not decimal v) return null;
                    window.Add(v);
                }
                var mean = window.Sum() / size;
                return op switch
                {
                    "sum" => window.Sum(),
                    "max" => window.Max(),
                    "min" => window.Min(),
                    "mean" => mean,
                    "std" => (decimal)Math.Sqrt((double)(window.Sum(v => (v - mean) * (v - mean)) / size)),
                    _ => throw new ArgumentException("DSL: unbekannter rolling op '" + r.Operator + "'.")
                };
            });
        }

        private decimal?[] Ema(BBT_DslEmaExpression e)
        {
            var x = Eval(e.Expression);
            var alpha = 2m / (e.Period + 1);
            decimal? ema = null;
            return Map(i =>
            {
                if (x[i] is not decimal v) return null;
                ema = ema is decimal prev ? alpha * v + (1 - alpha) * prev : v;
                return ema;
            });
        }

        private decimal?[] OpeningRange(BBT_DslOpeningRangeExpression o)
        {
            // High-Low of the minutes with session_ms < minutes*60000; null until the last of them.
            var x = Eval(o.Expression);
            var percent = string.Equals((o.Mode ?? "points").Trim(), "percent_of_open", StringComparison.OrdinalIgnoreCase);
            var limit = _session.SessionOpen.ToTimeSpan() + TimeSpan.FromMinutes(o.Minutes);
            var result = new decimal?[_ts.Count];
            for (int s = 0; s < _sessionStart.Count; s++)
            {
                var last = _sessionStart[s];
                while (last + 1 <= _sessionEnd[s] && _ts[last + 1].TimeOfDay < limit) last++;
                if (_ts[last].TimeOfDay >= limit) continue;

                var range = x[_sessionStart[s]..(last + 1)];
                decimal? value = null;
                if (range.All(v => v != null))
                {
                    value = range.Max() - range.Min();
                    if (percent) value = range[0] == 0 ? null : value / range[0];
                }
                for (int i = last; i <= _sessionEnd[s]; i++) result[i] = value;
            }
            return result;
        }

        private decimal?[] BucketStat(BBT_DslIntradayBucketStatExpression b)
        {
            if (!string.Equals((b.DataSource ?? "").Trim(), "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("DSL: intraday_bucket_stat unterstützt nur data_source 'SPX_MINUTE'.");
            var metric = (b.Metric ?? "").Trim().ToLowerInvariant();
            if (metric != "close_minus_open" && metric != "minute_close_minus_open")
                throw new ArgumentException("DSL: unbekannte metric '" + b.Metric + "'.");

            var to = b.ToDate ?? _ctx.EndDate;
            var from = b.FromDate ?? _ctx.EndDate.AddYears(-(b.LookbackYears ?? 1));

            // Per minute slot: sum and count of the metric over the matching days.
            var slots = new Dictionary<TimeSpan, (decimal Sum, int Count)>();
            DateTime day = default;
            decimal? dayOpen = null;
            foreach (var row in Query("SELECT ts, open, close FROM index_data WHERE ts >= @from AND ts < @to ORDER BY ts",
                         ("@from", Day(from)), ("@to", Day(to.AddDays(1)))))
            {
                var ts = (DateTime)row[0]!;
                if (!InSession(ts)) continue;
                var open = Dec(row[1]);
                if (ts.Date != day)
                {
                    day = ts.Date;
                    dayOpen = open;
                }

                var dow = (int)ts.DayOfWeek;
                if (b.Weekday is int weekday && weekday != dow) continue;
                if (b.WeekdayBitmask is int mask && (mask & (1 << dow)) == 0) continue;

                var basis = metric == "close_minus_open" ? dayOpen : open;
                if (Dec(row[2]) is not decimal close || basis is not decimal o) continue;
                var slot = slots.GetValueOrDefault(ts.TimeOfDay);
                slots[ts.TimeOfDay] = (slot.Sum + close - o, slot.Count + 1);
            }

            return Map(i => slots.TryGetValue(_ts[i].TimeOfDay, out var slot) ? slot.Sum / slot.Count : null);
        }

        private decimal?[] OptionQuote(BBT_DslOptionQuoteExpression oq)
        {
            var sel = oq.Selector;
            var quotes = new Dictionary<DateTime, List<(decimal Strike, decimal? Delta, decimal? Bid, decimal? Ask)>>();
            foreach (var row in Query(
                         "SELECT ts, strike, delta, bid, ask FROM option_quote WHERE option_type = @type AND ts >= @from AND ts < @to " +
                         "AND DATEDIFF(expiration, DATE(ts)) = @dte ORDER BY ts, strike",
                         ("@type", sel.OptionType.Trim().ToUpperInvariant()), ("@from", Day(_ctx.StartDate)),
                         ("@to", Day(_ctx.EndDate.AddDays(1))), ("@dte", sel.Dte)))
            {
                var ts = (DateTime)row[0]!;
                if (!quotes.TryGetValue(ts, out var list)) quotes[ts] = list = new();
                list.Add((Dec(row[1])!.Value, Dec(row[2]), Dec(row[3]), Dec(row[4])));
            }

            // strike: the strike nearest to Strike; delta: the |delta| nearest to |Delta|.
            Func<(decimal Strike, decimal? Delta, decimal? Bid, decimal? Ask), decimal> distance = sel switch
            {
                BBT_DslOptionStrikeSelector s => q => Math.Abs(q.Strike - s.Strike),
                BBT_DslOptionDeltaSelector d => q => q.Delta is decimal delta ? Math.Abs(Math.Abs(delta) - Math.Abs(d.Delta)) : decimal.MaxValue,
                _ => throw new NotSupportedException("DSL: option_quote selector " + sel?.GetType().Name + " wird nicht unterstützt.")
            };

            var minute = Map(i =>
            {
                if (!quotes.TryGetValue(_ts[i], out var list)) return null;
                var q = list.MinBy(distance);
                return oq.Field switch
                {
                    BBT_DslOptionQuoteField.Bid => q.Bid,
                    BBT_DslOptionQuoteField.Ask => q.Ask,
                    _ => (q.Bid + q.Ask) / 2
                };
            });

            // DAY: the quote of the session's last minute, for every minute of the session.
            return oq.Granularity == BBT_DslGranularity.DAY ? Map(i => minute[_sessionEnd[_sessionOf[i]]]) : minute;
        }

        /// <summary>Index of the same minute <paramref name="sessions"/> sessions earlier, or -1.</summary>
        private int SameMinuteBack(int i, int sessions)
        {
            var s = _sessionOf[i] - sessions;
            if (s < 0) return -1;
            var ts = _ts[_sessionStart[s]].Date + _ts[i].TimeOfDay;
            return _index.TryGetValue(ts, out var j) ? j : -1;
        }

        private bool InSession(DateTime ts)
        {
            var t = TimeOnly.FromDateTime(ts);
            return t >= _session.SessionOpen && t <= _session.SessionClose;
        }

        private decimal?[] Map(Func<int, decimal?> f)
        {
            var result = new decimal?[_ts.Count];
            for (int i = 0; i < result.Length; i++) result[i] = f(i);
            return result;
        }

        private List<object?[]> Query(string sql, params (string Name, object Value)[] parameters)
        {
            using var cmd = new MySqlCommand(sql, _conn);
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            using var reader = cmd.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (int c = 0; c < row.Length; c++) row[c] = reader.IsDBNull(c) ? null : reader.GetValue(c);
                rows.Add(row);
            }
            return rows;
        }

        private static DateTime Day(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

        private static decimal? Dec(object? v) => v == null ? null : Convert.ToDecimal(v);

        private static ArgumentException UnknownField(string source, string field)
            => new("DSL: unbekanntes field '" + field + "' für data_source '" + source + "'.");
    }
}
