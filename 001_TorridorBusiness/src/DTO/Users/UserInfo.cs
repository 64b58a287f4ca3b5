/*
 * Carries one user's identity, default units, system role, status and owning customer as plain
 * data; name and email start null despite being non-nullable.
 */
using Torridor.Business.DomainEntities;
using Torridor.Common.Units;

namespace Torridor.Business.DTO.Users;

public class UserInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; } = null!;
    public string Email { get; set; } = null!;
    public UnitSystem DefaultUnits { get; set; }
    public SystemRole SystemRole { get; set; }
    public DateTime DateCreated { get; set; }
    public UserState Status { get; set; }
    /// <summary>
    /// Nullable, so a user can have no organization or customer name while still holding a
    /// CustomerId.
    /// </summary>
    public string? Organization { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
}
