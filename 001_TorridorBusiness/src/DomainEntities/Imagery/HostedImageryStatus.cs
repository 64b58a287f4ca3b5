/*
 * Hosted imagery lifecycle states; values start at 1, so a default 0 has no name.
 */
namespace Torridor.Business.DomainEntities.Imagery
{
    public enum HostedImageryStatus
    {
        Active = 1,
        Deleted = 2,
        Pending = 3,
        Converting = 4,
        Failed = 5
    }
}
