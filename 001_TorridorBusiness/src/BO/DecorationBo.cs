/*
 * Adds, updates, deletes and lists the decorations that belong to a host project, mapping between
 * DecorationInfo DTOs and Decoration entities with AutoMapper. Every write first checks project
 * write access, and update and delete also confirm that each ID belongs to that project. Add and
 * Update run inside a repository transaction that is rolled back and rethrown on any failure, so a
 * batch is stored whole or not at all. New decorations get default IDs and dates, and a templated
 * name is replaced by a generated name numbered against the existing sibling names.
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
using Torridor.Common.Extensions;

namespace Torridor.Business.BO;

public class DecorationBo(IAuthService AuthService, ITorridorRepository Repo, IMapper Mapper, IEntityNameGenerator NameGenerator) : IDecorationBo
{
    public async Task<IEnumerable<DecorationInfo>> Add(Guid HostProjectId, IEnumerable<DecorationInfo> templates)
    {
        AuthService.AuthorizeProjectWriter(HostProjectId);

        using ITorridorDataTransaction trans = Repo.BeginTransaction("add-decorations");
        try
        {
            List<DecorationInfo> results = [];
            foreach (DecorationInfo dec in templates)
            {
                // Missing IDs and dates are filled in on the incoming template object itself
                // before mapping, so the caller's DecorationInfo instances are changed as well.
                if(dec.Id.IsEmpty())
                {
                    dec.Id = Guid.NewGuid();
                }
                if (!dec.Date.HasValue)
                {
                    dec.Date = DateTime.UtcNow;
                }
                Decoration dbDecoration = Mapper.Map<Decoration>(dec);
                dbDecoration.HostProjectId = HostProjectId;

                this.ApplyMarkupName(dbDecoration, HostProjectId);

                dbDecoration = Repo.Add(dbDecoration);
                // Each decoration is saved before the next one is processed. The sibling-name
                // query in the next ApplyMarkupName call runs in the same transaction, so it can
                // count names stored earlier in this batch.
                await Repo.SaveChangesAsync();

                DecorationInfo decInfo = Mapper.Map<DecorationInfo>(dbDecoration);
                results.Add(decInfo);
            }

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
        AuthorizeDecorationWrites(HostProject, Ids);

        // The query filters only by ID; AuthorizeDecorationWrites has already confirmed that every
        // ID belongs to HostProject.
        Repo.Delete(Repo.Get<Decoration>().Where(d => Ids.Contains(d.Id)));
        await Repo.SaveChangesAsync();
    }

    public async Task<IEnumerable<DecorationInfo>> Update(Guid HostProject, IEnumerable<DecorationInfo> templates)
    {
        AuthorizeDecorationWrites(HostProject, templates.Select(t => t.Id));

        using ITorridorDataTransaction trans = Repo.BeginTransaction("update-decorations");
        try
        {
            List<DecorationInfo> results = [];
            foreach (DecorationInfo template in templates)
            {
                Decoration dbEntity = Repo.Get<Decoration>().First(d => d.Id == template.Id);
                dbEntity = Mapper.Map(template, dbEntity);
                Repo.Update(dbEntity);
                await Repo.SaveChangesAsync();

                // The stored entity is not read back; each result echoes the template exactly as
                // it was sent.
                results.Add(template);
            }

            await trans.CommitAsync();

            return results.AsEnumerable();
        }
        catch
        {
            trans.Rollback();
            throw;
        }
    }

    public Task<IEnumerable<DecorationInfo>> Get(Guid HostProject, DecorationType decorationType)
    {
        AuthService.AuthorizeProjectReader(HostProject);

        // decorationType works as a flag mask, and a row matches when it shares at least one flag
        // with it. For example, asking for two flags combined returns decorations of either kind,
        // while DecorationType.None matches nothing because the AND is never greater than None.
        var query = Repo
            .Get<Decoration>()
            .Where(d => d.HostProjectId == HostProject && (d.DecorationType & decorationType) > DecorationType.None);

        return Task.FromResult(Mapper.Map<IEnumerable<DecorationInfo>>(query));
    }

    private DomainEntities.Users.ProjectUser AuthorizeDecorationWrites(Guid HostProject, IEnumerable<Guid> Ids)
    {
        DomainEntities.Users.ProjectUser pu = AuthService.AuthorizeProjectWriter(HostProject);
        // The counts differ when any ID is unknown or belongs to another project. They also differ
        // when Ids repeats a value, because the query counts each matching row once while
        // Ids.Count() counts the duplicate too, so such a request is rejected.
        if (Repo.Get<Decoration>()
                .Where(d => d.HostProjectId == HostProject && Ids.Contains(d.Id))
                .Count() != Ids.Count())
        {
            throw new TorridorValidationException("One or more of these decorations is not valid for this operation");
        }
        
        return pu;
    }

    /// <summary>
    /// Format string passed to GetNextEntityName when numbering templated decoration names.
    /// </summary>
    public string MarkupNumberingFormat { get; set; } = "0";

    protected virtual IOrderedQueryable<string> GetDrawingSiblingNames(Guid ProjectId)
    {
        return Repo.Get<Decoration>()
           .Where(l => l.HostProjectId == ProjectId)
           .Select(p => p.Name)
           .OrderBy(name => name);
   }

    protected virtual void ApplyMarkupName(Decoration targetMarkup, Guid HostProjectId)
    {
        // When the name is recognised as a template, the generator gets the extracted base name
        // and the project's decoration names in sorted order, and it picks the next numbered name
        // from them. Otherwise the name stays as given.
        if (NameGenerator != null && NameGenerator.IsEntityNameTemplate(targetMarkup.Name, out string baseName))
        {
            targetMarkup.Name = NameGenerator.GetNextEntityName(
               baseName,
               GetDrawingSiblingNames(HostProjectId),
               this.MarkupNumberingFormat);
        }
        else
        {
            targetMarkup.Name = targetMarkup.Name;
        }
    }
}
