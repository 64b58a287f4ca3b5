namespace Torridor.Common
{
    /// <summary>
    /// Brings a stored list of entities in step with a list of items by key: stored entities that no
    /// item names are deleted, items that no stored entity matches are added, and matching pairs are
    /// updated.
    /// </summary>
    public static class EntitySetUtils<TItem, TEntity, TKey> where TKey : notnull
    {
        /// <param name="itemFilter">When set, only the items it accepts take part.</param>
        /// <param name="entityFilter">When set, only the stored entities it accepts take part.</param>
        public static void SynchEntityLists(
            IEnumerable<TItem>? items,
            IEnumerable<TEntity> entities,
            Func<TItem, bool>? itemFilter,
            Func<TEntity, bool>? entityFilter,
            Func<TItem, TKey> itemKey,
            Func<TEntity, TKey> entityKey,
            Action<TEntity> onDelete,
            Func<TItem, TEntity> onAdd,
            Action<TItem, TEntity> onUpdate)
        {
            if (items == null) return;

            // Both lists are copied first, because the callbacks add to and remove from them.
            var source = items.Where(i => itemFilter == null || itemFilter(i)).ToList();
            var stored = entities.Where(e => entityFilter == null || entityFilter(e)).ToList();

            var sourceKeys = source.Select(itemKey).ToHashSet();
            var storedByKey = new Dictionary<TKey, TEntity>();
            foreach (var entity in stored)
                storedByKey.TryAdd(entityKey(entity), entity);

            foreach (var entity in stored.Where(e => !sourceKeys.Contains(entityKey(e))))
                onDelete(entity);

            var updates = new List<(TItem Item, TEntity Entity)>();
            foreach (var item in source)
            {
                if (storedByKey.TryGetValue(itemKey(item), out var entity))
                    updates.Add((item, entity));
                else
                    onAdd(item);
            }

            foreach (var (item, entity) in updates)
                onUpdate(item, entity);
        }
    }
}
