/*
 * Configures an EF Core entity so callers must supply Id, while the database generates Index on
 * insert.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Torridor.Business.DomainEntities;

namespace Torridor.DataEf;

public static class EntityExtensions
{
    public static EntityTypeBuilder<T> ConfigureVersionableEntity<T>(this EntityTypeBuilder<T> e)
        where T : class, IVersionable
    {
        e.Property(p => p.Id).ValueGeneratedNever();
        e.Property(p => p.Index).ValueGeneratedOnAdd();
        // With Ignore, updates never write Index, so changes to it after saving are silently
        // dropped.
        e.Property(p => p.Index).Metadata.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
        return e;
    }
}
