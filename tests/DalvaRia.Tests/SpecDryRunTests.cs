/*
 * Tests the spec pipeline in two ways: through the dry_run_apply_strategy_spec and
 * get_strategy_spec_schema tools on the running server, and directly on the parser, preflight
 * validator, canonicalizer, auto-repair, envelope merger and apply context classes. Most cases
 * start from one valid put credit spread, break or extend a single field, and check the error code
 * or output. Validate goes through Parse first, so validator cases assume a parseable v1 root;
 * root failures are tested on their own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using Microsoft.Extensions.Options;
using Xunit;

namespace DalvaRia.Tests;

[Collection("server")]
public class SpecDryRunTests
{
    private readonly ServerFixture _f;

    public SpecDryRunTests(ServerFixture f) => _f = f;

    /// <summary>A put credit spread entered Mo-Fr 10:15 when EMA20 &lt; SPX: valid spec v1.</summary>
    private static JsonObject PutCreditSpread() => JsonNode.Parse("""
        {"version":"1",
         "strategy":{"key":"pcs","name":"Put Credit Spread","symbol":"SPXW"},
         "leg_groups":[{"key":"g","name":"PCS"}],
         "legs":[
          {"key":"short_put","group_key":"g","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":0.1},
          {"key":"long_put","group_key":"g","execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":50,"depend_leg_key":"short_put"}],
         "indicators":[
          {"key":"spx","kind":"data","name":"SPX","data_source":"SPX_MINUTE"},
          {"key":"ema20","kind":"data","name":"EMA20","data_source":"SPX_EMA","ema_field":"ema_20"}],
         "triggers":[
          {"key":"entry","type":"weekday","indicator_key":"spx","weekday_bitmask":62,"times_of_day":["10:15"],"fire_type":3},
          {"key":"cond","type":"condition","indicator_key":"ema20","dependent_indicator_key":"spx","condition":"LessThan","fire_type":1}]}
        """)!.AsObject();

    /// <summary>
    /// These hand back live nodes of the spec, so edits made through them change the spec object
    /// itself.
    /// </summary>
    private static JsonArray Arr(JsonObject spec, string name) => spec[name]!.AsArray();
    private static JsonObject At(JsonObject spec, string name, int i) => spec[name]![i]!.AsObject();

    /// <summary>
    /// The failure code becomes the assertion message; the other two out values are ignored.
    /// </summary>
    private static BBT_StrategySpec Parse(JsonObject spec)
    {
        Assert.True(new BBT_StrategySpecParser().TryParseV1(spec.ToJsonString(), out var parsed, out var code, out _, out _), code);
        return parsed;
    }

    /// <summary>
    /// A validator is built on each call, and only the every-minute setting varies; the other
    /// options keep their defaults.
    /// </summary>
    private static BBT_PreflightResult Validate(JsonObject spec, bool allowEveryMinute = false)
        => new BBT_StrategySpecPreflightValidator(Options.Create(new BBT_PreflightEnterpriseOptions
        {
            AllowEveryMinuteScheduleWithoutThrottling = allowEveryMinute
        })).Validate(Parse(spec));

    /// <summary>
    /// The spec goes as a string. The ok asserted here is the call's success, while the returned
    /// data carries its own ok for the preflight.
    /// </summary>
    private async Task<JsonElement> DryRunAsync(JsonObject spec, bool includeSpecs, params (string, string)[] headers)
    {
        var result = await _f.CallAsync("dry_run_apply_strategy_spec",
            new { spec_json = spec.ToJsonString(), include_specs = includeSpecs }, headers);
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    [Fact]
    public async Task DryRunAcceptsValidSpec()
    {
        // Without include_specs the canonical spec comes back as JSON null, and a valid spec needs
        // no repairs.
        var data = await DryRunAsync(PutCreditSpread(), false);
        Assert.True(data.GetProperty("ok").GetBoolean(), data.ToString());
        Assert.Empty(data.GetProperty("autoRepairLog").EnumerateArray());
        Assert.Equal(JsonValueKind.Null, data.GetProperty("canonicalSpecJson").ValueKind);
    }

    [Fact]
    public async Task DryRunReportsBrokenRuleWithSchemaHeader()
    {
        var spec = PutCreditSpread();
        // A time of day on the condition trigger breaks a rule, yet the call still succeeds and
        // reports the code in data. The schema header is sent with user id and API key, because
        // the server refuses it otherwise.
        At(spec, "triggers", 1)["times_of_day"] = new JsonArray("10:15");
        var data = await DryRunAsync(spec, false, ("X-BBT-UserId", _f.UserId.ToString()), ("X-BBT-ApiKey", ServerFixture.ApiKey), ("X-BBT-Schema", _f.UserSchema));
        Assert.False(data.GetProperty("ok").GetBoolean());
        Assert.Equal("SPEC_CONDITION_TRIGGER_HAS_SCHEDULE_FIELDS", data.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task DryRunRepairsAndReturnsSpecs()
    {
        var spec = PutCreditSpread();
        // A quoted number is repaired: the canonical spec still shows the string as given, while
        // the repaired spec holds the decimal.
        At(spec, "legs", 0)["criterion_value1"] = "0.1";
        var data = await DryRunAsync(spec, true);
        Assert.True(data.GetProperty("ok").GetBoolean(), data.ToString());
        Assert.Contains("criterion_value1", data.GetProperty("autoRepairLog")[0].GetString());
        var canonical = JsonNode.Parse(data.GetProperty("canonicalSpecJson").GetString()!)!;
        var repaired = JsonNode.Parse(data.GetProperty("repairedSpecJson").GetString()!)!;
        Assert.Equal("0.1", canonical["legs"]![0]!["criterion_value1"]!.GetValue<string>());
        Assert.Equal(0.1m, repaired["legs"]![0]!["criterion_value1"]!.GetValue<decimal>());
    }

    [Fact]
    public async Task SchemaListsCanonicalCriterionNamesAndWeekdayBits()
    {
        var schema = await _f.CallAsync("get_strategy_spec_schema");
        var names = schema.GetProperty("data").GetProperty("leg").GetProperty("criterionNames")
            .EnumerateArray().Select(e => e.GetString()!).ToList();
        // The schema's list must equal the catalog in order, include the leg-to-leg name and leave
        // out Percentage (OTM).
        Assert.Equal(BBT_LegCriterionNameCatalog.CanonicalNames, names);
        Assert.Contains("Leg to Leg Strike Offset", names);
        Assert.DoesNotContain("Percentage (OTM)", names);
        // The bits the trigger tools take: Sunday 1, Monday 2, ..., so Monday to Friday is 62.
        var bits = schema.GetProperty("data").GetProperty("trigger").GetProperty("weekdayBitmask");
        // 2 + 4 + 8 + 16 + 32 = 62; the schema keys these bits by the German day names.
        Assert.Equal(62, new[] { "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag" }.Sum(d => bits.GetProperty(d).GetInt32()));
    }

    [Fact]
    public void ParserChecksTheRoot()
    {
        var parser = new BBT_StrategySpecParser();
        // Variants of the valid spec: legs missing, legs given as an object, version 2, and
        // version as the number 1.
        var missingLegs = PutCreditSpread();
        missingLegs.Remove("legs");
        var legsObject = PutCreditSpread();
        legsObject["legs"] = new JsonObject();
        var version2 = PutCreditSpread();
        version2["version"] = "2";
        var versionNumber = PutCreditSpread();
        versionNumber["version"] = 1;

        // Empty text, broken JSON and a non-object root are all parse errors. An unsupported
        // version, a missing array and an array given as an object each have their own code.
        foreach (var (json, code) in new[]
                 {
                     ("", "SPEC_PARSE_ERROR"), ("{nope", "SPEC_PARSE_ERROR"), ("[1]", "SPEC_PARSE_ERROR"),
                     (version2.ToJsonString(), "SPEC_VERSION_UNSUPPORTED"),
                     (missingLegs.ToJsonString(), "SPEC_MISSING_REQUIRED_FIELD"),
                     (legsObject.ToJsonString(), "SPEC_INVALID_FIELD_TYPE")
                 })
        {
            Assert.False(parser.TryParseV1(json, out _, out var actual, out _, out _), json);
            Assert.Equal(code, actual);
        }

        // A numeric version 1 is accepted like the string. The parsed legs keep spec order, and
        // the bitmask arrives as a number.
        Assert.True(parser.TryParseV1(versionNumber.ToJsonString(), out var spec, out _, out _, out _));
        Assert.Equal("long_put", spec.Legs[1].Key);
        Assert.Equal("short_put", spec.Legs[1].DependLegKey);
        Assert.Equal(62, spec.Triggers[0].WeekdayBitmask);
    }

    [Fact]
    public void PreflightErrorCodes()
    {
        // A minimal exit DSL that passes preflight; the cases break its output type, its persist
        // flag or the place it is attached.
        const string exitDsl = """{"dslSpec":{"engineVersion":"1","outputType":"Bool","persistValuesToDatabase":false,"expression":{"kind":"const","value":0}}}""";
        // Each case breaks one rule of the valid spec. Some are subtle: enum case matters
        // ("sell"), and a quoted number is no number. A condition trigger may carry neither
        // schedule fields nor floating, and a date_range beside the weekday entry is a second
        // schedule trigger. 200 sets a bit above the seven day bits (sum 127). Giving ema20 a
        // pulse_01 expect makes it a gate whose only condition is LessThan, not Equals 1.
        var cases = new (string Code, Action<JsonObject> Break)[]
        {
            ("SPEC_MISSING_REQUIRED_FIELD", s => At(s, "legs", 0).Remove("option_type")),
            ("SPEC_MISSING_REQUIRED_FIELD", s => s["strategy"]!.AsObject().Remove("name")),
            ("SPEC_DUPLICATE_KEY", s => Arr(s, "legs").Add(At(s, "legs", 0).DeepClone())),
            ("SPEC_INVALID_FIELD_TYPE", s => Arr(s, "indicators")[1] = JsonNode.Parse("""{"key":"ema20","kind":"dsl","name":"E","dsl_json":5}""")),
            ("SPEC_INVALID_ENUM", s => At(s, "legs", 0)["execution_type"] = "sell"),
            ("SPEC_UNKNOWN_REFERENCE", s => At(s, "triggers", 1)["dependent_indicator_key"] = "nope"),
            ("SPEC_INDICATOR_NAME_MISSING", s => At(s, "indicators", 0).Remove("name")),
            ("SPEC_LEG_CRITERION_ALIAS", s => At(s, "legs", 0)["criterion_name"] = "delta"),
            ("SPEC_LEG_CRITERION_UNKNOWN", s => At(s, "legs", 0)["criterion_name"] = "Gamma"),
            ("SPEC_LEG_CRITERION_NOT_SUPPORTED", s => At(s, "legs", 0)["criterion_name"] = "Percentage (OTM)"),
            ("SPEC_LEG_CRITERION_VALUE_NOT_NUMBER", s => At(s, "legs", 0)["criterion_value1"] = "0.1"),
            ("SPEC_LEG_DEPEND_LEG_KEY_MISSING", s => At(s, "legs", 1).Remove("depend_leg_key")),
            ("SPEC_CONDITION_TRIGGER_HAS_SCHEDULE_FIELDS", s => At(s, "triggers", 1)["weekday_bitmask"] = 62),
            ("SPEC_MULTIPLE_SCHEDULE_TRIGGERS", s => Arr(s, "triggers").Add(JsonNode.Parse(
                """{"key":"entry2","type":"date_range","indicator_key":"spx","times_of_day":"14:30"}"""))),
            ("SPEC_FLOATING_NOT_ALLOWED", s => At(s, "triggers", 1)["use_floating"] = true),
            ("SPEC_TRIGGER_INVALID_VALUE", s => At(s, "triggers", 0)["weekday_bitmask"] = 200),
            ("SPEC_EVERY_MINUTE_SCHEDULE_WITHOUT_THROTTLING", s => Arr(s, "triggers")[0] = JsonNode.Parse(
                """{"key":"entry","type":"schedule","schedule":"every_minute","indicator_key":"spx"}""")),
            ("SPEC_REQUIRE_EXIT_MISSING_DSL_EXIT", s => s["strategy"]!["require_exit"] = true),
            ("SPEC_DSL_EXIT_OUTPUT_TYPE_NOT_BOOL", s => At(s, "leg_groups", 0)["dsl_exit_json"] = exitDsl.Replace("Bool", "Decimal")),
            ("SPEC_DSL_EXIT_PERSIST_NOT_FALSE", s => At(s, "legs", 0)["dsl_exit_json"] = JsonNode.Parse(exitDsl.Replace("false", "true"))),
            ("SPEC_GATE_INDICATOR_MISSING_CONDITION_TRIGGER", s => At(s, "indicators", 1)["expect"] = new JsonObject { ["series"] = "pulse_01" }),
            ("SPEC_DSL_OUTPUT_TYPE_INVALID", s => Arr(s, "indicators")[1] = JsonNode.Parse(
                """{"key":"ema20","kind":"dsl","name":"E","dsl_json":{"outputType":"Float","expression":{"kind":"const","value":1}}}""")),
        };

        // Each case starts from a fresh spec, so the breaks never stack.
        foreach (var (code, breakRule) in cases)
        {
            var spec = PutCreditSpread();
            breakRule(spec);
            var result = Validate(spec);
            Assert.False(result.IsOk, code);
            Assert.Equal(code, result.ErrorCode);
        }

        // The rules met: a leg-to-leg leg, an exit DSL with require_exit, a gate with its Equals 1
        // trigger, a throttled every-minute schedule; and the setting that allows an unthrottled one.
        var ok = PutCreditSpread();
        ok["strategy"]!["require_exit"] = true;
        At(ok, "leg_groups", 0)["dsl_exit_json"] = exitDsl;
        Arr(ok, "indicators").Add(JsonNode.Parse("""{"key":"gate","kind":"dsl","name":"Gate","expect":{"series":"pulse_01"},"dsl_json":{"outputType":"Int","expression":{"kind":"const","value":1}}}"""));
        Arr(ok, "triggers").Add(JsonNode.Parse("""{"key":"gate_on","type":"condition","indicator_key":"gate","dependent_indicator_key":"spx","condition":"Equals","compare_to_value":true,"target_value":1}"""));
        // The weekday entry is replaced rather than joined, so there is still only one schedule
        // trigger.
        Arr(ok, "triggers")[0] = JsonNode.Parse("""{"key":"entry","type":"schedule","schedule":"every_minute","indicator_key":"spx","max_hits_per_day":1}""");
        // ErrorDetails are serialized only to explain a failure; Validate runs a second time just
        // for that message.
        Assert.True(Validate(ok).IsOk, JsonSerializer.Serialize(Validate(ok).ErrorDetails));
        // Without max_hits_per_day the schedule is unthrottled and passes only with
        // AllowEveryMinuteScheduleWithoutThrottling set.
        At(ok, "triggers", 0).Remove("max_hits_per_day");
        Assert.True(Validate(ok, allowEveryMinute: true).IsOk);

        // An indicator without trigger is a warning, not an error.
        var lonely = PutCreditSpread();
        // No trigger references vix; the warning code is found in the serialized warnings.
        Arr(lonely, "indicators").Add(JsonNode.Parse("""{"key":"vix","kind":"data","name":"VIX","data_source":"SPX_SECOND"}"""));
        var warned = Validate(lonely);
        Assert.True(warned.IsOk);
        Assert.Contains("SPEC_INDICATOR_WITHOUT_TRIGGER", JsonSerializer.Serialize(warned.WarningObjects));
    }

    [Fact]
    public void CanonicalizationsRemoveOnlyRedundantIndicators()
    {
        // Two identical gates with identical triggers; a schedule host copy that a condition uses.
        var spec = PutCreditSpread();
        foreach (var key in new[] { "gate_a", "gate_b" })
        {
            // gate_a and gate_b differ only in key and name, and dsl_json is given as a string.
            // Their triggers are the same Equals 1 condition on spx.
            Arr(spec, "indicators").Add(JsonNode.Parse("""{"key":"KEY","kind":"dsl","name":"KEY","expect":{"series":"pulse_01"},"dsl_json":"{\"outputType\":\"Int\",\"expression\":{\"kind\":\"const\",\"value\":1}}"}""".Replace("KEY", key)));
            Arr(spec, "triggers").Add(JsonNode.Parse($$"""{"key":"{{key}}_on","type":"condition","indicator_key":"{{key}}","dependent_indicator_key":"spx","condition":"Equals","compare_to_value":true,"target_value":1}"""));
        }
        Arr(spec, "indicators").Add(JsonNode.Parse("""{"key":"spx_copy","kind":"data","name":"SPX 2","data_source":"SPX_MINUTE"}"""));
        Arr(spec, "triggers").Add(JsonNode.Parse("""{"key":"entry_copy","type":"weekday","indicator_key":"spx_copy","weekday_bitmask":62,"times_of_day":["10:15"],"fire_type":3}"""));
        // The ema20 condition now depends on spx_copy, which has the same weekday schedule as spx.
        // Removing the copy must therefore point this reference back to spx.
        At(spec, "triggers", 1)["dependent_indicator_key"] = "spx_copy";

        // The gate pass keeps the first gate and logs one removal naming gate_b. Its output feeds
        // the host pass, which logs spx_copy.
        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(spec.ToJsonString(), out var gated, out var gateLog));
        Assert.Contains("gate_b", Assert.Single(gateLog));
        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(gated, out var hosted, out var hostLog));
        Assert.Contains("spx_copy", Assert.Single(hostLog));

        var result = JsonNode.Parse(hosted)!.AsObject();
        // Removed indicators take their triggers with them (gate_b_on, entry_copy), and the result
        // still passes preflight.
        Assert.Equal(new[] { "spx", "ema20", "gate_a" }, Arr(result, "indicators").Select(i => (string)i!["key"]!));
        Assert.Equal(new[] { "entry", "cond", "gate_a_on" }, Arr(result, "triggers").Select(t => (string)t!["key"]!));
        Assert.Equal("spx", (string)At(result, "triggers", 1)["dependent_indicator_key"]!);
        Assert.True(Validate(result).IsOk);

        // Nothing redundant: unchanged, no log.
        Assert.False(BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(hosted, out var same, out var none));
        Assert.Equal(hosted, same);
        Assert.Empty(none);
        // A host copy with another time is no duplicate.
        var otherTime = PutCreditSpread();
        Arr(otherTime, "indicators").Add(JsonNode.Parse("""{"key":"spx_copy","kind":"data","name":"SPX 2","data_source":"SPX_MINUTE"}"""));
        Arr(otherTime, "triggers").Add(JsonNode.Parse("""{"key":"late","type":"weekday","indicator_key":"spx_copy","weekday_bitmask":62,"times_of_day":["14:00"]}"""));
        Assert.False(BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(otherTime.ToJsonString(), out _, out _));
    }

    [Fact]
    public void AutoRepairMakesFailingSpecPass()
    {
        var spec = PutCreditSpread();
        // Five faults: an alias spelling, a quoted number, a missing indicator name, an exit DSL
        // without engineVersion or persist flag, and a non-numeric criterion_value2.
        At(spec, "legs", 0)["criterion_name"] = "delta";
        At(spec, "legs", 1)["criterion_value1"] = "50";
        At(spec, "indicators", 1).Remove("name");
        At(spec, "leg_groups", 0)["dsl_exit_json"] = """{"dslSpec":{"outputType":"Bool","expression":{"kind":"const","value":0}}}""";
        At(spec, "legs", 0)["criterion_value2"] = "abc";

        var parsed = Parse(spec);
        var validator = new BBT_StrategySpecPreflightValidator(Options.Create(new BBT_PreflightEnterpriseOptions()));
        var before = validator.Validate(parsed);
        Assert.False(before.IsOk);

        // Four of the five faults get a repair. The name is filled as Ema20, the exit DSL gains
        // persistValuesToDatabase false, and it stays a JSON string, so it is parsed again to read
        // it.
        Assert.True(BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(parsed, before, out var patched, out var log));
        Assert.Equal(4, log.Count());
        var repaired = JsonNode.Parse(patched)!.AsObject();
        Assert.Equal("Delta", (string)At(repaired, "legs", 0)["criterion_name"]!);
        Assert.Equal(50m, (decimal)At(repaired, "legs", 1)["criterion_value1"]!);
        Assert.Equal("Ema20", (string)At(repaired, "indicators", 1)["name"]!);
        var exit = JsonNode.Parse((string)At(repaired, "leg_groups", 0)["dsl_exit_json"]!)!;
        Assert.False((bool)exit["dslSpec"]!["persistValuesToDatabase"]!);

        // "abc" has no repair: it is the one error left, and a second pass finds nothing to do.
        var after = validator.Validate(Parse(repaired));
        Assert.Equal("SPEC_LEG_CRITERION_VALUE_NOT_NUMBER", after.ErrorCode);
        Assert.False(BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(Parse(repaired), after, out _, out _));
        // Removing criterion_value2 by hand is what finally makes the spec pass.
        At(repaired, "legs", 0).Remove("criterion_value2");
        Assert.True(validator.Validate(Parse(repaired)).IsOk);
    }

    [Fact]
    public void EnvelopeMergerTakesMissingSiblingFields()
    {
        var spec = PutCreditSpread();
        // The legs are moved out of the spec into a sibling argument. The merger reads the spec
        // text passed separately, not the empty spec_json inside args.
        var legs = Arr(spec, "legs").ToJsonString();
        spec.Remove("legs");
        var args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            $$$"""{"spec_json":{},"legs":{{{legs}}},"strategy":{"key":"other"},"context_json":{"x":1}}""")!;

        // Only sections missing from the spec are taken, each with a warning. The legs come in,
        // the sibling strategy key other loses to the spec's pcs, and context_json is not copied.
        var merged = BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments(spec.ToJsonString(), args, out var warnings);
        var root = JsonNode.Parse(merged)!.AsObject();
        Assert.Contains("legs", Assert.Single(warnings));
        Assert.Equal(2, Arr(root, "legs").Count);
        Assert.Equal("pcs", (string)root["strategy"]!["key"]!);
        Assert.False(root.ContainsKey("context_json"));

        // Text that is not JSON comes back as it was, with no warnings.
        Assert.Equal("not json", BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments("not json", args, out var none));
        Assert.Empty(none);
    }

    [Fact]
    public void ApplyContextParsesServerContext()
    {
        // Context fields map to properties, and enterprise_policy stays a raw JsonElement.
        var ctx = BBT_ApplyContext.TryParse("""
            {"request_id":"r-1","user_id":42,"allow_deletes":true,"allow_run_execution_tools":false,
             "strategy_apply_intent":"create","enterprise_policy":{"strict":true}}
            """)!;
        Assert.Equal("r-1", ctx.RequestId);
        Assert.Equal(42, ctx.UserId);
        Assert.True(ctx.AllowDeletes);
        Assert.False(ctx.AllowRunExecutionTools);
        Assert.Equal("create", ctx.StrategyApplyIntent);
        Assert.True(ctx.EnterprisePolicy!.Value.GetProperty("strict").GetBoolean());

        // Null, blank, broken and non-object input all give null instead of a context.
        Assert.Null(BBT_ApplyContext.TryParse(null));
        Assert.Null(BBT_ApplyContext.TryParse("  "));
        Assert.Null(BBT_ApplyContext.TryParse("{broken"));
        Assert.Null(BBT_ApplyContext.TryParse("[]"));
    }
}
