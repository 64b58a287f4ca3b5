namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// Default site-analysis method to run when creating a new placement analysis.
    /// </summary>
    public enum AnalysisDefault
    {
        /// <summary>
        /// None is 0, so no analysis method is the default.
        /// </summary>
        None = 0,
        Conservative = 1,
        Likely = 2
    }
}
