// Working replacement for the backtester's own library (namespace BestBackTester), written
// from the MCP server's calls; not the original library.

using System.Globalization;
using System.Text.Json;

namespace BestBackTester;

/// <summary>
/// Reads DSL JSON (the stored wrapper {"dslSpec":{…}}, a {"dsl_spec":{…}} wrapper or the bare spec)
/// into a <see cref="BBT_DslSpec"/>; throws FormatException on JSON that does not fit the schema
/// that get_dsl_schema describes.
/// </summary>
internal static class BBT_DslParser
{
    private static readonly string[] UnaryOps = { "abs", "not", "neg" };
    private static readonly string[] BinaryOps = { "add", "sub", "mul", "div", "and", "or", "gt", "gte", "lt", "lte", "eq", "neq" };
    private static readonly Dictionary<string, string> BinarySymbols = new()
    {
        ["+"] = "add", ["-"] = "sub", ["*"] = "mul", ["/"] = "div",
        [">"] = "gt", [">="] = "gte", ["<"] = "lt", ["<="] = "lte", ["=="] = "eq", ["!="] = "neq"
    };
    private static readonly string[] RollingOps = { "sum", "max", "min", "mean", "std" };
    private static readonly string[] SessionModes = { "session_open", "session_close", "prev_session_close", "next_session_open" };
    private static readonly string[] OpeningRangeModes = { "points", "percent_of_open" };
    private static readonly string[] BucketMetrics = { "close_minus_open", "minute_close_minus_open" };
    private static readonly string[] TimeFormats = { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" };

    public static BBT_DslSpec ParseSpec(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("DSL Spec ist leer.");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("dslSpec", out var wrapped)) root = wrapped;
            else if (root.TryGetProperty("dsl_spec", out var wrappedSnake)) root = wrappedSnake;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("DSL Spec muss ein JSON Object sein.");
        }

        if (!root.TryGetProperty("expression", out var expression))
        {
            throw new FormatException("DSL Spec benötigt property 'expression'.");
        }

        var engineVersion = "1";
        if (Find(root, "engineVersion", "engine_version") is { } ev)
        {
            engineVersion = ev.ValueKind switch
            {
                JsonValueKind.String => ev.GetString() ?? "1",
                JsonValueKind.Number => ev.GetRawText(),
                _ => throw new FormatException("engineVersion muss ein String sein (\"1\").")
            };
        }

        var session = new BBT_DslSession();
        if (Find(root, "session") is { } sess)
        {
            if (sess.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("session muss ein Object {open, close} sein.");
            }
            session = new BBT_DslSession
            {
                SessionOpen = ReadTime(sess, "session.open", "open", "sessionOpen", "session_open") ?? session.SessionOpen,
                SessionClose = ReadTime(sess, "session.close", "close", "sessionClose", "session_close") ?? session.SessionClose
            };
        }

