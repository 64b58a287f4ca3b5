/*
 * Describes a save point as the last command and the list of next commands, each given by id and
 * name.
 */
namespace Torridor.Business.DTO.Commands;

public class SavePoint
{
    public CommandInfo? LastCommand { get; set; }
    public List<CommandInfo>? NextCommands { get; set; }

    public class CommandInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
