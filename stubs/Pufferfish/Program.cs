// Stand-in for the Pufferfish analysis engine (the outside QD engine Torridor calls over HTTP).
// Serves, at the root of http://127.0.0.1:<port>/ (26667 by default):
//   GET  criteria/list                       -> [{ id, displayName, description }]
//   GET  criteria/planningtypes?critID=<id>  -> [{ criteria, type_code, exposure_type }]
//   GET  criteria/definition?critID=<id>     -> the criteria object of criteria.json (featureCats, segments, ...)
//   POST calculate/mass                      -> the posted Calculation array, each explosive given results
//                                               (req_dist, and max_neq_dq: the quantity the actual distance allows)
//   POST calculate/analysisdistance          -> the posted DistanceCalculation array with resultValue/resultUnits
//   GET  health                              -> 200 status for the launcher's readiness probe
// Every answer is computed from the request against criteria.json (D = K * factor * W^(1/3)); nothing is canned.
// Command line: pufferfish [--port <n>]
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var (urls, dataPath) = CommandLine.Parse(args);
var data = CriteriaData.Load(dataPath);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls(urls);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var jsonOut = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(jsonOut), "application/json", statusCode: status);
IResult Error(string message, int status) => Json(new JsonObject { ["name"] = "PufferfishError", ["message"] = message, ["status"] = status }, status);

IResult Health() => Json(new JsonObject
{
    ["service"] = "pufferfish (stand-in)",
    ["status"] = "ok",
    ["criteria"] = new JsonArray(data.All.Select(c => (JsonNode?)JsonValue.Create(c.Id)).ToArray()),
});
app.MapGet("/health", Health);

app.MapGet("/criteria/list", () => Json(new JsonArray(data.All.Select(c => (JsonNode?)new JsonObject
{
    ["id"] = c.Id, ["displayName"] = c.Str("displayName"), ["description"] = c.Str("description"),
}).ToArray())));

app.MapGet("/criteria/planningtypes", (HttpRequest req) =>
{
    var crit = data.Find(req.Query["critID"]);
    if (crit == null) return Error($"Unknown criteria '{req.Query["critID"]}'.", 404);
    return Json(new JsonArray(crit.Items("planningTypes").Select(p => (JsonNode?)new JsonObject
    {
        ["criteria"] = crit.Id, ["type_code"] = p.Str("type_code"), ["exposure_type"] = p.Str("exposure_type"),
    }).ToArray()));
});

app.MapGet("/criteria/definition", (HttpRequest req) =>
{
    var crit = data.Find(req.Query["critID"]);
    return crit == null ? Error($"Unknown criteria '{req.Query["critID"]}'.", 404) : Json(crit.Node.DeepClone());
});

app.MapPost("/calculate/mass", async (HttpRequest req) =>
{
    if (await ReadArray(req) is not JsonArray calcs) return Error("calculate/mass expects a JSON array of calculations.", 400);
    foreach (var calc in calcs.OfType<JsonObject>()) Engine.Calculate(calc, data);
    return Json(calcs);
});

app.MapPost("/calculate/analysisdistance", async (HttpRequest req) =>
{
    if (await ReadArray(req) is not JsonArray items) return Error("calculate/analysisdistance expects a JSON array of {critID, neq}.", 400);
    foreach (var item in items.OfType<JsonObject>())
    {
        var crit = data.Find(item.Str("critID"));
        if (crit == null) return Error($"Unknown criteria '{item.Str("critID")}'.", 400);
        var neq = item.Num("neq") ?? 0;
        if (double.IsNaN(neq) || double.IsInfinity(neq) || neq < 0) return Error($"neq must be a non-negative number, got '{item["neq"]}'.", 400);
        item["resultValue"] = Math.Round(Engine.SearchDistanceMeters(crit, neq), 2);
        item["resultUnits"] = "m";
    }
    return Json(items);
});

app.Logger.LogInformation("Pufferfish stand-in: criteria {Criteria} from {Data}, listening on {Urls}",
    string.Join(", ", data.All.Select(c => c.Id)), dataPath, urls);
app.Run();

