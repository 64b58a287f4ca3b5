/*
 * Map layer kind, either facility or background shapes; the default value 0 has no name.
 */
namespace Torridor.Business.DomainEntities.Projects;

public enum MapLayerType
{
    FacilityShapes = 1,
    BackgroundShapes = 2,
}
