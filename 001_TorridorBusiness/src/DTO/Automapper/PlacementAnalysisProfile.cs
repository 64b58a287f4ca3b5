/*
 * Builds AutoMapper maps from placement-analysis domain entities to their DTOs, with one
 * constructor argument choosing how geometry is encoded. A placement analysis set maps either to a
 * plain info DTO or to a progress DTO whose counters, runtime, errors and criteria are left for
 * other code to fill. A feature maps with its nested collections, each through its own map
 * declared below. Calculation results get a projection rather than a map, so they go through
 * ProjectTo on a query, not through Map.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.Helpers;

namespace Torridor.Business.DTO.Automapper
{
	public class PlacementAnalysisProfile : Profile
	{
		/// <summary>
		/// useWkt picks the geometry encoding for calculation shapes: WKT text when true, base64
		/// WKB when false.
		/// </summary>
		public PlacementAnalysisProfile(bool useWkt)
		{
			CreateMap<PlacementAnalysisSet, PlacementAnalysisInfo>();

			// The ignored members keep their default values after mapping because this map never
			// sets them.
			CreateMap<PlacementAnalysisSet, PlacementAnalysisProgress>()
				.ForMember(dto => dto.PlacementAnalysisSetId, opt => opt.MapFrom(src => src.Id))
				.ForMember(dto => dto.HostProjectId, opt => opt.MapFrom(src => src.HostProjectId))
				.ForMember(dto => dto.TotalCalculations, opt => opt.Ignore())
				.ForMember(dto => dto.CompletedCalculations, opt => opt.Ignore())
				.ForMember(dto => dto.Runtime, opt => opt.Ignore())
				.ForMember(dto => dto.Errors, opt => opt.Ignore())
				.ForMember(dto => dto.Criteria, opt => opt.Ignore());

			CreateMap<PlacementFeature, PlacementFeatureInfo>()
				.ForMember(dto => dto.Cats, opt =>
				{
					// When a source collection is null, the PreCondition skips the member
					// entirely, so the destination keeps whatever value it already had instead of
					// getting null.
					opt.PreCondition(src => src.Cats != null);
					opt.MapFrom(src => src.Cats);
				})
				.ForMember(dto => dto.Attributes, opt =>
				{
					opt.PreCondition(src => src.Attributes != null);
					opt.MapFrom(src => src.Attributes);
				})
				.ForMember(dto => dto.Explosives, opt =>
				{
					opt.PreCondition(src => src.Explosives != null);
					opt.MapFrom(src => src.Explosives);
				})
				.ForMember(dto => dto.Faces, opt =>
				{
					opt.PreCondition(src => src.Faces != null);
					opt.MapFrom(src => src.Faces);
				})
				.ForMember(dto => dto.OperatingLineAssignments, opt =>
				{
					opt.PreCondition(src => src.OperatingLineAssignments != null);
					opt.MapFrom(src => src.OperatingLineAssignments);
				})
				.ForMember(dto => dto.Relationships, opt =>
				{
					opt.PreCondition(src => src.Relationships != null);
					opt.MapFrom(src => src.Relationships);
				});

			// These element maps serve the feature collections above; without one, mapping that
			// collection would have no type map to use.
			CreateMap<PlacementFeatureCat, PlacementFeatureCatInfo>();

			CreateMap<PlacementFeatureAttribute, PlacementFeatureAttributeInfo>();

			CreateMap<PlacementSitedExplosive, PlacementSitedExplosiveInfo>()
				.ForMember(dto => dto.Attributes, opt =>
				{
					// Same null-skip rule as the feature collections; the static lambdas capture
					// nothing.
					opt.PreCondition(static src => src.Attributes != null);
					opt.MapFrom(static src => src.Attributes);
				});

			CreateMap<PlacementExplosiveAttribute, PlacementExplosiveAttributeInfo>();

			CreateMap<PlacementFeatureFace, PlacementFeatureFaceInfo>();

			CreateMap<PlacementFeatureOperatingLine, PlacementFeatureOperatingLineInfo>();

			CreateMap<PlacementFeatureRelationship, PlacementFeatureRelationshipInfo>();

			// The result is kept in a variable so the geometry members can be added after the
			// useWkt choice. Names come from navigation properties, such as
			// OpposingFeature.Layer.Name, inside the projected query.
			var calculationProjection = CreateProjection<PlacementCalculationResult, PlacementCalculationInfo>()
				.ForMember(dto => dto.PlacementAnalysisSetId, opt => opt.MapFrom(src => src.PlacementAnalysisSetId))
				.ForMember(dto => dto.PlacementFaceId, opt => opt.MapFrom(src => src.PlacementFaceId))
				.ForMember(dto => dto.PlacementFaceName, opt => opt.MapFrom(src => src.PlacementFace.Name))
				.ForMember(dto => dto.OpposingFaceId, opt => opt.MapFrom(src => src.OpposingFaceId))
				.ForMember(dto => dto.OpposingFaceName, opt => opt.MapFrom(src => src.OpposingFace.Name))
				.ForMember(dto => dto.OpposingFeatureId, opt => opt.MapFrom(src => src.OpposingFeatureId))
				.ForMember(dto => dto.OpposingFeatureName, opt => opt.MapFrom(src => src.OpposingFeature.Name))
				.ForMember(dto => dto.OpposingLayerName, opt => opt.MapFrom(src => src.OpposingFeature.Layer.Name))
				.ForMember(dto => dto.SitedExplosiveId, opt => opt.MapFrom(src => src.SitedExplosiveId))
				.ForMember(dto => dto.OpposingSitedExplosiveId, opt => opt.MapFrom(src => src.OpposingSitedExplosiveId))
				.ForMember(dto => dto.Explosive, opt => opt.MapFrom(src => src.SitedExplosive != null ? src.SitedExplosive.Name : src.OpposingSitedExplosive != null ? src.OpposingSitedExplosive.Name : null))
				.ForMember(dto => dto.ExplosiveDisplayName, opt => opt.MapFrom(src => src.SitedExplosive != null ? src.SitedExplosive.DisplayName : src.OpposingSitedExplosive != null ? src.OpposingSitedExplosive.DisplayName : null))
				.ForMember(dto => dto.Direction, opt => opt.MapFrom(src => src.Direction));

			// Both branches set the same two members, so ArcShape and DimensionLineShape always
			// get a value in one format or the other.
			if (useWkt)
			{
				calculationProjection
					.ForMember(dto => dto.ArcShape, opt => opt.MapFrom(src => GeometrySerialization.ToWkt2D(src.Shape)))
					.ForMember(dto => dto.DimensionLineShape, opt => opt.MapFrom(src => GeometrySerialization.ToWkt2D(src.DimensionLine)));
			}
			else
			{
				calculationProjection
					.ForMember(dto => dto.ArcShape, opt => opt.MapFrom(src => GeometrySerialization.ToWkbBase64_2D(src.Shape)))
					.ForMember(dto => dto.DimensionLineShape, opt => opt.MapFrom(src => GeometrySerialization.ToWkbBase64_2D(src.DimensionLine)));
			}
		}
	}
}
