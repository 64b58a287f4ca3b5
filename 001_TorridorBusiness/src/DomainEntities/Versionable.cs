/*
 * Base type giving entities a Guid Id, an optional ParentId and an Index.
 */
using System;

namespace Torridor.Business.DomainEntities
{
    public class Versionable : IVersionable
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public int Index { get; set; }
    }
}
