using System.Text.Json;
using System.Text.Json.Nodes;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DTO.Users;

/// <summary>
/// The six server-owned preference sections (a section LIST with PER-SECTION document and
/// revision fields). The known sections are ALWAYS present — a never-used section
/// reads as an empty document at revision 0 — so a client distinguishes "nothing stored" from
/// "must fetch"; an unknown stored section is ignored on read. Every section is THIS USER'S OWN
/// setting (reader=self, writer=self), matching the verticals these sections carry.
/// </summary>
public class UserPreferencesDto
{
    /// <summary>
    /// The default comparer makes keys case-sensitive, matching the ordinal rule of
    /// PreferenceSections.Resolve.
    /// </summary>
    public Dictionary<string, PreferenceSectionDto> Sections { get; set; } = new();
}

/// <summary>
/// One section for the READ response: the document re-emitted in normalised JCS order (byte-stable
/// across reads and stores), carried as a JSON VALUE (not an escaped string); a null document
/// means "nothing stored — use defaults".
/// </summary>
public class PreferenceSectionDto
{
    public int SchemaVersion { get; set; }
    public JsonNode? Document { get; set; }
    /// <summary>
    /// A string revision marker. A write sends it back as ExpectedUpdatedAt for the per-section
    /// concurrency check.
    /// </summary>
    public string? UpdatedAt { get; set; }
}

/// <summary>
/// One section for the WRITE body: optimistic concurrency is PER SECTION on the server (an
/// independent counter each), checked on every write exactly like a feature's upsert — an absent
/// expectation against an existing row, or one that does not match, is 409 CONTRACT_CONFLICT with
/// the current section echoed. The document rides as a JSON VALUE.
/// </summary>
public class PreferenceSectionWriteDto
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes. The limit is in bytes, so multibyte text reaches it in fewer
    /// characters.
    /// </summary>
    public const int DocumentMaxBytes = 64 * 1024;

    public int SchemaVersion { get; set; }
    public JsonNode? Document { get; set; }
    /// <summary>
    /// Null is accepted only for a section with no stored row. Otherwise a missing or mismatched
    /// value is a 409.
    /// </summary>
    public string? ExpectedUpdatedAt { get; set; }
}

/// <summary>One section's new revision — the write's echo body.</summary>
public class PreferenceSectionUpdatedDto
{
    public string Section { get; set; } = null!;
    public int SchemaVersion { get; set; }
    public string UpdatedAt { get; set; } = null!;
}

/// <summary>
/// The "newProject" section's document shape — everything the projects web's create dialog had no
/// truthful place to read from: the default map layers' spatial reference and
/// the analysis attributes every project is seeded with. The basemap is a plain int holding the same
/// reserved standard ids the desktop's create dialog and the project-seed stored procedure already
/// treat as system constants. BOTH are OPTIONAL: a section written by an older client — or one that
/// sends only the field it changed — keeps its prior value instead of being coerced to the storage
/// defaults (see <c>UserService.SavePreferencesAsync</c>).
/// </summary>
public class NewProjectPreferencesDto
{
    public AnalysisDefault? AnalysisDefaultValues { get; set; }
    /// <summary>
    /// Null means "keep the prior value", not "reset to default".
    /// </summary>
    public int? BasemapId { get; set; }
}

public static class PreferenceSections
{
    /// <summary>
    /// Ids are camelCase and matched ordinally, so "NewProject" does not resolve.
    /// </summary>
    public const string NewProject = "newProject";
    public const string AnalysisStyling = "analysisStyling";
    public const string Labels = "labels";
    public const string MapBehavior = "mapBehavior";
    public const string General = "general";
    public const string ManageProjectsView = "manageProjectsView";

    /// <summary>Canonical section ids, matched ordinally.</summary>
    public static readonly string[] All =
    [
        NewProject,
        AnalysisStyling,
        Labels,
        MapBehavior,
        General,
        ManageProjectsView
    ];

