using Torridor.Business.DomainEntities.Reference;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Seam for the app-wide reference catalogue.
    /// </summary>
    public interface IReferenceDataSource
    {
        /// <summary>
        /// The complete base-map catalogue.
        /// </summary>
        IEnumerable<BaseMap> GetBaseMaps();
    }
}
