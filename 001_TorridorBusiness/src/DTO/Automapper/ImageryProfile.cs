using AutoMapper;
using Torridor.Business.DomainEntities.Imagery;
using Torridor.Business.DTO.Imagery;

namespace Torridor.Business.DTO.Automapper;

/// <summary>
/// AutoMapper profile for hosted imagery.
/// </summary>
public class ImageryProfile : Profile
{
    /// <summary>Configures entity-to-DTO mappings for imagery operations.</summary>
    public ImageryProfile()
    {
        // UploadedBy must be loaded; AutoMapper's null handling in MapFrom yields a null name
        // rather than throwing.
        CreateMap<HostedImagery, HostedImageryInfo>()
            .ForMember(dest => dest.UploadedByName, opt => opt.MapFrom(src => src.UploadedBy.Name));
    }
}
