/*
 * Authorizes the current caller, whose id comes from the user resolver, for system, project,
 * layer, feature and command operations, and throws TorridorAuthorizationException on refusal
 * instead of returning a flag. Each project-scoped method passes fixed state and role requirements
 * to AuthUtils, which finds the caller's ProjectUser row and applies the checks. Writer and admin
 * paths then validate the customer's license, so a caller can pass every role check and still be
 * refused with TorridorLicenseException. Nothing is cached between calls, so each method reads the
 * repository again.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.Exceptions;
using Torridor.Business.Services.Licensing;

namespace Torridor.Business.Services.Auth;

public class AuthService : IAuthService
{
    private ITorridorRepository Repo;
    private IUserResolver UserResolver;
    private ILicenseCreationService LicenseService;
    /// <summary>
    /// Key passed to the license validator on every ValidateWriteLicense call.
    /// </summary>
    private string publicKey;

    public AuthService(ITorridorRepository Repo, IUserResolver UserResolver, ILicenseCreationService LicenseService, string publicKey)
    {
        this.Repo = Repo;
        this.UserResolver = UserResolver;
        this.LicenseService = LicenseService;
        this.publicKey = publicKey;
    }

    /// <summary>
    /// Every authorization method gets the caller's id through here.
    /// </summary>
    public Guid GetCurrentUserId()
    {
        return UserResolver.GetUserId();
    }

    /// <summary>
    /// Requires the customer to have license text that validates against publicKey after
    /// normalization and is not past its expiry. A license with no expiry date passes the date
    /// check. This runs only after the role checks succeed, and it relies on User.Customer having
    /// been loaded by AuthUtils.
    /// </summary>
    private void ValidateWriteLicense(DomainEntities.Users.Customer customer)
    {
        if (string.IsNullOrEmpty(customer.LicenseData))
        {
            throw new TorridorLicenseException("A valid license is required for editing.");
        }

        // Validation runs on the normalized text, not on the stored text.
        string xml = LicenseService.NormalizeLicenseXml(customer.LicenseData!);
        var validationResult = LicenseService.ValidateLicense(xml, publicKey);
        if (!validationResult.IsValid)
        {
            throw new TorridorLicenseException("The license for this account is not valid.");
        }

        // Expiry is compared in UTC. For example, a license that expired one second ago fails here
        // even though its content validates.
        if (validationResult.ExpiresAtUtc.HasValue && validationResult.ExpiresAtUtc.Value < DateTime.UtcNow)
        {
            throw new TorridorLicenseException("The license for this account has expired.");
        }
    }

    /// <summary>
    /// Wraps the synchronous check in a completed task. A refusal is thrown directly from this call
    /// before any task exists; it is not stored in the returned task.
    /// </summary>
    public Task<DomainEntities.Users.User> AuthorizeSysAdmin()
    {
        var user = AuthorizeSystemUser(SystemRole.Administrator) ?? throw new TorridorAuthorizationException("System administrator role required.");
        return Task.FromResult(user);
    }

    /// <summary>
    /// Every requirement is chosen by the caller, and unlike the writer and admin methods, no
    /// license check is made.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeProjectAccess(
        Guid ProjectId,
        ProjectState RequiredProjectStatus,
        UserState RequiredUserStatus,
        SystemRole RequiredSystemRole,
        ProjectRole RequiredProjectRole)
    {
        if (AuthUtils.AuthorizeProjectUser(
            Repo, ProjectId, GetCurrentUserId(),
            RequiredProjectStatus, RequiredUserStatus, RequiredSystemRole, RequiredProjectRole,
            out var projectUser, out var errorMessage))
        {
            return projectUser!;
        }

        throw new TorridorAuthorizationException(errorMessage);
    }

    /// <summary>
    /// Requires an active project, an active user, the ProjectWriter system flag and the
    /// ProjectWriter project role, and then a valid license.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeProjectWriter(Guid ProjectId)
    {
        if (AuthUtils.AuthorizeProjectUser(Repo, ProjectId, GetCurrentUserId(),
            ProjectState.Active, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter,
             out var projectUser, out var errorMessage))
        {
            ValidateWriteLicense(projectUser!.User.Customer);
            return projectUser!;
        }

        throw new TorridorAuthorizationException(errorMessage);
    }

    /// <summary>
    /// Grants deletion either to a licensed writer or to the project's creator when the creator is
    /// its only member. A writer whose license fails gets TorridorLicenseException from the first
    /// branch and never reaches the creator rule.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeProjectDeleter(Guid ProjectId)
    {
        var userId = GetCurrentUserId();

        // Try standard write access first
        if (AuthUtils.AuthorizeProjectUser(Repo, ProjectId, userId,
            ProjectState.Active, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter,
             out var writerProjUser, out var _))
        {
            ValidateWriteLicense(writerProjUser!.User.Customer);
            return writerProjUser!;
        }

        // If not standard writer, check if it's a "Creator with Sole Access"
        var project = Repo.Get<DomainEntities.Projects.Project>("Users")
            .FirstOrDefault(p => p.Id == ProjectId);
        
        // Users is loaded with the project so that Count reflects its memberships. For example, a
        // creator demoted to reader who is the only member passes here; with a second member,
        // Count is 2 and the request is refused.
        if (project != null && project.CreatedByUserId == userId && project.Users.Count == 1)
        {
            // Check if currently a member at all
            if (AuthUtils.AuthorizeProjectUser(Repo, ProjectId, userId,
                    ProjectState.Active, UserState.Active, SystemRole.ProjectReader, ProjectRole.ProjectReader,
                    out var deleterProjUser, out var errorMessage))
            {
                // This path makes no license check, so a sole creator with reader membership can
                // delete without a valid license.
                return deleterProjUser!;
            }

            // Reports why the creator's own membership failed, for example an inactive project.
            throw new TorridorAuthorizationException(errorMessage);
        }

        // Also reached when the project id does not exist. The message from the writer attempt is
        // discarded.
        throw new TorridorAuthorizationException("You are not authorized to delete this project.");
    }

    /// <summary>
    /// Needs both the ProjectAdmin system flag and the Administrator project role, plus a valid
    /// license.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeProjectAdmin(Guid ProjectId)
    {
        if (AuthUtils.AuthorizeProjectUser(Repo, ProjectId, GetCurrentUserId(),
            ProjectState.Active, UserState.Active, SystemRole.ProjectAdmin, ProjectRole.Administrator,
             out var projectUser, out var errorMessage))
        {
            ValidateWriteLicense(projectUser!.User.Customer);
            return projectUser!;
        }

        throw new TorridorAuthorizationException(errorMessage);
    }

    /// <summary>
    /// Read access needs no license.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeProjectReader(Guid ProjectId)
    {
        if (AuthUtils.AuthorizeProjectUser(Repo, ProjectId, GetCurrentUserId(),
          ProjectState.Active, UserState.Active, SystemRole.ProjectReader, ProjectRole.ProjectReader,
          out var projectUser, out var errorMessage))
        {
            return projectUser!;
        }

        throw new TorridorAuthorizationException(errorMessage);
    }

    /// <summary>
    /// The command is found through a project's CommandTree, so the caller must be a member of the
    /// project that holds it.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeCommandEditor(Guid CommandId)
    {
        // Command editing requires writer permissions
        if (!AuthUtils.AuthorizeCommandUser(Repo, CommandId, GetCurrentUserId(),
           ProjectState.Active, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter,
            out var projectUser, out var errorMessage))
        {
            throw new TorridorAuthorizationException(errorMessage);
        }

        ValidateWriteLicense(projectUser!.User.Customer);
        return projectUser!;
    }

    /// <summary>
    /// The layer is found through a project's Layers, so membership of a different project gives no
    /// access.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeLayerReader(Guid LayerId)
    {
        if (!AuthUtils.AuthorizeLayerUser(Repo, LayerId, GetCurrentUserId(),
           ProjectState.Active, UserState.Active, SystemRole.ProjectReader, ProjectRole.ProjectReader,
            out var projectUser, out var errorMessage))
        {
            throw new TorridorAuthorizationException(errorMessage);
        }
        return projectUser!;
    }

    public DomainEntities.Users.ProjectUser AuthorizeLayerWriter(Guid LayerId)
    {
        if (!AuthUtils.AuthorizeLayerUser(Repo, LayerId, GetCurrentUserId(),
           ProjectState.Active, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter,
            out var projectUser, out var errorMessage))
        {
            throw new TorridorAuthorizationException(errorMessage);
        }
        ValidateWriteLicense(projectUser!.User.Customer);
        return projectUser!;
    }

    public DomainEntities.Users.ProjectUser AuthorizeFeatureReader(Guid FeatureId)
    {
        if (!AuthUtils.AuthorizeFeatureUser(Repo, FeatureId, GetCurrentUserId(),
           ProjectState.Active, UserState.Active, SystemRole.ProjectReader, ProjectRole.ProjectReader,
            out var projectUser, out var errorMessage))
        {
            throw new TorridorAuthorizationException(errorMessage);
        }
        return projectUser!;
    }

    /// <summary>
    /// Read access to the host project is checked first, so an unauthorized caller is refused
    /// before the ids are looked at. Duplicate ids are removed, and null or empty input is a
    /// validation error. Every remaining id must exist and belong to HostProjectId. For example,
    /// [a, a, b] becomes [a, b]; if only a exists, the query returns one project id, 1 ≠ 2, and the
    /// request fails.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeFeatureReads(Guid HostProjectId, IEnumerable<Guid> FeatureIds)
    {
        var projectUser = AuthorizeProjectReader(HostProjectId);

        var ids = FeatureIds?.Distinct().ToList() ?? [];
        if (!ids.Any())
        {
            throw new TorridorValidationException("No features specified.");
        }

        var owningProjectIds = Repo.Get<MapFeature>()
            .Where(f => ids.Contains(f.Id))
            .Select(f => f.HostProjectId)
            .ToList();

        // A shortfall in the count means some id matched no feature, and a differing id means the
        // feature belongs to another project.
        if (owningProjectIds.Count != ids.Count
            || owningProjectIds.Any(p => p != HostProjectId))
        {
            throw new TorridorValidationException("One or more features in this request cannot be used.");
        }

        return projectUser;
    }

    /// <summary>
    /// Makes the same checks as AuthorizeFeatureReads, but with writer access and a license check
    /// first. A mismatch raises TorridorAuthorizationException rather than a validation exception.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeFeatureWrites(Guid HostProjectId, IEnumerable<Guid> FeatureIds)
    {
        var projectUser = AuthorizeProjectWriter(HostProjectId);

        var ids = FeatureIds?.Distinct().ToList() ?? [];
        if (!ids.Any())
        {
            throw new TorridorValidationException("No features specified.");
        }

        var owningProjectIds = Repo.Get<MapFeature>()
            .Where(f => ids.Contains(f.Id))
            .Select(f => f.HostProjectId)
            .ToList();

        if (owningProjectIds.Count != ids.Count
            || owningProjectIds.Any(p => p != HostProjectId))
        {
            throw new TorridorAuthorizationException("One or more facilities are not in this project.");
        }

        return projectUser;
    }

    /// <summary>
    /// The feature is found through a project's MapFeatures, and a valid license is required after
    /// the role checks.
    /// </summary>
    public DomainEntities.Users.ProjectUser AuthorizeFeatureWriter(Guid FeatureId)
    {
        if (!AuthUtils.AuthorizeFeatureUser(Repo, FeatureId, GetCurrentUserId(),
           ProjectState.Active, UserState.Active, SystemRole.ProjectWriter, ProjectRole.ProjectWriter,
            out var projectUser, out var errorMessage))
        {
            throw new TorridorAuthorizationException(errorMessage);
        }
        ValidateWriteLicense(projectUser!.User.Customer);
        return projectUser!;
    }

    /// <summary>
    /// Requires an active user and, through AuthUtils, an active customer. On refusal it throws
    /// with the AuthUtils message.
    /// </summary>
    public DomainEntities.Users.User AuthorizeSystemUser(SystemRole ExpectedRole)
    {
        if (AuthUtils.AuthorizeSystemUser(GetCurrentUserId(), ExpectedRole, UserState.Active, Repo, out var systemUser,
            out var errorMessage))
        {
            return systemUser!;
        }

        throw new TorridorAuthorizationException(errorMessage);
    }

    /// <summary>
    /// Checks only that the user exists with Status exactly Active, using equality rather than the
    /// flag test AuthUtils uses. Customer state and roles are not consulted.
    /// </summary>
    public DomainEntities.Users.User AuthorizeActiveUser()
    {
        var userId = GetCurrentUserId();
        var user = Repo.Get<DomainEntities.Users.User>()
            .FirstOrDefault(u => u.Id == userId && u.Status == UserState.Active);

        if (user != null)
        {
            return user;
        }

        throw new TorridorAuthorizationException("This is not an active account.");
    }
}
