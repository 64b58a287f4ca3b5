using Torridor.Business.Commands;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// One node of a project's undo/redo tree; PersistData holds the serialized command that
    /// CommandClass names.
    /// </summary>
    public class EditCommand
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Display name of the command.
        /// </summary>
        public string Name { get; set; }

        public string CommandClass { get; set; }

        public string PersistData { get; set; }

        /// <summary>
        /// Time the command was recorded; used to order commands.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// We duplicate the user name that the client gave with the command.
        /// We don't know how these audit commands are being used right now so its not critical.
        /// It seems unlikely that someone updated their user name, then undid it to make it look to someones elase.
        /// So we just store it at the edit level as it was given.
        /// </summary>
        public string UserName { get; set; }

        #region many-to-many

        /// <summary>
        /// The bidirectional edit tree has at most 2 next commands a the back of the tree
        /// </summary>
        public virtual List<EditCommand> NextCommands { get; set; }

        /// <summary>
        /// The bidirectional edit tree has one previous command
        /// </summary>
        public virtual EditCommand PreviousCommand { get; set; }

        //other properties for navigation

        public Guid? PreviousCommandId { get; set; }

        #endregion many-to-many

        /// <summary>
        /// Each command belongs to exactly one project.
        /// </summary>
        public virtual Project HostProject { get; set; }

        public Guid HostProjectId { get; set; }
    }
}
