/*
 * An undoable command that adds template features to a host project and returns the features.
 */
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Commands.Feature
{
    public interface IAddFeaturesCommand : ICommand, IDisposable
    {
        Task<CommandResult<IEnumerable<FeatureDetails>>> Do(IEnumerable<FeatureDetails> TemplateFeatures, Guid HostProjectId);
    }
}
