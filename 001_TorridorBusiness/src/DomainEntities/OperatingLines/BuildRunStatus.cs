/*
 * Build run states; Pending is 0, so a default value reads as Pending.
 */
namespace Torridor.Business.DomainEntities.OperatingLines
{
    public enum BuildRunStatus
    {
        Pending = 0,
        Running = 1,
        Completed = 2,
        Cancelled = 3,
        Failed = 4
    }
}
