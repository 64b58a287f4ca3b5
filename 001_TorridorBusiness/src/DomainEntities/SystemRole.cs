/*
 * System roles as flags: ProjectUser (38) is reader, writer and calculator user, while
 * ProjectReviewer (6) is only reader and writer. All (255) sets the low eight bits, including 8
 * and 16, which have no names here.
 */
namespace Torridor.Business.DomainEntities
{
    [Flags]
    public enum SystemRole
    {
        None = 0,              // 0000
        Administrator = 1,     // 0001
        ProjectReader = 2,     // 0010
        ProjectWriter = 4,     // 0100
        ProjectUser = ProjectReader|ProjectWriter|CalculatorUser, //38 0100110 // 0110 + 0100000
        ProjectReviewer = ProjectReader|ProjectWriter,
        CalculatorUser = 32,   
        Developer = 64,        // 1000000
        ProjectAdmin = 128,
        All = 255
    }
}
