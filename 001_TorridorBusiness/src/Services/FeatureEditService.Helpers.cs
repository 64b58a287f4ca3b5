using AutoMapper;
using Torridor.Business.DTO.Features;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using System;
using System.Collections;
using System.Collections.Generic;
using Torridor.Business.Exceptions;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.RegularExpressions;
using NetTopologySuite;
using NetTopologySuite.Geometries;

namespace Torridor.Business.Services
{
    public partial class FeatureEditService : IFeatureEditService
    {
        #region Properties

        public string DefaultName { get; set; }
        public string FeatureNumberingFormat { get; set; }

        #endregion

        /// <summary>
        /// One pair per (PES feature, criteria) whose search zone reaches the
        /// bounding area of the target faces. Only analysable PES features are
        /// returned. With `unanalyzedOnly`, only features whose analysis is not
        /// yet recorded are considered.
        /// </summary>
        public List<(Guid PesId, string Criteria)> PesFacesReaching(
            Guid projectId,
            IReadOnlyCollection<Torridor.Business.DomainEntities.Facilities.FeatureFace> faces,
            bool unanalyzedOnly = false)
        {
            // Faces with no criteria or an empty or null shape cannot be matched; with none left,
            // an empty list is returned and no query is run.
            var targets = faces.Where(f => f.Criteria != null && f.FaceShape is { IsEmpty: false }).ToList();
            if (!targets.Any()) return new List<(Guid, string)>();

            var criteria = targets.Select(f => f.Criteria).Distinct().ToList();
            var bounds = new Envelope();
            foreach (var target in targets) bounds.ExpandToInclude(target.FaceShape.EnvelopeInternal);
            // The area is the single rectangle around all target faces, not their union, so a zone
            // lying in a gap between faces still counts as reaching.
            var area = targets[0].FaceShape.Factory.ToGeometry(bounds);
            // The rectangle takes the SRID of the first face; the faces are assumed to share one
            // spatial reference.
            area.SRID = targets[0].FaceShape.SRID;
            var faceQuery = repository.Get<FeatureFace>().AsNoTracking()
                .Where(f => f.ParentFeature.HostProjectId == projectId
                    && criteria.Contains(f.Criteria)
                    && f.ParentFeature.Layer.LayerType == MapLayerType.FacilityShapes
                    && f.ParentFeature.Explosives.Any()
                    && f.PesSearchZoneShape != null)
                .Where(f => f.PesSearchZoneShape.Intersects(area));
            // With unanalyzedOnly, features whose AnalysisTimestamp is already set are left out of
            // the store query.
            if (unanalyzedOnly) faceQuery = faceQuery.Where(f => f.ParentFeature.AnalysisTimestamp == null);

            // The store query only narrows the candidates; the exact test is repeated in memory
            // through ReachesOrUnknown. Distinct collapses several faces of one feature under the
            // same criteria into one pair.
            var candidates = faceQuery
                .Select(f => new { f.ParentFeatureId, f.Criteria, f.PesSearchZoneShape })
                .ToList()
                .Where(c => ReachesOrUnknown(area, c.PesSearchZoneShape))
                .Select(c => (c.ParentFeatureId, c.Criteria))
                .Distinct()
                .ToList();
            if (!candidates.Any()) return candidates;

            // Keep analysable PES only.
            var pesIds = candidates.Select(c => c.ParentFeatureId).Distinct().ToList();
            var cats = repository.Get<FeatureCat>().AsNoTracking()
                .Where(c => pesIds.Contains(c.HostFeatureId))
                .Select(c => new { c.HostFeatureId, c.Criteria, c.Cat })
                .ToList()
                .ToLookup(c => (c.HostFeatureId, c.Criteria), c => c.Cat);
            // Keeps only (PES, criteria) pairs whose categories can act as PES; the lookup
            // yields an empty sequence for a pair with no category rows, and that empty set is
            // what CanActAsPes then judges.
            return candidates.Where(cat => criteriaDictionary.CanActAsPes(cat.Criteria, cats[cat])).ToList();
        }

