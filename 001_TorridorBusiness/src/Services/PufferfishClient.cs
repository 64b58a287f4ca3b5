/*
 * Posts calculations as JSON to a mass-calculation endpoint through the injected HttpClient and
 * parses the returned list. The batched method splits a sequence into fixed-size chunks and sends
 * them one at a time, awaiting each reply before the next request, and gathers the result lists in
 * input order.
 */
using Torridor.Business.Analysis;
using Torridor.Business.DTO.Criteria;
using Torridor.Common.Extensions;
using Microsoft.Extensions.Options;
using System.Net;
using System.Text;

namespace Torridor.Business.Services
{
    public class PufferfishClient
    {
        private readonly HttpClient _http;
        private readonly AnalysisOptions _options;

        public PufferfishClient(
            HttpClient http,
            IOptionsMonitor<AnalysisOptions> analysisOptions)
        {
            _http = http;
            // CurrentValue is read only once here, so option changes made after construction never
            // reach this instance.
            _options = analysisOptions.CurrentValue;
        }

        /// <summary>
        /// Sends a list of calculations to the Pufferfish server and returns the calculation results.
        /// </summary>
        public async Task<List<Calculation>> CalculateMassAsync(
            List<Calculation> calculations,
            CancellationToken ct = default)
        {
            var json    = calculations.SerializeFromObject();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _http.PostAsync(PufferfishConstants.MassCalculation, content, ct).ConfigureAwait(false);
            // The body is read before the status check so that a failed call can carry the
            // server's text in its exception.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Any status other than 200, including other 2xx codes, throws with the raw body as
            // the message.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception(body);

            return body.DeserializeToObject<List<Calculation>>();
        }

        /// <summary>
        /// Sends calculations in batches.
        /// Returns one response list per batch, in the same order as the input.
        /// </summary>
        public async Task<List<List<Calculation>>> CalculateMassBatchedAsync(
            IEnumerable<Calculation> calculations,
            int batchSize = 500,
            IProgress<int>? progress = null,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(calculations);
            if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize), "batchSize must be positive.");

            var allBatches = new List<List<Calculation>>();
            // An existing list is reused as is; any other sequence is materialised once so Count
            // and Skip don't re-enumerate it.
            var source     = calculations as IList<Calculation> ?? calculations.ToList();
            int batchIndex = 0;

            for (int start = 0; start < source.Count; start += batchSize)
            {
                ct.ThrowIfCancellationRequested();

                // Example: 1200 items with batchSize 500 give batches of 500, 500 and 200.
                var batch    = source.Skip(start).Take(batchSize).ToList();
                var response = await CalculateMassAsync(batch, ct).ConfigureAwait(false);
                allBatches.Add(response);

                batchIndex++;
                // Reports the number of completed batches (1, 2, 3), not items.
                progress?.Report(batchIndex);
            }

            return allBatches;
        }
    }
}
