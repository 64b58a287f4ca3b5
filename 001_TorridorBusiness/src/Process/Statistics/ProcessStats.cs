/*
 * Collects ProcessStat timing records in a list. Add records only while Enabled is true, and Clear
 * empties the list whether or not collection is enabled.
 */
namespace Torridor.Business.Process.Statistics
{
    public class ProcessStats : IProcessStats
    {
        public void Clear()
        {
            Statistics.Clear();
        }

        public void Add(DateTime StartTime, DateTime EndTime, params string[] Names)
        {
            // Calls made while disabled are dropped, not kept for later.
            if (Enabled)
            {
                Statistics.Add(new ProcessStat { Names = Names, StartTime = StartTime, EndTime = EndTime });
            }
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// The setter is private, so the list instance is only cleared, never replaced.
        /// </summary>
        public List<ProcessStat> Statistics { get; private set; } = new List<ProcessStat>();

    }
}
