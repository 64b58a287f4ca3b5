/*
 * Reads, updates and resets the active user's preference sections. Each call first resolves the
 * caller through AuthorizeActiveUser, so a user only touches their own preferences. Section names
 * from the request go through PreferenceSections.Resolve, and an unknown name is rejected before
 * any storage call. After an update or reset is saved, the change is logged and pushed through the
 * notification service, and a failure of that push is only logged.
 */
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.BO
{
    /// <summary>
    /// Business object for the per-user UI preferences of the active user.
    /// </summary>
    public class UserPreferencesBo(
        INotificationService NotificationService,
        IUserPreferencesService PreferencesService,
        IAuthService AuthService,
        ILogger<UserPreferencesBo> Logger) : IUserPreferencesBo
    {
        private readonly INotificationService notificationService = NotificationService;
        private readonly IUserPreferencesService preferencesService = PreferencesService;
        private readonly IAuthService authService = AuthService;
        private readonly ILogger<UserPreferencesBo> logger = Logger;

        public UserPreferencesDto Preferences()
        {
            // Returns every section for the caller at once, so no section name is needed.
            var user = authService.AuthorizeActiveUser();

            return preferencesService.GetAll(user.Id);
        }

        public async Task<PreferenceSectionDto> UpdateSection(
            string Section,
            PreferenceSectionWriteDto Template)
        {
            var user = authService.AuthorizeActiveUser();
            // A null from Resolve means the name is not a known section. The resolved value, not
            // the raw input, is what gets stored, logged and sent in the notification.
            var section = PreferenceSections.Resolve(Section)
                ?? throw new TorridorValidationException("Unknown preference section.");

            // The notification carries the DTO the service returned after saving, not the caller's
            // template.
            var result = await preferencesService.Update(user.Id, section, Template);
            logger.LogInformation("Preference section {Section} updated by user {UserId}", section, user.Id);
            await Notify(user.Id, section, result);

            return result;
        }

        public async Task ResetSection(string Section)
        {
            var user = authService.AuthorizeActiveUser();
            var section = PreferenceSections.Resolve(Section)
                ?? throw new TorridorValidationException("Unknown preference section.");

            // Notification and logging follow only if the reset call completes without throwing.
            await preferencesService.Reset(user.Id, section);
            logger.LogInformation("Preference section {Section} reset by user {UserId}", section, user.Id);

            // A reset drops back to the server defaults; schema version 0 signals them to the other surfaces
            await Notify(user.Id, section, new PreferenceSectionDto { SchemaVersion = 0, UpdatedAt = "" });
        }

        /// <summary>
        /// Shared by update and reset, and called only after the storage call has returned, so a
        /// notification failure never undoes or fails the saved change.
        /// </summary>
        private async Task Notify(Guid userId, string section, PreferenceSectionDto preferences)
        {
            try
            {
                await notificationService.NotifyUserPreferencesUpdated(userId, section, preferences);
            }
            catch (Exception ex)
            {
                // The preferences are already saved; a failed notification must not fail the request
                logger.LogWarning(ex, "Could not notify user {UserId} about the {Section} preference change", userId, section);
            }
        }
    }
}
