/*
 * Carries one versioned project drawing, with its custom graphics plus the calculation and
 * encumbrance rows it shows, and an optional renderer definition.
 */
using Torridor.Business.DomainEntities;
using Torridor.Common.Units;
using Torridor.Business.DTO.Features;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Projects
{
    public class DrawingInfo : VersionableInfo
    {
        public string? Name { get; set; }
        public DateTime? CreationDate { get; set; }
        public List<CustomDrawingItem> CustomGraphics { get; set; }
        public List<CalculationInfo> Calcs { get; set; }
        public List<EncumberanceInfo> Encumberances { get; set; }
        public bool Visible { get; set; }
        public string? RendererDef { get; set; }

        /// <summary>
        /// Nested type, so it is referenced as DrawingInfo.CustomDrawingItem; each item pairs a
        /// shape and a label, each with its own WKT and symbol definition.
        /// </summary>
        public class CustomDrawingItem
        {
            /// <summary>
            /// Id is a string here, unlike the Guid ids used elsewhere.
            /// </summary>
            public string? Id { get; set; }
            public string? ShapeWkt { get; set; }
            public string? ShapeSymbolDef { get; set; }
            public string? LabelText { get; set; }
            public string? LabelWkt { get; set; }
            public string? LabelSymbolDef { get; set; }
            public bool Visible { get; set; }
        }
    }
}
