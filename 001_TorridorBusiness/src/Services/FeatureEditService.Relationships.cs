/*
 * Brings a stored map feature's child records into line with an edited feature DTO: its
 * operating-line assignments, its sited explosives and each explosive's attributes. SyncExplosives
 * passes both lists to EntitySetUtils.SynchEntityLists with id selectors and delete, add and
 * update callbacks, and SyncExplosiveAttributes runs on both the add and update paths. Deleting a
 * sited explosive also deletes calculation results that point at it, marks affected placement sets
 * stale and collects their ids in stalePlacementSetIds. BeginFaceReconcile checks a batch of
 * requests for repeated facilities and faces claimed by another facility, then snapshots stored
 * faces, cats and encumbering PESs into a FaceReconcileBatch.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.Analysis;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Projects;
using Torridor.Business;
using Torridor.Business.Services;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;
using Torridor.Common;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Torridor.Business.Services
{
    public partial class FeatureEditService : IFeatureEditService
    {
        /// <summary>
        /// Makes the feature's assignment rows match the request's distinct line ids: rows for ids
        /// no longer listed are removed, rows for new ids are created, and rows already present are
        /// left as they are.
        /// </summary>
        public void SyncOperatingLineAssignments(
            Torridor.Business.DTO.Features.FeatureDetails template,
            Torridor.Business.DomainEntities.Facilities.MapFeature target)
        {
            // The PES does not own the operating lines; this only keeps the
            // PES's assignments to them in step with the edited list.
            var desired = (template.OperatingLineIds ??
                           new List<Guid>()).Distinct().ToList();
            // Every requested id must match an operating line in the feature's host project. Ids
            // from another project count as unknown. For example, a request of [a, b] where only a
            // is in the project gives a count of 1 against 2, and the request is rejected. An
            // empty request skips the query and only removes rows.
            if (desired.Any() &&
                repository.Get<Torridor.Business.DomainEntities.OperatingLines.OperatingLine>()
                   .Count(l => desired.Contains(l.Id) &&
                               l.ProjectId == target.HostProjectId) !=
                desired.Count)
            {
                throw new Torridor.Business.Exceptions.TorridorValidationException(
                    "One or more relationship groups in this request cannot be used.");
            }
            // A null collection becomes an empty list so that the removal and add loops below can
            // run.
            if (target.OperatingLineAssignments == null)
            {
                target.OperatingLineAssignments = new List<
                    Torridor.Business.DomainEntities.OperatingLines.
                        FeatureOperatingLine>();
            }
            // ToList takes a snapshot first, because removing from the collection while it is
            // being enumerated would throw.
            foreach (var stale in target.OperatingLineAssignments
                                        .Where(o =>
                                               !desired.Contains(
                                                   o.OperatingLineId))
                                        .ToList())
            {
                // The row is removed from the navigation list and also deleted through repository, so it
                // leaves both the in-memory graph and storage.
                target.OperatingLineAssignments.Remove(stale);
                repository.Delete(stale);
            }
            // The ids left after removal. Because the request went through Distinct, each
            // requested line gets at most one new row.
            var existingLineIds = target.OperatingLineAssignments
                                        .Select(o => o.OperatingLineId)
                                        .ToHashSet();
            foreach (var lineId in desired.Where(
                         id => !existingLineIds.Contains(id)))
            {
                // Sets both the foreign key and the navigation, and copies the project from the
                // host feature.
                var assignment = new Torridor.Business.DomainEntities.
                    OperatingLines.FeatureOperatingLine
                {
                    Id = Guid.NewGuid(),
                    FeatureId = target.Id,
                    Feature = target,
                    OperatingLineId = lineId,
                    ProjectId = target.HostProjectId
                };
                target.OperatingLineAssignments.Add(assignment);
                // As with removal, the row goes into both the navigation list and the repository.
                repository.Add(assignment);
            }
        }
        /// <summary>
        /// Null lists on either side become empty lists before matching, so SynchEntityLists always
        /// receives two lists. The template's own list is replaced in place.
        /// </summary>
        public void SyncExplosives(Torridor.Business.DTO.Features.FeatureDetails template, Torridor.Business.DomainEntities.Facilities.MapFeature target)
        {
            if (template.Explosives == null)
            {
                template.Explosives =
                    new List<DTO.Features.FeatureDetails.FeatureExplosive>();
            }
            if (target.Explosives == null)
            {
                target.Explosives =
                    new List<DomainEntities.Facilities.SitedExplosive>();
            }
            // Items are paired by Id. Each callback keeps target.Explosives in step itself.
            Torridor.Common.EntitySetUtils<Torridor.Business.DTO.Features.FeatureDetails.FeatureExplosive,
                DomainEntities.Facilities.SitedExplosive, Guid>.SynchEntityLists(
                            template.Explosives,
                            target.Explosives,
                            null,
                            null,
                            // selector from DTO item to id
                            item => item.Id,
                            // selector from Domainitem to id
                            originalItem => originalItem.Id,
                            // delete 
                            deleted =>
                            {
                                // A site's calculation results reference its
                                // sited record row by row; they go with the
                                // site. The planning results carry the same
                                // reference too.
                                repository.Delete(repository
                                    .Get<DomainEntities.Analysis.
                                        PesEsCalculationResult>()
                                    .Where(e => e.SitedHzdId == deleted.Id));
                                // Planning results use the same sited-explosive key and are
                                // removed in the same way.
                                repository.Delete(repository
                                    .Get<DomainEntities.Analysis.
                                        PlanningCalculationResult>()
                                    .Where(e => e.SitedHzdId == deleted.Id));
                                // Placement results name the opposing site
                                // the same way. The run they belong to is
                                // flagged stale, not deleted.
                                var placementSetIds = repository
                                        .Get<DomainEntities.PlacementAnalysis
                                            .PlacementCalculationResult>()
                                        .Where(c => c.OpposingSitedExplosiveId == deleted.Id)
                                        .Select(c => c.PlacementAnalysisSetId)
                                        .Distinct()
                                        .ToList();
                                // Sets and results are touched only when some placement result
                                // actually names this explosive.
                                if (placementSetIds.Any())
                                {
                                    foreach (var set in repository
                                                 .Get<DomainEntities.
                                                     PlacementAnalysis.
                                                     PlacementAnalysisSet>()
                                                 .Where(s => placementSetIds.Contains(
                                                         s.Id))
                                                 .ToList())
                                    {
                                        set.IsStale = true;
                                    }
                                    // The set ids were read from these rows before this delete, so
                                    // the order matters. Deleting first would lose the sets that
                                    // need flagging.
                                    repository.Delete(repository
                                        .Get<DomainEntities.PlacementAnalysis
                                            .PlacementCalculationResult>()
                                        .Where(c => c.OpposingSitedExplosiveId == deleted.Id));
                                    // The ids gather in stalePlacementSetIds across every
                                    // explosive deleted during the edit.
                                    stalePlacementSetIds.UnionWith(
                                        placementSetIds);
                                }
                                target.Explosives.Remove(deleted);
                            },
                            // adder of items
                            (added =>
                                    {
                                        // An empty id gets a new Guid. It is written back onto the
                                        // DTO, so the DTO and the new entity share it.
                                        if (added.Id.IsEmpty())
                                        {
                                            added.Id = Guid.NewGuid();
                                        }
                                        // PesId ties the new explosive to the feature being
                                        // edited. Criteria and Name are copied only here, at
                                        // creation.
                                        var newExplosive = new DomainEntities.Facilities.SitedExplosive
                                        {
                                            Id = added.Id,
                                            Criteria = added.Criteria,
                                            Name = added.Name,
                                            PesId = target.Id
                                        };
                                        // Display name and attributes are filled before the
                                        // explosive joins the feature's list.
                                        SyncExplosiveAttributes(added, newExplosive);
                                        target.Explosives.Add(newExplosive);

                                        return newExplosive;
                                    }),
                        // updater of items
                        (updated, original) =>
                        {
                            // For an explosive that already exists, only its display name and
                            // attributes are refreshed. Its Criteria and Name stay as stored.
                            SyncExplosiveAttributes(updated, original);
                        }
                    );

        }

        /// <summary>
        /// Sets the display name, then matches attributes by Id. Deleted attributes are removed
        /// from the list, new ones are created, and kept ones take the new value.
        /// </summary>
        public void SyncExplosiveAttributes(Torridor.Business.DTO.Features.FeatureDetails.FeatureExplosive template,
            Torridor.Business.DomainEntities.Facilities.SitedExplosive target)
        {
            // An empty or null DisplayName falls back to Name with underscores turned into dots,
            // so "1_1" becomes "1.1". If Name is also null, Replace throws a
            // NullReferenceException.
            target.DisplayName = string.IsNullOrEmpty(template.DisplayName) ? template.Name.Replace("_", ".") : template.DisplayName;
            if (template.Attributes == null)
            {
                template.Attributes = new List<DTO.Features.FeatureDetails.ExplosiveAttribute>();
            }
            if (target.Attributes == null)
            {
                target.Attributes = new List<DomainEntities.Facilities.ExplosiveAttribute>();
            }

            Torridor.Common.EntitySetUtils<Torridor.Business.DTO.Features.FeatureDetails.ExplosiveAttribute,
                DomainEntities.Facilities.ExplosiveAttribute, Guid>.SynchEntityLists(
                    template.Attributes,
                    target.Attributes,
                    null,
                    null,
                    // selector from DTO item to id
                    item => item.Id,
                    // selector from Domainitem to id
                    originalItem => originalItem.Id,
                    // delete 
                    deleted =>
                    {
                        // Unlike explosives, a removed attribute is only taken out of the
                        // navigation list. No repository delete is made here.
                        target.Attributes.Remove(deleted);
                    },
                    // adder of items
                    (added =>
                            {
                                // A new attribute without an id gets a Guid, which is also written
                                // back onto the DTO.
                                if (added.Id.IsEmpty())
                                {
                                    added.Id = Guid.NewGuid();
                                }
                                var newAttribute = new DomainEntities.Facilities.ExplosiveAttribute()
                                {
                                    Id = added.Id,
                                    Name = added.Name,
                                    HostExposiveId = target.Id,
                                    Value = added.Value
                                };
                                target.Attributes.Add(newAttribute);

                                return newAttribute;
                            }),
                // updater of items
                (updated, original) =>
                {
                    // Only Value is carried over. An existing attribute keeps its stored Name.
                    original.Value = updated.Value;
                }
            );
        }
        /// <summary>
        /// Checks that each facility and each face appears only once in the
        /// request and that every claimed face belongs to its facility, then
        /// reads the stored faces, cats and encumbering PESs of the facilities.
        /// </summary>
        public FaceReconcileBatch BeginFaceReconcile(
            IEnumerable<DTO.Features.FeatureDetails> templates, Guid hostProjectId, bool restoring = false, bool storedState = false) =>
            BeginFaceReconcile(templates, hostProjectId, restoring, true, storedState);
        // Without readBefore only the request checks run.
        private FaceReconcileBatch BeginFaceReconcile(
            IEnumerable<DTO.Features.FeatureDetails> templates, Guid hostProjectId, bool restoring, bool readBefore, bool storedState = false)
        {
            // Uses the sequence directly if it is already a list, so the templates are enumerated
            // only once.
            var templateList = templates as IList<DTO.Features.FeatureDetails>
                ?? templates.ToList();
            // New facilities have empty ids and are left out, so a request may hold several new
            // facilities. For example, [x, x] gives 1 distinct id against 2 and is rejected.
            var duplicateFeatureIds = templateList.Select(template => template.Id)
                .Where(id => !id.IsEmpty()).ToList();
            if (duplicateFeatureIds.Distinct().Count() !=
                duplicateFeatureIds.Count)
            {
                throw new TorridorValidationException(
                    "A facility can appear only once in a request.");
            }
            // Pairs each face that has an id with the facility whose template claims it. New faces
            // have empty ids and are not checked.
            var claimedFaceRows = templateList.SelectMany(template =>
                (template.Faces ?? new List<DTO.Features.FeatureDetails.FeatureFaceInfo>())
                    .Where(f => !f.Id.IsEmpty())
                    .Select(f => new { FeatureId = template.Id, FaceId = f.Id }))
                .ToList();
            var claimedFaceIds = claimedFaceRows.Select(p => p.FaceId).Distinct().ToList();
            // A face id listed twice is rejected, even when the same facility lists it twice.
            if (claimedFaceIds.Count != claimedFaceRows.Count)
            {
                throw new TorridorValidationException(ForeignFaceMessage);
            }
            if (claimedFaceIds.Any())
            {
                var claimedOwners = repository.Get<Torridor.Business.DomainEntities.
                        Facilities.FeatureFace>()
                    .Where(f => claimedFaceIds.Contains(f.Id))
                    .Select(f => new { f.Id, f.ParentFeatureId })
                    .ToDictionary(f => f.Id, f => f.ParentFeatureId);
                // Faces not found in storage pass this check. A stored face fails only when its
                // parent differs from the claiming facility, for example a face stored under A but
                // listed under B.
                if (claimedFaceRows.Any(p => claimedOwners.TryGetValue(p.FaceId, out var owner) && owner != p.FeatureId))
                {
                    throw new TorridorValidationException(
                        ForeignFaceMessage);
                }
            }
            // storedState has effect only while restoring.
            var batch = new FaceReconcileBatch(restoring,
                restoring && storedState);
            // Callers that pass readBefore as false get a batch with no Before or PartnerPes
            // entries.
            if (!readBefore) return batch;
            var featureIds = templateList.Select(t => t.Id).Where(id => !id.IsEmpty())
                .Distinct().ToList();
            // When every template is new, nothing is stored yet, so there is nothing to read.
            if (!featureIds.Any()) return batch;

            // Stored state is read untracked.
            var facesByFeature = repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureFace>().AsNoTracking()
                .Where(f => featureIds.Contains(f.ParentFeatureId))
                .ToList().ToLookup(f => f.ParentFeatureId);
            var catsByFeature = repository.Get<FeatureCat>().AsNoTracking()
                .Where(c => featureIds.Contains(c.HostFeatureId))
                .ToList().ToLookup(c => c.HostFeatureId);
            // Every facility gets a Before entry. A lookup key that is missing yields an empty
            // sequence, so a facility with no faces or cats still gets an entry with empty
            // collections.
            foreach (var fid in featureIds)
            {
                var faces = facesByFeature[fid].ToList();
                var cats = catsByFeature[fid].ToList();
                // The snapshot holds the faces keyed by id, the cats, and the face ids that
                // FaceApplicability treats as active for those faces and cats.
                batch.Before[fid] = new FaceReconcileBatch.FeatureBefore(
                    faces.ToDictionary(f => f.Id),
                    cats,
                    FaceApplicability.ActiveFaceIds(faces, cats, criteriaDictionary));
            }

            foreach (var template in templateList)
            {
                // This runs per template only after Before has been filled for every facility.
                KeepDefaultFaceIds(template, batch);
            }

            // PESs of this project that encumber the facilities' faces.
            var encumberancePairs = repository.Get<Torridor.Business.DomainEntities.
                    Analysis.EncumberanceResult>()
                .Where(e => e.ProjectId == hostProjectId &&
                            featureIds.Contains(e.EsFace.ParentFeatureId))
                 .Select(e => new { e.EsFace.ParentFeatureId, e.PesId })
                .Distinct().ToList();
            // A facility that appears as its own PES is skipped. Distinct has already collapsed
            // repeated pairs, and the hash set absorbs any that remain.
            foreach (var pair in encumberancePairs.Where(p => p.PesId != p.ParentFeatureId))
            {
                if (!batch.PartnerPes.TryGetValue(
                        pair.ParentFeatureId, out var pesIds))
                {
                    // Each facility's set is created the first time one of its PESs is seen.
                    batch.PartnerPes[pair.ParentFeatureId] = pesIds =
                        new HashSet<Guid>();
                }
                pesIds.Add(pair.PesId);
            }
            return batch;
        }
        /// <summary>
        /// Decides whether two cat lists describe the same scheme for the given criteria, by scheme
        /// code when possible and otherwise by counting cats.
        /// </summary>
        private bool SameScheme(IEnumerable<FeatureCat> oldCats,
            IEnumerable<FeatureCat> newCats, string criteria)
        {
            var oldScheme = FaceApplicability.SchemeFor(
                oldCats, criteria, criteriaDictionary)?.Code;
            var newScheme = FaceApplicability.SchemeFor(
                newCats, criteria, criteriaDictionary)?.Code;
            // When both lists resolve to a scheme, the codes alone decide, even if the cats
            // themselves differ.
            if (oldScheme != null && newScheme != null)
            {
                return oldScheme == newScheme;
            }
            // The key is the cat. For example, two A cats and one B cat give "Ax2,Bx1".
            // Ordinal ordering makes the string independent of the input order.
            static string Multiset(IEnumerable<FeatureCat> cats) =>
                string.Join(',', cats.GroupBy(
                        c => c.Cat)
                    .OrderBy(g => g.Key,
                        StringComparer.Ordinal)
                    .Select(g => $"{g.Key}x{g.Count()}"));
            // Used when either side has no scheme. The result is equal only if each cat appears
            // the same number of times on both sides.
            return Multiset(oldCats) == Multiset(newCats);
        }
    }
}
