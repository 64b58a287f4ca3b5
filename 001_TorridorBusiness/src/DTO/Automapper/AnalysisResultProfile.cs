/*
 * Sets up the AutoMapper profile that turns analysis domain objects into the DTOs returned to
 * callers. Three projections build encumbrance and calculation info by flattening face,
 * parent-feature and layer data into plain fields. The constructor flag then adds the geometry
 * members to those same three projection builders, either as text or as Base64 of the binary form,
 * so a single profile instance only ever emits one geometry format. An ordinary map from analysis
 * sets to progress DTOs is registered last.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;

namespace Torridor.Business.DTO.Automapper;

/// <summary>
/// Because the constructor takes an argument, this profile has to be built and added to the mapper
/// configuration by hand, with the chosen geometry format.
/// </summary>
public class AnalysisResultProfile: Profile
{
  /// <summary>
  /// When useWkt is true, every geometry member is filled from ToText(); when it is false, it is
  /// filled from Convert.ToBase64String over ToBinary().
  /// </summary>
  public AnalysisResultProfile(bool useWkt)
  {
    // CreateProjection registers a map meant for queryable projection with ProjectTo, so each
    // MapFrom here has to be an expression the query provider can translate. The builder is stored
    // in a variable so the shape members can be added further down. A null Barricaded flag on
    // either face comes out as false.
    var encProjection = CreateProjection<EncumberanceResult, EncumberanceInfo>()
      .ForMember(dto => dto.Criteria, opt => opt.MapFrom(src => src.PesFace.Criteria))
      .ForMember(dto => dto.EsFaceName, opt => opt.MapFrom(src => src.EsFace.Name))
      .ForMember(dto => dto.EsName, opt => opt.MapFrom(src => src.EsFace.ParentFeature.Name))
      .ForMember(dto => dto.EsLayerName, opt => opt.MapFrom(src => src.EsFace.ParentFeature.Layer.Name))
      .ForMember(dto => dto.EsId, opt => opt.MapFrom(src => src.EsFace.ParentFeature.Id))
      .ForMember(dto => dto.PesFaceName, opt => opt.MapFrom(src => src.PesFace.Name))
      .ForMember(dto => dto.PesName, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Name))
      .ForMember(dto => dto.PesLayerName, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Layer.Name))
      .ForMember(dto => dto.PesId, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Id))
      .ForMember(dto => dto.PesFaceBarricaded, opt => opt.MapFrom(src => src.PesFace.Barricaded ?? false))
      .ForMember(dto => dto.EsFaceBarricaded, opt => opt.MapFrom(src => src.EsFace.Barricaded ?? false))
      .ForMember(dto => dto.PesFaceId, opt => opt.MapFrom(src => src.PesFaceId))
      .ForMember(dto => dto.EsFaceId, opt => opt.MapFrom(src => src.EsFaceId));
    
    // Each calculation result reaches its PES and ES data through its encumbrance, so the names,
    // ids, layers and actual distance all come from src.Encumberance. The explosive fields come
    // from the sited hazard.
    var resultProjection = CreateProjection<PesEsCalculationResult, CalculationInfo>()
      .ForMember(dto => dto.Criteria, opt => opt.MapFrom(src => src.SitedHzd.Criteria))
      .ForMember(dto => dto.Explosive, opt => opt.MapFrom(src => src.SitedHzd.Name))
      .ForMember(dto => dto.ExplosiveDisplayName, opt => opt.MapFrom(src => src.SitedHzd.DisplayName))
      .ForMember(dto => dto.EsId, opt => opt.MapFrom(src => src.Encumberance.EsFace.ParentFeature.Id))
      .ForMember(dto => dto.PesName, opt => opt.MapFrom(src => src.Encumberance.PesFace.ParentFeature.Name))
      .ForMember(dto => dto.PesAnalysisCode, opt => opt.MapFrom(src => src.PesAnalysisCode))
      .ForMember(dto => dto.PesFaceName, opt => opt.MapFrom(src => src.Encumberance.PesFace.Name))
      .ForMember(dto => dto.PesLayerName, opt => opt.MapFrom(src => src.Encumberance.PesFace.ParentFeature.Layer.Name))
      .ForMember(dto => dto.PesId, opt => opt.MapFrom(src => src.Encumberance.PesFace.ParentFeature.Id))
      .ForMember(dto => dto.EsName, opt => opt.MapFrom(src => src.Encumberance.EsFace.ParentFeature.Name))
      .ForMember(dto => dto.EsAnalysisCode, opt => opt.MapFrom(src => src.EsAnalysisCode))
      .ForMember(dto => dto.EsFaceName, opt => opt.MapFrom(src => src.Encumberance.EsFace.Name))
      .ForMember(dto => dto.EsLayerName, opt => opt.MapFrom(src => src.Encumberance.EsFace.ParentFeature.Layer.Name))
      .ForMember(dto => dto.EsId, opt => opt.MapFrom(src => src.Encumberance.EsFace.ParentFeature.Id))
      .ForMember(dto => dto.ResultName, opt => opt.MapFrom(src => src.Name))
      .ForMember(dto => dto.ResultValue, opt => opt.MapFrom(src => src.Value))
      .ForMember(dto => dto.ResultUnits, opt => opt.MapFrom(src => src.Units))
      .ForMember(dto => dto.ActualDistance, opt => opt.MapFrom(src => src.Encumberance.PesEsDistance))
      .ForMember(dto => dto.EncumberanceId, opt => opt.MapFrom(src => src.EncumberanceiD))
      .ForMember(dto => dto.PesFaceId, opt => opt.MapFrom(src => src.Encumberance.PesFaceId))
      .ForMember(dto => dto.EsFaceId, opt => opt.MapFrom(src => src.Encumberance.EsFaceId));
    
    // A planning result carries only a PES face and no encumbrance, so no ES face, feature or
    // distance is mapped. EsLayerName is filled with the constant "NA" instead.
    var resultPlanningProjection = CreateProjection<PlanningCalculationResult, CalculationInfo>()
      .ForMember(dto => dto.Criteria, opt => opt.MapFrom(src => src.SitedHzd.Criteria))
      .ForMember(dto => dto.Explosive, opt => opt.MapFrom(src => src.SitedHzd.Name))
      .ForMember(dto => dto.ExplosiveDisplayName, opt => opt.MapFrom(src => src.SitedHzd.DisplayName))
      .ForMember(dto => dto.PesName, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Name))
      .ForMember(dto => dto.PesFaceName, opt => opt.MapFrom(src => src.PesFace.Name))
      .ForMember(dto => dto.PesLayerName, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Layer.Name))
      .ForMember(dto => dto.EsLayerName, opt => opt.MapFrom(src => "NA"))
      .ForMember(dto => dto.PesAnalysisCode, opt => opt.MapFrom(src => src.PesAnalysisCode))
      .ForMember(dto => dto.EsAnalysisCode, opt => opt.MapFrom(src => src.EsAnalysisCode))
      .ForMember(dto => dto.PesId, opt => opt.MapFrom(src => src.PesFace.ParentFeature.Id))
      .ForMember(dto => dto.ResultName, opt => opt.MapFrom(src => src.Name))
      .ForMember(dto => dto.ResultValue, opt => opt.MapFrom(src => src.Value))
      .ForMember(dto => dto.ResultUnits, opt => opt.MapFrom(src => src.Units))
      .ForMember(dto => dto.PesFaceId, opt => opt.MapFrom(src => src.PesFaceId));
    
    
    
    // Shape members are added to the builders already created above, which is why the three
    // projections were kept in variables rather than finished at creation.
    if(useWkt)
    {
      // The encumbrance's measurement line is converted with no null check. For calculation
      // results further down, the same line is guarded.
      encProjection.ForMember(dto => dto.MeasurementShape,
          opt => opt.MapFrom(src => src.MeasurementLine.ToText().ToString()))
        .ForMember(dto => dto.EsFaceShape, opt => opt.MapFrom(src => src.EsFace.FaceShape.ToText()))
        .ForMember(dto => dto.PesFaceShape, opt => opt.MapFrom(src => src.PesFace.FaceShape.ToText()));
      
      // Measurement, dimension and arc geometries are optional on a calculation result, so each
      // conditional maps a missing geometry to a null string and leaves the face shapes unguarded.
      resultProjection.ForMember(dto => dto.MeasurementShape,
          opt => opt.MapFrom(src => src.Encumberance.MeasurementLine != null
            ? src.Encumberance.MeasurementLine.ToText().ToString()
            : null))
        .ForMember(dto => dto.EsFaceShape, opt => opt.MapFrom(src => src.Encumberance.EsFace.FaceShape.ToText().ToString()))
        .ForMember(dto => dto.PesFaceShape,
          opt => opt.MapFrom(src => src.Encumberance.PesFace.FaceShape.ToText().ToString()))
        .ForMember(dto => dto.DimensionLineShape,
          opt => opt.MapFrom(src => src.DimensionLine != null
            ? src.DimensionLine.ToText().ToString()
            : null))
        .ForMember(dto => dto.ArcShape,
          opt => opt.MapFrom(src => src.Shape != null
            ? src.Shape.ToText().ToString()
            : null));

      // A planning result has only a PES face, so it gets no EsFaceShape or MeasurementShape. Only
      // the PES face, dimension line and arc are mapped, with the last two null-guarded.
      resultPlanningProjection.ForMember(dto => dto.PesFaceShape, opt => opt.MapFrom(src => src.PesFace.FaceShape.ToText().ToString()))
        .ForMember(dto => dto.DimensionLineShape,
          opt => opt.MapFrom(src => src.DimensionLine != null
            ? src.DimensionLine.ToText().ToString()
            : null))
        .ForMember(dto => dto.ArcShape,
          opt => opt.MapFrom(src => src.Shape != null
            ? src.Shape.ToText().ToString()
            : null));
      
    }
    else
    {
      // In the binary form, the bytes from ToBinary() are Base64-encoded so each shape still fits
      // the DTO's string members.
      encProjection.ForMember(dto => dto.MeasurementShape,
          opt => opt.MapFrom(src => Convert.ToBase64String(src.MeasurementLine.ToBinary())))
        .ForMember(dto => dto.EsFaceShape, opt => opt.MapFrom(src => Convert.ToBase64String(src.EsFace.FaceShape.ToBinary())))
        .ForMember(dto => dto.PesFaceShape, opt => opt.MapFrom(src => Convert.ToBase64String(src.PesFace.FaceShape.ToBinary())));
      
      // As in the text branch, each null measurement, dimension or arc geometry maps to a null
      // string.
      resultProjection.ForMember(dto => dto.MeasurementShape,
          opt => opt.MapFrom(src => src.Encumberance.MeasurementLine != null ? Convert.ToBase64String(src.Encumberance.MeasurementLine.ToBinary()) : null))
        .ForMember(dto => dto.EsFaceShape, opt => opt.MapFrom(src => Convert.ToBase64String(src.Encumberance.EsFace.FaceShape.ToBinary())))
        .ForMember(dto => dto.PesFaceShape,
          opt => opt.MapFrom(src => Convert.ToBase64String(src.Encumberance.PesFace.FaceShape.ToBinary())))
        .ForMember(dto => dto.DimensionLineShape,
          opt => opt.MapFrom(src => src.DimensionLine != null ? Convert.ToBase64String(src.DimensionLine.ToBinary()) : null))
        .ForMember(dto => dto.ArcShape,
          opt => opt.MapFrom(src => src.Shape != null ? Convert.ToBase64String(src.Shape.ToBinary()) : null));
      
      // The binary counterpart of the planning shapes matches the text branch member for member:
      // PES face, then the guarded dimension line and arc.
      resultPlanningProjection.ForMember(dto => dto.PesFaceShape,
          opt => opt.MapFrom(src => Convert.ToBase64String(src.PesFace.FaceShape.ToBinary())))
        .ForMember(dto => dto.DimensionLineShape,
          opt => opt.MapFrom(src => src.DimensionLine != null ? Convert.ToBase64String(src.DimensionLine.ToBinary()) : null))
        .ForMember(dto => dto.ArcShape,
          opt => opt.MapFrom(src => src.Shape != null ? Convert.ToBase64String(src.Shape.ToBinary()) : null));
    }
    
    // This map is registered with CreateMap instead of CreateProjection, so it serves in-memory
    // Map calls. The set's Id becomes BatchId, and its criteria entries are flattened to a list of
    // their Criteria values. Each feature run becomes one progress detail, carrying its feature id
    // as FacilityId, its own id as AnalysisId, and its start and finish dates.
    CreateMap<AnalysisSet, AnalysisProgress>()
      .ForMember(dto => dto.BatchId, opt => opt.MapFrom(src => src.Id))
      .ForMember(dto => dto.ProjectId, opt => opt.MapFrom(src => src.HostProjectId))
      .ForMember(dto => dto.Criteria, opt => opt.MapFrom(src => src.Criteria.Select(c => c.Criteria).ToList()))
      .ForMember(dto => dto.Features, opt => opt.MapFrom(src => src.Features.Select(f => new AnalysisProgress.AnalysisProgressDetail()
      {
        FacilityId = f.FeatureId, 
        AnalysisId = f.Id,
        StartTime = f.StartedDate,
        EndTime = f.FinishedDate
      }).ToList()));
  }
}