        // A search zone whose intersection test fails with a topology error is
        // treated as reaching rather than skipped.
        private static bool ReachesOrUnknown(Geometry zone, Geometry shape)
        {
            try
            {
                return zone.Intersects(shape);
            }
            catch (NetTopologySuite.Geometries.TopologyException)
            {
                // A topology error counts as reaching, so a malformed zone may cause an extra
                // candidate but never a missed one.
                return true;
            }
        }

        #region Methods

        /// <summary>
        /// For each criteria group of default faces that is a legacy door group,
        /// moves the faces on side 2 to side 1.
        /// </summary>
        private static void RemapLegacyDoorFaces(
            ICollection<FeatureFace> faces,
            Func<string, SideScheme?> schemeOf)
        {
            foreach (var group in faces
                .Where(f => f.FaceType == FeatureFace.FacilityFaceType.Default)
                .GroupBy(f => f.Criteria)
                .ToList())
            {
                // The side list is built from default faces only and must be exactly sides 0 and
                // 2; a repeated side or a third face means the group is not remapped.
                if (!IsLegacyDoorGroup(group.Select(f => f.Segment).ToList(), schemeOf(group.Key)))
                    continue;

                // Every face of the group with this criteria is remapped, not just the default
                // ones, so the other face types keep the same side numbering.
                foreach (var face in faces.Where(f => f.Criteria == group.Key && f.Segment == 2))
                    face.Segment = 1;
            }
        }

        /// <summary>
        /// A door scheme with side 1 but no side 2, whose default faces are on
        /// sides 0 and 2.
        /// </summary>
        private static bool IsLegacyDoorGroup(IList<int?> defaultSides, SideScheme? scheme) =>
            scheme?.Code == "DOOR" && scheme.HasSide(1) && !scheme.HasSide(2)
            && defaultSides.Count == 2
            && defaultSides.Contains(0) && defaultSides.Contains(2);

        private static string NormaliseFaceName(string name)
        {
            // Runs of newlines and tabs become one space, after TextNormaliser has run.
            var normalised = Regex.Replace(TextNormaliser.Normalise(name), @"[\n\t]+", " ");
            if (normalised.Length <= FaceNameMaxLength) return normalised;

            // Cutting between a surrogate pair would leave half a character, so the cut moves back
            // by one, giving FaceNameMaxLength - 1 characters.
            int length = char.IsHighSurrogate(normalised[FaceNameMaxLength - 1])
                ? FaceNameMaxLength - 1 : FaceNameMaxLength;
            return normalised.Substring(0, length);
        }

        private static bool AnalysisFieldsDiffer(FeatureFace old, FeatureFace face) =>
            EsFieldsDiffer(old, face)
            || !SameGeometry(old.PesSearchZoneShape, face.PesSearchZoneShape);

        private static bool EsFieldsDiffer(FeatureFace old, FeatureFace face) =>
            old.FaceType != face.FaceType
            || old.Criteria != face.Criteria
            || old.Segment != face.Segment
            || old.Included != face.Included
            || !SameGeometry(old.FaceShape, face.FaceShape)
            || !SameGeometry(old.CrownShape, face.CrownShape);

        private static bool OtherFieldsDiffer(FeatureFace old, FeatureFace face) =>
            old.LeftAngle != face.LeftAngle
            || old.RightAngle != face.RightAngle
            || old.LeftInset != face.LeftInset
            || old.RightInset != face.RightInset
            || old.XOffset != face.XOffset
            || old.YOffset != face.YOffset
            || old.SegmentIndex != face.SegmentIndex
            || old.Barricaded != face.Barricaded
            || old.Exposure != face.Exposure
            || !SameGeometry(old.EsSearchZoneShape, face.EsSearchZoneShape);

        private static bool SameGeometry(Geometry? a, Geometry? b)
        {
            bool aEmpty = a is null || a.IsEmpty, bEmpty = b is null || b.IsEmpty;
            // A null geometry and an empty one count as equal; an empty geometry never equals a
            // non-empty one.
            if (aEmpty || bEmpty) return aEmpty == bEmpty;
            // EqualsExact compares vertex by vertex within the tolerance, so the same shape with
            // its points in a different order or from a different start point counts as changed.
            return a!.EqualsExact(b!, FaceGeometryTolerance);
        }

