/*
 * Exposes a single read-write system message string through a service.
 */
namespace Torridor.Api.Services;

public interface ISystemStateService
{
    string SystemMessage { get; set; }
}
