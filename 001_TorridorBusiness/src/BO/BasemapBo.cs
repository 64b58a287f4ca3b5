using AutoMapper;
using System.Linq.Expressions;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Reference;
using static Torridor.Business.DTO.Projects.ProjectDetailsDto;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;

namespace Torridor.Business.BO;

/// <summary>
/// Provides methods for retrieving user basemap information including the default basemap.
/// </summary>
public class BasemapBo : IBasemapBo {
    private ITorridorRepository Repo;
    private IAuthService AuthService;
    private IMapper Mapper;

    public BasemapBo(ITorridorRepository Repo, IAuthService AuthService, IMapper Mapper)
    {
        this.Repo = Repo;
        this.AuthService = AuthService;
        this.Mapper = Mapper;
    }
    
    /// <summary>
    /// The default user basemap is hard coded to OSM, don't let this change.
    /// </summary>
    /// <returns></returns>
    public BasemapInfo UserDefaultBasemap() {
        AuthService.AuthorizeSystemUser(SystemRole.ProjectReader);
        BaseMap DefaultMap = Repo.Get<BaseMap>()
            .First(bm => bm.DefaultUrl.ToLower().Contains("tile.osm.org"));
        return Mapper.Map<BasemapInfo>(DefaultMap);
    }

    public IEnumerable<BasemapInfo> UserBasemaps() {
        AuthService.AuthorizeSystemUser(SystemRole.ProjectReader);
        // ProjectTo maps inside the query, so only the BasemapInfo columns are read.
        return Mapper.ProjectTo<BasemapInfo>(Repo.Get<BaseMap>());
    }
}
