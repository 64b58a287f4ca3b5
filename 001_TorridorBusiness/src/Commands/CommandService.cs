/*
 * Keeps each project's edit history as a chain of EditCommand rows. The project's LastCommand
 * marks the current position, and the rows whose PreviousCommandId points at it are the ones that
 * can be redone. LogCommandResult appends a new row after that tip. UndoLastCommand and
 * RedoNextCommand resolve the stored command type through the service provider, load its persisted
 * payload into the command's serializer, run Undo or Redo, then move the tip one step.
 * DoCommandStack replays a list of commands onto another project, re-versioning each payload
 * first. Each public method returns a fresh GetCurrentSavePoint for the project.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.DTO.Commands;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services;
using System.Data;
using System.Resources;

namespace Torridor.Business.Commands
{
	public class CommandService : ICommandService, IDisposable
    {
        public IServiceProvider ServiceProvider { get; private set; }
		public IUserResolver UserProvider { get; set; }
        public ITorridorRepository Repo { get; private set; }

		public CommandService( ITorridorRepository repo, IServiceProvider serviceProvider, IUserResolver userProvider)
        {
            Repo = repo;
            ServiceProvider = serviceProvider;
            UserProvider = userProvider;
        }
		
        public void Dispose()
        {
            Repo = null;
			ServiceProvider = null;
			UserProvider = null;
        }

        /// <summary>
        /// The save point is built from two queries. The first gets the project's LastCommand,
        /// which is null when the project has no tip or does not exist. The second gets the redo
        /// candidates. With a tip, those are the rows whose PreviousCommandId is the tip's Id.
        /// Without one, they are this project's root rows, so after undoing everything the first
        /// command can still be redone. There can be several candidates, because a row logged after
        /// an undo becomes a second child of the same predecessor.
        /// </summary>
        public SavePoint GetCurrentSavePoint(Guid ProjectId )
        {
            SavePoint theSavePoint = new SavePoint();
			theSavePoint.LastCommand = Repo.Get<Project>().Where(p => p.Id == ProjectId && p.LastCommand != null)
				.Select(p => new SavePoint.CommandInfo { Id=p.LastCommand.Id, Name=p.LastCommand.Name } ).FirstOrDefault();

            if(theSavePoint.LastCommand != null)
            {
                theSavePoint.NextCommands = Repo.Get<EditCommand>().Where(c => c.PreviousCommandId ==  theSavePoint.LastCommand.Id)
					.Select(c=> new SavePoint.CommandInfo{Id=c.Id, Name = c.Name}).ToList();
            }
            else
            {
                theSavePoint.NextCommands = Repo.Get<EditCommand>().Where(c => c.PreviousCommandId == null && c.HostProjectId == ProjectId)
					.Select(c=> new SavePoint.CommandInfo{Id=c.Id, Name = c.Name}).ToList();
			}

            return theSavePoint;
        }

        public Task<SavePoint> LogCommandResult<T>(CommandResult<T> Result)
		{
			// Passes the current user's id as the UserName stored on the new history row.
			return LogCommandResult(Result, UserProvider.GetUserId().ToString());
		}

		/// <summary>
		/// Persists the command history entry and returns the refreshed save point.
		/// <paramref name="UserId"/> is recorded as the UserName of the EditCommand.
		/// </summary>
		public async Task<SavePoint> LogCommandResult<T>(CommandResult<T> Result, string UserId)
        {
			// Load the project with its last command, so we can link the new
			// entry to the end of the project's history.
            
            Project theProject = Repo.Get<Project>("LastCommand.NextCommands")
                .First(p=>p.Id == Result.TargetProjectId);

            // CommandClass stores the assembly-qualified name so that undo and redo can turn it
            // back into a type with Type.GetType. The lookup above uses First, so an unknown
            // TargetProjectId throws before anything is added.
            EditCommand theCommand = new EditCommand
            {
                Id = Guid.NewGuid(),  
                CommandClass = Result.CommandType.AssemblyQualifiedName,  
                Name =Result.CommandDescription,                        
                PersistData =  Result.serializationData,                
                Timestamp = DateTime.UtcNow,
                UserName = UserId,
                HostProjectId = Result.TargetProjectId,
                PreviousCommand = theProject.LastCommand
            };

            Repo.Add(theCommand);

            // Link the new entry to whatever was previously last.
            if(theProject.LastCommand != null)
            {
                // The collection is created here when it is null, so the link to the new row works
                // on the first child as well as on later ones.
                if(theProject.LastCommand.NextCommands==null)
                {
                    theProject.LastCommand.NextCommands = new List<EditCommand>{theCommand};
                }
                else
                {
                    theProject.LastCommand.NextCommands.Add(theCommand);
                }
            }

			// And make it the project's new last command.
			theProject.LastCommand = theCommand;
            // The new row, its link from the old tip and the project's new tip are all saved by
            // this one call.
            await Repo.SaveChangesAsync();
       
            return GetCurrentSavePoint(theProject.Id);
        }

		public async Task<SavePoint> RedoNextCommand(Guid commandId, Guid ProjectId)
        {
            SavePoint currentSavePoint = GetCurrentSavePoint(ProjectId);

            // Only a direct child of the current tip can be redone. Any other id is rejected
            // before a command is resolved, including a row further along the chain or the current
            // tip itself.
            if(!currentSavePoint.NextCommands.Any(c=> c.Id==commandId))
            {
                throw new TorridorValidationException("This is not the next command for this project.");
            }

            SavePoint.CommandInfo commandToRedo =  currentSavePoint.NextCommands.First(c => c.Id == commandId );
            
            EditCommand NextCommand = Repo.Get<EditCommand>().First(e => e.Id == commandId);
            // The command type is resolved from its stored name and taken from the container. The
            // stored payload is loaded into its serializer before Redo, so the command replays
            // from its recorded state and not from any constructor input.
            Type theCommandType = Type.GetType(NextCommand.CommandClass);
            ICommand cmd = (ICommand)ServiceProvider.GetRequiredService(theCommandType);
            cmd.Serializer.SerializationData = NextCommand.PersistData;
            await cmd.Redo();

			// Make this entry the tip of the project's history again.
			NextCommand.UserName = UserProvider.GetUserId().ToString();
			NextCommand.Timestamp = DateTime.UtcNow;
			Repo.Get<Project>().First(p => p.Id == ProjectId).LastCommand = NextCommand;
			await Repo.SaveChangesAsync();

            return GetCurrentSavePoint(ProjectId);
		}

		public async Task<SavePoint> UndoLastCommand(Guid CommandId, Guid ProjectId)
        {
            SavePoint currentSavePoint = GetCurrentSavePoint(ProjectId);
			
			// Checks run in order: first that a tip exists, then that the caller named that tip. A
			// stale client asking to undo an older command gets the second error.
			if(currentSavePoint.LastCommand==null)
			{
				throw new TorridorValidationException("No commands have been done for this project");
			}

			if(currentSavePoint.LastCommand.Id != CommandId)
			{
				throw new TorridorValidationException("This is not the last command for this project.");
			}

            // PreviousCommand is loaded with the row because it becomes the new tip. For the first
            // command in a chain it is null, so the project ends with no tip and the next save
            // point lists root rows.
            EditCommand LastCommand = Repo.Get<EditCommand>("PreviousCommand").First(c=>c.Id == currentSavePoint.LastCommand.Id);
			Type theCommandType = Type.GetType(LastCommand.CommandClass);
            ICommand cmd = (ICommand)ServiceProvider.GetRequiredService(theCommandType);
            cmd.Serializer.SerializationData = LastCommand.PersistData;
            await cmd.Undo();
           
			Project thisProject=Repo.Get<Project>().First(p=>p.Id == ProjectId);
			thisProject.LastCommand = LastCommand.PreviousCommand;
			await Repo.SaveChangesAsync();

			return GetCurrentSavePoint(ProjectId);
        }

		/// <summary>
		/// Replays templateCommandStack in list order onto NewProjectId. The single VersionableSet
		/// built from both project ids is passed to every command in the stack.
		/// </summary>
		public async Task<SavePoint> DoCommandStack( Guid OriginalProjectId, Guid NewProjectId, List<EditCommand> templateCommandStack)
        {

            VersionableSet versions = new VersionableSet( OriginalProjectId, NewProjectId );			
			var targetProject = Repo.Get<Project>().First(p => p.Id == NewProjectId);

			foreach(EditCommand NextCommand in templateCommandStack)
            {

                string theSerialization;
                // Each command gets its own DI scope, disposed after its Redo, so scoped services
                // are not shared between replayed commands.
                using (var cmdScope = ServiceProvider.CreateScope())
                {
                    Type theCommandType = Type.GetType(NextCommand.CommandClass);
                    ICommand cmdInstance = (ICommand)cmdScope.ServiceProvider.GetRequiredService(theCommandType);

                    cmdInstance.Serializer.SerializationData = NextCommand.PersistData;
                    // The payload is rewritten for the new project before Redo. The serialization
                    // read back afterwards, not the template's PersistData, is what the copy
                    // stores.
                    cmdInstance.VersionProjectEntities(NewProjectId, versions);
                    await cmdInstance.Redo();

                    theSerialization = cmdInstance.Serializer.SerializationData;
                }

				EditCommand cmdCopy = new EditCommand
				{
					Id = Guid.NewGuid(),  
					CommandClass = NextCommand.CommandClass ,  
					Name =NextCommand.Name ,                        
					PersistData =  theSerialization,                
					Timestamp = DateTime.UtcNow,
					UserName = UserProvider.GetUserId().ToString(),
					HostProjectId = NewProjectId,
					PreviousCommand = targetProject.LastCommand
				};

                Repo.Add(cmdCopy);
				// Each copy chains onto the previous copy through the target's LastCommand and is
				// saved one by one. A failure partway through leaves the earlier copies already
				// saved.
				targetProject.LastCommand = cmdCopy;
				await Repo.SaveChangesAsync();
            }

            return GetCurrentSavePoint(NewProjectId);
		}
	}
}
