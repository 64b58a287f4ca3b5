/*
 * Carries one versioned project decoration: its type, optional date, symbol definition, WKT shape
 * and visibility flag.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Common.Units;
using System;

namespace Torridor.Business.DTO.Projects
{
    public class DecorationInfo : VersionableInfo
    {
        public DecorationType DecorationType { get; set; }
        public string? Name { get; set; }
        public DateTime? Date { get; set; }
        public string? SymbolDef { get; set; }
        public string? ShapeWkt { get; set; }
        public bool Visible { get; set; }
    }
}
