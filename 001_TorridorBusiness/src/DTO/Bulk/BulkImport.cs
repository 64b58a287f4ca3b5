/*
 * Data shapes for bulk feature imports. BulkImportFileParams holds an optional criteria string and
 * boolean switches. BulkImport groups per-feature entries, each with name/value attributes and
 * named explosives that carry their own attributes. BulkImportResult returns error messages and
 * counts. LayerImport describes a layer with a default type per criteria and a list of features
 * with shape text. The nested types are reached through their outer class, as in
 * BulkImport.BulkEntry.
 */
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Bulk
{
	public class BulkImportFileParams
	{
		public string? ForCriteria { get; set; }
		public bool IncludeExplosiveQty { get; set; }
		public bool IncludeExplosiveAtt { get; set;  }
		public bool IncludeCriteriaAtt { get; set; }
		public bool IncludeNotes { get; set; }
	}

	public class BulkImport
	{
		public string? Name { get; set; }
		public string? criteria { get; set; }
		public Guid? TargetLayerId { get; set; }
		/// <summary>
		/// No list here is created by its class, so Entries, Attributes, Explosives, Errors,
		/// DefaultCats and Features stay null until a caller assigns them.
		/// </summary>
		public List<BulkEntry> Entries { get; set; }

		public class BulkEntry
		{
			public Guid FeatureId { get; set; }
			public string? Name { get; set; }
			public string? FeatureType { get; set; }
			public string? Description { get; set; }
			public string? Notes { get; set; }
			public string? SubmittalNotes { get; set; }
			public List<BulkAttribute> Attributes { get; set; }
			public List<BulkExplosive> Explosives { get; set; }
		}

		public class BulkAttribute
		{
			public string Name { get; set; }
			public string Value { get; set; }
		}

		public class BulkExplosive
		{
			public string Name { get; set; }
			/// <summary>
			/// Unlike the other members in this file, Attributes is a public field rather than a
			/// property.
			/// </summary>
			public List<BulkAttribute> Attributes;
		}
	}

	public class BulkImportResult
	{
		public List<string> Errors { get; set; }
		public int FeaturesUpdated { get; set; }
		public int FeatureValuesApplied { get; set; }
		public int ExplosiveValuesApplied { get; set; }
	}

	public class LayerImport
	{
		public Guid LayerId { get; set; }
		public string Name { get; set; }
		public bool IsBackground { get; set; }
		public string Styles { get; set; }


		public List<LayerImportFeatureDefault> DefaultCats { get; set; }
		public List<LayerImportFeature> Features { get; set; }

		public class LayerImportFeatureDefault
		{
			public string criteria { get; set; }
			public string defaultType { get; set; }
		}

		public class LayerImportFeature
		{
			public string FeatureName { get; set; }
			public string ShapeWkt { get; set; }
			public Guid FeatureId { get; set; }
		}
	}
}
