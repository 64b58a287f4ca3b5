/*
 * Builds a package template from the id of a sited feature.
 */
using Torridor.Business.DTO.Packages;

namespace Torridor.Business.BO;

public interface IPackageBusinessObject
{
    PackageDetails CreatePackageTemplate(Guid SitedFeatureId);
}
