using Torridor.Business.DomainEntities.Facilities;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// A map layer of a project; features and background files hang off it.
    /// </summary>
    public class MapLayer : Versionable
    {
        //users can give a custom name to a layer
        public string Name { get; set; }
        /// <summary>
        /// Visible, DisplayOrder and ShowLegend only affect display, not analysis.
        /// </summary>
        public bool Visible { get; set; }

        //by default, some layers (the basic ones) are not combined
        //(most of these are background layers that come with the project initially)
        public bool Union { get; set; }

        public bool ShowLegend { get; set; }

        /// <summary>
        /// Null means the layer uses default styles.
        /// </summary>
        public string? Styles { get; set; }

        public Project HostProject { get; set; }
        public Guid HostProjectId { get; set; }

        /// <summary>
        /// Drawing order among the project's layers.
        /// </summary>
        public int DisplayOrder { get; set; }

        //Used with PSA, to know the type of layer that this is, and to know whether or not to display the users criteria
        public MapLayerType LayerType { get; set; }

        /// <summary>
        /// Features drawn on this layer; MapFeature.LayerId points back here.
        /// </summary>
        public virtual List<MapFeature>? MapFeatures { get; set; }

        public virtual List<BackgroundFile>? BackgroundFiles { get; set; }
    }

    /// <summary>
    /// Raw layer data attached to a layer as background content.
    /// </summary>
    public class BackgroundFile : Versionable
    {
        public Guid HostLayerId { get; set; }
        public MapLayer HostLayer { get; set; }
        /// <summary>
        /// Stored as given; the server does not parse it here.
        /// </summary>
        public string LayerData { get; set; }
    }
}
