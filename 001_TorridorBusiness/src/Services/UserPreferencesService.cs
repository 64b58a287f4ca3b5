using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.Exceptions;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Users;

namespace Torridor.Business.Services;

/// <summary>
/// Devices used to hold their own copy of these defaults and fell apart the moment two machines disagreed about what to do on open. These live alongside the user row, so whichever browser asks gets the same answer.
/// </summary>
public class UserPreferencesService : IUserPreferencesService
{
    private ITorridorRepository repo;
    private ILogger<UserPreferencesService> logger;

    private const string UniqueViolation = "23505";
    private const string ConflictMessage = "These preferences were changed somewhere else. Reload and try again.";
    private const int StoredMaxDepth = 24;

    public UserPreferencesService(ITorridorRepository Repo, ILogger<UserPreferencesService> Logger)
    {
        this.repo = Repo;
        this.logger = Logger;
    }

    public UserPreferencesDto GetAll(Guid UserId)
    {
        var rows = repo.Get<UserPreferences>()
            .Where(p => p.UserId == UserId)
            .ToList();

        var dto = new UserPreferencesDto();
        foreach (var row in rows)
        {
            try
            {
                dto.Sections[row.Section] = ToDto(row);
            }
            catch (TorridorValidationException)
            {
                logger.LogWarning(
                    "Stored preference section {Section} for user {UserId} could not be read",
                    row.Section, UserId);

                // The server does not understand the document. Keep the version and the timestamp and withhold the content. Refusing the whole site over one unreadable blob punishes a browser restored from an older release for the fault of a newer one.
                dto.Sections[row.Section] = new PreferenceSectionDto
                {
                    SchemaVersion = row.SchemaVersion,
                    Document = null,
                    UpdatedAt = FormatUpdatedAt(row.UpdatedAt)
                };
            }
        }
        return dto;
    }

    public async Task<PreferenceSectionDto> Update(Guid UserId, string Section, PreferenceSectionWriteDto Template)
    {
        var section = ResolveSection(Section);
        if (Template == null)
            throw new TorridorValidationException("A preference document is required.");

        if (Template.Document is not JsonObject document)
            throw new TorridorValidationException("A preference document must be a JSON object.");

        if (Template.SchemaVersion < 0)
            throw new TorridorValidationException("Preference schema version must be zero or greater.");

        var stored = Serialize(document);

        // The limit is in UTF-8 bytes, not characters. 65,536 bytes is 16,384 four-byte emoji.
        if (System.Text.Encoding.UTF8.GetByteCount(stored) > PreferenceSectionWriteDto.DocumentMaxBytes)
            throw new TorridorValidationException("Preference document is too large.");

        // The depth check parses the serialised text, the same form GetAll later reads back.
        ValidateStoredDepth(stored);

        ValidateServerConsumedFields(section, stored);

        var existing = repo.Get<UserPreferences>()
            .FirstOrDefault(p => p.UserId == UserId && p.Section == section);

        var expected = Template.ExpectedUpdatedAt;
        // An empty or missing ExpectedUpdatedAt means last write wins. Any other value must match
        // the stored stamp character for character.
        var guarded = !string.IsNullOrEmpty(expected);

        // A guarded write to a section that does not exist yet is a conflict, because the row the
        // client last saw is gone.
        if (guarded && (existing == null
                        || !string.Equals(expected, FormatUpdatedAt(existing.UpdatedAt), StringComparison.Ordinal)))
        {
            throw new TorridorConflictException(ConflictMessage);
        }

        // This is truncated before use, so the stamp returned to the client equals the one read
        // back later and the next guard can match.
        var updatedAt = TruncateToMicroseconds(DateTime.UtcNow);

        if (existing != null)
        {
            Apply(existing, Template.SchemaVersion, stored, updatedAt);
            repo.Update(existing);

            try
            {
                await repo.SaveChangesAsync();
                return ToDto(existing);
            }
            catch (DbUpdateConcurrencyException)
            {
                // The tracker is cleared so the failed update is not sent again by the insert's
                // SaveChanges.
                repo.ClearChangeTracker();
                if (guarded) throw new TorridorConflictException(ConflictMessage);

                // An unguarded write whose row went away meanwhile falls through and inserts it afresh.
            }
        }

        var row = new UserPreferences
        {
            UserId = UserId,
            Section = section,
            SchemaVersion = Template.SchemaVersion,
            Document = stored,
            UpdatedAt = updatedAt
        };
        repo.Add(row);

        try
        {
            await repo.SaveChangesAsync();
            return ToDto(row);
        }
        catch (DbUpdateException ex) when (ex.InnerException is DbException { SqlState: UniqueViolation })
        {
            repo.ClearChangeTracker();
            // Another request inserted this section first, and the second insert would otherwise fail as an opaque 500. Apply this write to the row that won instead.
            var reloaded = repo.Get<UserPreferences>()
                .FirstOrDefault(p => p.UserId == UserId && p.Section == section);
            // If no row is found after a unique violation, there is nothing to merge into, so the
            // original error is rethrown.
            if (reloaded == null) throw;

            Apply(reloaded, Template.SchemaVersion, stored, updatedAt);
            repo.Update(reloaded);

            try
            {
                await repo.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                repo.ClearChangeTracker();
                throw new TorridorConflictException(ConflictMessage);
            }

            return ToDto(reloaded);
        }
    }

