/*
 * Edit records that each name a feature by Guid and carry the old and new value of one setting:
 * front number, criteria category or barricaded flag. The old and new values are nullable, so
 * either can be absent.
 */
using System;

namespace Torridor.Business.DTO.Bulk
{
	public class FrontEdit
	{
		public Guid featureId { get; set; }
		public int? newFront { get; set; }
		public int? oldFront { get; set; }
	}

	public class CatEdit
	{
		public Guid featureId { get; set; }
		public string? Criteria { get; set; }
		public string? oldCat { get; set; }
		public string? newCat { get; set; }
	}

	public class BarEdit
	{
		public Guid featureId { get; set; }
		/// <summary>
		/// BarEdit names a face within the feature as well as the feature itself.
		/// </summary>
		public Guid faceId { get; set; }
		public bool? oldBarricaded { get; set; }
		public bool? newBarricaded { get; set; }
	}

}
