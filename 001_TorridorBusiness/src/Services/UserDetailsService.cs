using Microsoft.EntityFrameworkCore;
using Torridor.Business.Exceptions;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.Services;

/// <summary>
/// Everything behind the Account dialog's profile tab. An authenticated caller's user id is the only thing these methods trust — the id the controller resolved from the caller's own sign-in and handed in — so one user can never read or change another user's details. Every operation resolves that id into a DomainEntity and optionally persists the resolved DomainEntity.
/// </summary>
public class UserDetailsService : IUserDetailsService
{
    private ITorridorRepository repo;

    public UserDetailsService(ITorridorRepository Repo)
    {
        this.repo = Repo;
    }

    /// <summary>
    /// Applies a change to the caller's own email and organisation.
    /// An unknown user is reported as a <see cref="TorridorValidationException"/>.
    /// </summary>
    public async Task<User> UpdateDetails(User UserDetails)
    {
        // The lookup loads all of the dialog's includes, though only two scalar fields change
        // here.
        User? dbUser = GetDetails(UserDetails.Id);

        if (dbUser == null)
            throw new TorridorValidationException("Invalid user details for update.");

        // Only email and organisation are copied. Any other field on the incoming user is ignored,
        // so a caller cannot set it this way.
        dbUser.Email = UserDetails.Email;
        dbUser.Organization = UserDetails.Organization;

        await repo.SaveChangesAsync();

        return dbUser;
    }

    /// <summary>
    /// Answers the dialog's opening display from one query, with the user's logins, projects, access requests, and customer loaded together.
    /// </summary>
    public User? GetDetails(Guid UserId)
        => repo.Get<User>(detailIncludes)
            .FirstOrDefault(e => e.Id == UserId);

    // The dialog's display only, so audit entries stay out.
    private static readonly string[] detailIncludes =
    [
        nameof(User.Logins),
        $"{nameof(User.Projects)}.{nameof(ProjectUser.Project)}",
        $"{nameof(User.AccessRequests)}.{nameof(DomainEntities.Projects.ProjectAccessRequest.Project)}",
        nameof(User.Customer)
    ];
}