    public async Task Reset(Guid UserId, string Section)
    {
        var section = ResolveSection(Section);

        // One statement rather than read-then-erase. A section that holds nothing leaves nothing
        // worth erasing.
        await repo.DeleteFromQuery<UserPreferences>(p => p.UserId == UserId && p.Section == section);
    }

    private static string ResolveSection(string section)
        => PreferenceSections.Resolve(section)
            ?? throw new TorridorValidationException("Unknown preference section.");

    // A device that rolled back refuses to overwrite the future it cannot read.
    private static void Apply(UserPreferences row, int schemaVersion, string document, DateTime updatedAt)
    {
        // An equal version may overwrite and a higher one upgrades. A lower one is refused even on
        // the unguarded path, so this rule holds when no timestamp is sent.
        if (schemaVersion < row.SchemaVersion)
        {
            throw new TorridorValidationException(
                "These preferences were saved by a newer version of Torridor. Reload and try again.");
        }

        row.SchemaVersion = schemaVersion;
        row.Document = document;
        row.UpdatedAt = updatedAt;
    }

    // The server consumes only what it validates at the boundary; any other field of a known section is stored and shape-validated but never interpreted, and its value is the browser's alone.
    private void ValidateServerConsumedFields(string section, string document)
    {
        if (section == "newProject")
        {
            var read = Read<NewProjectPreferencesDto>(document);
            if (read?.AnalysisDefaultValues is { } analysis
                && (!Enum.IsDefined(analysis) || analysis == AnalysisDefault.None))
            {
                throw new TorridorValidationException("That is not a valid analysis default.");
            }

            // A basemap that merely exists is not enough; it must also be usable as a default.
            if (read?.BasemapId is { } basemapId && !IsUsableDefaultBasemap(basemapId))
                throw new TorridorValidationException("That basemap cannot be used as a default.");
        }
        else if (section == "mapBehavior")
        {
            var read = Read<MapBehaviorPreferencesDto>(document);
            if (read?.WorkingUnits is { } units && !Enum.IsDefined(units))
                throw new TorridorValidationException("That is not a valid working unit system.");
        }
    }

    private static string Serialize(JsonObject document)
    {
        try
        {
            return document.ToJsonString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A value that will not serialise is malformed input, not a server fault. Reporting it as a 500 would lose the request and invite a retry.
            throw new TorridorValidationException("Preference document contains text that could not be stored.");
        }
    }

    // The serialised form could nest deeper than the reader will open, stranding the user's own prefs.
    private static void ValidateStoredDepth(string stored)
    {
        try
        {
            // The parse runs only to find the depth. The document is disposed at once and its
            // result is unused.
            using var _ = JsonDocument.Parse(stored, new JsonDocumentOptions { MaxDepth = StoredMaxDepth });
        }
        catch (JsonException)
        {
            throw new TorridorValidationException("Preference document is nested too deeply.");
        }
    }

    // One read for every consumed field. A field of the wrong shape is rejected here rather than left for a reader to choke on later.
    private static T? Read<T>(string document) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(document, PreferenceDocument.Options);
        }
        catch (JsonException)
        {
            throw new TorridorValidationException("That preference section has a field the server could not read.");
        }
    }

    /// <summary>The default basemap must be one whose type is usable as a default.</summary>
    private bool IsUsableDefaultBasemap(int basemapId)
    {
        var type = repo.Get<Torridor.Business.DomainEntities.Reference.BaseMap>()
            .Where(b => b.BaseMapId == basemapId)
            .Select(b => (Torridor.Business.DomainEntities.Reference.BaseMapType?)b.Type)
            .FirstOrDefault();

        // A basemap id that does not exist gives a null type and is refused, just like one of an
        // unusable type.
        return type.HasValue && Torridor.Business.DomainEntities.Reference.BaseMapTypes.IsUsableAsDefault(type.Value);
    }

    private static PreferenceSectionDto ToDto(UserPreferences row) => new PreferenceSectionDto
    {
        SchemaVersion = row.SchemaVersion,
        Document = ParseStored(row.Document, row.Section),
        UpdatedAt = FormatUpdatedAt(row.UpdatedAt)
    };

    private static JsonNode? ParseStored(string? document, string section)
    {
        try
        {
            // A null or empty stored document reads as an absent document, not as an error.
            return string.IsNullOrEmpty(document) ? null : JsonNode.Parse(document);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new TorridorValidationException($"The stored '{section}' preferences could not be read.");
        }
    }

    // PostgreSQL keeps timestamps to microseconds and folds any further digits away, so a value taken from DateTime.UtcNow has digits its stored form loses. The comparison only works when both sides round-trip identically.
    private static DateTime TruncateToMicroseconds(DateTime value)
        => new DateTime(value.Ticks - value.Ticks % 10, DateTimeKind.Utc);

    private static string FormatUpdatedAt(DateTime value)
        => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
