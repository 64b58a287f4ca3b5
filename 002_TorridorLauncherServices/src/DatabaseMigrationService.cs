/*
 * Declares four value sets: results a migration step can report, the stage a migration has
 * reached, a user's answer when asked to verify data, and whether a license lookup in a database
 * succeeded.
 */
using Npgsql;
using Serilog;

namespace Torridor.Launcher.Services;

public enum MigrationResult
{
    Success,
    AlreadyProcessed,
    NoLocalDb,
    NoDatabaseFound,
    UserSkipped,
    LocalDbStartFailed,
    MigrationFailed,
    VerificationComplete,
    VerificationFailed,
    ContinueValidating
}

public enum MigrationStatus
{
    NotStarted,
    AwaitingVerification,
    Complete,
    NoLocalDb,
    NoDatabaseFound,
    UserSkipped
}

public enum VerifyChoice
{
    DataValid,
    DataInvalid,
    StillValidating
}

public enum DbLicenseState
{
    Found,
    NoLicense,
    Error
}
