using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.Services;

/// <summary>
/// Owns the layer-existence check and the relationship-row normalisation/validation
/// shared by facility creation and the bulk edit. 
/// </summary>
public partial class FeatureEditService : IFeatureEditService
{
	/// <summary>
	/// Every template sits on an active layer of this project, checked once for the batch.
	/// </summary>
	public void ValidateLayers(System.Collections.Generic.IEnumerable<Torridor.Business.DTO.Features.FeatureDetails> templates, System.Guid hostProjectId)
	{
		// Distinct ids are compared against a count of matching layers, so three templates on two
		// layers expect a count of two; a missing or foreign layer makes the count fall short.
		List<Guid> layerIds = templates.Select(t => t.LayerId).Distinct().ToList();
		// An empty layer id is rejected up front, because it would only lower the expected count
		// by one and could otherwise slip through.
		if (layerIds.Contains(Guid.Empty) ||
			repository.Get<MapLayer>().Count(l => layerIds.Contains(l.Id) && l.HostProjectId == hostProjectId) != layerIds.Count)
		{
			throw new TorridorValidationException("One or more layers in this request cannot be used.");
		}
	}

	// Relationship normalisation and validation

	/// <summary>
	/// Trims, EOL-normalises and validates every template's relationship rows, rejects
	/// duplicates, validates the per-partner note cap and per-string cap, and (when
	/// <paramref name="dropSelfRelations"/> is true) silently removes relationship rows that
	/// point at the template itself.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The note check counts ONLY rows that will transform into FRs: a note with an empty
	/// value is dropped during normalisation, so it never reaches the note cap or the
	/// per-partner uniqueness check.
	/// </para>
	/// <para>
	/// The self-relation strip runs BEFORE the note caps are computed.
	/// </para>
	/// </remarks>
	public void NormaliseAndValidateRelations(System.Collections.Generic.IEnumerable<Torridor.Business.DTO.Features.FeatureDetails> templates, System.Guid hostProjectId, bool dropSelfRelations = false)
	{
		// Materialised once because the batch is walked several times below and the same instances
		// must be edited in place; a caller's list is used as is, so the row edits show in it.
		IList<FeatureDetails> batch = templates as IList<FeatureDetails> ?? templates.ToList();

		foreach (FeatureDetails template in batch)
		{
			template.RelationsAsPes ??= new List<FeatureDetails.FeatureRelationshipAsPes>();
			template.RelationsAsEs ??= new List<FeatureDetails.FeatureRelationshipAsEs>();
			template.RelationsAsPes = template.RelationsAsPes.Where(r => NormaliseRelation(r)).ToList();
			template.RelationsAsEs = template.RelationsAsEs.Where(r => NormaliseRelation(r)).ToList();

			// Runs after normalisation and before the duplicate and note checks, so dropped self
			// rows never count towards the note cap or the per-partner check.
			RejectOrDropSelfRelations(template, dropSelfRelations);

			// Self rows that survived the self-relation step are echoes of stored self
			// relationships and appear on both sides with one id, so they are left out of the
			// duplicate-id check.
			List<Guid> keys = template.RelationsAsPes.Concat<FeatureDetails.FeatureRelationship>(template.RelationsAsEs).Where(r => !r.Id.IsEmpty() && r.OtherFeatureId != template.Id).Select(r => r.Id).ToList();
			if (keys.Distinct().Count() != keys.Count)
			{
				throw new TorridorValidationException("A relationship row can appear only once on a facility.");
			}

			// Each direction is counted apart: a partner may hold one note as PES and one as ES,
			// and both count towards the cap.
			List<Guid> notePartners = template.RelationsAsPes.Where(r => r.Name == RelationshipTypeConstants.Note).Select(r => r.OtherFeatureId).ToList();
			List<Guid> noteInverses = template.RelationsAsEs.Where(r => r.Name == RelationshipTypeConstants.Note).Select(r => r.OtherFeatureId).ToList();
			if (notePartners.Count + noteInverses.Count > MaxNoteRowsPerTemplate)
			{
				throw new TorridorValidationException($"A facility can carry at most {MaxNoteRowsPerTemplate} relationship notes.");
			}

			if (notePartners.Distinct().Count() != notePartners.Count || noteInverses.Distinct().Count() != noteInverses.Count)
			{
				throw new TorridorValidationException("A facility can have only one note per partner and direction.");
			}
		}

		// These batch-wide checks need every template normalised first, since empty notes and self
		// rows have already been removed by then.
		ValidateBatchRelationRowIds(batch);
		ValidateRelationPartners(batch, hostProjectId);
	}

