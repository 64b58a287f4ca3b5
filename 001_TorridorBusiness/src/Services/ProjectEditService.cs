/*
 * Creates, edits, reads and deletes projects for the current user, whose id comes from the
 * injected resolver, and converts between ProjectDetailsDto and the Project entity through
 * AutoMapper. Add and Update normalise and validate posted text, resolve name templates against
 * the names of projects the user can see, and write criteria through SyncCriteria before saving.
 * Update takes a metadata mode and an optional baseline that decide which posted metadata fields
 * replace stored ones, while status, creation date, SRID and projection stay as stored. Delete
 * removes dependent analysis and feature rows inside one transaction before the project itself.
 * Default builds an unsaved template from the user's stored preferences.
 */
using Torridor.Business.BO;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services.Auth;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.IO;
using Torridor.Common;
using Torridor.Common.Extensions;
using Torridor.Common.Units;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Torridor.Business.Services
{
    public class ProjectEditService : IProjectEditService
    {
        public ProjectEditService(IEntityNameGenerator EntityNameGenerator
            , ITorridorRepository Repo
            , Torridor.Business.Services.Auth.IUserResolver UserProvider
            , IMapper Mapper
            , IImageryBo ImageryBo)
        {
            entityNameGenerator = EntityNameGenerator;
            repo = Repo;
            userProvider = UserProvider;
            mapper = Mapper;
            imageryBo = ImageryBo;

            // Defaults set at construction and settable afterwards: DefaultName is turned into a
            // name template by Default, and ProjectNumberingFormat is passed to the name generator
            // whenever a template name is resolved.
            DefaultName = "Project";
            ProjectNumberingFormat = "00";
        }

        private IEntityNameGenerator entityNameGenerator;
        private ITorridorRepository repo;
        private IUserResolver userProvider;
        private IMapper mapper;
        private IImageryBo imageryBo;

        /// <summary>
        /// Read from the resolver on every access rather than stored at construction.
        /// </summary>
        Guid TheUserId { get { return userProvider.GetUserId(); } }

        public string DefaultName { get; set; }
        public string ProjectNumberingFormat { get; set; }

        /// <summary>
        /// The names of the projects the current user can see — the namespace in which a
        /// name-template project name is numbered.
        /// </summary>
        protected virtual IOrderedQueryable<string> GetUserSiblingProjectNames() =>
            repo.Get<Project>()
                .Where(p => p.Users.Any(u => u.User.Id == TheUserId
                    && u.User.Status.HasFlag(UserState.Active)
                    && u.Role > ProjectRole.None
                    && u.Project.Status.HasFlag(ProjectState.Active)))
                .Select(p => p.Name)
                .OrderBy(name => name);

        /// <summary>
        /// Resolves a project name: when it is a name-template token (<c>##</c>, <c>(##)</c>, ...) it
        /// becomes the next unused name in the user's namespace, formatted with
        /// <see cref="ProjectNumberingFormat"/>. Any other name is returned unchanged.
        /// </summary>
        protected virtual string ResolveProjectName(string name)
        {
            string prefix;
            // With no generator injected, or a name that is not a template, the name is returned
            // as is; the sibling names are only queried once a template is detected, and the
            // generator receives the prefix split off the template.
            if (entityNameGenerator != null && entityNameGenerator.IsEntityNameTemplate(name, out prefix))
            {
                return entityNameGenerator.GetNextEntityName(prefix, GetUserSiblingProjectNames(), ProjectNumberingFormat);
            }
            return name;
        }

        /// <summary>
        /// Resolves a project name template to its generated name, returning the resolved name.
        /// </summary>
        protected virtual string ApplyProjectName(ProjectDetailsDto templateProject)
        {
            // A null name stays null. The DTO is changed in place, so the caller's object carries
            // the resolved name afterwards.
            if (templateProject.Name != null)
            {
                templateProject.Name = ResolveProjectName(templateProject.Name);
            }
            return templateProject.Name;
        }

        public async Task Delete(Guid ProjectId)
        {
            //EF doesn't have cascade functionality
            //As such deleting the project doesn't remove its child entities, so we need to do it manually

            using (var trans = repo.BeginTransaction("delete-project"))
            {
                // Dependent rows are removed before the project row, all inside the transaction
                // opened above, and a rollback is attempted on any exception before it is
                // rethrown.
                try
                {
                    await repo.DeleteFromQuery<PesEsCalculationResult>(r => r.ProjectId == ProjectId);
                    await repo.DeleteFromQuery<PlanningCalculationResult>(r => r.ProjectId == ProjectId);
                    await repo.DeleteFromQuery<AnalysisError>(r => r.ProjectId == ProjectId);
                    await repo.DeleteFromQuery<EncumberanceResult>(r => r.ProjectId == ProjectId);
                    await repo.DeleteFromQuery<AnalysisFeature>(r => r.Feature.HostProjectId == ProjectId);
                    // Relationships are removed from both ends, once where the Es feature is
                    // hosted by this project and once where the Pes feature is.
                    await repo.DeleteFromQuery<FeatureRelationship>(e => e.Es.HostProjectId == ProjectId);
                    await repo.DeleteFromQuery<FeatureRelationship>(e => e.Pes.HostProjectId == ProjectId);
                    await repo.DeleteFromQuery<PlacementAnalysisSet>(s => s.HostProjectId == ProjectId);
                    await repo.DeleteFromQuery<OperatingLineCell>(c => c.FromOperatingLine.ProjectId == ProjectId);

                    // The project is handed to the repository's delete as a query; the
                    // SaveChangesAsync below writes it, and only then is the transaction
                    // committed.
                    var project = repo.Get<Project>().Where(p => p.Id == ProjectId);
                    repo.Delete(project);

                    await repo.SaveChangesAsync();
                    await trans.CommitAsync();
                }
                catch
                {
                    try { trans.Rollback(); } catch { /* the delete's own failure is the error worth reporting */ }
                    throw;
                }
            }
        }

        public async Task<ProjectDetailsDto> Add(ProjectDetailsDto template, ProjectAddOptions options = null)
        {
            // A caller-supplied id is kept; only an empty one gets a new Guid, so the returned DTO
            // carries the id the project was saved under.
            if (template.Id.IsEmpty())
            {
                template.Id = Guid.NewGuid();
            }

            // Criteria ids are filled before mapping so the mapped project and SyncCriteria below
            // match each posted criterion by the same id.
            if (template.Criteria != null)
            {
                template.Criteria
                    .Where(c => c.Id.IsEmpty())
                    .ForEach(c => c.Id = Guid.NewGuid());
            }

            // Name templates are resolved unless options says the name is final; a null options
            // object counts as not final.
            if (options?.NameIsFinal != true)
            {
                ApplyProjectName(template);
            }

            var creatingUser = repo.Get<User>().FirstOrDefault(u => u.Id == TheUserId);
            // Archived status survives only when all four hold: the caller asked to preserve it,
            // the template is Archived, the creating user row exists, and that user has the
            // ProjectWriter system role. Otherwise the project is created Active.
            var keepArchived = options?.PreserveArchivedStatus == true
                && template.Status == ProjectState.Archived
                && creatingUser != null
                && creatingUser.SystemRole.HasFlag(SystemRole.ProjectWriter);

            // Every check runs before the entity is mapped or added, so a rejected template stages
            // nothing in the repository. Passing no existing project means any hosted basemap
            // reference gets the attach check.
            await ValidateHostedBasemapAsync(template, existing: null);
            ValidateDecorationStyles(template.DecorationStyles);
            LabelFieldLimits.ValidateFeatureLabels(template.FeatureLabels, stored: null);
            // A non-null reason means the projection is not metre-based; it is turned into the
            // user-facing message.
            var nonMetre = UnitRegistry.NonMetreProjectionReason(template.ProjectionDef, template.Srid);
            if (nonMetre != null)
                throw new TorridorValidationException(UnitRegistry.NonMetreProjectionMessage(nonMetre));
            template.InstallationDescription = InstallationDescriptionLimits.NormaliseAndValidate(template.InstallationDescription);
            // Normalise + length-check each provided contact / role field (null stays "not provided"), so the
            // mapped project never carries over-long contact text that would fail to save and 500 here.
            SubmittalContactLimits.NormaliseAndValidate(template);

            var project = mapper.Map<ProjectDetailsDto, Project>(template);

            project.Status = keepArchived ? ProjectState.Archived : ProjectState.Active;
            project.CreatedByUserId = TheUserId;

            // Creation dates are UTC. The editor normally sends no date and the server stamps "now"; the move/copy/import flows
            // carry the source date forward and say so with PreserveDateCreated (or a sentinel), otherwise a copied
            // project would be mislabelled as created today. ToUniversalTime normalises local-kind input; UTC stays UTC.
            var requestedCreated = project.DateCreated;
            // Traced cases: null options gives now; a preserved default DateTime gives now; a
            // preserved Local value is converted to UTC; a preserved Unspecified value keeps the
            // same clock time relabelled as UTC with no shift; a preserved Utc value is kept as
            // mapped.
            if (options?.PreserveDateCreated != true || requestedCreated == default)
                project.DateCreated = DateTime.UtcNow;
            else if (requestedCreated.Kind == DateTimeKind.Local)
                project.DateCreated = requestedCreated.ToUniversalTime();
            else if (requestedCreated.Kind == DateTimeKind.Unspecified)
                project.DateCreated = DateTime.SpecifyKind(requestedCreated, DateTimeKind.Utc);

            // The origin is parsed from WKT; a geometry that is not a point fails the cast, and
            // SRID 4326 is set on the parsed point whatever the text held.
            WKTReader reader = new WKTReader();
            project.GeographicOrigin =
                (NetTopologySuite.Geometries.Point)reader.Read(template.WktGeographicOriginPoint);
            project.GeographicOrigin.SRID = 4326; //WGS84

            // The instance returned by the repository is used from here on, so the criteria sync
            // and membership row refer to the added entity.
            project = repo.Add(project);

            // Criteria are synced after the add so new ProjectCriteria rows take this project's Id
            // as their host.
            SyncCriteria(template, project);

            // Project writers and admins start with every role on their own project, and everyone else
            // as a reader and writer. A missing user row also falls to reader and writer.
            var creatorRole = (creatingUser != null
                && (creatingUser.SystemRole.HasFlag(SystemRole.ProjectWriter)
                    || creatingUser.SystemRole.HasFlag(SystemRole.ProjectAdmin)))
                ? ProjectRole.All
                : ProjectRole.ProjectUser;
            // The creator's membership row gets a new id; nothing is written until the SaveChanges
            // below stores the project, criteria and membership in one call.
            var projectUser = new ProjectUser
            {
                Id = Guid.NewGuid(),
                ProjectId = project.Id,
                UserId = TheUserId,
                Role = creatorRole
            };

            repo.Add(projectUser);

            repo.SaveChanges();

            // The result is mapped from the entity, not from the template, so values set here
            // rather than posted, such as status and creation date, are what the mapping sees.
            return mapper.Map<ProjectDetailsDto>(project);
        }

        /// <summary>
        /// Maps the posted project details onto the stored project. Status, creation date, SRID and
        /// projection are kept from the stored project; the <paramref name="metadata"/> argument says
        /// how the metadata part is meant (see <see cref="ProjectMetadataUpdate"/>).
        /// </summary>
        public async Task<ProjectDetailsDto> Update(ProjectDetailsDto template, ProjectMetadataUpdate metadata,
            ProjectDetailsDto metadataBaseline = null)
        {
            // Restore compares against the baseline, so it cannot run without one; other modes may
            // run without a baseline, in which case any non-null posted field counts as changed.
            if (metadata == ProjectMetadataUpdate.Restore && metadataBaseline == null)
                throw new InvalidOperationException("Restoring project details requires a baseline snapshot.");

            // Loaded with the projectDetails navigations; First throws when no project has this
            // id.
            var dbProjectGraph = repo.Get<Project>(projectDetails).Where(p => p.Id == template.Id).First();

            // Styles are only re-validated when they differ from the stored string, so a stored
            // value over the byte limit does not block unrelated edits.
            if (template.DecorationStyles != dbProjectGraph.DecorationStyles)
            {
                ValidateDecorationStyles(template.DecorationStyles);
            }
            LabelFieldLimits.ValidateFeatureLabels(template.FeatureLabels, dbProjectGraph.FeatureLabels);
            await ValidateHostedBasemapAsync(template, dbProjectGraph);

            // Each metadata field starts at its stored value and is replaced below only when the
            // posted value counts as changed; these locals are written back after the mapper runs,
            // so the map cannot overwrite them.
            var name = dbProjectGraph.Name;
            var installationName = dbProjectGraph.InstallationName;
            var installationDescription = dbProjectGraph.InstallationDescription;
            var location = dbProjectGraph.ProjectLocation;
            var organization = dbProjectGraph.Organization;
            var contactValues = SubmittalContactLimits.Fields.ToDictionary(f => f, f => f.FromEntity(dbProjectGraph));
            if (metadata != ProjectMetadataUpdate.Preserve)
            {
                var isRestore = metadata == ProjectMetadataUpdate.Restore;
                // Example: baseline Name "Depot", posted "Depot", stored "Yard" after another
                // edit: not changed, so "Yard" is kept. Posted "Depot 2" counts as changed and
                // goes through ResolveChangedName. The comparison is ordinal, so changes in case
                // or spacing count.
                bool changed(string posted, string baseline) =>
                    metadataBaseline == null ? posted != null : !string.Equals(posted, baseline, StringComparison.Ordinal);

                // In Restore mode the posted value is written exactly as sent, with no trimming,
                // length check or template resolution; other modes normalise and validate it
                // against the stored value.
                if (changed(template.Name, metadataBaseline?.Name))
                    name = isRestore ? template.Name : ResolveChangedName(template.Name, dbProjectGraph.Name);
                if (changed(template.InstallationName, metadataBaseline?.InstallationName))
                    installationName = isRestore ? template.InstallationName : ResolveChangedOptional(template.InstallationName, dbProjectGraph.InstallationName, "Installation");
                if (changed(template.InstallationDescription, metadataBaseline?.InstallationDescription))
                    installationDescription = isRestore ? template.InstallationDescription : InstallationDescriptionLimits.NormaliseAndValidate(template.InstallationDescription);
                if (changed(template.ProjectLocation, metadataBaseline?.ProjectLocation))
                    location = isRestore ? template.ProjectLocation : ResolveChangedOptional(template.ProjectLocation, dbProjectGraph.ProjectLocation, "Location");
                if (changed(template.Organization, metadataBaseline?.Organization))
                    organization = isRestore ? template.Organization : ResolveChangedOptional(template.Organization, dbProjectGraph.Organization, "Organization");

                // Contact fields follow the same rule, one entry per field in
                // SubmittalContactLimits.Fields, reading posted and baseline values through each
                // field's accessors.
                foreach (var field in SubmittalContactLimits.Fields)
                {
                    if (changed(field.FromDto(template), metadataBaseline == null ? null : field.FromDto(metadataBaseline)))
                        contactValues[field] = isRestore ? field.FromDto(template) : field.NormaliseAndValidate(field.FromDto(template));
                }
            }

            // Captured before the map copies the template over dbProjectGraph, then restored, so
            // Update never changes status, creation date, SRID or projection.
            var status = dbProjectGraph.Status;
            var created = dbProjectGraph.DateCreated;
            var srid = dbProjectGraph.Srid;
            var projectionDef = dbProjectGraph.ProjectionDef;

            // Maps into the loaded instance, so the changes land on the entity the repository
            // already holds.
            var dbProject = mapper.Map<ProjectDetailsDto, Project>(template, dbProjectGraph);
            dbProject.Name = name;
            dbProject.InstallationName = installationName;
            dbProject.InstallationDescription = installationDescription;
            dbProject.ProjectLocation = location;
            dbProject.Organization = organization;
            foreach (var edit in contactValues)
                edit.Key.ToEntity(dbProject, edit.Value);
            dbProject.Status = status;
            dbProject.DateCreated = created;
            dbProject.Srid = srid;
            dbProject.ProjectionDef = projectionDef;
            
            // Same origin parsing as in Add: a non-point geometry fails the cast, and SRID 4326 is
            // set after parsing.
            WKTReader reader = new WKTReader();
            dbProject.GeographicOrigin = (NetTopologySuite.Geometries.Point)reader.Read(template.WktGeographicOriginPoint);
            dbProject.GeographicOrigin.SRID = 4326; //WGS84

            // The project's own fields are saved first; criteria changes are applied and saved in
            // a second call.
            await repo.SaveChangesAsync();

            SyncCriteria(template, dbProject);

            await repo.SaveChangesAsync();


            // Reloaded with the same navigations so the returned DTO shows the saved criteria and
            // related rows.
            var updatedProject = repo.Get<Project>(projectDetails).Where(p => p.Id == template.Id).First();

            return mapper.Map<ProjectDetailsDto>(updatedProject);
        }

        public async Task<ProjectDetailsDto> UpdateMetadata(Guid projectId, ProjectMetadataDto template)
        {
            if (template == null)
                throw new TorridorValidationException("Project details are required.");

            // Unlike Update, name and the three optional fields are always written: name is
            // required, and the others are trimmed with blank becoming null, so leaving one out
            // clears it. Description and contacts are applied only when supplied.
            var name = template.Name?.Trim();
            var installationName = NormalizeOptional(template.InstallationName);
            var location = NormalizeOptional(template.ProjectLocation);
            var organization = NormalizeOptional(template.Organization);

            if (string.IsNullOrWhiteSpace(name))
                throw new TorridorValidationException("Project Name is required.");
            ValidateMetadataLength(name, "Project Name");
            ValidateMetadataLength(installationName, "Installation");
            ValidateMetadataLength(location, "Location");
            ValidateMetadataLength(organization, "Organization");
            // True when a description was supplied; the normalised value is computed either way
            // but only applied when supplied.
            var installationDescription = template.InstallationDescription != null;
            var normalizedInstallationDescription = InstallationDescriptionLimits.NormaliseAndValidate(template.InstallationDescription);
            // Presence decides what this endpoint may apply: null leaves the stored value untouched,
            // while a supplied empty/whitespace value clears it.
            var contactEdits = SubmittalContactLimits.Fields.Where(f => f.FromMetadata(template) != null)
                .Select(f => (Field: f, Normalised: f.NormaliseAndValidate(f.FromMetadata(template)))).ToList();

            // All validation above runs before the load; a missing project is reported as a
            // validation error rather than an exception from First.
            var dbProject = repo.Get<Project>()
                .Where(p => p.Id == projectId)
                .FirstOrDefault()
                ?? throw new TorridorValidationException("Project not found.");

            // Name resolution runs only when the trimmed name differs from the trimmed stored one,
            // so resaving an unchanged project never renumbers it. A template with a blank prefix
            // is rejected, and the resolved name is checked again because numbering can lengthen
            // it.
            if (!string.Equals(name, dbProject.Name?.Trim(), StringComparison.Ordinal))
            {
                var prefix = string.Empty;
                if (entityNameGenerator != null && entityNameGenerator.IsEntityNameTemplate(name, out prefix) && string.IsNullOrWhiteSpace(prefix))
                    throw new TorridorValidationException("Project Name is required.");

                name = ResolveProjectName(name);
                if (string.IsNullOrWhiteSpace(name))
                    throw new TorridorValidationException("Project Name is required.");
                ValidateMetadataLength(name, "Project Name");
            }

            dbProject.Name = name;
            dbProject.InstallationName = installationName;
            dbProject.ProjectLocation = location;
            dbProject.Organization = organization;
            if (installationDescription)
                dbProject.InstallationDescription = normalizedInstallationDescription;
            contactEdits.ForEach(c => c.Field.ToEntity(dbProject, c.Normalised));
            repo.Update(dbProject);

            // A concurrency conflict on save is turned into a validation error asking the user to
            // reload.
            try
            {
                await repo.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                throw new TorridorValidationException(
                    "This project was changed or deleted by someone else. Reload and try again.");
            }

            var updatedProject = repo.Get<Project>(projectDetails)
                .Where(p => p.Id == projectId)
                .FirstOrDefault()
                ?? throw new TorridorValidationException("Project not found.");

            return mapper.Map<ProjectDetailsDto>(updatedProject);
        }

        public async Task<ProjectDetailsDto> UpdateDecorationStyles(
            Guid projectId,
            ProjectDecorationStylesDto template)
        {
            // Only DecorationStyles changes here; a null value passes the size check and is
            // stored, clearing the style.
            if (template == null)
                throw new TorridorValidationException("Markup style is required.");
            ValidateDecorationStyles(template.DecorationStyles);

            var dbProject = repo.Get<Project>()
                .Where(p => p.Id == projectId)
                .FirstOrDefault()
                ?? throw new TorridorValidationException("Project not found.");

            dbProject.DecorationStyles = template.DecorationStyles;
            repo.Update(dbProject);

            await repo.SaveChangesAsync();

            var updatedProject = repo.Get<Project>(projectDetails)
                .Where(p => p.Id == projectId)
                .FirstOrDefault()
                ?? throw new TorridorValidationException("Project not found.");

            return mapper.Map<ProjectDetailsDto>(updatedProject);
        }

        static void ValidateDecorationStyles(string value)
        {
            if (value == null) return;
            // Size is measured in UTF-8 bytes, not characters, so non-ASCII text reaches the limit
            // sooner; null is accepted.
            if (Encoding.UTF8.GetByteCount(value) > ProjectDecorationStylesDto.DecorationStylesMaxBytes)
                throw new TorridorValidationException("Markup style is too large.");
        }
        static string NormalizeOptional(string value)
        {
            // Example: "  " becomes null, " Site A " becomes "Site A".
            var normalized = value?.Trim();
            return string.IsNullOrEmpty(normalized) ? null : normalized;
        }
        static string ResolveChangedName(string posted, string stored)
        {
            // Example: posted " Depot " against stored "Depot " trims to equal strings, so the
            // stored value is returned untouched; posted "  " throws; anything else is returned
            // trimmed after the length check. No template resolution happens here.
            var normalized = posted?.Trim();
            if (string.Equals(normalized, stored?.Trim(), StringComparison.Ordinal)) return stored;
            if (string.IsNullOrWhiteSpace(normalized))
                throw new TorridorValidationException("Project Name is required.");
            ValidateMetadataLength(normalized, "Project Name");
            return normalized;
        }
        static string ResolveChangedOptional(string posted, string stored, string fieldName)
        {
            // Values equal after normalising return the stored string untouched, so
            // whitespace-only differences never rewrite it; otherwise the normalised value,
            // possibly null, is length-checked and returned.
            var normalized = NormalizeOptional(posted);
            if (string.Equals(normalized, NormalizeOptional(stored), StringComparison.Ordinal)) return stored;
            ValidateMetadataLength(normalized, fieldName);
            return normalized;
        }
        static void ValidateMetadataLength(string value, string fieldName)
        {
            // Null passes; length counts UTF-16 characters against ProjectMetadataMaxLength.
            if (value != null && value.Length > ProjectMetadataDto.ProjectMetadataMaxLength)
                throw new TorridorValidationException(
                    $"{fieldName} must be 255 characters or fewer.");
        }
        async Task ValidateHostedBasemapAsync(ProjectDetailsDto template, Project existing)
        {
            // Only the hosted basemap may carry an imagery reference. An existing hosted project whose
            // reference is unchanged needs no fresh attach check.
            if (!BaseMapTypes.IsHostedReference(template.Basemap?.BasemapId)) return;
            // A basemap that is not hosted skips every check; a hosted one must carry an imagery
            // id parsable from BaseMapUrl.
            if (!BaseMapTypes.TryParseHostedImageryId(template.BaseMapUrl, out var imageryId))
                throw new TorridorValidationException("A hosted basemap requires a valid imagery reference.");

            // Skips the attach check when the stored project has basemap id 99 and the same URL
            // ignoring case; Add passes no stored project, so there the check always runs.
            if (existing?.BasemapId == 99
                && string.Equals(existing.BaseMapUrl, template.BaseMapUrl, StringComparison.OrdinalIgnoreCase))
                return;

            // Any exception from the imagery service propagates out of Add or Update before
            // anything is saved.
            await imageryBo.EnsureUserCanAttachAsync(imageryId);
        }

        private void SyncCriteria(ProjectDetailsDto template, Project target)
        {
            // Null lists on either side become empty ones before syncing; items are matched by Id,
            // and the callbacks handle removed, added and matched items.
            if (template.Criteria == null)
                template.Criteria = new List<ProjectDetailsDto.ProjectCriteriaInfo>();
            if (target.Criteria == null)
                target.Criteria = new List<ProjectCriteria>();

            EntitySetUtils<ProjectDetailsDto.ProjectCriteriaInfo, ProjectCriteria, Guid>.SynchEntityLists(
                template.Criteria,
                target.Criteria,
                null,
                null,
                item => item.Id,
                originalItem => originalItem.Id,
                deleted =>
                {
                    // Removed from the navigation collection and from the repository both.
                    target.Criteria.Remove(deleted);
                    repo.Delete(deleted);
                },
                added =>
                {
                    // An added criterion with an empty id gets one here; Add has usually filled it
                    // already.
                    if (added.Id.IsEmpty())
                    {
                        added.Id = Guid.NewGuid();
                    }

                    // The new row is hosted by target.Id, which must already be set.
                    var saved = new ProjectCriteria
                    {
                        Id = added.Id,
                        HostProjectId = target.Id,
                        Criteria = added.Criteria,
                        MaxNeq = added.MaxNeq,
                        SearchDistance = added.SearchDistance,
                        Notes = added.Notes
                    };

                    target.Criteria.Add(saved);
                    repo.Add(saved);
                    return saved;
                },
                (source, item) =>
                {
                    // Only Notes, SearchDistance and MaxNeq are copied onto a matched row; its
                    // Criteria value is left as stored.
                    item.Notes = source.Notes;
                    item.SearchDistance = source.SearchDistance;
                    item.MaxNeq = source.MaxNeq;

                    repo.Update(item);
                }
            );
        }

        public Task<ProjectDetailsDto> Default()
        {
            // Builds an unsaved template with a new Id; its name is a template for DefaultName, so
            // Add numbers it unless told the name is final.
            ProjectDetailsDto returnVal = new ProjectDetailsDto();
            returnVal.Id = Guid.NewGuid();
            returnVal.Name = entityNameGenerator.CreateNameTemplate(this.DefaultName);

            // Both preference sections are read in one untracked query.
            var userPreferences = repo.Get<UserPreferences>()
                .AsNoTracking()
                .Where(p => p.UserId == TheUserId && (p.Section == "newProject" || p.Section == "mapBehavior"))
                .ToList();
            var mapBehavior = PreferenceDocument.ReadOrNull<MapBehaviorPreferencesDto>(
                userPreferences.FirstOrDefault(p => p.Section == "mapBehavior")?.Document);
            // Stored preference documents may hold numbers outside the enum. Anything undefined,
            // or a missing document, falls back to SI.
            returnVal.DataMeasurementUnits = mapBehavior?.WorkingUnits is { } workingUnits && System.Enum.IsDefined(workingUnits)
                ? workingUnits
                : UnitSystem.SI;

            var preferences = PreferenceDocument.ReadOrNull<NewProjectPreferencesDto>(
                userPreferences.FirstOrDefault(p => p.Section == "newProject")?.Document);
            // None is a defined member, so it is excluded explicitly. Anything else invalid
            // falls back to Conservative.
            returnVal.AnalysisDefaultValues = preferences?.AnalysisDefaultValues is { } analysisDefaultValues
                && System.Enum.IsDefined(analysisDefaultValues)
                && analysisDefaultValues != AnalysisDefault.None
                    ? analysisDefaultValues
                    : AnalysisDefault.Conservative;

            // The user's preferred basemap applies only when it is usable as a default.
            // Missing, stale or unusable values fall back to the public default;
            // a non-selectable stored row is never returned as project truth.
            BaseMap selected = null;
            // A stored basemap id is used only when the row exists and its type is usable as a
            // default.
            if (preferences?.BasemapId is int basemapId)
            {
                var candidate = repo.Get<BaseMap>()
                    .FirstOrDefault(b => b.BaseMapId == basemapId);
                if (candidate != null && BaseMapTypes.IsUsableAsDefault(candidate.Type))
                    selected = candidate;
            }
            // Fallback row with BaseMapId 1; First throws if that row is absent.
            selected ??= repo.Get<BaseMap>().First(b => b.BaseMapId == 1);

            returnVal.Basemap = new ProjectDetailsDto.BasemapInfo
            {
                BasemapId = selected.BaseMapId,
                Type = selected.Type,
                DefaultUrl = selected.DefaultUrl,
                Name = selected.Name
            };

            // Nothing is awaited; the result is wrapped in a completed task to fit the async
            // interface.
            return Task.FromResult(returnVal);
        }

        public IEnumerable<UserProjectInfo> Get()
        {
            // ProjectTo turns the query into UserProjectInfo and runs when enumerated; it lists
            // every membership row for the user whatever the role or status, unlike
            // GetUserSiblingProjectNames.
            var userProjects = repo.Get<ProjectUser>()
                .Where(u => u.UserId == TheUserId);

            return mapper.ProjectTo<UserProjectInfo>(userProjects);
        }

        /// <summary>
        /// Navigation paths passed to repo.Get; Update, the metadata endpoints and Details all load
        /// with them.
        /// </summary>
        private readonly static string[] projectDetails = new[] { "Layers", "Attributes", "Criteria", "Basemap", "Users.User", "AccessRequests.User" };

        public Task<ProjectDetailsDto> Details(Guid ProjectId)
        {
            // First throws when no project has the id, whereas the metadata endpoints report
            // "Project not found." instead.
            var projects = repo.Get<Project>(projectDetails).Where(p => p.Id == ProjectId);
            return Task.FromResult(mapper.Map<Project, ProjectDetailsDto>(projects.First()));
        }

    }
}
