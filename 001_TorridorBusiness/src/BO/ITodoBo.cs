/*
 * Declares per-project to-do items: list them, get one by id, add, update, and delete several ids
 * in one call.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.BO;

public interface ITodoBo
{
    Task<IEnumerable<TodoItemInfo>> List(Guid projectId);
    Task<TodoItemInfo?> Get(Guid id);
    Task<TodoItemInfo> Add(Guid projectId, TodoItemInfo template);
    Task<TodoItemInfo> Update(Guid projectId, TodoItemInfo template);
    Task Delete(Guid projectId, IEnumerable<Guid> ids);
}
