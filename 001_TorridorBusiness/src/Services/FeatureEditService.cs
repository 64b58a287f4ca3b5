namespace Torridor.Business.Services;

using AutoMapper;
using DomainEntities;
using DomainEntities.Analysis;
using DomainEntities.Facilities;
using DomainEntities.PlacementAnalysis;
using DomainEntities.Projects;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provides addition, update, and delete of features.
/// </summary>
public partial class FeatureEditService : IFeatureEditService
{
  #region Constants

  public const int RelationshipNoteMaxLength = 2000;

  public const int RelationshipValueMaxLength = 2000;

  public const int MaxNoteRowsPerTemplate = 500;

  public const int FaceNameMaxLength = 100;

  private const double FaceGeometryTolerance = 0.01;

  private const string ForeignFaceMessage = "One or more facility faces in this request cannot be used.";

  #endregion

  #region Fields

  private IEntityNameGenerator entityNameGenerator;

  private ITorridorRepository repository;

  private ICriteriaDictionary criteriaDictionary;

  private readonly Dictionary<(Guid, Guid), bool> layoutProjectCache = new Dictionary<(Guid, Guid), bool>();

  private WKTReader shapeReader;

  private readonly HashSet<Guid> stalePlacementSetIds = new HashSet<Guid>();

  #endregion

  public FeatureEditService(IEntityNameGenerator EntityNameGenerator, ITorridorRepository Repository, ICriteriaDictionary CriteriaDictionary)
  {
    entityNameGenerator = EntityNameGenerator;
    repository = Repository;
    criteriaDictionary = CriteriaDictionary;
    shapeReader = new WKTReader();
    DefaultName = "Facility";
    FeatureNumberingFormat = "000";
  }

  #region Public Methods

  /// <summary>
  /// Returns and clears the ids of the placement sets marked stale by <see cref="RemoveLayer"/> or
  /// <see cref="RemoveRange"/>.
  /// </summary>
  public IReadOnlyCollection<Guid> TakeStalePlacementSetIds()
  {
    // Copied before clearing, so the returned collection is not emptied by the Clear.
    var result = this.stalePlacementSetIds.ToList();
    this.stalePlacementSetIds.Clear();
    return result;
  }

  /// <summary>
  /// Removes from the database the features of the given layer and the results that reference them.
  /// </summary>
  /// <param name="layerId">The layer's id.</param>
  public void RemoveLayer(Guid layerId)
  {
    // Remove the planning calculation results that reference the layer's features.
    this.repository.Delete(
      this.repository.Get<PlanningCalculationResult>().Where(e => e.SitedHzd.Pes.LayerId == layerId));

    // Each dependent level is saved before the next query so that rows referencing it are already
    // gone when their parents are deleted. Pes es results are removed before the encumberance
    // results they point to.
    this.repository.SaveChanges();

    // Remove the pes es calculation results that reference the layer's features.
    this.repository.Delete(
      this.repository.Get<PesEsCalculationResult>().Where(
        c => c.Encumberance.PesFace.ParentFeature.LayerId == layerId ||
             c.Encumberance.EsFace.ParentFeature.LayerId == layerId));

    this.repository.SaveChanges();

    // Remove the encumberance results that reference the layer's features.
    this.repository.Delete(
      this.repository.Get<EncumberanceResult>().Where(
        c => c.PesFace.ParentFeature.LayerId == layerId || c.EsFace.ParentFeature.LayerId == layerId));

    this.repository.SaveChanges();

    // Remove the analysis features that reference the layer's features.
    this.repository.Delete(
      this.repository.Get<AnalysisFeature>().Where(a => a.Feature.LayerId == layerId));

    this.repository.SaveChanges();

    // Remove the feature relationships that reference the layer's features.
    this.repository.Delete(
      this.repository.Get<FeatureRelationship>().Where(r => r.Pes.LayerId == layerId || r.Es.LayerId == layerId));

    this.repository.SaveChanges();

    // Remove the placement results of set/partner that have the layer's features as an opposing feature.
    this.SoftStalePlacementForRemovedFeatures(
      r => r.OpposingFeature.LayerId == layerId,
      c => c.OpposingFeature.LayerId == layerId);

    // Remove the map features todos that reference the layer's features.
    this.RemoveTodosForRemovedFeatures(f => f.LayerId == layerId);

    // Remove the layer's features.
    this.repository.Delete(
      this.repository.Get<MapFeature>().Where(e => e.LayerId == layerId));

    this.repository.SaveChanges();
  }

  private void RemoveTodosForRemovedFeatures(
    System.Linq.Expressions.Expression<Func<MapFeature, bool>> removedPredicate)
  {
    var removedFeatures = this.repository.Get<MapFeature>().Where(removedPredicate);

    var todoStatus = this.repository.Get<TodoItem>()
      .Where(t => removedFeatures.Any(f => f.Id == t.FeatureId))
      .Select(t => new
      {
        Todo = t,
        SameProject = removedFeatures.Any(f => f.Id == t.FeatureId && f.HostProjectId == t.HostProjectId)
      })
      .ToList();

    if (!todoStatus.Any())
    {
      return;
    }

    // Todos within the project of the removed feature are deleted; todos of other projects
    //  only lose their reference to the feature.
    this.repository.Delete(todoStatus.Where(l => l.SameProject).Select(l => l.Todo).ToList());

    todoStatus.Where(l => !l.SameProject).ForEach(l => l.Todo.FeatureId = null);

    this.repository.SaveChanges();
  }

