/*
 * Describes a named project decoration with its type, date, optional symbol definition and shape
 * string, and a visibility flag, owned by one project.
 */
using System;

namespace Torridor.Business.DomainEntities.Projects
{
    public class Decoration : Versionable
    {
        public DecorationType DecorationType { get; set; }

        public string Name { get; set; }

        public DateTime Date { get; set; }

        public string? SymbolDef { get; set; }

        //GEOJSON or draw string
        public string? ShapeWkt { get; set; }

        public bool Visible { get; set; }

        public Project HostProject { get; set; }
        public Guid HostProjectId { get; set; }
    }
}
