using System;
using System.Collections.Generic;
using System.Linq;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Criteria;
using Attribute = Torridor.Business.DTO.Criteria.Attribute;

namespace Torridor.Business.Analysis.Helpers
{
    /// <summary>
    /// Spec for a single explosive within an analysis call.
    /// </summary>
    public struct ExplosiveSpec
    {
        /// <summary>Gets or sets the explosive name (service key or domain short name).</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the calculation client identifier.</summary>
        public string? ClientId { get; set; }

        /// <summary>Gets or sets the weight pairs: (weightId, value).</summary>
        public List<(string weightId, string value)>? Weights { get; set; }
    }

    /// <summary>
    /// Spec for a single PES/ES evaluation pair.
    /// </summary>
    public struct BuildPesEsArgs
    {
        /// <summary>Gets or sets the PES criteria name.</summary>
        public string Criteria { get; set; }

        /// <summary>Gets or sets the NOL related code.</summary>
        public string? RelatedCode { get; set; }

        /// <summary>Gets or sets the per-call default values.</summary>
        public AnalysisDefault? DefaultValues { get; set; }

        /// <summary>Gets or sets a value indicating whether the PES is barricaded.</summary>
        public bool IsBarricaded { get; set; }

        /// <summary>Gets or sets the PES feature type code.</summary>
        public string PesTypeCode { get; set; }

        /// <summary>Gets or sets the PES feature segment.</summary>
        public int PesSegment { get; set; }

        /// <summary>Gets or sets the PES feature attributes: (name, value) pairs.</summary>
        public List<(string name, string value)>? PesAttributes { get; set; }

        /// <summary>Gets or sets the ES feature type code.</summary>
        public string EsTypeCode { get; set; }

        /// <summary>Gets or sets the ES feature segment.</summary>
        public int EsSegment { get; set; }

        /// <summary>Gets or sets the ES feature attributes: (name, value) pairs.</summary>
        public List<(string name, string value)>? EsAttributes { get; set; }

        /// <summary>Gets or sets the explosives for this pair.</summary>
        public List<ExplosiveSpec>? Explosives { get; set; }
    }

    /// <summary>
    /// Shared helper that constructs a <see cref="Calculation"/> object from individual pieces.
    /// </summary>
    public static class CalculationPayloadBuilder
    {
        /// <summary>
        /// Builds a complete <see cref="Calculation"/> payload from the supplied id,
        /// scoring distance, and per-pair argument specs. Explosives are folded into each
        /// <see cref="PesEs"/> entry.
        /// </summary>
        /// <param name="id">Calculation id string (e.g., <c>"TORRIDOR"</c> or <c>"EVAL"</c>).</param>
        /// <param name="actDistMeters">Scoring distance in metres.</param>
        /// <param name="pesEsArgs">Feature pair specs, each carrying its own explosives list.</param>
        /// <returns>A fully populated <see cref="Calculation"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="id"/> or <paramref name="pesEsArgs"/> is <c>null</c>.
        /// </exception>
        public static Calculation Build(
            string id,
            float actDistMeters,
            params BuildPesEsArgs[] pesEsArgs)
        {
            // Only id and the params array are checked; each entry is a struct, so an entry can
            // never be null, though its string fields can.
            if (id == null) {
                throw new ArgumentNullException(nameof(id));
            }
            if (pesEsArgs == null) {
                throw new ArgumentNullException(nameof(pesEsArgs));
            }

            // Every null list in an args entry becomes an empty list, so the payload never carries
            // null explosives, weights or attributes; an empty pesEsArgs array gives an empty
            // analysis list.
            var pesEsList = pesEsArgs.Select(a => new PesEs {
                critID = a.Criteria,
                related_code = a.RelatedCode,
                defaultValues = a.DefaultValues,
                is_barricaded = a.IsBarricaded,
                explosives = (a.Explosives ?? [])
                    .Select(e => new Explosive {
                        id = e.Name,
                        clientId = e.ClientId,
                        weights = (e.Weights ?? [])
                            .Select(w => new Weight { id = w.weightId, value = w.value })
                            .ToList()
                    })
                    .ToList(),
                pes = new Feature {
                    type_code = a.PesTypeCode ?? string.Empty,
                    segment = a.PesSegment,
                    attributes = (a.PesAttributes ?? [])
                        .Select(att => new Attribute {
                            id = att.name, value = att.value
                        })
                        .ToList()
                },
                es = new Feature {
                    type_code = a.EsTypeCode ?? string.Empty,
                    segment = a.EsSegment,
                    attributes = (a.EsAttributes ?? [])
                        .Select(att => new Attribute {
                            id = att.name, value = att.value
                        })
                        .ToList()
                }
            }).ToList();

            // actDistMeters is copied through unchanged, with no unit conversion and no range
            // check.
            return new Calculation {
                id = id,
                act_dist_m = actDistMeters,
                analysis = pesEsList
            };
        }
    }
}