  private void SoftStalePlacementForRemovedFeatures(
    System.Linq.Expressions.Expression<System.Func<PlacementFeatureRelationship, bool>> relPredicate,
    System.Linq.Expressions.Expression<System.Func<PlacementCalculationResult, bool>> calcPredicate)
  {
    // Affected set ids must be gathered before the results and relationships are deleted, since
    // those rows are the only link from a removed feature to its placement sets. Concat plus
    // Distinct keeps a set hit by both sources from being listed twice.
    var affectedSetIds =
      this.repository.Get<PlacementCalculationResult>().Where(calcPredicate).
        Select(c => c.PlacementAnalysisSetId)
        .Concat(
          this.repository.Get<PlacementFeatureRelationship>().Where(relPredicate).
            Select(r => r.PlacementFeature.PlacementAnalysisSetId))
        .Distinct()
        .ToList();

    if (affectedSetIds.Any())
    {
      foreach (var set in
        this.repository.Get<PlacementAnalysisSet>().Where(s => affectedSetIds.Contains(s.Id)).ToList())
      {
        set.IsStale = true;
      }

      this.repository.SaveChanges();
      // Set ids are recorded only after the stale flags are saved, so a failed save does not
      // report sets that were never marked; ids accumulate across calls until
      // TakeStalePlacementSetIds drains them.
      this.stalePlacementSetIds.UnionWith(affectedSetIds);
    }

    // Calculation results are deleted before the placement feature relationships, matching the
    // dependency order used elsewhere in this service.
    this.repository.Delete(this.repository.Get<PlacementCalculationResult>().Where(calcPredicate));
    this.repository.SaveChanges();
    this.repository.Delete(this.repository.Get<PlacementFeatureRelationship>().Where(relPredicate));
    this.repository.SaveChanges();
  }

  /// <summary>
  /// Removes from the database the map features represented by the given
  /// <paramref name="featureIds"/>.
  /// </summary>
  /// <param name="featureIds">The feature ids to be removed from the database.</param>
  /// <param name="touchedPartners">
  /// Optional set that receives the surviving partner features of the removed relationships.
  /// </param>
  public void RemoveRange(IEnumerable<Guid> featureIds, ISet<Guid> touchedPartners = null)
  {
    // Capture both endpoints of the relationships before deleting; partners that survive the removal are
    // reported to the caller.
    if (touchedPartners != null)
    {
      // Materialised once so the endpoint query and ExceptWith see the same ids even if featureIds
      // is a lazily evaluated sequence.
      var deletedIds = featureIds.ToList();
      var endpoints = this.repository.Get<FeatureRelationship>().Where(r =>
        deletedIds.Contains(r.PesId) || deletedIds.Contains(r.EsId)).
        Select(r => new { r.PesId, r.EsId }).ToList();
      foreach (var e in endpoints)
      {
        _ = touchedPartners.Add(e.PesId);
        _ = touchedPartners.Add(e.EsId);
      }

      // Removes the deleted features themselves, leaving only partners that survive. With deleted
      // {A} and relationships A–B and A–C, the set gains {B, C}. Ids already in the caller's set
      // are kept unless they are being deleted.
      touchedPartners.ExceptWith(deletedIds);
    }

    // Remove the relationships.
    this.repository.Delete(
      this.repository.Get<FeatureRelationship>().Where(
        r => featureIds.Contains(r.PesId) || featureIds.Contains(r.EsId)));

    this.repository.SaveChanges();

    // Remove the analysis feature.
    this.repository.Delete(
      this.repository.Get<AnalysisFeature>().Where(a => featureIds.Contains(a.FeatureId)));

    this.repository.SaveChanges();

    // Remove the planning calculation results
    this.repository.Delete(
      this.repository.Get<PlanningCalculationResult>().Where(e => featureIds.Contains(e.SitedHzd.PesId)));

    this.repository.SaveChanges();

    // Remove the pes es calculation results that reference the removed features.
    this.repository.Delete(
      this.repository.Get<PesEsCalculationResult>().Where(
        c => featureIds.Contains(c.Encumberance.PesFace.ParentFeatureId) ||
             featureIds.Contains(c.Encumberance.EsFace.ParentFeatureId)));

    this.repository.SaveChanges();

    // Remove the encumberance results.
    this.repository.Delete(
      this.repository.Get<EncumberanceResult>().Where(
        e => featureIds.Contains(e.PesFace.ParentFeatureId) || featureIds.Contains(e.EsFace.ParentFeatureId)));

    this.repository.SaveChanges();

    // Remove the placement results whose opposing feature references the features.
    this.SoftStalePlacementForRemovedFeatures(
      r => featureIds.Contains(r.OpposingFeatureId),
      c => featureIds.Contains(c.OpposingFeatureId));

    // Remove the map features todos that reference the removed features.
    this.RemoveTodosForRemovedFeatures(f => featureIds.Contains(f.Id));

    // Remove the features.
    this.repository.Delete(
      this.repository.Get<MapFeature>().Where(e => featureIds.Contains(e.Id)));

    this.repository.SaveChanges();
  }

  #endregion
}