    /// <summary>The canonical id for <paramref name="section"/>, or null for an unknown one.</summary>
    public static string? Resolve(string? section)
    {
        // Null or empty resolves to null without scanning.
        if (string.IsNullOrEmpty(section))
            return null;
        foreach (var name in All)
        {
            // The stored constant is returned, not the caller's string, so the canonical id is
            // always the same instance.
            if (string.Equals(name, section, StringComparison.Ordinal))
                return name;
        }
        return null;
    }
}

/// <summary>
/// The "mapBehavior" section's full document shape (desktop migration): the web map's working units, restored across sessions from this the server-owned
/// store (was a <c>--color--map-units</c> CSS custom property there — never intended as durable
/// state, but the document still reserved a SLOT for it, shipped as nothing, until now: the web
/// cannot write arbitrary document fields, every write replacing the WHOLE document). OPTIONAL
/// (null) so a section written by an older client, or one that never set units, stays untouched
/// rather than being coerced to the orientation's imperial default on save.
/// </summary>
public class MapBehaviorPreferencesDto
{
    /// <summary>
    /// Null leaves the stored units unchanged on save instead of coercing them to a default.
    /// </summary>
    public Torridor.Common.Units.UnitSystem? WorkingUnits { get; set; }
}

/// <summary>
/// The helper behind reading a preference section's stored document JSON into a typed preferences
/// shape. The whole reason this exists: the document is written as the SPEC's JCS form
/// (<c>PreferenceSectionCrosscutTests.CanonicalizeJson</c>) but read back with
/// <c>Deserialize&lt;T&gt;</c> on unning the RAW document string — whose camelCase property names
/// do not match a C# record's PascalCase <c>T</c> properties, so those properties were ALWAYS
/// left null regardless of what was written. At the time this helper existed, the BranoNo
/// desktop settings migration was the first consumer to actually depend on <c>newProject</c>
/// deserializing, but its honest assessment was that the round-trip had never worked at all. A
/// consumer needing typed access to a stored section goes through this rather than guessing the
/// wire shape is something it is not.
/// </summary>
public static class PreferenceDocument
{
    /// <summary>
    /// The exact <see cref="JsonSerializerOptions"/> the CLIENT uses to WRITE a section's document —
    /// <c>JsonSerializerDefaults.Web</c>
    /// (camelCase both directions) and case-SENSITIVE so a stray wrong-case property round-trips
    /// rather than silently corrupting into an empty list. Duplicate member NAMES are refused too:
    /// the web's <c>PreferenceDocument</c> rejects them (a dropped member was a SERVER-visible
    /// write this reader then handed to typed consumers as defaults), and the two readers must
    /// agree — this one is what serves the desktop, which now writes the same form.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        AllowDuplicateProperties = false
    };

    /// <summary>
    /// The stored document deserialized into <typeparamref name="T"/>, or <c>null</c> when nothing
    /// typed could be recovered (no document, malformed JSON, or a root that is not an object). Uses
    /// <see cref="Options"/>, which is what makes every TOP-LEVEL property of a client-written
    /// section readable — without it even a correct-looking consumer gets nulls for everything.
    /// </summary>
    public static T? ReadOrNull<T>(string? document) where T : class, new()
    {
        // Empty gives null. A readable object with no matching members still gives an instance
        // holding defaults.
        if (string.IsNullOrEmpty(document))
            return null;
        JsonObject? raw;
        try
        {
            // An array or scalar root, or a literal null, fails the cast and gives null below.
            raw = JsonNode.Parse(document) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        if (raw is null)
            return null;
        var result = new T();
        foreach (var property in typeof(T).GetProperties())
        {
            // Read-only properties are skipped. Names go through the camelCase policy, so
            // BasemapId is looked up as "basemapId" with an exact-case match. A JSON null member
            // leaves the property at its constructed default.
            if (!property.CanWrite ||
                !raw.TryGetPropertyValue(JsonNamingPolicy.CamelCase.ConvertName(property.Name), out var member) ||
                member is null)
                continue;
            try
            {
                // Each member is deserialised with Options, so nested objects are matched
                // case-sensitively too.
                property.SetValue(result, member.Deserialize(property.PropertyType, Options));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
            {
                // One malformed member of an otherwise readable document must not erase the rest of it.
            }
        }
        // Never null once the root is an object, even if no member matched.
        return result;
    }
}
