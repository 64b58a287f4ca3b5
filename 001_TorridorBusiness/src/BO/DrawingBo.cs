/*
 * Manages a host project's drawings: adding, listing, fetching, updating, deleting and toggling
 * visibility, with DrawingInfo DTOs mapped to Drawing entities through AutoMapper. Each operation
 * authorizes the caller first. The check is made against the given project, or, for single-drawing
 * calls, against the project looked up from the drawing ID. Each write is followed by a
 * notification to the project carrying the affected drawings or IDs. Add and Update process a
 * batch inside one transaction and notify before the commit, so a failed notification rolls the
 * whole batch back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common.Extensions;

namespace Torridor.Business.BO;

public class DrawingBo(INotificationService NotificationService, IAuthService AuthService, ITorridorRepository Repo, IEntityNameGenerator NameGenerator, IMapper Mapper)
    : IDrawingBo
{
    public async Task<IEnumerable<DrawingInfo>> Add(Guid HostProjectId, IEnumerable<DrawingInfo> templates)
    {
        DomainEntities.Users.ProjectUser pu = AuthService.AuthorizeProjectWriter(HostProjectId);
        using ITorridorDataTransaction trans = Repo.BeginTransaction("add-drawing");
        try
        {
            List<DrawingInfo> results = [];
            foreach (DrawingInfo d in templates)
            {
                if (d.Id.IsEmpty())
                {
                    d.Id = Guid.NewGuid();
                }
                if (!d.CreationDate.HasValue)
                {
                    d.CreationDate = DateTime.UtcNow;
                }
                Drawing dbDrawing = Mapper.Map<Drawing>(d);

                this.ApplyDrawingName(dbDrawing, HostProjectId);

                dbDrawing.HostProjectId = HostProjectId;
                dbDrawing = Repo.Add(dbDrawing);

                // Each drawing is saved before the next one is named, so the sibling-name query in
                // the same transaction includes drawings added earlier in this batch.
                await Repo.SaveChangesAsync();
                
                DrawingInfo drawingInfo = Mapper.Map<DrawingInfo>(dbDrawing);
                results.Add(drawingInfo);
            }

            // The transaction is still open while this notification is sent; if it throws, the
            // catch below rolls back every drawing in the batch.
            await NotificationService.NotifyDrawingsAdded(pu.ProjectId, results);

            await trans.CommitAsync();

            return results.AsEnumerable();
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }

    public async Task Delete(Guid HostProject, IEnumerable<Guid> Ids)
    {
        DomainEntities.Users.ProjectUser pu = AuthorizeDrawingWrites(HostProject, Ids);
        // The delete query filters only by ID; AuthorizeDrawingWrites has already confirmed that
        // every ID belongs to HostProject.
        Repo.Delete(Repo.Get<Drawing>().Where(d => Ids.Contains(d.Id)));
        await Repo.SaveChangesAsync();

        await NotificationService.NotifyDrawingsDeleted(pu.ProjectId, Ids);
    }

    public Task<DrawingInfo> Get(Guid DrawingId)
    {
        this.AuthorizeDrawingRead(DrawingId);

        // First expects the row that AuthorizeDrawingRead has just located for this ID.
        var query = Repo.Get<Drawing>().Where(d => d.Id == DrawingId).First();

        return Task.FromResult(Mapper.Map<DrawingInfo>(query));
    }

    public Task<IEnumerable<DrawingInfo>> List(Guid HostProject)
    {
        AuthService.AuthorizeProjectReader(HostProject);

        var query = Repo.Get<Drawing>().Where(d => d.HostProjectId == HostProject);

        return Task.FromResult(Mapper.Map<IEnumerable<DrawingInfo>>(query));
    }

    public async Task<IEnumerable<DrawingInfo>> Update(Guid HostProject, IEnumerable<DrawingInfo> templates)
    {
        DomainEntities.Users.ProjectUser pu = AuthorizeDrawingWrites(HostProject, templates.Select(t => t.Id));

        using ITorridorDataTransaction trans = Repo.BeginTransaction("update-decorations");
        try
        {
            List<DrawingInfo> results = [];
            foreach (DrawingInfo template in templates)
            {
                Drawing dbEntity = Repo.Get<Drawing>().First(d => d.Id == template.Id);
                dbEntity = Mapper.Map(template, dbEntity);
                dbEntity = Repo.Update(dbEntity);
                await Repo.SaveChangesAsync();

                // Results are mapped back from the updated entity rather than copied from the
                // template, so they reflect what was stored.
                results.Add(Mapper.Map<DrawingInfo>(dbEntity));
            }

            await NotificationService.NotifyDrawingsUpdated(pu.ProjectId, results);

            await trans.CommitAsync();

            return results.AsEnumerable();
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }

    public async Task Toggle(Guid DrawingId, Boolean Visible)
    {
        DomainEntities.Users.ProjectUser pu = AuthorizeDrawingWrite(DrawingId);

        Drawing dbEntity = Repo.Get<Drawing>().First(d => d.Id == DrawingId);
        dbEntity.Visible = Visible;

        Repo.Update(dbEntity);
        await Repo.SaveChangesAsync();

        DrawingInfo dto = Mapper.Map<DrawingInfo>(dbEntity);

        // Only Visible has changed, and the change is reported as a one-item list through the same
        // NotifyDrawingsUpdated call that Update uses.
        await NotificationService.NotifyDrawingsUpdated(pu.ProjectId, new List<DrawingInfo> { dto });
    }

    public string DefaultDrawingNameTemplate { get; set; } = "Drawing";
    /// <summary>
    /// Format string passed to the name generator when numbering templated drawing names.
    /// </summary>
    public string DrawingNumberingFormat { get; set; } = "0";

    protected virtual IOrderedQueryable<string> GetDrawingSiblingNames(Guid ProjectId)
    {
        return Repo.Get<Drawing>()
           .Where(l => l.HostProjectId == ProjectId)
           .Select(p => p.Name)
           .OrderBy(name => name);
   }

    protected virtual void ApplyDrawingName(Drawing targetDrawing, Guid HostProjectId)
    {
        // When the name is recognised as a template, the generator gets the extracted template
        // text and the project's drawing names in sorted order, and it picks the next numbered
        // name from them. Otherwise the name is kept unchanged.
        if (NameGenerator != null && NameGenerator.IsEntityNameTemplate(targetDrawing.Name, out string templateText))
        {
            targetDrawing.Name = NameGenerator.GetNextEntityName(
               templateText,
               GetDrawingSiblingNames(HostProjectId),
               this.DrawingNumberingFormat);
        }
        else
        {
            targetDrawing.Name = targetDrawing.Name;
        }
    }

    private DomainEntities.Users.ProjectUser AuthorizeDrawingWrites(Guid HostProject, IEnumerable<Guid> Ids)
    {
        DomainEntities.Users.ProjectUser pu = AuthService.AuthorizeProjectWriter(HostProject);
        // Repeated IDs in Ids make the two counts differ, so a request that repeats an ID is
        // rejected just like one that names an unknown drawing or another project's drawing.
        if (Repo.Get<Drawing>()
                .Where(d => d.HostProjectId == HostProject && Ids.Contains(d.Id))
                .Count() != Ids.Count())
        {
            throw new TorridorValidationException("One or more of these drawings is not valid for this operation");
        }

        return pu;
    }

    private DomainEntities.Users.ProjectUser AuthorizeDrawingRead(Guid DrawingId)
    {
        // FirstOrDefault yields default(Guid) when no drawing has this ID. The IsEmpty check turns
        // that into a validation error instead of an authorization call on an empty project ID.
        Guid hostId = Repo.Get<Drawing>()
           .Where(d => d.Id == DrawingId)
           .Select(d => d.HostProjectId).FirstOrDefault();

        if (hostId.IsEmpty())
        {
            throw new TorridorValidationException("This is not a valid drawing ID.");
        }
        else
        {
            return AuthService.AuthorizeProjectReader(hostId);
        }
    }

    private DomainEntities.Users.ProjectUser AuthorizeDrawingWrite(Guid DrawingId)
    {
        // Uses the same lookup as AuthorizeDrawingRead, but requires write access to the owning
        // project.
        Guid hostId = Repo.Get<Drawing>()
           .Where(d => d.Id == DrawingId)
           .Select(d => d.HostProjectId).FirstOrDefault();

        if (hostId.IsEmpty())
        {
            throw new TorridorValidationException("This is not a valid drawing ID.");
        }
        else
        {
            return AuthService.AuthorizeProjectWriter(hostId);
        }
    }
}
