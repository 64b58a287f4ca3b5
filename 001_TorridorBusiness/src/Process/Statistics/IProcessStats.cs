/*
 * Collects named timing entries from start and end times, with an Enabled switch and a Clear
 * reset.
 */
namespace Torridor.Business.Process.Statistics
{
    public  interface IProcessStats
    {
        List<ProcessStat> Statistics { get; }    

        void Add(DateTime StartTime, DateTime EndTime, params string[] Names);
        void Clear();
        bool Enabled { get; set; }
    }
}