	/// <summary>
	/// Handles the "relationship to itself" rule. When <paramref name="dropSelfRelations"/>
	/// is true, rows that point at the template itself are removed silently. Otherwise a
	/// self row fails the whole save unless it echoes a stored self relationship.
	/// </summary>
	private void RejectOrDropSelfRelations(FeatureDetails template, bool dropSelfRelations)
	{
		// A template with no id is new and cannot yet be the target of its own rows.
		if (template.Id.IsEmpty())
		{
			return;
		}

		List<FeatureDetails.FeatureRelationship> selfRows = template.RelationsAsPes.Concat<FeatureDetails.FeatureRelationship>(template.RelationsAsEs)
			.Where(r => r.OtherFeatureId == template.Id).ToList();
		if (selfRows.Count == 0)
		{
			return;
		}

		if (dropSelfRelations)
		{
			template.RelationsAsPes = template.RelationsAsPes.Where(r => r.OtherFeatureId != template.Id).ToList();
			template.RelationsAsEs = template.RelationsAsEs.Where(r => r.OtherFeatureId != template.Id).ToList();
			return;
		}

		// Edit path: a self row whose id matches a stored relationship where
		// PesId == EsId == this template (clients echo these after a create) is accepted;
		// a self row without an id, or with any other id, fails the batch.
		List<Guid> rowIds = selfRows.Select(r => r.Id).Where(id => !id.IsEmpty()).Distinct().ToList();
		// The store is only asked when some self row carries an id; rows without one fail in any
		// case.
		HashSet<Guid> alreadySelf = rowIds.Count == 0
			? new HashSet<Guid>()
			: repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>()
				.Where(r => rowIds.Contains(r.Id) && r.PesId == template.Id && r.EsId == template.Id)
				.Select(r => r.Id).ToHashSet();

		if (selfRows.Any(r => r.Id.IsEmpty() || !alreadySelf.Contains(r.Id)))
		{
			throw new TorridorValidationException("A facility cannot be related to itself.");
		}
	}

	/// <summary>
	/// Across the whole batch, rejects any relationship-row id (<c>FeatureRelationship.Id</c>)
	/// that is sent more than once with different values, and any id whose stored row belongs
	/// to neither side of the template that sends it.
	/// </summary>
	private void ValidateBatchRelationRowIds(IList<FeatureDetails> batch)
	{
		// Pairs each row with the template that sends it; rows without an id are new and have
		// nothing to match or clash with.
		List<(Guid TemplateId, FeatureDetails.FeatureRelationship Row)> rowsWithIds = batch.SelectMany(t => t.RelationsAsPes.Select(pes => (TemplateId: t.Id, Row: (FeatureDetails.FeatureRelationship) pes)))
			.Concat(batch.SelectMany(t => t.RelationsAsEs.Select(es => (TemplateId: t.Id, Row: (FeatureDetails.FeatureRelationship) es))))
			.Where(x => !x.Row.Id.IsEmpty()).ToList();
		if (rowsWithIds.Count == 0)
		{
			return;
		}

		// The same Id carrying different values means a client put two different rows under
		// one Id.
		foreach (IGrouping<Guid, (Guid TemplateId, FeatureDetails.FeatureRelationship Row)> g in rowsWithIds.GroupBy(p => p.Row.Id))
		{
			FeatureDetails.FeatureRelationship first = g.First().Row;
			// Sending one id on both sides, or from both templates of a pair, is allowed as long
			// as name, value, criteria and override flag match exactly.
			if (g.Skip(1).Any(o => !string.Equals(o.Row.Name, first.Name, StringComparison.Ordinal) ||
				!string.Equals(o.Row.Value, first.Value, StringComparison.Ordinal) ||
				!string.Equals(o.Row.Criteria, first.Criteria, StringComparison.Ordinal) ||
				o.Row.IsUserOverridden != first.IsUserOverridden))
			{
				throw new TorridorValidationException("The same relationship row was sent twice with different values. Reload and try again.");
			}
		}

		List<Guid> rowIds = rowsWithIds.Select(p => p.Row.Id).Distinct().ToList();
		var existing = repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>()
			.Where(r => rowIds.Contains(r.Id))
			.Select(r => new { r.Id, r.PesId, r.EsId })
			.ToList();
		// Ids not found in the store are treated as new rows and are not checked here.
		if (existing.Count == 0)
		{
			return;
		}

		Dictionary<Guid, (Guid Id, Guid PesId, Guid EsId)> existingById = existing.ToDictionary(
			e => e.Id, e => (e.Id, e.PesId, e.EsId));

		foreach ((Guid TemplateId, FeatureDetails.FeatureRelationship Row) p in rowsWithIds)
		{
			// A stored row may be sent by either of its two endpoints, and never by a third
			// facility.
			if (existingById.TryGetValue(p.Row.Id, out var existingRow) &&
				existingRow.PesId != p.TemplateId && existingRow.EsId != p.TemplateId)
			{
				throw new TorridorValidationException("One or more relationship rows in this request cannot be used.");
			}
		}
	}

