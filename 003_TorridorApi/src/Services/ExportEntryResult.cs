/*
 * Three outcomes for an export entry request: Ok, UserBusy or ServerBusy.
 */
namespace Torridor.Api.Services;

public enum ExportEntryResult
{
    Ok,
    UserBusy,
    ServerBusy,
}
