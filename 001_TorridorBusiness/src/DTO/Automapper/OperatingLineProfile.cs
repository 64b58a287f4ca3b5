/*
 * Defines two-way AutoMapper maps between operating-line entities and their DTOs, except the
 * feature-assignment map, which is one-way. Entity-to-DTO maps compute or reshape values: a
 * feature count, a one-item id list and a nested conflict array. Reverse maps ignore navigation
 * properties, so mapping a DTO back sets scalar and key fields but leaves related entities
 * untouched.
 */
using AutoMapper;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.DTO.Automapper;

/// <summary>
/// AutoMapper profile for operating lines, their cells, feature assignments, and relationship build runs.
/// </summary>
public class OperatingLineProfile : Profile
{
    /// <summary>Configures entity-to-DTO mappings for operating lines, cells, assignments, build runs, and conflict rows.</summary>
    public OperatingLineProfile()
    {
        // FeatureCount is the size of FeatureAssignments, or 0 when that collection is null. The
        // reverse map ignores the navigation members, so they are not rebuilt from the DTO.
        CreateMap<OperatingLine, OperatingLineDto>()
            .ForMember(dto => dto.FeatureCount,
                opt => opt.MapFrom(src => src.FeatureAssignments == null ? 0 : src.FeatureAssignments.Count))
            .ReverseMap()
            .ForMember(dest => dest.FeatureAssignments, opt => opt.Ignore())
            .ForMember(dest => dest.CellsAsFrom, opt => opt.Ignore())
            .ForMember(dest => dest.CellsAsTo, opt => opt.Ignore())
            .ForMember(dest => dest.Project, opt => opt.Ignore());

        // The foreign-key ids are renamed to FromId/ToId here, and the reverse map sets them back
        // explicitly.
        CreateMap<OperatingLineCell, OperatingLineCellDto>()
            .ForMember(dto => dto.FromId, opt => opt.MapFrom(src => src.FromOperatingLineId))
            .ForMember(dto => dto.ToId, opt => opt.MapFrom(src => src.ToOperatingLineId))
            .ReverseMap()
            .ForMember(dest => dest.FromOperatingLineId, opt => opt.MapFrom(src => src.FromId))
            .ForMember(dest => dest.ToOperatingLineId, opt => opt.MapFrom(src => src.ToId))
            .ForMember(dest => dest.FromOperatingLine, opt => opt.Ignore())
            .ForMember(dest => dest.ToOperatingLine, opt => opt.Ignore());

        // Each assignment row yields a list holding its one OperatingLineId; for example, id X
        // gives [X].
        CreateMap<FeatureOperatingLine, FeatureOperatingLineAssignmentDto>()
            .ForMember(dto => dto.OperatingLineIds, opt => opt.MapFrom(src => new List<Guid> { src.OperatingLineId }));

        // A null ConflictEntries becomes an empty array rather than null. Otherwise, the entries
        // are mapped through the runtime mapper using the conflict-entry map below.
        CreateMap<RelationshipBuildRun, BuildRunDto>()
            .ForMember(dto => dto.Conflicts,
                opt => opt.MapFrom((src, dest, member, ctx) => src.ConflictEntries == null
                    ? Array.Empty<ConflictReportEntryDto>()
                    : ctx.Mapper.Map<ConflictReportEntryDto[]>(src.ConflictEntries)))
            .ReverseMap()
            .ForMember(dest => dest.ConflictEntries, opt => opt.Ignore())
            .ForMember(dest => dest.Project, opt => opt.Ignore());

        // The reverse map ignores the BuildRun navigation, so only the entry's own fields are set.
        CreateMap<ConflictReportEntry, ConflictReportEntryDto>()
            .ReverseMap()
            .ForMember(dest => dest.BuildRun, opt => opt.Ignore());
    }
}
