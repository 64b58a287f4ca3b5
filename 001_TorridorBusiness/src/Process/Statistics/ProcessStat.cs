namespace Torridor.Business.Process.Statistics
{
    /// <summary>
    /// A single process step's timing record: which step ran, when it
    /// started, and when it ended.
    /// </summary>
    public record ProcessStat
    {
        public string[] Names { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        /// <summary>
        /// Negative when EndTime precedes StartTime.
        /// </summary>
        public TimeSpan RunTime => (EndTime - StartTime);

        /// <summary>
        /// Rounded to 5 places, so 1.234567 s is reported as 1.23457.
        /// </summary>
        public double RunTimeSeconds => Math.Round(RunTime.TotalSeconds, 5);
    }
}
