/*
 * Links a PES feature to an ES feature as a versioned named value under optional criteria, along
 * with a user-override flag and an optional BuildBatchId. RelationshipTypeConstants supplies
 * one-letter codes for relationship, barricading and note.
 */
using System;

namespace Torridor.Business.DomainEntities.Facilities
{
    public static class RelationshipTypeConstants
    {
        public static string Relationship = "R";
        public static string Barricading = "B";
        public static string Note = "N";
    }

    public class FeatureRelationship : Versionable
    {

        public FeatureRelationship()
        {
        }

        public MapFeature Pes { get; set; }
        public MapFeature Es { get; set; }
        public Guid PesId { get; set; }
        public Guid EsId { get; set; }
        public string? Criteria { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public bool IsUserOverridden { get; set; }

        public Guid? BuildBatchId { get; set; }
    }
}
