/*
 * Lets the active user read and update their own account details. Both methods first get the user
 * from AuthorizeActiveUser. Update accepts only details whose Id matches that user, maps them to a
 * User, and saves them through the user details service. It then logs the change, maps the saved
 * result to UserDetailsDto, and broadcasts it through the notification service before returning
 * it.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities.Users;
using Torridor.Business.DTO.Users;
using Torridor.Business.Exceptions;
using Torridor.Business.Helpers;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.BO
{
    public class UserBo(
        INotificationService NotificationService,
        IUserDetailsService UserDetailsService,
        IAuthService AuthService,
        IMapper Mapper,
        ILogger<UserBo> Logger) : IUserBo
    {
        private readonly INotificationService notificationService = NotificationService;
        private readonly IUserDetailsService userDetailsService = UserDetailsService;
        private readonly IAuthService authService = AuthService;
        private readonly IMapper mapper = Mapper;
        private readonly ILogger<UserBo> logger = Logger;

        public async Task<UserInfo> Update(UserInfo details)
        {
            var user = authService.AuthorizeActiveUser();

            // Null details, or details carrying another user's Id, are rejected, so a user can
            // only edit their own account.
            if (details == null || user.Id != details.Id)
            {
                throw new TorridorValidationException("Invalid user details for update.");
            }

            var userUpdate = mapper.Map<User>(details);
            userUpdate = await userDetailsService.UpdateDetails(userUpdate);
            logger.LogInformation("Account details updated by user {0}", userUpdate.Id);
            var result = mapper.Map<User, UserDetailsDto>(userUpdate);
            // A notification failure is not caught here, so it reaches the caller after the
            // details have already been saved.
            await notificationService.NotifyUserUpdated(result);
            return result;
        }

        public Task<UserDetailsDto> MyDetails()
        {
            // The lookup uses the authorised user's Id, never a caller-supplied one. The work runs
            // synchronously and returns a completed task.
            var user = authService.AuthorizeActiveUser();
            var userDetails = userDetailsService.GetDetails(user.Id);
            logger.LogInformation("Details Queried by user {0}", user.Id);
            return Task.FromResult(mapper.Map<User, UserDetailsDto>(userDetails));
        }
    }
}
