/*
 * Registers AutoMapper maps that turn map-feature domain entities into the feature DTOs, and maps
 * decorations in both directions. Geometry fields become WKT text through the shape's ToString,
 * and a null shape yields null. The stored custom style is deserialized into a FacilityStyleDef.
 * Nested faces, attributes, explosives, categories and relationships are converted by the child
 * maps declared after the FeatureDetails map.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Common.Extensions;

namespace Torridor.Business.DTO.Automapper;

public class FacilityProfile : Profile
{
    public FacilityProfile()
    {
        CreateMap<MapFeature, FeatureInfo>()
            .ForMember(dto => dto.Id, opt => opt.MapFrom(src => src.Id));

        // OperatingLineIds is never null: missing assignments give an empty list, otherwise the
        // list holds each assignment's OperatingLineId.
        CreateMap<MapFeature, FeatureDetails>()
            .ForMember(dto => dto.wkt, opt => opt.MapFrom(src => src.Shape == null ? null : src.Shape.ToString()))
            .ForMember(dto => dto.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dto => dto.CustomStyle, opt => opt.MapFrom(src => src.CustomStyle == null ? null : src.CustomStyle.DeserializeToObject<FacilityStyleDef>()))
            .ForMember(dto => dto.Attributes, opt =>
            {
                // When the source collection is null the precondition skips this member entirely,
                // so the destination keeps its own initial value instead of getting AutoMapper's
                // default substitute.
                opt.PreCondition(src => src.Attributes != null);
                opt.MapFrom(src => src.Attributes);
            })
            .ForMember(dto => dto.Explosives, opt =>
            {
                opt.PreCondition(src => src.Explosives != null);
                opt.MapFrom(src => src.Explosives);
            })
            .ForMember(dto => dto.Cats, opt =>
            {
                opt.PreCondition(src => src.Cats != null);
                opt.MapFrom(src => src.Cats);
            })
            .ForMember(dto => dto.OperatingLineIds, opt => opt.MapFrom(src => src.OperatingLineAssignments == null ? new List<Guid>() : src.OperatingLineAssignments.Select(a => a.OperatingLineId).ToList()));

        // Each face geometry is converted to WKT separately, so one missing shape leaves only that
        // field null.
        CreateMap<FeatureFace, FeatureDetails.FeatureFaceInfo>()
            .ForMember(dto => dto.FaceWkt,
                opt => opt.MapFrom(src => src.FaceShape == null ? null : src.FaceShape.ToString()))
            .ForMember(dto => dto.CrownWkt, opt => opt.MapFrom(src => src.CrownShape == null ? null : src.CrownShape.ToString()))
            .ForMember(dto => dto.PesSearchZoneWkt, opt => opt.MapFrom(src => src.PesSearchZoneShape == null ? null : src.PesSearchZoneShape.ToString()))
            .ForMember(dto => dto.EsSearchZoneWkt, opt => opt.MapFrom(src => src.EsSearchZoneShape == null ? null : src.EsSearchZoneShape.ToString()))
            .ForMember(dto => dto.CrownWkt, opt => opt.MapFrom(src => src.CrownShape == null ? null : src.CrownShape.ToString()));
        // These maps have no custom rules and copy members whose names match.
        CreateMap<FeatureAttribute, FeatureDetails.FeatureAttribute>();
        CreateMap<ExplosiveAttribute, FeatureDetails.ExplosiveAttribute>();
        CreateMap<SitedExplosive, FeatureDetails.FeatureExplosive>();
        CreateMap<FeatureCat, FeatureDetails.FeatureCatInfo>();
        // One relationship has two views: seen from the ES side, the other feature is the PES.
        CreateMap<FeatureRelationship, FeatureDetails.FeatureRelationshipAsEs>()
            .ForMember(dto => dto.OtherFeatureId, opt => opt.MapFrom(src => src.PesId));

        // Seen from the PES side, the other feature is the ES.
        CreateMap<FeatureRelationship, FeatureDetails.FeatureRelationshipAsPes>()
            .ForMember(dto => dto.OtherFeatureId, opt => opt.MapFrom(src => src.EsId));

        // ReverseMap also lets a DecorationInfo be mapped back into a Decoration entity.
        CreateMap<Decoration, DecorationInfo>().ReverseMap();
    }
}
