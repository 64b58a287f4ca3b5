using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Decides, entity by entity, whether a save could change the placement
    /// analysis of a feature, and if so on which features.
    /// </summary>
    public static class AnalysisRelevance
    {
        /// <summary>
        /// Versionable bookkeeping properties never relevant to analysis.
        /// </summary>
        private static readonly string[] VersionableExclusions = new[]
        {
            "ParentId",
            "Index"
        };

        /// <summary>
        /// Non-bookkeeping properties excluded from relevance, per type.
        /// </summary>
        private static readonly Dictionary<Type, HashSet<string>> PropertyExclusions =
            new Dictionary<Type, HashSet<string>>
            {
                {
                    typeof(MapFeature),
                    new HashSet<string>(VersionableExclusions)
                    {
                        nameof(MapFeature.Name),
                        nameof(MapFeature.Description),
                        nameof(MapFeature.Notes),
                        nameof(MapFeature.SubmittalNotes),
                        nameof(MapFeature.FacilityNarrative),
                        nameof(MapFeature.LabelText),
                        nameof(MapFeature.CustomStyle),
                        nameof(MapFeature.GisKey),
                        nameof(MapFeature.PesKey),
                        nameof(MapFeature.EditTimestamp),
                        nameof(MapFeature.AnalysisEditTimestamp)
                    }
                },
                {
                    typeof(FeatureCat),
                    new HashSet<string>(VersionableExclusions)
                    {
                        nameof(FeatureCat.Notes),
                        nameof(FeatureCat.Justification)
                    }
                },
                {
                    typeof(SitedExplosive),
                    new HashSet<string>(VersionableExclusions)
                    {
                        nameof(SitedExplosive.DisplayName)
                    }
                },
                {
                    typeof(FeatureRelationship),
                    new HashSet<string>(VersionableExclusions)
                    {
                        nameof(FeatureRelationship.IsUserOverridden),
                        nameof(FeatureRelationship.BuildBatchId)
                    }
                }
            };

        /// <summary>
        /// Entities whose saves change OUTPUTS of the analysis pipeline rather
        /// than inputs (cached results, derived records) and must never trigger
        /// the weather.
        /// </summary>
        private static readonly HashSet<Type> SideEffectTypes = new HashSet<Type>
        {
            typeof(AnalysisFeature),
            typeof(EncumberanceResult),
            typeof(PesEsCalculationResult),
            typeof(PlanningCalculationResult),
            typeof(PlacementAnalysisSet),
            typeof(PlacementCalculationResult),
            typeof(PlacementFeatureRelationship),
            typeof(TodoItem)
        };

        /// <summary>
        /// The MapFeature ids whose stamps should advance for a save's tracked changes.
        /// savedFeatureId is the feature the save is about.
        /// </summary>
        public static ISet<Guid> AnalysisRelevantFeatureIds(
            IEnumerable<PendingEntityChange> changes,
            Guid savedFeatureId)
        {
            HashSet<Guid> ids = new HashSet<Guid>();
            // A null change list is treated as unknown rather than empty: the saved feature is
            // stamped so a cached analysis is not shown stale. An empty list stamps nothing.
            if (changes == null)
            {
                // No captured change information: fall back to stamping the saved feature.
                ids.Add(savedFeatureId);
                return ids;
            }

            foreach (PendingEntityChange change in changes)
            {
                // Relevance and exclusions are keyed by the entity's runtime type.
                Type type = change.Entity.GetType();

                // Matched on the exact runtime type, so a subclass or proxy type of a listed
                // entity is not skipped.
                if (SideEffectTypes.Contains(type))
                {
                    continue;
                }

                if (change.Entity is FeatureRelationship rel)
                {
                    // a relationship that was and still is a Note is skipped.
                    if (rel.Name == RelationshipTypeConstants.Note
                        && change.OriginalValue(nameof(FeatureRelationship.Name)) as string
                            == RelationshipTypeConstants.Note)
                    {
                        continue;
                    }

                    if (IsRelevant(change, type))
                    {
                        // Stamp origin and the current endpoints; also original endpoints when available.
                        ids.Add(savedFeatureId);
                        AddEnd(ids, rel.PesId);
                        AddEnd(ids, rel.EsId);
                        // Original endpoints are stamped too, so a relationship moved from feature
                        // A to feature B marks both A and B stale.
                        AddEnd(ids, change.OriginalValue(nameof(FeatureRelationship.PesId)));
                        AddEnd(ids, change.OriginalValue(nameof(FeatureRelationship.EsId)));
                    }
                }
                else if (IsRelevant(change, type))
                {
                    ids.Add(savedFeatureId);
                }
            }
            return ids;
        }

        private static bool IsRelevant(PendingEntityChange change, Type type)
        {
            // Added and deleted entities always count, whatever their properties.
            if (change.Kind != PendingChangeKind.Modified)
            {
                return true;
            }

            // A modification with no listed properties cannot be proven harmless, so it counts as
            // relevant.
            if (change.ModifiedProperties.Count == 0)
            {
                return true;
            }

            // Types without their own entry still ignore the versionable bookkeeping properties
            // ParentId and Index.
            if (!PropertyExclusions.TryGetValue(type, out HashSet<string> excluded))
            {
                excluded = new HashSet<string>(VersionableExclusions);
            }

            // relevant as soon as any modified property is not excluded.
            return change.ModifiedProperties.Any(p => excluded.Contains(p) == false);
        }

        private static void AddEnd(HashSet<Guid> ids, object featureId)
        {
            // Null, non-Guid values and Guid.Empty are ignored, so a missing or unset endpoint
            // adds no id.
            if (featureId is Guid g && g != Guid.Empty)
            {
                ids.Add(g);
            }
        }
    }
}