        List<BBT_DslDebugOutput>? debugOutputs = null;
        if (Find(root, "debugOutputs") is { } dbg)
        {
            if (dbg.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException("debugOutputs muss ein Array [{name, outputType, expression}] sein.");
            }
            debugOutputs = new List<BBT_DslDebugOutput>();
            var i = 0;
            foreach (var item in dbg.EnumerateArray())
            {
                var path = $"debugOutputs[{i++}]";
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException(path + " muss ein Object {name, outputType, expression} sein.");
                }
                var name = RequiredString(item, "name", path).Trim();
                if (name.Length == 0)
                {
                    throw new FormatException(path + ".name darf nicht leer sein.");
                }
                debugOutputs.Add(new BBT_DslDebugOutput
                {
                    Name = name,
                    OutputType = ReadOutputType(item, path + ".outputType", "outputType"),
                    Expression = Child(item, "expression", path)
                });
            }
        }

        return new BBT_DslSpec
        {
            EngineVersion = engineVersion,
            OutputType = ReadOutputType(root, "outputType", "outputType", "output_type"),
            NullHandling = Find(root, "nullHandling", "null_handling") is { } nh
                ? EnumByName<BBT_DslNullHandling>(AsString(nh, "nullHandling"), "nullHandling")
                : BBT_DslNullHandling.PropagateNulls,
            ForceRecompute = ReadBool(root, "forceRecompute", "force_recompute") ?? false,
            PersistValuesToDatabase = ReadBool(root, "persistValuesToDatabase", "persist_values_to_database") ?? true,
            Session = session,
            DebugOutputs = debugOutputs,
            Expression = ParseExpression(expression, "expression")
        };
    }

    private static BBT_DslExpression ParseExpression(JsonElement el, string path)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException(path + " muss ein Object mit 'kind' sein.");
        }

        var kind = RequiredString(el, "kind", path).Trim().ToLowerInvariant();
        return kind switch
        {
            "const" => ParseConst(el, path),
            "source" => new BBT_DslSourceExpression
            {
                DataSource = RequiredString(el, "data_source", path).Trim(),
                Field = ReadField(el, path)
            },
            "intraday_bucket_stat" => new BBT_DslIntradayBucketStatExpression
            {
                DataSource = RequiredString(el, "data_source", path).Trim(),
                Metric = Choice(el, "metric", path, BucketMetrics),
                LookbackYears = OptionalInt(el, "lookback_years", path),
                FromDate = OptionalDate(el, "from_date", path),
                ToDate = OptionalDate(el, "to_date", path),
                Weekday = OptionalInt(el, "weekday", path),
                WeekdayBitmask = OptionalInt(el, "weekday_bitmask", path)
            },
            "unary" => new BBT_DslUnaryExpression
            {
                Operator = Choice(el, "op", path, UnaryOps),
                Argument = Child(el, "arg", path)
            },
            "binary" => new BBT_DslBinaryExpression
            {
                Operator = BinaryOperator(el, path),
                Left = Child(el, "left", path),
                Right = Child(el, "right", path)
            },
            "if" => new BBT_DslIfExpression
            {
                Condition = Child(el, "condition", path),
                ThenExpression = Child(el, "then", path),
                ElseExpression = Child(el, "else", path)
            },
            "shift" => new BBT_DslShiftExpression
            {
                Expression = Child(el, "expr", path),
                Offset = ParseOffset(el, path)
            },
            "pct_change" => new BBT_DslPctChangeExpression
            {
                Expression = Child(el, "expr", path),
                Offset = ParseOffset(el, path)
            },
            "rolling" => ParseRolling(el, path, Choice(el, "op", path, RollingOps)),
            "rolling_mean" => ParseRolling(el, path, "mean"),
            "rolling_std" => ParseRolling(el, path, "std"),
            "ema" => new BBT_DslEmaExpression
            {
                Expression = Child(el, "expr", path),
                Period = PositiveInt(el, "period", path)
            },
            "opening_range" => new BBT_DslOpeningRangeExpression
            {
                Expression = Child(el, "expr", path),
                Minutes = PositiveInt(el, "minutes", path),
                Mode = el.TryGetProperty("mode", out _) ? Choice(el, "mode", path, OpeningRangeModes) : null
            },
            "session_value" => new BBT_DslSessionValueExpression
            {
                Mode = Choice(el, "mode", path, SessionModes),
                Expression = Child(el, "expr", path)
            },
            "cross_up" => new BBT_DslCrossUpExpression
            {
                Left = Child(el, "left", path),
                Right = Child(el, "right", path)
            },
            "cross_down" => new BBT_DslCrossDownExpression
            {
                Left = Child(el, "left", path),
                Right = Child(el, "right", path)
            },
            "session_ms" => new BBT_DslSessionMsExpression(),
            "ms_of_day" => new BBT_DslMsOfDayExpression(),
            "option_quote" => new BBT_DslOptionQuoteExpression
            {
                Selector = ParseSelector(el, path),
                Field = EnumByName<BBT_DslOptionQuoteField>(RequiredString(el, "field", path), path + ".field"),
                Granularity = EnumByName<BBT_DslGranularity>(RequiredString(el, "granularity", path), path + ".granularity")
            },
            _ => throw new FormatException($"{path}.kind='{kind}' ist unbekannt. Erlaubt sind die kinds aus get_dsl_schema.")
        };
    }

    /// <summary>const: number, bool, or a number/string with unit percent or a '%' suffix (stored as X/100).</summary>
    private static BBT_DslExpression ParseConst(JsonElement el, string path)
    {
        if (!el.TryGetProperty("value", out var v))
        {
            throw new FormatException(path + ": const benötigt 'value'.");
        }

        string? unit = null;
        if (el.TryGetProperty("unit", out var u) && u.ValueKind != JsonValueKind.Null)
        {
            unit = AsString(u, path + ".unit").Trim().ToLowerInvariant();
            if (unit is not ("percent" or "%" or "fraction" or "raw"))
            {
                throw new FormatException($"{path}.unit='{unit}' ist ungültig. Erlaubt: percent, %, fraction, raw.");
            }
        }

        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return new BBT_DslConstantBoolExpression { Value = v.GetBoolean() };
        }

        var percent = unit is "percent" or "%";
        decimal value;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (!v.TryGetDecimal(out value))
            {
                throw new FormatException(path + ".value ist keine gültige Zahl.");
            }
        }
        else if (v.ValueKind == JsonValueKind.String)
        {
            var text = (v.GetString() ?? "").Trim();
            if (text.EndsWith('%'))
            {
                percent = true;
                text = text[..^1].TrimEnd();
            }
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException($"{path}.value='{v.GetString()}' ist keine Zahl (z.B. 0.5 oder '0.1%').");
            }
        }
        else
        {
            throw new FormatException(path + ".value muss Zahl, Bool oder String ('0.1%') sein.");
        }

        return new BBT_DslConstantExpression { Value = percent ? value / 100m : value };
    }

    private static BBT_DslRollingExpression ParseRolling(JsonElement el, string path, string op)
    {
        var window = RequiredObject(el, "window", path);
        var wPath = path + ".window";
        var unit = RequiredString(window, "unit", wPath).Trim().ToLowerInvariant() switch
        {
            "minute" or "minutes" => "minute",
            "session" or "sessions" => "session",
            var other => throw new FormatException($"{wPath}.unit='{other}' ist ungültig. Erlaubt: minute, session.")
        };

        return new BBT_DslRollingExpression
        {
            Operator = op,
            Expression = Child(el, "expr", path),
            Window = new BBT_DslWindow { Unit = unit, Size = PositiveInt(window, "size", wPath) }
        };
    }

    /// <summary>offset {minutes} or {sessions}, each int &gt; 0.</summary>
    private static BBT_DslOffset ParseOffset(JsonElement el, string path)
    {
        var offset = RequiredObject(el, "offset", path);
        var oPath = path + ".offset";
        int? minutes = offset.TryGetProperty("minutes", out _) ? PositiveInt(offset, "minutes", oPath) : null;
        int? sessions = offset.TryGetProperty("sessions", out _) ? PositiveInt(offset, "sessions", oPath) : null;
        if ((minutes is null) == (sessions is null))
        {
            throw new FormatException(oPath + " braucht genau eines von minutes oder sessions (int>0).");
        }
        return new BBT_DslOffset { Minutes = minutes, Sessions = sessions };
    }

    /// <summary>selector {type:'delta'|'strike', option_type:'P'|'C', delta|strike, dte (default 0)}.</summary>
    private static BBT_DslOptionSelector ParseSelector(JsonElement el, string path)
    {
        var sel = RequiredObject(el, "selector", path);
        var sPath = path + ".selector";
        var optionType = RequiredString(sel, "option_type", sPath).Trim().ToUpperInvariant();
        if (optionType is not ("P" or "C"))
        {
            throw new FormatException($"{sPath}.option_type='{optionType}' ist ungültig. Erlaubt: P, C.");
        }
        var dte = OptionalInt(sel, "dte", sPath) ?? 0;
        if (dte < 0)
        {
            throw new FormatException($"{sPath}.dte={dte} ist ungültig. Erwartet: int>=0.");
        }

        return Choice(sel, "type", sPath, new[] { "delta", "strike" }) switch
        {
            "delta" => new BBT_DslOptionDeltaSelector { OptionType = optionType, Dte = dte, Delta = RequiredDecimal(sel, "delta", sPath) },
            _ => new BBT_DslOptionStrikeSelector { OptionType = optionType, Dte = dte, Strike = RequiredDecimal(sel, "strike", sPath) }
        };
    }

    private static string BinaryOperator(JsonElement el, string path)
    {
        var raw = RequiredString(el, "op", path).Trim().ToLowerInvariant();
        if (BinarySymbols.TryGetValue(raw, out var named)) return named;
        if (BinaryOps.Contains(raw)) return raw;
        throw new FormatException($"{path}.op='{raw}' ist ungültig. Erlaubt: {string.Join(", ", BinaryOps)} (oder + - * / > >= < <= == !=).");
    }

    /// <summary>source.field: a string, or a number (BBT_EVENT event_typ_id); null when absent.</summary>
    private static string? ReadField(JsonElement el, string path)
    {
        if (!el.TryGetProperty("field", out var f) || f.ValueKind == JsonValueKind.Null) return null;
        return f.ValueKind switch
        {
            JsonValueKind.String => f.GetString()?.Trim(),
            JsonValueKind.Number => f.GetRawText(),
            _ => throw new FormatException(path + ".field muss ein String sein.")
        };
    }

    private static BBT_DslOutputType ReadOutputType(JsonElement obj, string path, params string[] names)
    {
        return Find(obj, names) is { } ot ? EnumByName<BBT_DslOutputType>(AsString(ot, path), path) : BBT_DslOutputType.Decimal;
    }

    private static T EnumByName<T>(string raw, string path) where T : struct, Enum
    {
        var name = Enum.GetNames<T>().FirstOrDefault(n => string.Equals(n, raw.Trim(), StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            throw new FormatException($"{path}='{raw}' ist ungültig. Erlaubt: {string.Join(", ", Enum.GetNames<T>())}.");
        }
        return Enum.Parse<T>(name);
    }

    private static TimeOnly? ReadTime(JsonElement obj, string path, params string[] names)
    {
        if (Find(obj, names) is not { } el) return null;
        var text = AsString(el, path).Trim();
        if (text.Length == 0) return null;
        if (!TimeOnly.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
        {
            throw new FormatException($"{path}='{text}' ist keine Uhrzeit (HH:mm).");
        }
        return t;
    }

    private static bool? ReadBool(JsonElement obj, params string[] names)
    {
        if (Find(obj, names) is not { } el) return null;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException(names[0] + " muss true oder false sein.")
        };
    }

    private static BBT_DslExpression Child(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var child) || child.ValueKind == JsonValueKind.Null)
        {
            throw new FormatException($"{path}: property '{name}' fehlt.");
        }
        return ParseExpression(child, path + "." + name);
    }

    private static JsonElement RequiredObject(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var obj) || obj.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"{path}: property '{name}' fehlt oder ist kein Object.");
        }
        return obj;
    }

    private static string RequiredString(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
        {
            throw new FormatException($"{path}: property '{name}' fehlt.");
        }
        return AsString(v, path + "." + name);
    }

    private static string Choice(JsonElement el, string name, string path, string[] allowed)
    {
        var raw = RequiredString(el, name, path).Trim().ToLowerInvariant();
        if (!allowed.Contains(raw))
        {
            throw new FormatException($"{path}.{name}='{raw}' ist ungültig. Erlaubt: {string.Join(", ", allowed)}.");
        }
        return raw;
    }

    private static decimal RequiredDecimal(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDecimal(out var d))
        {
            throw new FormatException($"{path}: property '{name}' fehlt oder ist keine Zahl.");
        }
        return d;
    }

    private static int? OptionalInt(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var i))
        {
            throw new FormatException($"{path}.{name} muss eine ganze Zahl sein.");
        }
        return i;
    }

    private static int PositiveInt(JsonElement el, string name, string path)
    {
        var i = OptionalInt(el, name, path) ?? throw new FormatException($"{path}: property '{name}' fehlt (int>0).");
        if (i <= 0)
        {
            throw new FormatException($"{path}.{name}={i} ist ungültig. Erwartet: int>0.");
        }
        return i;
    }

    private static DateOnly? OptionalDate(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        var text = AsString(v, path + "." + name).Trim();
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            throw new FormatException($"{path}.{name}='{text}' ist kein Datum (YYYY-MM-DD).");
        }
        return d;
    }

    private static string AsString(JsonElement v, string path)
    {
        if (v.ValueKind != JsonValueKind.String)
        {
            throw new FormatException(path + " muss ein String sein.");
        }
        return v.GetString() ?? "";
    }

    /// <summary>The first of the given properties that is present and not null.</summary>
    private static JsonElement? Find(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (obj.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null) return v;
        }
        return null;
    }
}
