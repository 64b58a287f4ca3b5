namespace Torridor.Business.Services
{
    /// <summary>
    /// Options for adding a project; every flag defaults to false.
    /// </summary>
    public class ProjectAddOptions
    {
        /// <summary>
        /// Default is false. If true then the Project name will not have the date appended
        /// </summary>
        public bool NameIsFinal { get; set; }

        /// <summary>
        /// Default is false. If true then the Project will not be flagged with the archived status
        /// </summary>
        public bool PreserveArchivedStatus { get; set; }

        /// <summary>
        /// Default is false. If true then the Project will not have a new value for date created
        /// </summary>
        public bool PreserveDateCreated { get; set; }
    }
}
