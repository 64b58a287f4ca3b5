/*
 * An undoable command that saves features from a request; the returned feature list may be null.
 */
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Commands.Feature
{
    public interface IUpdateFeaturesCommand : ICommand, IDisposable
    {
        Task<CommandResult<IEnumerable<FeatureDetails>?>> Save(FeatureSaveRequest Request, Guid HostProjectId);
    }
}
