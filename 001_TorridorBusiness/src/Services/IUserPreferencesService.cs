using Torridor.Business.DTO.Users;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Section names a single preference section. Update replaces that section's whole document
    /// rather than merging into it, and Reset deletes the stored values so the defaults apply
    /// again.
    /// </summary>
    public interface IUserPreferencesService
    {
        /// <summary>Returns the user's full effective preference document.</summary>
        UserPreferencesDto GetAll(Guid UserId);

        /// <summary>Saves one section's whole document; returns the updated section.</summary>
        Task<PreferenceSectionDto> Update(Guid UserId, string Section, PreferenceSectionWriteDto Template);

        /// <summary>Deletes the user's stored values for a section, restoring its defaults.</summary>
        Task Reset(Guid UserId, string Section);
    }
}
