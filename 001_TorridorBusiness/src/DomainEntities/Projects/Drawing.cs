using System;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// A drawing saved within a project; its contents are stored as text.
    /// </summary>
    public class Drawing : Versionable
    {
        public string Name { get; set; }

        //many:1 project to drawing
        public Guid HostProjectId { get; set; }
        public Project HostProject { get; set; }

        //the creation date can be edited by the user
        public DateTime? CreationDate { get; set; }
        /// <summary>
        /// Hidden drawings are kept, not deleted.
        /// </summary>
        public bool Visible { get; set; }
        //CSV, JSON, and WKT strings
        public string? RendererDef { get; set; }
        public string? CustomGraphics { get; set; }
        public string? Calcs { get; set; }
        public string? Encumberances { get; set; }
    }
}
