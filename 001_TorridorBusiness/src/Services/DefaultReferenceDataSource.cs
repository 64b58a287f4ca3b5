using System.Collections.Generic;
using Torridor.Business.DomainEntities.Reference;

namespace Torridor.Business.Services;

/// <summary>
/// Torridor-shipped base maps (Open Streetmap + Hosted Imagery). These ids are
/// hardcoded here.
/// </summary>
public class DefaultReferenceDataSource : IReferenceDataSource
{
    public IEnumerable<BaseMap> GetBaseMaps() => new List<BaseMap>
    {
        new BaseMap { BaseMapId = 1, Name = "Open Streetmap", Type = BaseMapType.osm, DefaultUrl = "http://tile.osm.org/{z}/{x}/{y}.png" },
        new BaseMap { BaseMapId = 99, Name = "Hosted Imagery", Type = BaseMapType.hosted, DefaultUrl = "" },
    };
}
