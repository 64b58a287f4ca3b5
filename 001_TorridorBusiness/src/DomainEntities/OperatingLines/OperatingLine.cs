using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.DomainEntities.OperatingLines
{
    /// <summary>
    /// A named operation group in a project, ranked by Priority, with matrix cells to other lines.
    /// </summary>
    public class OperatingLine : Versionable
    {
        /// <summary>
        /// Each line belongs to one project.
        /// </summary>
        public Guid ProjectId { get; set; }
        public Project Project { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 1-based ranking within the project; lower number = higher priority. The most
        /// critical operation in the entire project gets priority = 1 (Torridor or Client).
        /// Used by the relationship-build resolver to pick a winner when multiple lines'
        /// PesEsCriteria match a pair.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// All feature/line assignments where this operating line is in the list.
        /// Many-to-many with <see cref="Facilities.MapFeature"/>.
        /// </summary>
        public List<FeatureOperatingLine> FeatureAssignments { get; set; }
        /// <summary>
        /// Cells where this line is the P side (From) or the E side (To).
        /// </summary>
        public List<OperatingLineCell> CellsAsFrom { get; set; }
        public List<OperatingLineCell> CellsAsTo { get; set; }
    }

    /// <summary>
    /// A (from-line, to-line) pair in the operating-line matrix, carrying zero or more
    /// (Criteria, Value) rows. Empty Criteria/Value sentinel = the pair is "no operations occur"
    /// (No Relationship). A row with non-empty C/V is a real PesEsCriteria clause that, when
    /// matched between two features' segments, produces a Relationship.
    /// </summary>
    public class OperatingLineCell : Versionable
    {
        // FromOperatingLine is P (the owning OL of the potential explosion site); ToOperatingLine
        // is E (the owning OL of the exposed site). Single-cell representation: one row carries
        // both directions, with null Criteria/Value meaning "no operations occur." Asymmetric
        // F→T vs T→F criteria are not supported today.
        public Guid FromOperatingLineId { get; set; }
        /// <summary>
        /// One cell for each From/To pair; the same cell covers both directions.
        /// </summary>
        public Guid ToOperatingLineId { get; set; }
        /// <summary>
        /// Navigations for the two ids above.
        /// </summary>
        public OperatingLine FromOperatingLine { get; set; }
        public OperatingLine ToOperatingLine { get; set; }

        /// <summary>
        /// Both null or empty means no operations occur between the lines, so no relationship is
        /// produced.
        /// </summary>
        public string? Criteria { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// Many-to-many join between map features and operating lines.
    /// </summary>
    public class FeatureOperatingLine : Versionable
    {
        /// <summary>
        /// ProjectId is copied so assignments can be queried by project without joining.
        /// </summary>
        public Guid FeatureId { get; set; }
        public Guid OperatingLineId { get; set; }
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Navigations for FeatureId and OperatingLineId.
        /// </summary>
        public MapFeature Feature { get; set; }
        public OperatingLine OperatingLine { get; set; }
    }
}