        public string GetDefaultName()
        {
			return entityNameGenerator.CreateNameTemplate(DefaultName);
        }

        // Names of the features in the project, for suffix numbering.
        protected virtual IOrderedQueryable<string> GetFeatureSiblingProjectNames(Guid HostProjectId)
        {
            return repository.Get<MapFeature>()
                .Where(f => f.HostProjectId == HostProjectId)
                .Select(p => p.Name)
                .OrderBy(name => name);
        }

        protected virtual string GetFeatureName(Torridor.Business.DTO.Features.FeatureInfo template, Guid HostProjectId)
            => GetFeatureName(template, HostProjectId, null);

        // Not entity-name templates: these names are kept verbatim.
        private static bool IsLiteralFeatureName(string name)
            => name is "[BLAHA Barricade]" or "[BLAHA Barricade Front]";

        private Guid? LayoutIdInProject(Guid? layoutId, Guid projectId)
        {
            // A null or empty id means no layout and gives null; it is never validated.
            if (layoutId == null || layoutId == Guid.Empty) return null;
            var id = layoutId.Value;

            var key = (id, projectId);
            // Results, including the not-found ones, are cached per (layout, project) pair for the
            // life of this service.
            if (!layoutProjectCache.TryGetValue(key, out var found))
            {
                // The pending batch first: selecting a layout being created
                // later in the same save, which a store query cannot see.
                found = repository.FindTracked<Layout>(layout => layout.Id == id && layout.HostProjectId == projectId) != null
                    || repository.Get<Layout>().Any(layout => layout.Id == id && layout.HostProjectId == projectId);
                layoutProjectCache[key] = found;
            }

            // An id that is neither pending nor stored in this project is rejected.
            if (!found)
                throw new TorridorValidationException("That layout is not in this project.");
            return id;
        }

        private string GetFeatureName(Torridor.Business.DTO.Features.FeatureInfo template, Guid HostProjectId, HashSet<string> assignedNames)
        {
            // Literal marker names are returned as they are; no numbering applies to them.
            if (IsLiteralFeatureName(template.Name))
                return template.Name;

            // Check if this is a newly named feature that needs a name assigned
            if (entityNameGenerator != null && entityNameGenerator.IsEntityNameTemplate(template.Name, out var nameToken))
            {
                // When a set of names already handed out in this batch is given, it is used
                // instead of the store, so several new features in one save get distinct numbers;
                // each new name is added to it.
                HashSet<string> projectNames = assignedNames ?? GetFeatureSiblingProjectNames(HostProjectId).Where(n => n != null).ToHashSet();
                string name = entityNameGenerator.GetNextEntityName(nameToken, projectNames, FeatureNumberingFormat);
                assignedNames?.Add(name);
                return name;
            }

            return template.Name;
        }

        /// <summary>
        /// Related data included with every feature read.
        /// </summary>
        public IEnumerable<string> FeatureDetailRelations => new[]
        {
            "Cats",
            "Attributes",
            "Explosives.Attributes",
            "Faces",
            "RelationsAsPes",
            "RelationsAsEs",
            "OperatingLineAssignments",
        };

        public List<string> BuildIncludes(FeatureInclude Including)
        {
            var includes = new List<string>();

            // Each flag adds its own paths; the Relations flag adds both directions. With no
            // flags set, the list is empty.
            if ((Including & FeatureInclude.Cats) > 0)
                includes.Add("Cats");
            if ((Including & FeatureInclude.Attributes) > 0)
                includes.Add("Attributes");
            if ((Including & FeatureInclude.Explosives) > 0)
                includes.Add("Explosives.Attributes");
            if ((Including & FeatureInclude.Faces) > 0)
                includes.Add("Faces");
            if ((Including & FeatureInclude.Relations) > 0)
            {
                includes.Add("RelationsAsPes");
                includes.Add("RelationsAsEs");
            }
            if ((Including & FeatureInclude.OperatingLines) > 0)
                includes.Add("OperatingLineAssignments");

            return includes;
        }

        #endregion

        private static readonly string[] RelationshipNames =
        {
            RelationshipTypeConstants.Relationship,
            RelationshipTypeConstants.Barricading,
            RelationshipTypeConstants.Note,
        };
    }
}
