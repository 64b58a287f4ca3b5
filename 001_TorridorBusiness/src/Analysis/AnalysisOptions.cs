/*
 * Settable analysis settings: two URLs, a WKT flag, criteria strings, and an insert batch size
 * defaulting to 5000.
 */
namespace Torridor.Business.Analysis
{
    public class AnalysisOptions
    {
        public string AnalysisUrl { get; set; }

        public string DictionaryUrl { get; set; }

        public bool UseWkt { get; set; }

        public string[] Criteria { get; set; }

        public int BatchInsertSize = 5000;
    }
}
