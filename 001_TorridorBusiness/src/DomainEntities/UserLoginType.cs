/*
 * Login kinds as flags; All (63) covers all six, from Login (1) to ActiveDirectory (32).
 */
namespace Torridor.Business.DomainEntities
{
    [Flags]
    public enum UserLoginType
    {
        None = 0,
        Login = 1,
        Windows = 2,
        Google = 4,
        ActiveDirectory = 32,
        NoAuth = 8,
        Msft = 16,
        All = 63
    }
}
