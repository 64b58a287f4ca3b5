/*
 * Project operations sit between callers and the persistence services: most public methods first
 * authorize the current user through the auth service, then delegate the work to the project,
 * feature or import/export services or to the repository, and finally push change notifications
 * for the project, its features or each affected user's details. The three membership methods
 * share one sequence: open a transaction, lock the project row with SELECT ... FOR UPDATE, clear
 * the change tracker, reload the project with its members, check the end state, save, commit, and
 * only then notify. UpdateWithSegmentation runs a face reconcile in three steps: it begins a
 * batch, syncs each stored feature against it, then completes the batch after saving, and stamps
 * and notifies whatever the batch reports. Backup export works in two calls: GetArchiveManifest
 * lists the projects, and ExportArchiveLines streams one snapshot or error line per manifest
 * entry, then a footer.
 */
using AutoMapper;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.Commands.Feature;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common;
using Torridor.Common.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torridor.Business.BO
{
    /// <summary>
    /// MyProjects BusinessObject class implementation
    /// </summary>
    public class MyProjectsBusinessObject : IMyProjectsBusinessObject
    {
        /// <summary>
        /// Collaborators injected through the constructor and assigned only there; every method
        /// below reads them and none replaces them.
        /// </summary>
        IUserDetailsService uds;
        IMapper map;
        IProjectEditService pe;
        IFeatureEditService fe;
        IProjectExportImportService ie;
        INotificationService sn;
        IAuthService auth;
        ITorridorRepository repo;
        IPlacementAnalysisBusinessObject analysis;
        ILogger<MyProjectsBusinessObject> logger;

        public MyProjectsBusinessObject(IUserDetailsService UserDetailsService, IMapper Mapper, IProjectEditService ProjectEditService, IFeatureEditService FeatureEditService, IProjectExportImportService ImportExportService, INotificationService NotificationService, IAuthService AuthService, ITorridorRepository Repo, IPlacementAnalysisBusinessObject PlacementAnalysisBo, ILogger<MyProjectsBusinessObject> Logger)
        {
            uds = UserDetailsService;
            map = Mapper;
            pe = ProjectEditService;
            fe = FeatureEditService;
            ie = ImportExportService;
            sn = NotificationService;
            auth = AuthService;
            repo = Repo;
            analysis = PlacementAnalysisBo;
            logger = Logger;
        }

        /// <summary>
        /// Retrieve default template for a new project
        /// </summary>
        /// <returns>Project/> entity</returns>
        public Task<ProjectDetailsDto> Default()
        {
            // A new-project template needs the ProjectWriter system role, while actually creating
            // a project in Add needs ProjectAdmin.
            this.auth.AuthorizeSystemUser(SystemRole.ProjectWriter);
            return this.pe.Default();
        }

        /// <summary>
        /// Creates a new project, establishes the current user as project owner
        /// </summary>
        /// <param name="template">Project parameters</param>
        /// <returns></returns>
        public async Task<ProjectDetailsDto> Add(ProjectDetailsDto template)
        {
            // The authorized user returned here is the one whose details are refreshed below,
            // since creating a project changes that user's owned projects and permissions.
            var user = this.auth.AuthorizeSystemUser(SystemRole.ProjectAdmin);

            var project = await this.pe.Add(template);

            // notify user permissions and owned projects changed
            var updUser = this.uds.GetDetails(user.Id);
            var updDto = this.map.Map<UserDetailsDto>(updUser);

            await this.sn.NotifyUserUpdated(updDto);

            return project;
        }

        /// <summary>
        /// ARCHIVE project - flag as inactive
        /// </summary>
        /// <param name="ProjectId"></param>
        /// <returns></returns>
        public async Task Archive(Guid ProjectId)
        {
            var user = this.auth.AuthorizeProjectWriter(ProjectId);

            // Details is loaded before the status change so its Users list can drive the per-user
            // notifications below; it also stamps the caller's LastProjectAccess and saves that on
            // its own.
            var details = await this.Details(ProjectId);

            // The project entity is reached through the authorized membership record, so the
            // status change is made on the tracked instance the auth call loaded.
            user.Project.Status = ProjectState.Archived;

            this.repo.Update(user.Project);

            await this.repo.SaveChangesAsync();

            await this.sn.NotifyProjectStatusChanged(user.ProjectId, user.Project.Status);

            // Each member gets a fresh UserDetailsDto, because archiving changes their counts of
            // active projects.
            foreach (var u in details.Users)
            {
                // notify user count changed
                var updUser = this.uds.GetDetails(u.UserId);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }
        }

        /// <summary>
        /// Return project to active status
        /// </summary>
        /// <param name="ProjectId"></param>
        /// <returns></returns>
        public async Task Restore(Guid ProjectId)
        {
            // Restore authorizes against a project that must currently be Archived, accepting
            // either the ProjectWriter system role or the ProjectWriter project role together with
            // an active user state.
            var user = this.auth.AuthorizeProjectAccess(ProjectId, ProjectState.Archived, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter);

            user.Project.Status = ProjectState.Active;

            this.repo.Update(user.Project);

            await this.repo.SaveChangesAsync();

            // Unlike Archive, the member list is read only after the project has been saved as
            // Active again.
            var details = await this.Details(ProjectId);

            await this.sn.NotifyProjectStatusChanged(user.ProjectId, user.Project.Status);

            foreach (var u in details.Users)
            {
                // notify user count changed
                var updUser = this.uds.GetDetails(u.UserId);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }
        }

        /// <summary>
        /// Mark project as deleted
        /// </summary>
        /// <param name="ProjectId"></param>
        public async Task Delete(Guid ProjectId)
        {
            this.auth.AuthorizeProjectDeleter(ProjectId);

            // The member list is captured before the delete so the per-user notifications still
            // have the users to refresh once the project is gone.
            var details = await this.Details(ProjectId);

            await this.pe.Delete(ProjectId);

            await this.sn.NotifyProjectDeleted(ProjectId);

            foreach (var u in details.Users)
            {
                // notify user count changed
                var updUser = this.uds.GetDetails(u.UserId);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }
        }

        /// <summary>
        /// Retrieves map dashboard data for project
        /// </summary>
        /// <param name="ProjectId"></param>
        /// <returns>ProjectDash/> entity</returns>
        public async Task<ProjectDash> Dash(Guid ProjectId) {
            var user = this.auth.AuthorizeProjectReader(ProjectId);

            var project = await this.pe.Details(ProjectId);

            // None of the three LINQ queries below is enumerated here; each runs when the matching
            // sequence on the returned dashboard is enumerated.
            var query = this.repo.Get<PesEsCalculationResult>();

            // Calculation results for features hosted in this project are grouped by the sited
            // hazard's criteria; e.g. a criteria with 5 results, 2 flagged IsViolation, yields
            // violations = 2, and a criteria with none flagged still appears with 0.
            var violations = query
                .Where(c => c.Feature.Feature.HostProjectId == ProjectId)
                .GroupBy(c => c.SitedHzd.Criteria)
                .Select(c => new ProjectDash.ViolationSummary
                {
                    criteriaName = c.Key,
                    violations = c.Count(c => c.IsViolation)
                });

            var query2 = this.repo.Get<FeatureCat>();

            // Counts feature categories per distinct (Cat, Criteria) pair, so the same category
            // under two criteria produces two summary rows.
            var featureCats = query2
                .Where(c => c.HostFeature.HostProjectId == ProjectId)
                .GroupBy(c => new { cat = c.Cat, criteria = c.Criteria })
                .Select(g => new ProjectDash.FeatureCatSummary
                {
                    count = g.Count(),
                    criteriaName = g.Key.criteria,
                    cat = g.Key.cat,
                });

            var query3 = this.repo.Get<MapFeature>();

            // Features are grouped by their Layer entity, and each group reports the layer's Id
            // and Name with its feature count.
            var layerSummaries = query3
                .Where(l => l.HostProjectId == ProjectId)
                .GroupBy(l => l.Layer)
                .Select(g => new ProjectDash.LayerSummary
                {
                    layerId = g.Key.Id,
                    featureCount = g.Count(),
                    layerName = g.Key.Name
                });

            // Equality, not HasFlag: only a member whose role is exactly ProjectReader loses the
            // other members' LastOpened values, and a reader holding any extra flag keeps them.
            if (user.Role == ProjectRole.ProjectReader)
            {
                project.Users.ForEach(u => u.LastOpened = null);
            }


            // Members without the Administrator flag never receive pending access requests or any
            // of the share-link fields.
            if (!user.Role.HasFlag(ProjectRole.Administrator))
            {
                project.AccessRequests = null;
                project.ShareToken = null;
                project.ShareExpires = null;
                project.ShareMemo = null;
            }

            return new ProjectDash()
            {
                projectDetails = project,
                violations = violations,
                featureCats = featureCats,
                layerSummaries = layerSummaries
            };
        }


        /// <summary>
        /// Retrieves project details and records the user's last access
        /// </summary>
        /// <param name="ProjectId"></param>
        /// <returns>Project/> entity</returns>
        public Task<ProjectDetailsDto> Details(Guid ProjectId)
        {
            var user = this.auth.AuthorizeProjectReader(ProjectId);

            // The access stamp is saved synchronously before the details are loaded, so every call
            // to Details, including the internal ones from Archive, Restore and Delete, records an
            // access for the caller.
            user.LastProjectAccess = DateTime.UtcNow;
            this.repo.Update(user);
            this.repo.SaveChanges();

            return this.pe.Details(ProjectId);
        }

        /// <summary>
        /// Lists the current user's projects
        /// </summary>
        /// <returns>Project/> entities</returns>
        public IEnumerable<UserProjectInfo> Get()
        {
            // Any user with the ProjectReader system role may list projects; the project service
            // decides which ones belong to the caller.
            this.auth.AuthorizeSystemUser(SystemRole.ProjectReader);
            return this.pe.Get();
        }

        /// <summary>
        /// Updates project metadata
        /// </summary>
        /// <param name="template"></param>
        /// <returns>ProjectDetailsDto/> entity</returns>
        public async Task<ProjectDetailsDto> Update(ProjectDetailsDto template)
        {
            this.auth.AuthorizeProjectWriter(template.Id);

            // Metadata is passed in Preserve mode; UpdateWithSegmentation instead passes its
            // caller's mode together with a baseline.
            var project = await this.pe.Update(template, ProjectMetadataUpdate.Preserve);

            await this.sn.NotifyProjectUpdated(project.Id, project);

            // Every member listed on the updated project is refreshed, because their usage figures
            // may change with the project.
            foreach (var u in project.Users.Select(uu => uu.UserId))
            {
                // notify user usage changed
                var updUser = this.uds.GetDetails(u);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }

            return project;
        }

        /// <summary>
        /// Saves project metadata edits; returns the updated row.
        /// </summary>
        public async Task<ProjectMetadataDto> UpdateMetadata(Guid projectId, ProjectMetadataDto template)
        {
            this.auth.AuthorizeProjectWriter(projectId);

            var project = await this.pe.UpdateMetadata(projectId, template);

            await this.sn.NotifyProjectUpdated(projectId, project);

            foreach (var u in project.Users.Select(uu => uu.UserId))
            {
                var updUser = this.uds.GetDetails(u);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }

            // The result is a new metadata DTO rebuilt from the saved project, so it reflects the
            // stored values rather than the submitted template.
            var ret = new ProjectMetadataDto
            {
                Name = project.Name,
                InstallationName = project.InstallationName,
                InstallationDescription = project.InstallationDescription,
                ProjectLocation = project.ProjectLocation,
                Organization = project.Organization,
            };
            // Each contact-limit field descriptor reads its value from the saved project DTO and
            // writes it into the result, so a field added to SubmittalContactLimits.Fields is
            // carried over without changing this method.
            foreach (var field in SubmittalContactLimits.Fields)
                field.ToMetadata(ret, field.FromDto(project));

            return ret;
        }

        /// <summary>
        /// Saves the project's decoration-styles config (only); returns it.
        /// </summary>
        public async Task<ProjectDecorationStylesDto> UpdateDecorationStyles(Guid projectId, ProjectDecorationStylesDto template)
        {
            this.auth.AuthorizeProjectWriter(projectId);

            var project = await this.pe.UpdateDecorationStyles(projectId, template);

            // Only the project notification is sent here; unlike Update and UpdateMetadata, no
            // member details are refreshed.
            await this.sn.NotifyProjectUpdated(projectId, project);

            return new ProjectDecorationStylesDto
            {
                DecorationStyles = project.DecorationStyles
            };
        }

        /// <summary>
        /// Applies a project + unit-polygon edit set, reloads the stored features,
        /// stamps the edited analysis slots and notifies the affected clients.
        /// </summary>
        /// <param name="template">Project set + unit-polygon features.</param>
        /// <param name="metadata">Metadata partition for the project update.</param>
        /// <param name="metadataBaseline">Baseline for the metadata update.</param>
        /// <param name="restoring">Unit-polygon restore mode.</param>
        public async Task<ProjectDetailsDto> UpdateWithSegmentation(ProjectSegmentationUpate template, ProjectMetadataUpdate metadata, ProjectDetailsDto metadataBaseline = null, bool restoring = false)
        {
            // Project-level write access is checked first; the per-feature check below adds a
            // second gate only when features were submitted.
            this.auth.AuthorizeProjectWriter(template.Project.Id);

            // Per-feature gate on the unit-polygon writes; skipped when no
            // features are submitted.
            var templateFeatures = template.Features ?? new List<FeatureDetails>();
            // These submitted ids drive the authorization check, the database load and the final
            // exclusion of partners from the notifications.
            var featureIds = templateFeatures.Select(f => f.Id).ToList();
            if (featureIds.Any())
            {
                this.auth.AuthorizeFeatureWrites(template.Project.Id, featureIds);
            }

            // begin the face reconcile for the submitted polygons before
            // their facilities are synced
            var dbFeatures = new List<MapFeature>();
            // Ids of submitted features whose facility activity changed during this call; they get
            // a new EditTimestamp and an analysis stamp.
            var refacedIds = new List<Guid>();
            // Filled by CompleteFaceReconcile with the partner ids whose rows were touched, and
            // used for the partner notifications at the end.
            var touchedPartners = new HashSet<Guid>();
            // The batch has to be opened before any SyncFaces call, because ReconcileFaceActivity
            // and CompleteFaceReconcile both read the batch it returns.
            var faceBatch = this.fe.BeginFaceReconcile(templateFeatures, template.Project.Id, restoring, false);

            if (!template.FacesOnly)
            {
                // full save: project + features
                var project = await this.pe.Update(template.Project, metadata, metadataBaseline);
                // Server-held values are copied back into the submitted project so the DTO that is
                // returned and notified matches what was stored; Users is not copied, so the loop
                // at the end walks the submitted member list.
                template.Project.Name = project.Name;
                template.Project.InstallationName = project.InstallationName;
                template.Project.InstallationDescription = project.InstallationDescription;
                foreach (var field in SubmittalContactLimits.Fields) field.ToDto(template.Project, field.FromDto(project));
                template.Project.ProjectLocation = project.ProjectLocation;
                template.Project.Organization = project.Organization;
                template.Project.Status = project.Status;
                template.Project.DateCreated = project.DateCreated;
                template.Project.Srid = project.Srid;
                template.Project.ProjectionDef = project.ProjectionDef;
            }

            // load the submitted features from the DB with all includes
            var includes = fe.BuildIncludes(FeatureInclude.All);
            // Features are loaded by id alone with every include; a submitted id that has no
            // stored row makes the dictionary lookup below throw KeyNotFoundException before
            // anything is saved.
            var stored = this.repo.Get<MapFeature>(includes.ToArray())
                .Where(f => featureIds.Contains(f.Id))
                .ToDictionary(f => f.Id);

            // apply face (siting facility) changes against the freshly-loaded inputs
            templateFeatures.ForEach(dtoFeature =>
            {
                var feature = stored[dtoFeature.Id];

                // SyncFaces applies the submitted facilities onto the tracked entity;
                // ReconcileFaceActivity then compares the result against the batch opened earlier.
                this.fe.SyncFaces(dtoFeature, feature);

                // polygons whose facility activity changed count as edits
                if (this.fe.ReconcileFaceActivity(faceBatch, feature))
                {
                    // Each refaced feature gets its own UtcNow EditTimestamp; the analysis stamp
                    // applied further down uses a separate, shared instant.
                    feature.EditTimestamp = DateTime.UtcNow;
                    refacedIds.Add(feature.Id);
                }

                dbFeatures.Add(feature);
            });

            // persist the synced facilities, then complete the face reconcile,
            // which collects the touched partner projects
            await this.repo.SaveChangesAsync();
            // This must follow the save, because the reconcile completes against the facilities
            // that are now persisted.
            await this.fe.CompleteFaceReconcile(faceBatch, touchedPartners);

            // Union removes duplicates; e.g. refaced {A} and batch stamps {A, B} give {A, B}, so A
            // is stamped only once.
            var stampIds = refacedIds.Union(faceBatch.StampIds).ToList();

            // stamp the edited analysis slots, then mark the project's
            // analyses stale
            if (stampIds.Any())
            {
                // One editedAt value is shared by the stored stamp and both in-memory mirrors, so
                // the notified rows carry exactly the stored instant.
                var editedAt = DateTime.UtcNow;
                await AnalysisEditStamp.StampFeatures(this.repo, template.Project.Id, stampIds, editedAt, alsoEditTimestamp: false);

                // mirror the stamp onto the loaded features so the
                // notification below carries it without a reload
                foreach (var f in dbFeatures.Where(f => refacedIds.Contains(f.Id)))
                {
                    this.repo.SetLoadedValue(f, nameof(MapFeature.AnalysisEditTimestamp), editedAt);
                }

                // The batch's stamp ids can include features outside dbFeatures; only the ones
                // already tracked are found and updated, and any id that isn't tracked is skipped.
                using (this.repo.SuspendChangeDetection())
                {
                    foreach (var id in faceBatch.StampIds)
                    {
                        var f = this.repo.FindTracked<MapFeature>(f => f.Id == id);
                        if (f != null) this.repo.SetLoadedValue(f, nameof(MapFeature.AnalysisEditTimestamp), editedAt);
                    }
                }

                // Analyses are marked stale only when at least one feature was stamped; a save
                // that changed no facility activity leaves them as they are.
                await this.analysis.MarkProjectAnalysesStaleAsync(template.Project.Id, null);
            }

            // notify affected clients with the freshly-loaded feature rows
            if (dbFeatures.Any())
            {
                // The notification payload is mapped from the reloaded, synced entities rather
                // than from the submitted DTOs.
                var dto = this.map.Map<IEnumerable<FeatureDetails>>(dbFeatures);

                await this.sn.NotifyFeaturesUpdated(template.Project.Id, dto.ToList());
            }

            // the submitted features were notified above; don't notify them again as partners
            touchedPartners.ExceptWith(featureIds);

            // Partners are notified even in faces-only mode; the string names the calling
            // operation for PartnerSyncPush.
            await PartnerSyncPush.NotifyPartnersSynced(this.sn, this.repo, this.fe, this.map, this.logger, "UpdateWithSegmentation", template.Project.Id, touchedPartners);

            // A faces-only save skips the project and user notifications and returns the project
            // exactly as it was submitted.
            if (template.FacesOnly)
                return template.Project;

            await this.sn.NotifyProjectUpdated(template.Project.Id, template.Project);

            foreach (var u in template.Project.Users.Select(uu => uu.UserId))
            {
                // notify user usage changed
                var updUser = this.uds.GetDetails(u);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }

            return template.Project;
        }

        /// <summary>
        /// Updates the users collection so that it matches the supplied users collection
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="users"></param>
        public async Task UpdateUsers(Guid projectId, List<ProjectDetailsDto.ProjectUserRole> users)
        {
            this.auth.AuthorizeProjectAdmin(projectId);

            // Authorization runs before the null check, so an unauthorized caller is rejected
            // first even when the list is null.
            if (users == null)
            {
                throw new TorridorValidationException("User list is required.");
            }

            var modifiedUserIds = new List<Guid>();
            ProjectDetailsDto projectDetails;

            using (var transaction = this.repo.BeginTransaction("Project Users Update"))
            {
                try
                {
                    // Locking the project row serializes concurrent membership edits on this
                    // project until the transaction ends.
                    await this.repo.ExecuteSql("SELECT \"Id\" FROM \"Projects\" WHERE \"Id\" = {0} FOR UPDATE", (object)projectId);
                    // The change tracker is cleared so the reload below reads the rows as they
                    // stand under the lock, not entities tracked earlier in this scope.
                    this.repo.ClearChangeTracker();

                    // Unlike UpdateUserRoles and RemoveUser, a missing project raises
                    // InvalidOperationException here rather than a validation exception.
                    var dbProject = this.repo.Get<Project>("Users.User").Where(p => p.Id == projectId).FirstOrDefault()
                        ?? throw new InvalidOperationException($"Project {projectId} not found.");

                    if (dbProject.Users == null)
                    {
                        dbProject.Users = new List<ProjectUser>();
                    }

                    var dbRowIds = dbProject.Users.Select(r => r.Id).ToHashSet();
                    var postedRowIds = users.Select(u => u.Id).ToHashSet();

                    // The posted rows must match the stored rows exactly by row Id; e.g. stored
                    // {r1, r2} with posted {r1} fails, and so does posted {r1, r2, r3} or any
                    // posted row with an empty Id.
                    if (users.Any(u => u.Id.IsEmpty() || !dbRowIds.Contains(u.Id)) || dbRowIds.Any(id => !postedRowIds.Contains(id)))
                    {
                        throw new TorridorValidationException("The project's membership has changed since it was loaded. Reload the project and try again.");
                    }

                    // Roles are looked up by membership row Id, which the check above guarantees
                    // exists for every posted row.
                    var oldRoleLookup = dbProject.Users.ToDictionary(r => r.Id, r => r.Role);

                    foreach (var u in users)
                    {
                        // Only roles that actually change are validated, so a stored role is never
                        // rejected merely for being resubmitted unchanged.
                        if (u.Role != oldRoleLookup[u.Id])
                        {
                            ValidateProjectRole(u.Role);
                        }
                    }

                    // The administrator rule is checked against the posted end state before any
                    // row is written.
                    RequireAnActiveAdministrator(
                        users.Select(u => (u.UserId, u.Role)));

                    EntitySetUtils<ProjectDetailsDto.ProjectUserRole, ProjectUser, Guid>.SynchEntityLists(
                        users,
                        dbProject.Users,
                        null,
                        null,
                        item => item.Id,
                        originalItem => originalItem.Id,
                        deleted =>
                        {
                            dbProject.Users.Remove(deleted);
                            this.repo.Delete(deleted);
                            modifiedUserIds.Add(deleted.UserId);
                        },
                        added =>
                        {
                            // A new row keeps a client-supplied Id and gets a fresh Guid only when
                            // that Id is empty.
                            if (added.Id.IsEmpty())
                            {
                                added.Id = Guid.NewGuid();
                            }

                            var newUser = new ProjectUser
                            {
                                Id = added.Id,
                                LastProjectAccess = null,
                                ProjectId = dbProject.Id,
                                UserId = added.UserId,
                                Role = added.Role
                            };

                            this.repo.Add(newUser);
                            dbProject.Users.Add(newUser);
                            newUser.Project = dbProject;
                            modifiedUserIds.Add(added.UserId);
                            return newUser;
                        },
                        (updated, original) =>
                        {
                            // An unchanged role marks nothing as modified, so that user gets no
                            // notification.
                            if (!original.Role.Equals(updated.Role))
                            {
                                original.Role = updated.Role;
                                this.repo.Update(original);
                                modifiedUserIds.Add(original.UserId);
                            }
                        }
                    );

                    await this.repo.SaveChangesAsync();

                    // Details are mapped inside the transaction from the entity that was just
                    // saved, before the commit.
                    projectDetails = this.map.Map<ProjectDetailsDto>(dbProject);

                    await transaction.CommitAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    transaction.Rollback();
                    throw new TorridorValidationException("This project's membership was changed by someone else. Reload and try again.");
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            // Notifications are sent only after the commit, so clients are never told about
            // membership that was rolled back.
            await this.sn.NotifyProjectUpdated(projectId, projectDetails);

            foreach (var u in modifiedUserIds.Distinct())
            {
                var updUser = this.uds.GetDetails(u);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }
        }

        /// <summary>
        /// Applies role changes for existing project members only. Keeps owner and last-active-admin rules.
        /// </summary>
        public async Task UpdateUserRoles(Guid projectId, List<ProjectDetailsDto.ProjectUserRoleUpdate> updates)
        {
            this.auth.AuthorizeProjectAdmin(projectId);

            // An empty or null update list is rejected before the transaction is opened.
            if (updates == null || updates.Count == 0)
            {
                throw new TorridorValidationException("No role changes were supplied.");
            }

            // Duplicate user ids are rejected up front; the dictionary built later would otherwise
            // throw on them.
            if (updates.Select(u => u.UserId).Distinct().Count() != updates.Count)
            {
                throw new TorridorValidationException("A user may only appear once in a role update.");
            }

            foreach (var u in updates)
            {
                // Unlike UpdateUsers, every submitted role is validated, including roles equal to
                // the stored one.
                ValidateProjectRole(u.Role);
            }

            var modifiedUserIds = new List<Guid>();
            ProjectDetailsDto projectDetails;

            using (var transaction = this.repo.BeginTransaction("Project User Roles Update"))
            {
                try
                {
                    await this.repo.ExecuteSql("SELECT \"Id\" FROM \"Projects\" WHERE \"Id\" = {0} FOR UPDATE", (object)projectId);
                    this.repo.ClearChangeTracker();

                    var dbProject = this.repo.Get<Project>("Users.User").Where(p => p.Id == projectId).FirstOrDefault()
                        ?? throw new TorridorValidationException("Project not found.");
                    var dbUsers = dbProject.Users ?? new List<ProjectUser>();
                    var toApply = new List<(ProjectUser Row, ProjectRole Role)>();

                    foreach (var u in updates)
                    {
                        // Members are matched by UserId, not by membership row Id, and the first
                        // stored row for that user is the one changed.
                        var row = dbUsers.FirstOrDefault(r => r.UserId == u.UserId)
                            ?? throw new TorridorValidationException("User is not a member of this project.");

                        toApply.Add((row, u.Role));
                    }

                    var posted = updates.ToDictionary(u => u.UserId, u => u.Role);

                    // End state is each stored member with the posted role replacing the stored
                    // one; e.g. A(Administrator) and B(Reader) with A set to Reader leaves no
                    // administrator, so this throws.
                    RequireAnActiveAdministrator(
                        dbUsers.Select(r => (r.UserId, posted.TryGetValue(r.UserId, out var nr) ? nr : r.Role)));

                    foreach (var (row, role) in toApply)
                    {
                        if (row.Role != role)
                        {
                            row.Role = role;
                            this.repo.Update(row);
                            modifiedUserIds.Add(row.UserId);
                        }
                    }

                    // The save is skipped when nothing changed, but the transaction is still
                    // committed, which releases the lock.
                    if (modifiedUserIds.Count > 0)
                    {
                        await this.repo.SaveChangesAsync();
                    }

                    await transaction.CommitAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    transaction.Rollback();
                    throw new TorridorValidationException("This project's membership was changed by someone else. Reload and try again.");
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            if (modifiedUserIds.Count == 0)
            {
                return;
            }

            // The project service's Details is used rather than this class's, so no further
            // authorization or LastProjectAccess write happens after the commit.
            projectDetails = await this.pe.Details(projectId);

            await this.sn.NotifyProjectUpdated(projectId, projectDetails);

            foreach (var u in modifiedUserIds)
            {
                var updUser = this.uds.GetDetails(u);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }
        }

        /// <summary>
        /// Removes a member from the project. Keeps owner and last-active-admin rules.
        /// </summary>
        public async Task RemoveUser(Guid projectId, Guid userId)
        {
            this.auth.AuthorizeProjectAdmin(projectId);

            ProjectDetailsDto projectDetails;

            using (var transaction = this.repo.BeginTransaction("Project User Remove"))
            {
                try
                {
                    await this.repo.ExecuteSql("SELECT \"Id\" FROM \"Projects\" WHERE \"Id\" = {0} FOR UPDATE", (object)projectId);
                    this.repo.ClearChangeTracker();

                    var dbProject = this.repo.Get<Project>("Users.User").Where(p => p.Id == projectId).FirstOrDefault()
                        ?? throw new TorridorValidationException("Project not found.");
                    var dbUsers = dbProject.Users ?? new List<ProjectUser>();
                    // Only the first row for the user is removed, but the administrator check
                    // below excludes every row for that user.
                    var row = dbUsers.FirstOrDefault(r => r.UserId == userId)
                        ?? throw new TorridorValidationException("User is not a member of this project.");

                    // End state is every remaining member with the role it has now; removing the
                    // only qualifying administrator throws before anything is deleted.
                    RequireAnActiveAdministrator(
                        dbUsers.Where(r => r.UserId != userId).Select(r => (r.UserId, r.Role)));

                    dbUsers.Remove(row);
                    this.repo.Delete(row);

                    await this.repo.SaveChangesAsync();

                    await transaction.CommitAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    transaction.Rollback();
                    throw new TorridorValidationException("This project's membership was changed by someone else. Reload and try again.");
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }

            projectDetails = await this.pe.Details(projectId);

            await this.sn.NotifyProjectUpdated(projectId, projectDetails);

            // The removed user is notified as well, because their project list has changed.
            var updUser = this.uds.GetDetails(userId);
            var updDto = this.map.Map<UserDetailsDto>(updUser);

            await this.sn.NotifyUserUpdated(updDto);
        }

        private static void ValidateProjectRole(ProjectRole role)
        {
            // A role is accepted only when its integer value lies in 0..7 and it has the
            // ProjectReader flag; either failure gives the same Reader-access message.
            if ((int)role < 0 || (int)role > 7
                || !role.HasFlag(ProjectRole.ProjectReader))
            {
                throw new TorridorValidationException("A project role must include Reader access.");
            }
        }

        private void RequireAnActiveAdministrator(IEnumerable<(Guid UserId, ProjectRole Role)> endState)
        {
            // Only members whose end-state role carries the Administrator flag qualify, and each
            // user id is counted once.
            var adminIds = endState
                .Where(u => u.Role.HasFlag(ProjectRole.Administrator))
                .Select(u => u.UserId)
                .Distinct()
                .ToList();

            // An empty admin list fails without a query; otherwise at least one admin must be an
            // active user with the ProjectAdmin system role whose Customer is active, so the
            // Customer include is needed for that last test.
            var hasActive = adminIds.Count > 0 && this.repo.Get<User>("Customer").Any(u =>
                adminIds.Contains(u.Id)
                && u.Status.HasFlag(UserState.Active)
                && u.SystemRole.HasFlag(SystemRole.ProjectAdmin)
                && u.Customer.Active);

            if (!hasActive)
            {
                throw new TorridorValidationException("At least one active user with the Project Administrator system role must keep the Administrator role.");
            }
        }

        /// <summary>
        /// Produce standalone snapshot of project
        /// </summary>
        /// <param name="ProjectId"></param>
        /// <returns></returns>
        public async Task<SnapshotImportResult> CopySnapshot(Guid ProjectId)
        {
            var user = this.auth.AuthorizeProjectWriter(ProjectId);

            // The snapshot is exported under the default token, so this copy can't be cancelled
            // partway.
            var data = await this.ie.ExportSnapshot(ProjectId, default);

            // The copy is imported under the caller as the new owner, and the caller's details are
            // refreshed below to show it.
            var idMap = await this.ie.ImportSnapshot(data, user.UserId, ImportNameMode.Copy);

            var updUser = this.uds.GetDetails(user.UserId);
            var updDto = this.map.Map<UserDetailsDto>(updUser);

            await this.sn.NotifyUserUpdated(updDto);

            return idMap;
        }

        public async Task<ProjectSnapshot> ExportSnapshot(Guid ProjectId)
        {
            // Exporting requires project write access, not just read access.
            this.auth.AuthorizeProjectWriter(ProjectId);
            
            return await this.ie.ExportSnapshot(ProjectId, default);
        }

        /// <summary>
        /// Import standalone snapshot of project
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        public async Task<SnapshotImportResult> ImportSnapshot(ProjectSnapshot template, bool quiet = false)
        {
            // Importing needs only the ProjectReader system role, and the imported project belongs
            // to the caller.
            var user = this.auth.AuthorizeSystemUser(SystemRole.ProjectReader);

            var idMap = await this.ie.ImportSnapshot(template, user.Id, ImportNameMode.Import);

            // With quiet set, the caller's details are not pushed; the import itself still runs.
            if (!quiet)
            {
                var updUser = this.uds.GetDetails(user.Id);
                var updDto = this.map.Map<UserDetailsDto>(updUser);

                await this.sn.NotifyUserUpdated(updDto);
            }

            return idMap;
        }

        public async Task NotifyMe()
        {
            // Pushes the caller's current details to their own clients on request, without
            // changing anything.
            var user = this.auth.AuthorizeSystemUser(SystemRole.ProjectReader);
            
            var updUser = this.uds.GetDetails(user.Id);
            var updDto = this.map.Map<UserDetailsDto>(updUser);

            await this.sn.NotifyUserUpdated(updDto);
        }

        public Guid CurrentUserId()
        {
            // Returns the Id of the user that AuthorizeActiveUser returns.
            return this.auth.AuthorizeActiveUser().Id;
        }


        // ---------------------------------------------------------------------
        // Backup archive
        // ---------------------------------------------------------------------

        /// <summary>
        /// Builds the archive manifest (metadata only; no polygon data is loaded
        /// or serialized).
        /// </summary>
        public async Task<ArchiveManifest> GetArchiveManifest(bool includeArchived, IReadOnlyCollection<Guid> projectIds)
        {
            var user = this.auth.AuthorizeSystemUser(SystemRole.ProjectReader);

            // A null or empty projectIds collection is passed through unchanged; how it filters is
            // left to the export service.
            var entries = await this.ie.GetArchiveManifestEntries(user.Id, includeArchived, projectIds);

            return new ArchiveManifest
            {
                ExportedOn = DateTime.UtcNow,
                TorridorVersion = GetTorridorVersion(),
                Projects = entries
            };
        }

        /// <summary>
        /// Streams one archive line per project in manifest order, then a
        /// footer. Per-project failures are isolated (a failed line is
        /// replaced by an error line and the run continues); their indices
        /// are listed in the footer's <see cref="ArchiveFooter.Failed"/>.
        /// Cancellation aborts the remaining exports.
        /// </summary>
        public async IAsyncEnumerable<object> ExportArchiveLines(ArchiveManifest manifest, [EnumeratorCancellation] CancellationToken ct)
        {
            // widen the command deadline for this long-running export
            this.repo.SetCommandTimeout(300);

            // Holds each failed entry's own Index value, not its position in the loop.
            var failed = new List<int>();
            // Counts every emitted project line, failed ones included; e.g. 3 entries with the
            // second failing give Count 3 and Failed holding that entry's Index.
            var count = 0;

            foreach (var entry in manifest.Projects)
            {
                // Cancellation is checked before each project, so a request arriving during one
                // export takes effect at the latest when the next one starts.
                ct.ThrowIfCancellationRequested();

                var line = await this.ExportOneArchiveLine(entry, ct);
                if (line.Failed)
                {
                    failed.Add(entry.Index);
                }

                count++;
                // Lines are yielded one at a time, so the caller can stream each project while the
                // next one is exported.
                yield return line.Line;
            }

            yield return new ArchiveFooter
            {
                Count = count,
                Failed = failed
            };
        }

        /// <summary>
        /// One project's line for the archive: the full snapshot or, on a
        /// per-project export failure, an error line. Cancellation
        /// propagates so the remaining exports are aborted; other failures
        /// clear the change tracker and become the line.
        /// </summary>
        private async Task<(object Line, bool Failed)> ExportOneArchiveLine(ArchiveProjectEntry entry, CancellationToken ct)
        {
            try
            {
                // The caller's token is passed down, so cancellation can also interrupt a single
                // export in progress.
                var snapshot = await this.ie.ExportSnapshot(entry.Id, ct);
                // Clearing the tracker after every project keeps entities from one snapshot from
                // building up over the rest of the run.
                this.repo.ClearChangeTracker();
                return (snapshot, false);
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so it too ends
                // the run instead of becoming an error line.
                throw;
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Archive export failed for project {ProjectId} (index {Index}).", entry.Id, entry.Index);
                // The tracker is cleared before the existence query so entities left by the failed
                // export can't affect it or the following projects.
                this.repo.ClearChangeTracker();

                var message = "This project could not be exported. See the server log for details.";

                // the project may have disappeared since the manifest was taken
                try
                {
                    // A project missing at this point gets a more specific message; the generic
                    // one covers every other failure.
                    if (!this.repo.Get<Project>().Any(p => p.Id == entry.Id))
                    {
                        message = "The project no longer exists on the server.";
                    }
                }
                catch
                {
                    // recovery query failed; keep the generic message
                }

                // The error line keeps the manifest entry's Index so the client can match it to
                // the manifest.
                return (new ArchiveErrorLine
                {
                    Index = entry.Index,
                    Message = message
                }, true);
            }
        }

        /// <summary>
        /// Detected deployment version, best source first: the deploy stamp
        /// (version.json next to the build) then the assembly's informational
        /// version. Version 1.0.0 is a stock placeholder and reported as
        /// unknown. Cached; best-effort only.
        /// </summary>
        private static string torridorVersion;

        private static string GetTorridorVersion()
        {
            if (torridorVersion != null)
            {
                return torridorVersion;
            }

            try
            {
                var versionFile = Path.Combine(AppContext.BaseDirectory, "version.json");
                if (File.Exists(versionFile))
                {
                    // The deploy stamp is used only if its "version" property is a JSON string;
                    // otherwise the assembly is consulted.
                    using var doc = JsonDocument.Parse(File.ReadAllText(versionFile));
                    if (doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        torridorVersion = v.GetString();
                    }
                }

                // The assembly fallback also runs when version.json holds an empty or whitespace
                // version string.
                if (string.IsNullOrWhiteSpace(torridorVersion))
                {
                    // The entry assembly is preferred; this class's own assembly is used when no
                    // entry assembly is available.
                    var asm = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(MyProjectsBusinessObject).Assembly;
                    // The informational version is read first, and the plain assembly version is
                    // used only when that attribute is absent.
                    var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                        ?? asm.GetName().Version?.ToString();

                    // strip +git-sha build metadata
                    if (informational != null)
                    {
                        var plus = informational.IndexOf('+');
                        // Only a '+' after position 0 is stripped; e.g. "2.3.1+abc123" becomes
                        // "2.3.1".
                        if (plus > 0)
                        {
                            informational = informational.Substring(0, plus);
                        }
                    }

                    torridorVersion = informational == null || informational.StartsWith("1.0.0") ? null : informational;
                }
            }
            catch
            {
                // Any failure while reading the file or the attributes leaves the version unknown
                // instead of failing the manifest.
                torridorVersion = null;
            }

            return torridorVersion;
        }

    }
}