static async Task<JsonNode?> ReadArray(HttpRequest req)
{
    try { return await JsonNode.ParseAsync(req.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
    catch (JsonException) { return null; }
}

static class CommandLine
{
    public static (string Urls, string DataPath) Parse(string[] args)
    {
        int port = 26667;
        string data = Path.Combine(AppContext.BaseDirectory, "criteria.json");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = ParsePort(i + 1 < args.Length ? args[++i] : Fail("--port needs a value"));
            else Fail($"unknown argument '{args[i]}'");
        }
        return ($"http://127.0.0.1:{port}", data);
    }

    static int ParsePort(string s) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536 ? p : Fail<int>($"invalid port '{s}'");

    static string Fail(string message) => Fail<string>(message);

    static T Fail<T>(string message)
    {
        Console.Error.WriteLine($"pufferfish: {message}");
        Environment.Exit(2);
        return default!;
    }
}

/// <summary>The criteria file: each criteria is kept as its JSON node, served as the definition.</summary>
sealed class CriteriaData(List<Crit> all)
{
    public IReadOnlyList<Crit> All => all;

    public Crit? Find(string? id) => all.FirstOrDefault(c => string.Equals(c.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static CriteriaData Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"Pufferfish stand-in: criteria file not found at {path}", path);
        var root = JsonNode.Parse(File.ReadAllText(path), new JsonNodeOptions { PropertyNameCaseInsensitive = true },
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var list = (root?["criteria"] as JsonArray)?.OfType<JsonObject>().Select(o => new Crit(o)).ToList() ?? [];
        if (list.Count == 0 || list.Any(c => string.IsNullOrWhiteSpace(c.Id)))
            throw new InvalidDataException($"Pufferfish stand-in: {path} needs a 'criteria' array whose entries all have an id.");
        return new CriteriaData(list);
    }
}

sealed class Crit(JsonObject node)
{
    public JsonObject Node => node;
    public string Id => node.Str("id") ?? "";
    public string? Str(string name) => node.Str(name);
    public IEnumerable<JsonObject> Items(string name) => (node[name] as JsonArray)?.OfType<JsonObject>() ?? [];
    public JsonObject? Item(string list, string key, string? value) =>
        value == null ? null : Items(list).FirstOrDefault(o => string.Equals(o.Str(key), value, StringComparison.OrdinalIgnoreCase));
    public string WeightUnits => Str("weightUnits") ?? "lb";
    public string DistanceUnits => Str("distanceUnits") ?? "ft";

    /// <summary>The face (side) of a segmentation with the given id, or null.</summary>
    public JsonObject? Face(string? segmentationCode, int? side) =>
        (Item("segments", "id", segmentationCode)?["faces"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(f => f.Num("id") == side);
}

static class JsonExt
{
    public static string? Str(this JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    public static double? Num(this JsonNode? node, string name)
    {
        if (node is not JsonObject o || o[name] is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    public static bool Bool(this JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<string>(out var s) && bool.TryParse(s, out b) && b);

    public static JsonArray Strings(IEnumerable<string> items) => new(items.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
}

static class Engine
{
    const double FtPerM = 1 / 0.3048;
    static readonly string[] UnitWeightIds = ["units", "neq_units", "weight_units", "weightUnits"];
    static readonly Regex Quantity = new(@"^\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*([A-Za-z]*)\s*$");

    static string F(double d) => Math.Round(d, 2).ToString("0.##", CultureInfo.InvariantCulture);
    static double ToMeters(double d, string units) => units.Equals("ft", StringComparison.OrdinalIgnoreCase) ? d * 0.3048 : d;

    static double? KgPer(string units) => units.Trim().ToLowerInvariant() switch
    {
        "lb" or "lbs" or "pound" or "pounds" => 0.45359237,
        "kg" or "kgs" or "kilogram" or "kilograms" => 1.0,
        "g" or "gram" or "grams" => 0.001,
        "t" or "tonne" or "tonnes" => 1000.0,
        _ => null,
    };

    static JsonObject Cause(string name, string message, int status) => new() { ["name"] = name, ["message"] = message, ["status"] = status, ["cause"] = new JsonArray() };

    /// <summary>Search distance in metres: the largest K of the criteria (any exposure, barricaded or not,
    /// any explosive and side factor) times neq^(1/3), neq in the criteria's weight units.</summary>
    public static double SearchDistanceMeters(Crit crit, double neq)
    {
        var k = crit.Items("exposures").Select(e => Math.Max(e.Num("k") ?? 0, e.Num("k_barricaded") ?? 0)).DefaultIfEmpty(0).Max();
        var explosive = crit.Items("explosives").Select(e => e.Num("factor") ?? 1).DefaultIfEmpty(1).Max();
        var side = crit.Items("segments").SelectMany(s => (s["faces"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(f => f.Num("factor") ?? 1).DefaultIfEmpty(1).Max();
        return ToMeters(k * Math.Max(explosive, 1) * Math.Max(side, 1) * Math.Cbrt(neq), crit.DistanceUnits);
    }

    /// <summary>Fills one posted Calculation in place: per PES/ES pair, analysis_code/analysisPath on pes and es,
    /// one "req_dist" result per explosive, or errors when the pair itself cannot be evaluated.</summary>
    public static void Calculate(JsonObject calc, CriteriaData data)
    {
        double actM = calc.Num("act_dist_m") ?? 0, actFt = calc.Num("act_dist_ft") ?? 0;
        if (actM <= 0 && actFt > 0) calc["act_dist_m"] = actM = actFt * 0.3048;
        else if (actFt <= 0 && actM > 0) calc["act_dist_ft"] = Math.Round(actM * FtPerM, 3);

        foreach (var pair in (calc["analysis"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var errors = new JsonArray();
            var critId = pair.Str("critID");
            var crit = data.Find(critId);
            JsonObject? pes = pair["pes"] as JsonObject, es = pair["es"] as JsonObject;
            string? pesCode = pes.Str("type_code"), esCode = es.Str("type_code");
            var pesCat = crit?.Item("featureCats", "type_code", pesCode);
            var esCat = crit?.Item("featureCats", "type_code", esCode);
            var exposureType = esCat.Str("exposure_type") ?? crit?.Item("planningTypes", "type_code", esCode).Str("exposure_type");

            if (crit == null) errors.Add(Cause("UnknownCriteria", $"Criteria '{critId}' is not known to this engine.", 404));
            else
            {
                if (pesCat == null) errors.Add(Cause("UnknownCategory", $"PES category '{pesCode}' is not defined for criteria {crit.Id}.", 400));
                else if (!pesCat.Bool("is_pes")) errors.Add(Cause("NotPes", $"Category '{pesCode}' cannot be a PES under criteria {crit.Id}.", 400));
                if (exposureType == null) errors.Add(Cause("UnknownCategory", $"ES category '{esCode}' is not defined for criteria {crit.Id}.", 400));
            }
            if (pes == null || es == null) errors.Add(Cause("BadRequest", "Both pes and es must be given.", 400));
            if (errors.Count > 0) { pair["errors"] = errors; continue; }

            var related = pair.Str("related_code") ?? "unrelated";
            if (!related.Equals("unrelated", StringComparison.OrdinalIgnoreCase) && exposureType is "IBD" or "PTR") exposureType = "ILD";
            var exposure = crit!.Item("exposures", "exposure_type", exposureType);
            if (exposure == null) { pair["errors"] = new JsonArray(Cause("UnknownExposure", $"No K-factor for exposure {exposureType} in criteria {crit.Id}.", 500)); continue; }

            var barricaded = pair.Bool("is_barricaded");
            var k = (barricaded ? exposure.Num("k_barricaded") : null) ?? exposure.Num("k") ?? 0;
            int pesSeg = (int)(pes!.Num("segment") ?? 0), esSeg = (int)(es!.Num("segment") ?? 0);
            var pesFace = crit.Face(pesCat.Str("segmentationCode"), pesSeg);
            var esFace = crit.Face(esCat.Str("segmentationCode"), esSeg);
            var sideFactor = (pesFace.Num("factor") ?? 1) * (esFace.Num("factor") ?? 1);

            string Side(JsonObject? face, int seg) => face.Str("sideName") ?? $"side {seg}";
            // Short codes (type code and side id): Torridor stores them in 10-character columns.
            pes["analysis_code"] = $"{pesCat.Str("type_code")}-{pesSeg}";
            pes["analysisPath"] = JsonExt.Strings([$"PES {pesCat.Str("displayName")} ({pesCat.Str("type_code")})", $"PES side {pesSeg} {Side(pesFace, pesSeg)}, factor {F(pesFace.Num("factor") ?? 1)}"]);
            es["analysis_code"] = $"{esCode}-{esSeg}";
            es["analysisPath"] = JsonExt.Strings([$"ES {esCat.Str("displayName") ?? esCode} ({esCode}), exposure {exposureType}", $"ES side {esSeg} {Side(esFace, esSeg)}, factor {F(esFace.Num("factor") ?? 1)}"]);

            foreach (var explosive in (pair["explosives"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var path = new List<string> { $"{crit.Id}: {exposure.Str("displayName")} ({exposureType}), related_code {related}, {(barricaded ? "barricaded" : "unbarricaded")}, K = {F(k)}" };
                var result = new JsonObject
                {
                    ["id"] = "req_dist", ["exposure_type"] = exposureType, ["displayName"] = $"Required distance ({exposureType})",
                    ["value"] = null, ["is_violation"] = false, ["units"] = crit.DistanceUnits,
                    ["governingCriteria"] = exposure.Str("reference") ?? crit.Str("displayName"), ["criteriaVersion"] = crit.Str("version"),
                };
                var weight = ReadWeight(explosive["weights"] as JsonArray, crit, out var weightNote);
                path.Add(weightNote);
                if (weight != null)
                {
                    var expDef = crit.Item("explosives", "id", explosive.Str("id"));
                    var expFactor = expDef.Num("factor") ?? 1;
                    path.Add(expDef == null ? $"explosive '{explosive.Str("id")}' not in criteria, factor 1" : $"explosive {expDef.Str("id")} factor {F(expFactor)}");
                    var required = k * expFactor * sideFactor * Math.Cbrt(weight.Value);
                    var requiredM = ToMeters(required, crit.DistanceUnits);
                    var violation = actM < requiredM;
                    path.Add($"D = {F(k)} x {F(expFactor)} x {F(sideFactor)} x {F(weight.Value)}^(1/3) = {F(required)} {crit.DistanceUnits} ({F(requiredM)} m)");
                    path.Add($"actual {F(actM)} m {(violation ? "<" : ">=")} required {F(requiredM)} m: {(violation ? "violation" : "ok")}");
                    result["value"] = F(required);
                    result["is_violation"] = violation;
                }
                result["analysisPath"] = JsonExt.Strings(path);
                result["criteriaPath"] = JsonExt.Strings([$"{crit.Id} {crit.Str("version")}", $"{exposureType}: {exposure.Str("reference")}", $"K = {F(k)} {crit.DistanceUnits}/{crit.WeightUnits}^(1/3)", "D = K * explosive factor * side factor * W^(1/3)"]);
                explosive["results"] = new JsonArray(result);
                // The quantity the actual distance allows, W = (D / (K * factors))^3: a "dq" (distance to quantity)
                // result, only meaningful for a real PES-ES distance; the violation stays with req_dist.
                if (weight != null && k > 0)
                {
                    var divisor = k * (crit.Item("explosives", "id", explosive.Str("id")).Num("factor") ?? 1) * sideFactor;
                    var allowed = Math.Pow(crit.DistanceUnits == "ft" ? actM * FtPerM : actM, 3) / Math.Pow(divisor, 3);
                    (explosive["results"] as JsonArray)!.Add(new JsonObject
                    {
                        ["id"] = "max_neq_dq", ["exposure_type"] = exposureType, ["displayName"] = $"Quantity allowed at {F(actM)} m ({exposureType})",
                        ["value"] = F(allowed), ["is_violation"] = false, ["units"] = crit.WeightUnits,
                        ["governingCriteria"] = result["governingCriteria"]?.DeepClone(), ["criteriaVersion"] = crit.Str("version"),
                        ["analysisPath"] = JsonExt.Strings([$"W = ({F(actM)} m in {crit.DistanceUnits} / {F(divisor)})^3 = {F(allowed)} {crit.WeightUnits}"]),
                        ["criteriaPath"] = result["criteriaPath"]!.DeepClone(),
                    });
                }
            }
        }
    }

    /// <summary>The net explosive weight in the criteria's weight units, from the first weight whose id the
    /// criteria lists (value may carry a unit suffix, or a "units" weight may name the unit); null with the
    /// reason in <paramref name="note"/> when it is missing or not a non-negative number.</summary>
    static double? ReadWeight(JsonArray? weights, Crit crit, out string note)
    {
        var given = weights?.OfType<JsonObject>().ToList() ?? [];
        string? Given(string id) => given.FirstOrDefault(w => string.Equals(w.Str("id"), id, StringComparison.OrdinalIgnoreCase)).Str("value");
        var unitOverride = UnitWeightIds.Select(Given).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        foreach (var def in crit.Items("weights"))
        {
            var raw = Given(def.Str("id") ?? "");
            if (raw == null) continue;
            var m = Quantity.Match(raw);
            if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0 || double.IsInfinity(value))
            {
                note = $"invalid explosive weight '{def.Str("id")}' = '{raw}' (needs a non-negative number)";
                return null;
            }
            var units = m.Groups[2].Value is { Length: > 0 } suffix ? suffix : unitOverride ?? def.Str("units") ?? crit.WeightUnits;
            if (KgPer(units) is not double from || KgPer(crit.WeightUnits) is not double to)
            {
                note = $"unknown weight unit '{units}' for '{def.Str("id")}' (use lb or kg)";
                return null;
            }
            var converted = value * from / to;
            note = $"W = {F(converted)} {crit.WeightUnits} (from {def.Str("id")} = {raw.Trim()}{(m.Groups[2].Length > 0 ? "" : " " + units)})";
            return converted;
        }
        note = $"no explosive weight given (expected one of: {string.Join(", ", crit.Items("weights").Select(w => w.Str("id")))})";
        return null;
    }
}
