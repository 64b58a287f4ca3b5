using Torridor.Business.DTO.Users;

namespace Torridor.Business.BO
{
    // Per-user UI preferences (chrome state).
    // Writes are always limited to sections in UserPreferencesDto.WritableSections
    // and always scoped to the authenticated user (no cross-tenant access).
    public interface IUserPreferencesBo
    {
        // Defaults merged over any persisted values. Never returns null.
        UserPreferencesDto Preferences();

        // Validate, persist, and return the normalized section. Writing one section
        // never disturbs the others.
        Task<PreferenceSectionDto> UpdateSection(string Section, PreferenceSectionWriteDto Template);

        // Remove a section's persisted value (its JSON property) without splicing the
        // rest of the document — used by the per-panel "Reset to Defaults" affordance.
        // No-op for read-only / unknown sections. Idempotent.
        Task ResetSection(string Section);
    }
}