	/// <summary>
	/// Normalises one row in place (text normalisation, note override and batch reset) and
	/// validates it. Returns false when the row is a note with an empty value: that row is the
	/// "no note" state and is dropped, so it stays out of the note caps and the per-partner check.
	/// Unknown name, empty partner id, over-cap value and CRITERIA-bearing note all throw.
	/// </summary>
	internal static bool NormaliseRelation(FeatureDetails.FeatureRelationship row)
	{
		// The name is checked before anything else, so the note rules below only ever apply to a
		// known type.
		if (row.Name == null || Array.IndexOf(RelationshipNames, row.Name) < 0)
		{
			throw new TorridorValidationException("Unknown relationship type.");
		}

		// An empty partner id would otherwise only fail later, at save time.
		if (row.OtherFeatureId.IsEmpty())
		{
			throw new TorridorValidationException("A relationship row must name its related facility.");
		}

		// Normalised before the length checks, so the cap applies to the text as it will be saved.
		row.Value = TextNormaliser.Normalise(row.Value);

		if (row.Name != RelationshipTypeConstants.Note)
		{
			if (row.Value.Length > RelationshipValueMaxLength)
			{
				throw new TorridorValidationException($"A relationship value can be at most {RelationshipValueMaxLength} characters.");
			}

			return true;
		}

		// A note row has no criteria meaning; a caller-supplied criteria is rejected rather
		// than silently nulled.
		if (row.Criteria != null)
		{
			throw new TorridorValidationException("A relationship note cannot be tied to a criteria.");
		}

		// Notes are never user-overridden and never belong to a build batch, whatever the client
		// sent.
		row.IsUserOverridden = false;
		row.BuildBatchId = null;

		// An empty note is the "no note" state: the caller's Where filter removes it from the
		// list.
		if (row.Value.Length == 0)
		{
			return false;
		}

		if (row.Value.Length > RelationshipNoteMaxLength)
		{
			throw new TorridorValidationException($"A relationship note can be at most {RelationshipNoteMaxLength} characters.");
		}

		return true;
	}

	/// <summary>
	/// Confirms every relationship other-facility is either part of the batch or exists in
	/// the project (tracked or stored). Rows that reference ids found in neither fail the
	/// batch — the client must have placed the other facility before linking it.
	/// </summary>
	public void ValidateRelationPartners(System.Collections.Generic.IEnumerable<Torridor.Business.DTO.Features.FeatureDetails> templates, System.Guid hostProjectId)
	{
		// This method is also public, so it rebuilds its own list and treats null relation lists
		// as empty.
		List<FeatureDetails> batch = templates.ToList();
		HashSet<Guid> batchIds = batch.Select(t => t.Id).Where(id => !id.IsEmpty()).ToHashSet();
		List<Guid> partnerIds = batch.SelectMany(t => (t.RelationsAsPes ?? new List<FeatureDetails.FeatureRelationshipAsPes>()).Select(r => r.OtherFeatureId)
				.Concat((t.RelationsAsEs ?? new List<FeatureDetails.FeatureRelationshipAsEs>()).Select(r => r.OtherFeatureId)))
			.Where(id => !id.IsEmpty())
			.Distinct()
			.ToList();
		if (partnerIds.Count == 0)
		{
			return;
		}

		// Partners in the batch or already tracked in the context are resolved without a query;
		// only the rest reach the store.
		List<Guid> unresolved = partnerIds.Where(id => !batchIds.Contains(id) && repository.FindTracked<MapFeature>(f => f.Id == id && f.HostProjectId == hostProjectId) == null).ToList();
		if (!unresolved.Any())
		{
			return;
		}

		// Found ids must also belong to this project, so a facility from another project counts as
		// unresolved.
		HashSet<Guid> found = repository.Get<MapFeature>()
			.Where(f => f.HostProjectId == hostProjectId && unresolved.Contains(f.Id))
			.Select(f => f.Id).ToHashSet();
		if (unresolved.Any(id => !found.Contains(id)))
		{
			throw new TorridorValidationException("One or more related facilities were not found in this project.");
		}
	}
}
