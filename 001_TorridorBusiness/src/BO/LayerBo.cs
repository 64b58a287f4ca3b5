/*
 * Manages the map layers of a project: reading them, adding, updating, removing, toggling
 * visibility, reordering, and choosing a default style and name for new layers. Most public
 * methods first call the auth service for reader or writer rights on the layer or project, and the
 * returned ProjectUser supplies the project id used in notifications. Writes go through the
 * repository and are then broadcast through the notification service. Removing a layer, or adding
 * one with features, also marks the project's placement analyses stale. Add depends on
 * ApplyLayerName and ApplyDefaultLayerSort to fill the name and DisplayOrder before the first
 * save.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Graphics;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Lib.Symbols;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Torridor.Business.BO
{
    public class LayerBo : ILayerBo
    {
        private INotificationService _notificationService;
        private IFeatureEditService _featureEditService;
        private ITorridorRepository _repo;
        private IEntityNameGenerator _nameGenerator;
        private IAuthService _authService;
        private IMapper _mapper;
        private IPlacementAnalysisBusinessObject _placementAnalysisBo;

        /// <summary>
        /// Base name that GetDefaultFeatureLayer turns into a name template through the name
        /// generator; set to "Layer" in the constructor.
        /// </summary>
        public String DefaultInputLayerName;


        public LayerBo(INotificationService NotificationService, IFeatureEditService FeatureEditService, ITorridorRepository Repo, IEntityNameGenerator NameGenerator, IAuthService AuthService, IMapper Mapper, IPlacementAnalysisBusinessObject PlacementAnalysisBo)
        {
            _notificationService = NotificationService;
            _featureEditService = FeatureEditService;
            _repo = Repo;
            _nameGenerator = NameGenerator;
            _authService = AuthService;
            _mapper = Mapper;
            _placementAnalysisBo = PlacementAnalysisBo;

            DefaultInputLayerName = "Layer";
            DefaultLayerNameTemplate = "Layer";
            // LayerNumberingFormat is passed to the name generator by ApplyLayerName when a
            // template name is numbered.
            LayerNumberingFormat = "0";
        }


        #region Getting

        public IEnumerable<IMapGraphic> GetFeatureLayerGraphics(Guid LayerId)
        {
            this._authService.AuthorizeLayerReader(LayerId);

            // Existence check only: First throws when the layer is missing or is not a
            // FacilityShapes layer, so other layer types never yield graphics.
            _ = this._repo.Get<MapLayer>().First(l => l.Id == LayerId && l.LayerType == MapLayerType.FacilityShapes);

            // The query is deferred and runs when the caller enumerates it; a feature with no
            // shape gets a null ShapeWkt.
            return this._repo.Get<MapFeature>().Where(f => f.LayerId == LayerId).Select(f => new MapFeatureGraphic()
            {
                Id = f.Id,
                ShapeWkt = ((f.Shape == null) ? null : f.Shape.ToString()),
                Name = f.Name
            });
        }


        /// <summary>
        /// Builds an unsaved layer DTO with an empty Id, which Add replaces with a new Guid. Its
        /// style comes from GetNextLayerStyle for shape layers in the same project.
        /// </summary>
        public ProjectDetailsDto.LayerInfo GetDefaultFeatureLayer(Guid ProjectId)
        {
            this._authService.AuthorizeProjectWriter(ProjectId);

            MapLayerType type = MapLayerType.FacilityShapes;
            return new ProjectDetailsDto.LayerInfo()
            {
                Id = Guid.Empty,
                Union = false,
                Name = this._nameGenerator.CreateNameTemplate(DefaultInputLayerName),
                Styles = GetNextLayerStyle(ProjectId, type).ToJson(),
                Visible = true,
                LayerType = type
            };
        }


        public IEnumerable<ProjectDetailsDto.LayerInfo> GetProjectLayers(Guid ProjectId)
        {
            this._authService.AuthorizeProjectReader(ProjectId);

            var layersQuery = this._repo.Get<MapLayer>().Where(l => l.HostProjectId == ProjectId);

            // ProjectTo leaves the result as a query, so the mapping runs in the database when the
            // caller enumerates it.
            return this._mapper.ProjectTo<ProjectDetailsDto.LayerInfo>(layersQuery);
        }


        public Task<ProjectDetailsDto.LayerInfo> GetLayerDetails(Guid Id)
        {
            this._authService.AuthorizeLayerReader(Id);

            // First throws when no layer has this id; the work is synchronous and only wrapped in
            // a completed Task.
            var layer = this._repo.Get<MapLayer>().First(l => l.Id == Id);
            return Task.FromResult(this._mapper.Map<MapLayer, ProjectDetailsDto.LayerInfo>(layer));
        }

        #endregion


        #region Editing

        public async Task<ProjectDetailsDto.LayerInfo> Update(ProjectDetailsDto.LayerInfo TemplateLayer)
        {
            ProjectUser hostProjectUser = this._authService.AuthorizeLayerWriter(TemplateLayer.Id);

            var dbLayer = this._repo.Get<MapLayer>().First(l => l.Id == TemplateLayer.Id);
            // Styles are validated against the stored ones before mapping, so an invalid style
            // never reaches the tracked entity or the database.
            LabelFieldLimits.ValidateLayerStyles(TemplateLayer.Styles, dbLayer.Styles);
            this._mapper.Map(TemplateLayer, dbLayer);

            await this._repo.SaveChangesAsync();

            // The DTO is mapped from the saved entity rather than returned from the input, so
            // clients are notified with the stored values.
            var result = this._mapper.Map<MapLayer, ProjectDetailsDto.LayerInfo>(dbLayer);
            await this._notificationService.NotifyLayerUpdated(hostProjectUser.ProjectId, result);
            return result;
        }


        public async Task RemoveLayer(Guid HostProjectId, Guid Id)
        {
            // This check rejects a layer id that does not belong to HostProjectId, and it runs
            // before authorization.
            if (!this._repo.Get<MapLayer>().Any(l => l.Id == Id && l.HostProjectId == HostProjectId))
            {
                throw new TorridorValidationException("This layer cannot be used.");
            }

            ProjectUser hostProjectUser = this._authService.AuthorizeLayerWriter(Id);

            try
            {
                // Feature changes are saved before the layer row is deleted. If that save fails
                // with a placement-run race, the conflict exception is thrown and the layer row is
                // left in place.
                this._featureEditService.RemoveLayer(Id);
                await this._repo.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (PlacementRunConstraints.IsPlacementRunRace(ex))
            {
                throw new TorridorConflictException("A placement analysis in this project is running, or was just changed or deleted by someone else. Try again shortly, or after the run finishes.");
            }

            var datQuery = this._repo.Get<MapLayer>().Where(l => l.Id == Id);
            this._repo.Delete(datQuery);

            await this._repo.SaveChangesAsync();

            await this._notificationService.NotifyLayerRemoved(hostProjectUser.ProjectId, Id);

            // Mark the project's analyses stale.
            await this._placementAnalysisBo.MarkProjectAnalysesStaleAsync(hostProjectUser.ProjectId, this._featureEditService.TakeStalePlacementSetIds());
        }


        public async Task<ProjectDetailsDto.NewLayerDto> Add(ProjectDetailsDto.NewLayerDto LayerDetails, Guid HostProjectId, bool restoring = false)
        {
            ProjectUser hostProjectUser = this._authService.AuthorizeProjectWriter(HostProjectId);

            var result = new ProjectDetailsDto.NewLayerDto();

            // An empty Id is replaced so the layer has a key before mapping; a caller-supplied Id
            // is kept.
            if (LayerDetails.Layer.Id.IsEmpty())
            {
                LayerDetails.Layer.Id = Guid.NewGuid();
            }

            // A null existing style means the new styles are validated without anything to compare
            // against.
            LabelFieldLimits.ValidateLayerStyles(LayerDetails.Layer.Styles, null);

            var dbLayer = this._mapper.Map<ProjectDetailsDto.LayerInfo, MapLayer>(LayerDetails.Layer);

            this.ApplyLayerName(dbLayer, HostProjectId);
            this.ApplyDefaultLayerSort(dbLayer, HostProjectId);

            // The host project is set after the name and sort steps, which take the project id as
            // a separate argument.
            dbLayer.HostProjectId = HostProjectId;

            this._repo.Add(dbLayer);
            await this._repo.SaveChangesAsync();

            result.Layer = this._mapper.Map<MapLayer, ProjectDetailsDto.LayerInfo>(dbLayer);

            if (LayerDetails.Features != null && LayerDetails.Features.Any())
            {
                // Each feature is pointed at the saved layer's id before AddRange, because the
                // layer's id is only final after mapping and saving.
                LayerDetails.Features.ForEach(f => f.LayerId = result.Layer.Id);
                var dbFeatures = this._featureEditService.AddRange(LayerDetails.Features, HostProjectId, null, restoring).ToList();

                await this._repo.SaveChangesAsync();

                result.Features = this._mapper.Map <IEnumerable<FeatureDetails>>(dbFeatures).ToList();

                // Analyses are marked stale only when features were added; an empty layer leaves
                // them as they are.
                await this._placementAnalysisBo.MarkProjectAnalysesStaleAsync(HostProjectId, null);
            }

            await this._notificationService.NotifyLayerAdded(hostProjectUser.ProjectId, result);
            return result;
        }



        public async Task RemoveGraphicLayer(Guid LayerId)
        {
            ProjectUser hostProjectUser = this._authService.AuthorizeLayerWriter(LayerId);

            using (ITorridorDataTransaction transaction = this._repo.BeginTransaction("Remove Layer"))
            {
                try
                {
                    // The project's features are locked inside the transaction before the layer is
                    // deleted. Any exception rolls back and is rethrown to the caller.
                    await this._repo.LockProjectFeatures(hostProjectUser.ProjectId, true);

                    var datQuery = this._repo.Get<MapLayer>().Where(l => l.Id == LayerId);
                    this._repo.Delete(datQuery);

                    await this._notificationService.NotifyLayerRemoved(hostProjectUser.ProjectId, LayerId);

                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }


        public async Task<bool> ToggleLayer(Guid LayerId, bool Visible)
        {
            ProjectUser hostProjectUser = this._authService.AuthorizeLayerWriter(LayerId);

            var dbLayer = this._repo.Get<MapLayer>().First(l => l.Id == LayerId);
            dbLayer.Visible = Visible;

            // Saves synchronously, unlike Update; the returned value is the stored visibility.
            this._repo.SaveChanges();

            var dto = this._mapper.Map<MapLayer, ProjectDetailsDto.LayerInfo>(dbLayer);
            await this._notificationService.NotifyLayerUpdated(hostProjectUser.ProjectId, dto);

            return dbLayer.Visible;
        }

        #endregion

        #region Symbology

        public SymbolSet GetNextLayerStyle(Guid ProjectId, MapLayerType siblingLayerType)
        {
            Random random = new Random();
            // Collects the style strings of sibling layers of the same type in this project. A
            // ramp color counts as used if it appears anywhere in one of those strings.
            var styles = this._repo.Get<MapLayer>().Where(l => l.HostProjectId == ProjectId && l.Styles != null).Where(l => l.LayerType == siblingLayerType).Select(l => l.Styles).ToList();
            var ramp = ColorRamp.DefaultRamp;
            random.Shuffle(ramp);           // shuffle the colors so we get a new color every time

            // Returns the first unused color in the shuffled order. For example, if the ramp holds
            // A, B and C and the existing styles contain A and C, the result is B.
            foreach (string defaultColor in ramp)
            {
                if (styles.Any(u => u.Contains(defaultColor)) == false)
                {
                    return SymbolBuilder.CreateSimpleSymbolSet(defaultColor, "name");
                }
            }

            // If every ramp color is already used, a random ramp color is picked, so duplicates
            // are possible.
            return SymbolBuilder.CreateSimpleSymbolSet(ramp[random.Next(ramp.Length)], "name");
        }


        public async Task<IEnumerable<Guid>> ApplyLayerSort(Guid ProjectId, IEnumerable<Guid> LayerIds)
        {
            ProjectUser hostProjectUser = this._authService.AuthorizeProjectWriter(ProjectId);

            if (LayerIds == null)
            {
                throw new TorridorValidationException("This is not a valid way to sort these layers.");
            }

            var dbLayers = this._repo.Get<MapLayer>().Where(l => l.HostProjectId == ProjectId).ToList();

            // The ids must name every project layer exactly once. With three layers, [a, a, b]
            // fails the distinct count and [a, b] fails the total count.
            if (LayerIds.Count() != dbLayers.Count || LayerIds.Distinct().Count() != dbLayers.Count)
            {
                throw new TorridorValidationException("This is not a valid way to sort these layers.");
            }

            if (LayerIds.Any(id => dbLayers.FirstOrDefault(l => l.Id == id) == null))
            {
                throw new TorridorValidationException("These layers are not all members of this project");
            }

            var sorted = new List<MapLayer>();
            // Every id was checked above, so each lookup finds a layer and the list keeps the
            // caller's order.
            LayerIds.ForEach(id => sorted.Add(dbLayers.FirstOrDefault(l => l.Id == id)));

            // The first id gets the highest DisplayOrder. For [x, y, z], x gets 3, y gets 2 and z
            // gets 1.
            int sortCounter = sorted.Count;
            foreach (var layer in sorted)
            {
                // the sort indicates the order the layer should be placed in in the UI.  Highest numbers go on top.
                layer.DisplayOrder = sortCounter;
                sortCounter -= 1;
            }

            this._repo.SaveChanges();

            await this._notificationService.NotifyLayerSort(hostProjectUser.ProjectId, LayerIds);

            return LayerIds;
        }



        /// <summary>
        /// Takes the highest DisplayOrder in the project plus one. An empty project gives -1 + 1 =
        /// 0, and orders 0 and 2 give 3.
        /// </summary>
        private void ApplyDefaultLayerSort(MapLayer dbLayer, Guid ProjectId)
        {
            // Default sort to put the new item at the top of the list
            dbLayer.DisplayOrder = this._repo.Get<MapLayer>().Where(ml => ml.HostProjectId == ProjectId).Select(ml => ml.DisplayOrder).ToList().DefaultIfEmpty(-1).Max() + 1;
        }

        #endregion

        #region Layer name templates


        public string DefaultLayerNameTemplate { get; set; }
        public string LayerNumberingFormat { get; set; }

        /// <summary>
        /// Returns the names of same-type layers in the project, alphabetically ordered, as a query
        /// for the name generator to read. The method is virtual so a subclass can change which
        /// names count as siblings.
        /// </summary>
        protected virtual IOrderedQueryable<string> GetLayerSiblingNames(Guid ProjectId, MapLayerType LayerType)
        {
            return this._repo.Get<MapLayer>().Where(l => l.HostProjectId == ProjectId).Where(l => l.LayerType == LayerType)
                .Select(p => p.Name)
                .OrderBy(name => name);
        }

        /// <summary>
        /// Only a name that the generator reports as a template is replaced, with the next numbered
        /// name not already taken by a sibling. Without a name generator, or for a plain name, the
        /// name is kept.
        /// </summary>
        protected virtual void ApplyLayerName(MapLayer targetLayer, Guid HostProjectId)
        {
            if (this._nameGenerator != null && this._nameGenerator.IsEntityNameTemplate(targetLayer.Name, out string newEntityNameTemplate))
            {
                targetLayer.Name = this._nameGenerator.GetNextEntityName(newEntityNameTemplate, GetLayerSiblingNames(HostProjectId, targetLayer.LayerType), LayerNumberingFormat);
            }
            else
            {
                targetLayer.Name = targetLayer.Name;
            }
        }

        #endregion



    }
}
