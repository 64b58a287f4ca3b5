using System;
using System.Linq;

namespace Torridor.Business.DomainEntities.Reference
{
    /// <summary>
    /// Seeded (and manually updateable) via the Bootstrapper so that we can do maintainance on the preset maps, and
    /// the prod code doesn't have to (really) care where it came from.
    /// </summary>
    public class BaseMap
    {
        /// <summary>
        /// Integer key that Project.BasemapId refers to; the hosted entry is matched by the value
        /// of BaseMapType.hosted.
        /// </summary>
        public int BaseMapId { get; set; }

        /// <summary>
        /// Decides how a project's BaseMapUrl is read and whether this map may be the default; see
        /// BaseMapTypes.
        /// </summary>
        public BaseMapType Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// URL used when a project has no BaseMapUrl of its own.
        /// </summary>
        public string DefaultUrl { get; set; }
    }
}
