using AutoMapper;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;

namespace Torridor.Business.BO
{
    public class TodoBo(
        IAuthService AuthService,
        ITorridorRepository Repo,
        IMapper Mapper) : ITodoBo
    {
        private readonly IAuthService authService = AuthService;
        private readonly ITorridorRepository repo = Repo;
        private readonly IMapper mapper = Mapper;

        public Task<IEnumerable<TodoItemInfo>> List(Guid projectId)
        {
            authService.AuthorizeProjectReader(projectId);
            // The ordered query is passed straight to the mapper without ToList, so newest items
            // come first in the result.
            var items = repo.Get<TodoItem>()
                .Where(t => t.HostProjectId == projectId)
                .OrderByDescending(t => t.CreatedTimestamp);
            var dtos = mapper.Map<IEnumerable<TodoItemInfo>>(items);
            return Task.FromResult(dtos);
        }

        public Task<TodoItemInfo> Get(Guid id)
        {
            // The item is looked up before authorising because the project to check comes from the
            // item, so an unknown ID fails validation before any rights check.
            var item = repo.Get<TodoItem>().FirstOrDefault(t => t.Id == id);

            if (item == null)
            {
                throw new TorridorValidationException("Invalid todo item ID.");
            }

            authService.AuthorizeProjectReader(item.HostProjectId);
            var dto = mapper.Map<TodoItemInfo>(item);

            return Task.FromResult(dto);
        }

        public async Task<TodoItemInfo> Add(
            Guid projectId,
            TodoItemInfo template)
        {
            // Authorisation runs before the null check, so an unauthorised caller who sends a null
            // template gets the auth failure.
            authService.AuthorizeProjectWriter(projectId);

            if (template == null)
            {
                throw new TorridorValidationException("Invalid to-do item.");
            }

            var featureId = NormaliseFeatureId(template.FeatureId);
            if (featureId.HasValue)
            {
                ValidateFeature(projectId, featureId.Value);
            }

            // New items always start incomplete, with a fresh ID and a UTC creation time, and an
            // empty ParentId is stored as null.
            var dbItem = new TodoItem
            {
                Id = Guid.NewGuid(),
                ParentId = template.ParentId == Guid.Empty ? null : template.ParentId,
                HostProjectId = projectId,
                FeatureId = featureId,
                FeatureName = template.FeatureName,
                Note = template.Note,
                CorrectiveAction = template.CorrectiveAction,
                Status = template.Status,
                Completed = false,
                CompletedTimestamp = null,
                CreatedTimestamp = DateTime.UtcNow
            };

            // The entity returned by the repository is the one mapped back to the caller.
            dbItem = repo.Add(dbItem);
            await repo.SaveChangesAsync();

            return mapper.Map<TodoItemInfo>(dbItem);
        }

        public async Task<TodoItemInfo> Update(
            Guid projectId,
            TodoItemInfo template)
        {
            authService.AuthorizeProjectWriter(projectId);

            if (template == null)
            {
                throw new TorridorValidationException("Invalid to-do item.");
            }

            // Matching on both ID and project means an item from another project is reported as
            // invalid and is not edited.
            var dbItem = repo.Get<TodoItem>()
                .FirstOrDefault(t => t.Id == template.Id && t.HostProjectId == projectId);

            if (dbItem == null)
            {
                throw new TorridorValidationException("Invalid todo item for this project.");
            }

            var featureId = NormaliseFeatureId(template.FeatureId);
            // The feature is checked only when it changes, so an unchanged link needs no lookup,
            // and clearing it with null or an empty Guid needs no check.
            if (featureId.HasValue && featureId != dbItem.FeatureId)
            {
                ValidateFeature(projectId, featureId.Value);
            }

            dbItem.FeatureId = featureId;
            dbItem.FeatureName = template.FeatureName;
            dbItem.Note = template.Note;
            dbItem.CorrectiveAction = template.CorrectiveAction;
            dbItem.Status = template.Status;

            // A parent can be set only once. An item that already has a parent keeps it, a null
            // parent never clears it, and an empty ID or the item's own ID is ignored, so an item
            // cannot become its own parent.
            if (dbItem.ParentId == null
                && template.ParentId is { } parentId
                && parentId != Guid.Empty
                && parentId != dbItem.Id)
            {
                dbItem.ParentId = parentId;
            }

            repo.Update(dbItem);
            await repo.SaveChangesAsync();

            return mapper.Map<TodoItemInfo>(dbItem);
        }

        public async Task Delete(Guid projectId, IEnumerable<Guid> ids)
        {
            authService.AuthorizeProjectWriter(projectId);

            if (ids == null)
            {
                throw new TorridorValidationException("Invalid to-do item.");
            }

            // The IDs are materialised once so they can be both counted and used in the query.
            var idList = ids.ToList();
            var dbItems = repo.Get<TodoItem>()
                .Where(t => t.HostProjectId == projectId && idList.Contains(t.Id))
                .ToList();

            // The delete is all-or-nothing: any ID that is missing or belongs to another project
            // makes the counts differ. Duplicates fail as well, because ids [a, a] give 2 against
            // 1 match. An empty list passes this check.
            if (dbItems.Count != idList.Count)
            {
                throw new TorridorValidationException("One or more todo items are not valid for this project.");
            }

            repo.Delete(dbItems);
            await repo.SaveChangesAsync();
        }

        /// <summary>
        /// Null and Guid.Empty both become null, so callers can send an empty Guid to mean no
        /// feature.
        /// </summary>
        private static Guid? NormaliseFeatureId(Guid? featureId)
            => featureId.HasValue && featureId.Value != Guid.Empty
                ? featureId
                : null;

        private void ValidateFeature(Guid projectId, Guid featureId)
        {
            var exists = repo.Get<Torridor.Business.DomainEntities.Facilities.MapFeature>()
                .Any(f => f.Id == featureId && f.HostProjectId == projectId);

            if (!exists)
            {
                throw new TorridorValidationException("Facility is not in this project.");
            }
        }
    }
}
