/*
 * Builds a package snapshot for one sited feature: the host project's criteria, the encumbrance
 * and calculation rows that link the feature to its partners, the partner features themselves, and
 * the criteria that are stale and the sides that are uncovered. CreatePackageTemplate authorizes
 * the caller and loads every related row through the repository. It then keeps only rows whose
 * faces are all analyzable for the sited feature and its partners, and records the criteria of
 * dropped rows as stale. More stale criteria come from unanalyzed features and from other
 * features' PES faces reaching the sited faces. UncoveredSidesOf lists, per feature and criterion,
 * the sides no face covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.Analysis;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Packages;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;

namespace Torridor.Business.BO
{
    public class PackageBusinessObject : IPackageBusinessObject
    {
        /// <summary>
        /// injected collaborators; none is reassigned after construction, so calls share no mutable
        /// state through these fields.
        /// </summary>
        private readonly IFeatureEditService FeatureEditService;
        private readonly IAuthService AuthService;
        private readonly ITorridorRepository Repo;
        private readonly IMapper Mapper;
        private readonly ICriteriaDictionary CriteriaDictionary;

        public PackageBusinessObject(IFeatureEditService FeatureEditService, IAuthService AuthService,
            ITorridorRepository Repo, IMapper Mapper, ICriteriaDictionary CriteriaDictionary)
        {
            this.FeatureEditService = FeatureEditService;
            this.AuthService = AuthService;
            this.Repo = Repo;
            this.Mapper = Mapper;
            this.CriteriaDictionary = CriteriaDictionary;
        }

        public PackageDetails CreatePackageTemplate(Guid SitedFeatureId)
        {
            // throws or denies before any data is read; the returned user's ProjectId scopes the
            // criteria and the reaching-faces lookup below.
            var hostProjectUser = AuthService.AuthorizeFeatureReader(SitedFeatureId);

            var pkg = new PackageDetails();
            // criteria the host project uses; the sited-PES check iterates this list and the
            // reaching-faces step ignores any criterion not in it.
            pkg.Criteria = Repo.Get<ProjectCriteria>()
                                 .Where(pc => pc.HostProjectId == hostProjectUser.ProjectId)
                                 .Select(pc => pc.Criteria)
                                 .ToList();

            // rows in either direction: the sited feature as PES, or as parent of the ES face.
            var encumberanceInfo = Mapper.ProjectTo<EncumberanceInfo>(Repo.Get<EncumberanceResult>()
                                       .Where(e => e.PesId == SitedFeatureId || e.EsFace.ParentFeatureId == SitedFeatureId))
                                       .ToList();
            // ES ids of rows where the sited feature is the PES; pIds below holds the PES ids of
            // rows where it is the ES.
            var pesIds = encumberanceInfo.Where(e => e.PesId == SitedFeatureId)
                                           .Select(e => e.EsId).ToList();
            var pIds = encumberanceInfo.Where(e => e.EsId == SitedFeatureId)
                                           .Select(e => e.PesId).ToList();

            // partners from both directions, minus the sited feature itself and without repeats;
            // e.g. {A,B} and {B,S} for sited S give {A,B}.
            var otherFeatureIds = pesIds.Concat(pIds).Where(id => id != SitedFeatureId).Distinct().ToList();

            var planningResult = Mapper.ProjectTo<CalculationInfo>(Repo.Get<PlanningCalculationResult>()
                                     .Where(e => e.PesId == SitedFeatureId))
                                     .ToList();

            var pesEsCalcInfo = Mapper.ProjectTo<CalculationInfo>(Repo.Get<PesEsCalculationResult>()
                                     .Where(e => e.PesId == SitedFeatureId))
                                     .ToList();

            // rows where the sited feature sits on the ES side, i.e. results other features
            // produced against it.
            var pesEsCalcinfoReverse = Mapper.ProjectTo<CalculationInfo>(Repo.Get<PesEsCalculationResult>()
                .Where(e => e.Encumberance.EsFace.ParentFeatureId == SitedFeatureId))
                .ToList();

            // planning results of the features that are PES toward the sited feature.
            var siteResult = Mapper.ProjectTo<CalculationInfo>(Repo.Get<PlanningCalculationResult>()
                                     .Where(e => pIds.Contains(e.PesFace.ParentFeatureId)))
                                     .ToList();

            // First throws if the id does not exist; AsNoTracking keeps these entities out of the
            // change tracker, as they are only read and mapped.
            var sitedFeature = Repo.Get<MapFeature>(FeatureEditService.FeatureDetailRelations.ToArray())
                         .AsNoTracking()
                         .First(f => f.Id == SitedFeatureId);
            pkg.SitedFeature = Mapper.Map<FeatureDetails>(sitedFeature);

            var otherFeatures = Repo.Get<MapFeature>(FeatureEditService.FeatureDetailRelations.ToArray())
                                    .AsNoTracking()
                                    .Where(f => otherFeatureIds.Contains(f.Id))
                                    .ToList();

            // sited feature first, then partners; this set drives the analyzable faces, the
            // unanalyzed check and the uncovered sides.
            var allFeatures = otherFeatures.Prepend(sitedFeature).ToList();

            // union of analyzable face ids over every feature in the package.
            var analyzedFaceIds = allFeatures
                                    .SelectMany(f => FaceApplicability.AnalyzableFaceIds(
                                        f.Faces,
                                        f.Cats,
                                        CriteriaDictionary))
                                    .ToHashSet();

            pkg.AnalyzedFaceIds = analyzedFaceIds.ToList();

            // a result row touching a face that is not analyzable cannot be applied
            // and its criterion goes stale
            var staleCriteria = new HashSet<string>();

            // a row survives only when each face id it carries is analyzable, and a null face id
            // imposes nothing; e.g. PES face F1 (analyzable) with ES face F2 (not) is dropped and
            // its criterion marked stale, while F1 with no ES face is kept. Every call adds to the
            // shared staleCriteria set.
            List<T> KeepResults<T>(List<T> rows, Func<T, Guid?> pesFaceId, Func<T, Guid?> esFaceId, Func<T, string> criteria)
            {
                var kept = new List<T>();
                foreach (var row in rows)
                {
                    var a = pesFaceId(row);
                    var b = esFaceId(row);
                    if ((a != null && !analyzedFaceIds.Contains(a.Value)) ||
                        (b != null && !analyzedFaceIds.Contains(b.Value)))
                    {
                        staleCriteria.Add(criteria(row));
                    }
                    else
                    {
                        kept.Add(row);
                    }
                }

                return kept;
            }

            // must run before keptPartnerIds, which is taken from these kept encumbrances.
            pkg.PesEsEncumberances = KeepResults(encumberanceInfo,
                                                 e => e.PesFaceId, e => e.EsFaceId,
                                                 e => e.Criteria);
            pkg.SitedFeaturePlanningResults = KeepResults(planningResult,
                                                          c => c.PesFaceId, c => c.EsFaceId,
                                                          c => c.Criteria);
            pkg.SitedFeatureAnalysisResults = KeepResults(pesEsCalcInfo,
                                                          c => c.PesFaceId, c => c.EsFaceId,
                                                          c => c.Criteria);

            // a feature counts as encumbered only when its relation survived above
            // ( the kept PES-ES rows )
            var keptPartnerIds = pkg.PesEsEncumberances
                                      .Select(e => e.PesId == SitedFeatureId ? e.EsId : e.PesId)
                                      .ToHashSet();

            // partners whose rows were all dropped are left out here, yet they stay in allFeatures
            // for analyzable faces, the unanalyzed check and uncovered sides.
            var encumberedFeatures = otherFeatures.Where(f => keptPartnerIds.Contains(f.Id)).ToList();
            pkg.EncumberedFeatures = Mapper.Map<List<FeatureDetails>>(encumberedFeatures);

            // each list is face-filtered first, so its dropped rows mark criteria stale even when
            // the partner filter would discard them anyway; only results whose PES is a kept
            // partner remain.
            pkg.ReverseAnalysisResults = KeepResults(pesEsCalcinfoReverse,
                                                     c => c.PesFaceId, c => c.EsFaceId,
                                                     c => c.Criteria)
                                           .Concat(KeepResults(siteResult,
                                                     c => c.PesFaceId, c => c.EsFaceId,
                                                     c => c.Criteria))
                                           .Where(c => keptPartnerIds.Contains(c.PesId))
                                           .ToList();

            // criteria of results whose PES is an unanalyzed feature of the package set are stale
            var unanalyzedFeatureIds = allFeatures.Where(f => !f.AnalysisTimestamp.HasValue)
                                                   .Select(f => f.Id)
                                                   .ToHashSet();

            // pairs come from the unfiltered lists, so a row dropped above still makes its
            // criterion stale when its PES feature has no analysis timestamp.
            var unanalyzedFeatureCriteria = new List<(Guid, string)>();
            foreach (var r in encumberanceInfo.Select(e => (e.PesId, e.Criteria)))
            {
                unanalyzedFeatureCriteria.Add(r);
            }

            foreach (var r in planningResult.Concat(pesEsCalcInfo)
                                             .Concat(pesEsCalcinfoReverse).Concat(siteResult)
                                             .Select(c => (c.PesId, c.Criteria)))
            {
                unanalyzedFeatureCriteria.Add(r);
            }

            foreach (var (id, criteria) in unanalyzedFeatureCriteria)
            {
                if (unanalyzedFeatureIds.Contains(id)) staleCriteria.Add(criteria);
            }

            // an unanalyzed sited feature makes each criterion it is a PES for stale
            if (sitedFeature.AnalysisTimestamp == null)
            {
                // null Cats counts as no categories, so EvaluatePes then gets an empty sequence
                // for every criterion.
                var sitedCats = sitedFeature.Cats ?? new List<FeatureCat>();

                foreach (var c in pkg.Criteria)
                {
                    // only the categories tagged with this criterion are passed, and only a Pes
                    // verdict marks it stale.
                    if (CriteriaDictionaryExtensions.EvaluatePes(CriteriaDictionary, c,
                                        sitedCats.Where(fc => fc.Criteria == c).Select(fc => fc.Cat)) == PesVerdict.Pes)
                    {
                        staleCriteria.Add(c);
                    }
                }
            }

            // null Faces counts as no faces.
            var sitedFaces = (sitedFeature.Faces ?? new List<FeatureFace>()).ToList();

            foreach (var (id, criteria) in FeatureEditService.PesFacesReaching(hostProjectUser.ProjectId, sitedFaces, true))
            {
                // pairs for the sited feature itself, null criteria and criteria the project does
                // not use are skipped.
                if (id != SitedFeatureId && criteria != null && pkg.Criteria.Contains(criteria))
                {
                    staleCriteria.Add(criteria);
                }
            }

            // the set already removed repeats; null and empty entries are dropped, and ordinal
            // sorting makes the order independent of culture and of the order criteria were added.
            pkg.StaleCriteria = staleCriteria.Where(c => !string.IsNullOrEmpty(c))
                                               .OrderBy(c => c, StringComparer.Ordinal)
                                               .ToList();

            // ToList runs the lazy iterator here, once per feature in allFeatures order.
            pkg.UncoveredSides = allFeatures.SelectMany(f => UncoveredSidesOf(f, pkg.Criteria))
                                              .ToList();

            return pkg;
        }

        private IEnumerable<UncoveredSide> UncoveredSidesOf(MapFeature feature, IEnumerable<string> criteriaList)
        {
            // faces are converted once per feature and reused for every criterion.
            var faces = (feature.Faces ?? Enumerable.Empty<FeatureFace>()).Select(FaceRuleInput.From).ToList();

            // Distinct keeps a repeated criterion from yielding the same side twice.
            foreach (var criteria in criteriaList.Distinct())
            {
                var scheme = FaceApplicability.SchemeFor(feature.Cats, criteria, CriteriaDictionary);
                // a criterion with no scheme for this feature's categories yields no sides.
                if (scheme == null) continue;

                foreach (var segment in FaceApplicability.UncoveredSides(faces, criteria, scheme))
                {
                    // one entry per uncovered segment, with the side name taken from the same
                    // scheme.
                    yield return new UncoveredSide
                    {
                        FeatureId = feature.Id,
                        FeatureName = feature.Name,
                        Criteria = criteria,
                        Segment = segment,
                        SideName = scheme.SideName(segment)
                    };
                }
            }
        }
    }
}
