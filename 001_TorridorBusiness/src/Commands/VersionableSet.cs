/*
 * Copies entity graphs under fresh ids while keeping a link back to each source entity. A
 * VersionableSet holds an old-to-new id map seeded with the project pair. For each entity,
 * VersionEntity assigns a new Guid to an unseen old id, stores the old id as ParentId and swaps in
 * the new id. The extension methods pass a project or feature and its children through one shared
 * set. References such as LayerId and OtherFeatureId are only looked up, never added, so the
 * entities they point to must already be mapped or GetNewId throws.
 */
using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.Commands
{
    public class VersionableSet
    {
        /// <summary>
        /// Entries are only ever added, so an old id keeps a single new id for the lifetime of the
        /// set.
        /// </summary>
        private Dictionary<Guid, Guid> IdMap = new Dictionary<Guid, Guid>();

        public VersionableSet(Guid OldProjectId, Guid NewProjectId)
        {
            IdMap.Add(OldProjectId, NewProjectId);
        }

        public Guid GetVersionedId(Guid OldId)
        {
            // Throws KeyNotFoundException for an id that is not in the map. It does the same
            // lookup as GetNewId.
            return IdMap[OldId];
        }

        public bool VersionEntity(IVersionableInfo versionable)
        {
            if(versionable != null)
            {
                if(!IdMap.ContainsKey(versionable.Id))
                {
                    // Two entities that carry the same old id get the same new id.
                    IdMap.Add(versionable.Id, Guid.NewGuid());
                }
                // ParentId has to take the old id before Id is overwritten; in the other order the
                // link to the source would be lost.
                versionable.ParentId = versionable.Id;
                versionable.Id = IdMap[versionable.Id];
                return true;
            }
            return false;
        }

        public bool VersionEntities(IEnumerable<IVersionableInfo> versionables)
        {
            if (versionables == null)
            {
                return false;
            }
            // Null elements are skipped by VersionEntity, and its per-element result is ignored.
            versionables.ForEach((v) => VersionEntity(v));

            // True means only that the collection was non-null; an empty list also returns true.
            return true;
        }

        public Guid GetNewId(Guid OldId)
        {
            return IdMap[OldId];
        }

        public bool TryGetNewId(Guid OldId, out Guid NewId)
        {
            return IdMap.TryGetValue(OldId, out NewId);
        }
    }

    public static class DtoVersionExtensions
    {
        public static void VersionProjectDetails(this ProjectDetailsDto project, VersionableSet versionDictionary)
        {
            // Criteria are versioned only when the project itself was non-null.
            if (versionDictionary.VersionEntity(project))
            {
                versionDictionary.VersionEntities(project.Criteria);
            }
        }

        public static void VersionFeatureDetails(this FeatureDetails feature, VersionableSet versionDictionary)
        {
            if (versionDictionary.VersionEntity(feature))
            {
                // The layer must already be in the map, or GetNewId throws KeyNotFoundException.
                feature.LayerId = versionDictionary.GetNewId(feature.LayerId);    ///Assume it's in the same version/copy set
                if (feature.LayoutId.HasValue && feature.LayoutId != Guid.Empty)
                {
                    // A layout outside this set is cleared to null so it does not point at the
                    // source copy; a null or empty LayoutId is left as it is.
                    feature.LayoutId = versionDictionary.TryGetNewId(feature.LayoutId.Value, out Guid newLayoutId) ? newLayoutId : (Guid?)null;
                }
                versionDictionary.VersionEntities(feature.Cats);
                versionDictionary.VersionEntities(feature.Faces);
                versionDictionary.VersionEntities(feature.Attributes);

                // Attributes are flattened across all explosives and versioned only when the
                // explosives list itself is non-null.
                if (versionDictionary.VersionEntities(feature.Explosives))
                {
                    versionDictionary.VersionEntities(feature.Explosives.SelectMany((e) => e.Attributes));
                }

                // Relations get new ids of their own here; their OtherFeatureId is remapped
                // afterwards.
                versionDictionary.VersionEntities(feature.RelationsAsPes);
                versionDictionary.VersionEntities(feature.RelationsAsEs);

                if (feature.RelationsAsPes != null)
                {
                    // Each related feature must already be mapped in this set, for example by
                    // having been versioned earlier with it, or GetNewId throws.
                    feature.RelationsAsPes.ForEach((r) => r.OtherFeatureId = versionDictionary.GetNewId(r.OtherFeatureId));
                }

                if (feature.RelationsAsEs != null)
                {
                    feature.RelationsAsEs.ForEach((r) => r.OtherFeatureId = versionDictionary.GetNewId(r.OtherFeatureId));

                }
            }
        }

    }
}
