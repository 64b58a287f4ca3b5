/*
 * fetches the criteria types, each criteria's planning types and each criteria's full dictionary
 * json from the analysis engine over http, in that order, because the later two loop over
 * CriteriaTypes and would fail on its null value if run first. after storing the raw dictionaries,
 * two immutable lookups are built from them: a pes/es flag per criteria and feature cat, and side
 * schemes per criteria and segmentation code. each lookup is swapped in as a whole through a
 * volatile field, and every query reads the field once, so it sees either the old or the new
 * snapshot. parse problems are logged and leave a guard disabled instead of failing startup.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Torridor.Business.Services;
using Torridor.Common.Extensions;

namespace Torridor.Api.Services;

public class CriteriaDictionary(IOptionsMonitor<Torridor.Business.Analysis.AnalysisOptions> AnalysisOptions
                               , ILogger<CriteriaDictionary> Logger) : ICriteriaDictionary
{
    /// <summary>
    /// starts empty so queries made before InitializeEngine, or after a failed build, answer
    /// unknown (false or null); it is only ever replaced by a new record, never mutated
    /// </summary>
    private volatile PesCatLookup pesLookup = new(new Dictionary<(string Criteria, string Cat), bool>(), new HashSet<string>());
    /// <summary>
    /// same pattern as pesLookup: empty until InitDictionaries succeeds in building side schemes,
    /// then replaced as one object
    /// </summary>
    private volatile SideLookup sideLookup = new(new Dictionary<(string Criteria, string Cat), string>(), new Dictionary<(string Criteria, string SegmentCode), SideScheme>());
    /// <summary>
    /// milliseconds, so each engine request waits at most 15 seconds; a timeout throws out of
    /// WaitAsync and aborts the whole initialization
    /// </summary>
    private const int awaitTimeOut = 15000;

    // tolerant subset of the criteria dictionary json
    private sealed class DictionaryFeatureCats
    {
        /// <summary>
        /// rows stay raw JsonElements so each one is deserialized on its own and one malformed row
        /// can't fail the whole list
        /// </summary>
        [JsonPropertyName("featureCats")]
        public List<JsonElement>? FeatureCats { get; set; }
    }

    /// <summary>
    /// is_pes is nullable so a missing flag can be told apart from false; such rows are skipped,
    /// not read as es
    /// </summary>
    private sealed class DictionaryFeatureCat
    {
        [JsonPropertyName("type_code")]
        public string? TypeCode { get; set; }

        [JsonPropertyName("is_pes")]
        public bool? IsPes { get; set; }
    }

    /// <summary>
    /// case-insensitive matching also applies to the JsonPropertyName names, so "Type_Code" still
    /// binds
    /// </summary>
    private static readonly JsonSerializerOptions dictionaryJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public List<Torridor.Business.DTO.Criteria.CriteriaType> CriteriaTypes { get; private set; }

    public List<Torridor.Business.DTO.Criteria.PlanningType> PlanningTypes { get; private set; }

    public Dictionary<string, string> CriteriaData { get; private set; }

    /// <summary>
    /// read through CurrentValue on each access, so it follows option reloads
    /// </summary>
    public string CriteriaUrl => AnalysisOptions.CurrentValue.DictionaryUrl;

    // builds the pes/es flag per criteria and feature cat from the dictionaries fetched on boot. an unparseable
    // dictionary leaves the criteria absent, which disables the guard for it (analysis still runs, the engine
    // reports category problems); when no dictionary yields anything, one error is logged
    private static PesCatLookup ParsePesCats(Dictionary<string, string> dictionaries, ILogger logger)
    {
        Dictionary<(string Criteria, string Cat), bool> cats = new();
        HashSet<string> knownCriteria = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> entry in dictionaries)
        {
            (string criteria, string json) = entry;
            int pes = 0;
            int skipped = 0;
            // distinct usable codes for this criteria only; its count decides whether the criteria
            // becomes known
            HashSet<string> codes = new(StringComparer.Ordinal);
            try
            {
                DictionaryFeatureCats? dictionary = JsonSerializer.Deserialize<DictionaryFeatureCats>(json, dictionaryJsonOptions);
                // a missing or null featureCats array iterates nothing, leaving codes empty and
                // the criteria unknown
                foreach (JsonElement element in dictionary?.FeatureCats ?? new List<JsonElement>())
                {
                    DictionaryFeatureCat? featureCat = null;
                    try
                    {
                        // a row whose values don't fit the types (e.g. type_code given as a
                        // number) throws here, becomes null and is counted as skipped
                        featureCat = JsonSerializer.Deserialize<DictionaryFeatureCat>(element, dictionaryJsonOptions);
                    }
                    catch (Exception)
                    { }
                    if (featureCat is null || string.IsNullOrWhiteSpace(featureCat.TypeCode) || featureCat.IsPes is null)
                    {
                        skipped++;
                        continue;
                    }
                    (string Criteria, string Cat) key = (criteria, featureCat.TypeCode);
                    // first row wins: rows (A, true) then (A, false) keep true and log one
                    // warning; an equal duplicate is silent
                    if (cats.TryGetValue(key, out bool existing))
                    {
                        if (existing != featureCat.IsPes.Value)
                        {
                            logger.LogWarning("Criteria dictionary for {Criteria}: duplicate feature cat {TypeCode} with conflicting is_pes ({First} vs {Second}); keeping the first row.", criteria, featureCat.TypeCode, existing, featureCat.IsPes.Value);
                        }
                    }
                    else
                    {
                        cats[key] = featureCat.IsPes.Value;
                    }
                    // added for duplicates too; the set keeps each code once, so a code seen twice
                    // counts as one parsed cat
                    codes.Add(featureCat.TypeCode);
                }
                // counts flags from cats, i.e. the kept first value, so a conflicting duplicate
                // adds to pes only if its first row was pes
                pes = codes.Count(code => cats[(criteria, code)]);
            }
            catch (Exception ex)
            {
                // reached when the top-level json can't be deserialized; the criteria is not added
                // to knownCriteria
                logger.LogWarning(ex, "Criteria dictionary for {Criteria} could not be parsed; PES/ES analysis guard is disabled for this criteria.", criteria);
                continue;
            }
            // every row was skipped or the array was empty, so IsCriteriaKnown stays false for
            // this criteria
            if (codes.Count == 0)
            {
                logger.LogWarning("Criteria dictionary for {Criteria} has no usable feature cats ({Skipped} rows skipped); PES/ES analysis guard is disabled for this criteria.", criteria, skipped);
                continue;
            }
            // only criteria with at least one usable cat are known; IsCriteriaKnown depends on
            // this set, not on the keys of cats
            knownCriteria.Add(criteria);
            if (skipped > 0)
            {
                logger.LogWarning("Criteria dictionary for {Criteria}: {Skipped} feature cat rows had no type_code or is_pes and were skipped.", criteria, skipped);
            }
            logger.LogInformation("Criteria dictionary for {Criteria}: {Parsed} feature cats parsed, {Pes} flagged is_pes.", criteria, codes.Count, pes);
        }
        // no error is logged when there were no dictionaries at all, only when some existed and
        // none produced a cat
        if (dictionaries.Count > 0 && knownCriteria.Count == 0)
        {
            logger.LogError("No criteria dictionary yielded any feature cats; the PES/ES analysis guard is disabled for every criteria (analysis still runs, the engine reports category problems).");
        }
        return new PesCatLookup(cats, knownCriteria);
    }

    // raw json of a dictionary array is null-tolerant: a missing or non-array property yields false, no exception
    internal static bool TryArray(JsonElement element, string name, out JsonElement array)
    {
        array = default;
        // the kind is checked before TryGetProperty because TryGetProperty throws on a non-object
        // element
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        array = property;
        return true;
    }

    // face ids come as numbers or strings; keep it tolerant. anything unusable yields -1 and false,
    // which excludes the face below
    internal static bool TrySideId(JsonElement face, out int sideId)
    {
        sideId = -1;
        if (face.ValueKind != JsonValueKind.Object || !face.TryGetProperty("id", out JsonElement id))
        {
            return false;
        }
        // accepts whole non-negative numbers that fit an int: 3 gives 3, while 3.5, -1 and 3e10
        // are rejected and sideId stays -1
        if (id.ValueKind == JsonValueKind.Number && id.TryGetDouble(out double number) && number == Math.Floor(number) && number >= 0 && number <= int.MaxValue)
        {
            sideId = (int)number;
        }
        else if (id.ValueKind == JsonValueKind.String && int.TryParse(id.GetString(), out int parsed) && parsed >= 0)
        {
            sideId = parsed;
        }
        return sideId >= 0;
    }

    internal static string? TryString(JsonElement element, string name)
    {
        // a non-string value such as a number yields null, not its text
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    }

    // gathers the per-criteria side schemes off the raw dictionary json: the feature cats' segmentation
    // codes, then each segmentation's sides from its faces. segments without usable sides are ignored;
    // a dictionary that can't be parsed leaves its criteria without side schemes
    private static SideLookup ParseSideSchemes(Dictionary<string, string> dictionaries, ILogger logger)
    {
        Dictionary<(string Criteria, string Cat), string> catCodes = new();
        Dictionary<(string Criteria, string SegmentCode), SideScheme> schemes = new();
        foreach (KeyValuePair<string, string> entry in dictionaries)
        {
            (string criteria, string json) = entry;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    // thrown so a non-object root takes the same warning path as invalid json
                    throw new JsonException("dictionary is not an object");
                }
                if (TryArray(root, "featureCats", out JsonElement cats))
                {
                    foreach (JsonElement element in cats.EnumerateArray())
                    {
                        string? cat = TryString(element, "type_code");
                        string? segmentationCode = TryString(element, "segmentationCode");
                        if (!string.IsNullOrWhiteSpace(cat) && !string.IsNullOrWhiteSpace(segmentationCode))
                        {
                            // TryAdd keeps the first segmentation code when a cat appears twice in
                            // one criteria
                            catCodes.TryAdd((criteria, cat), segmentationCode);
                        }
                    }
                }
                if (TryArray(root, "segments", out JsonElement segments))
                {
                    foreach (JsonElement element in segments.EnumerateArray())
                    {
                        string? segmentationCode = TryString(element, "id");
                        // a repeated segment id is skipped, so the first definition of a
                        // segmentation code wins
                        if (string.IsNullOrWhiteSpace(segmentationCode) || schemes.ContainsKey((criteria, segmentationCode)))
                        {
                            continue;
                        }
                        List<CriteriaSide> sides = new();
                        if (TryArray(element, "faces", out JsonElement faces))
                        {
                            foreach (JsonElement face in faces.EnumerateArray())
                            {
                                // a face with an unusable id or an id already taken is dropped;
                                // the first face's sideName is kept for that id
                                if (!TrySideId(face, out int sideId) || sides.Any(side => side.Id == sideId))
                                {
                                    continue;
                                }
                                // a missing or non-string sideName becomes an empty string rather
                                // than dropping the side
                                sides.Add(new CriteriaSide(sideId, TryString(face, "sideName") ?? string.Empty));
                            }
                        }
                        if (sides.Count == 0)
                        {
                            logger.LogWarning("Criteria dictionary for {Criteria}: segment code {Code} has no usable sides and is ignored.", criteria, segmentationCode);
                            continue;
                        }
                        // a cat can still map to a code that has no scheme here; SideScheme then
                        // returns null for it
                        schemes[(criteria, segmentationCode)] = new SideScheme(segmentationCode, sides);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Criteria dictionary for {Criteria}: side schemes could not be parsed; face sides are not checked for this criteria.", criteria);
            }
        }
        return new SideLookup(catCodes, schemes);
    }

    /// <summary>
    /// cats and known criteria travel together in one record so a reader never mixes sets from two
    /// refreshes
    /// </summary>
    private sealed record PesCatLookup(IReadOnlyDictionary<(string Criteria, string Cat), bool> Cats, IReadOnlySet<string> Criteria);

    private sealed record SideLookup(IReadOnlyDictionary<(string Criteria, string Cat), string> CatCodes, IReadOnlyDictionary<(string Criteria, string SegmentCode), SideScheme> Schemes);

    /// <summary>
    /// true only for criteria whose dictionary parsed with at least one usable feature cat
    /// </summary>
    public bool IsCriteriaKnown(string criteria)
    {
        PesCatLookup lookup = pesLookup; // single read so a concurrent refresh can't be observed mid-check
        return !string.IsNullOrWhiteSpace(criteria) && lookup.Criteria.Contains(criteria);
    }

    public bool? IsPesCat(string criteria, string cat)
    {
        if (string.IsNullOrWhiteSpace(criteria) || string.IsNullOrWhiteSpace(cat))
        {
            return null;
        }
        PesCatLookup lookup = pesLookup; // single read so a concurrent refresh can't be observed mid-check
        // null means unknown (no usable row or unknown criteria), distinct from false, which means
        // the cat is es
        return lookup.Cats.TryGetValue((criteria, cat), out bool isPes) ? isPes : null;
    }

    public SideScheme? SideScheme(string criteria, string cat)
    {
        if (string.IsNullOrWhiteSpace(criteria) || string.IsNullOrWhiteSpace(cat))
        {
            return null;
        }
        SideLookup lookup = sideLookup; // one read, consistent pair, never a half-updated mix
        // resolves in two steps, cat to segmentation code and then code to scheme, both keyed by
        // criteria; a miss at either step yields null
        return lookup.CatCodes.TryGetValue((criteria, cat), out string? segmentationCode)
            && lookup.Schemes.TryGetValue((criteria, segmentationCode), out SideScheme? scheme)
            ? scheme
            : null;
    }

    /// <summary>
    /// a null geometry counts as valid; both shapes must pass for true
    /// </summary>
    public bool GeomsValid(NetTopologySuite.Geometries.Geometry faceShape, NetTopologySuite.Geometries.Geometry crownShape)
        => (faceShape?.IsValid ?? true) && (crownShape?.IsValid ?? true);

    /// <summary>
    /// order is required: the two later steps iterate CriteriaTypes filled by the first; any engine
    /// error or timeout propagates to the caller
    /// </summary>
    public async Task InitializeEngine()
    {
        await InitCriteriaTypes();
        await InitPlanningTypes();
        await InitDictionaries();
    }

    private async Task InitCriteriaTypes()
    {
        HttpClient engine = new();
        // the base address comes from the current options, so a reload affects the next
        // initialization
        engine.BaseAddress = new Uri(AnalysisOptions.CurrentValue.AnalysisUrl);

        using Task<HttpResponseMessage> responseCriteria = engine.GetAsync(Torridor.Business.Analysis.PufferfishConstants.CriteriaListRoute);
        await responseCriteria.WaitAsync(TimeSpan.FromMilliseconds(awaitTimeOut));

        // the body is read before the status check so a non-ok response becomes an exception whose
        // message is the engine's body
        string responseString = await responseCriteria.Result.Content.ReadAsStringAsync();
        if (responseCriteria.Result.StatusCode != HttpStatusCode.OK)
        {
            throw new Exception(responseString);
        }

        CriteriaTypes = responseString.DeserializeToObject<List<Torridor.Business.DTO.Criteria.CriteriaType>>();
    }

    private async Task InitPlanningTypes()
    {
        HttpClient engine = new();
        engine.BaseAddress = new Uri(AnalysisOptions.CurrentValue.AnalysisUrl);

        List<Torridor.Business.DTO.Criteria.PlanningType> planningList = new();
        foreach (Torridor.Business.DTO.Criteria.CriteriaType criteria in CriteriaTypes)
        {
            using Task<HttpResponseMessage> responsePlanning = engine.GetAsync(Torridor.Business.Analysis.PufferfishConstants.PlanningTypesRoute + criteria.id);
            await responsePlanning.WaitAsync(TimeSpan.FromMilliseconds(awaitTimeOut));

            string responseString = await responsePlanning.Result.Content.ReadAsStringAsync();
            if (responsePlanning.Result.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(responseString);
            }

            List<Torridor.Business.DTO.Criteria.PlanningType>? planningTypes = responseString.DeserializeToObject<List<Torridor.Business.DTO.Criteria.PlanningType>>();
            // each planning type is stamped with the id of the criteria it was requested for
            planningTypes.ForEach(p => p.criteria = criteria.id);
            planningList.AddRange(planningTypes);
        }

        // assigned only after every criteria's request succeeded; a failure leaves the previous
        // list in place
        PlanningTypes = planningList;
    }

    private async Task InitDictionaries()
    {
        HttpClient engine = new();
        engine.BaseAddress = new Uri(AnalysisOptions.CurrentValue.AnalysisUrl);

        Dictionary<string, string> outDictionary = new();
        foreach (Torridor.Business.DTO.Criteria.CriteriaType criteria in CriteriaTypes)
        {
            using Task<HttpResponseMessage> response = engine.GetAsync(Torridor.Business.Analysis.PufferfishConstants.FullDictionaryRoute + criteria.id);
            await response.WaitAsync(TimeSpan.FromMilliseconds(awaitTimeOut));

            string responseString = await response.Result.Content.ReadAsStringAsync();
            if (response.Result.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(responseString);
            }

            // Add throws if the engine lists the same criteria id twice, aborting initialization
            outDictionary.Add(criteria.id, responseString);
        }

        // set before the lookups are built, so the raw json is kept even when parsing fails
        CriteriaData = outDictionary;
        try
        {
            // the field is replaced only if parsing returns; on an exception the previous lookup
            // stays, which is the empty one on first boot
            pesLookup = ParsePesCats(outDictionary, Logger);
        }
        catch (Exception ex)
        {
            // never let the pes/es guard fail startup - the guard is disabled instead
            Logger.LogError(ex, "Building the PES/ES cat lookup from the criteria dictionaries failed; the PES/ES analysis guard is disabled (analysis still runs, the engine reports category problems).");
        }
        try
        {
            // never let the side-scheme guard disable more than itself - face sides are then not checked
            sideLookup = ParseSideSchemes(outDictionary, Logger);
        }
        catch (Exception ex)
        {
            // being in its own try, a failure here leaves the pes lookup already swapped in above
            // untouched
            Logger.LogError(ex, "Building the criteria side schemes from the criteria dictionaries failed; face sides are not checked (analysis still runs and records a warning per facility).");
        }
    }
}
