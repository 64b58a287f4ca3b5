using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Moves the data of the earlier, LocalDB-based version into the bundled PostgreSQL once. The
/// progress is kept as a MigrationStatus in migration-status.txt in the app data folder, so every
/// question is asked once; only the verification question comes back until it is answered.
/// </summary>
public class MigrationService
{
    private const string LocalDbInstance = "MSSQLLocalDB";
    private readonly PostgresService _postgres;
    private readonly string _supportEmail;
    private readonly Action<string> _onStatusUpdate;
    private readonly Func<Func<DialogResult>, DialogResult>? _showDialog;

    private static string StatusPath => Path.Combine(AppHelper.AppDataDir, "migration-status.txt");

    public MigrationService(
        PostgresService postgres,
        string supportEmail,
        Action<string> onStatusUpdate,
        Func<Func<DialogResult>, DialogResult>? showDialog)
    {
        _postgres = postgres;
        _supportEmail = supportEmail;
        _onStatusUpdate = onStatusUpdate;
        _showDialog = showDialog;
    }

    public async Task<MigrationResult> MigrateIfNeededAsync(CancellationToken cancellationToken)
    {
        var status = File.Exists(StatusPath) && Enum.TryParse<MigrationStatus>(File.ReadAllText(StatusPath).Trim(), out var saved)
            ? saved
            : MigrationStatus.NotStarted;
        if (status == MigrationStatus.AwaitingVerification)
            return AskForVerification();
        if (status != MigrationStatus.NotStarted)
            return MigrationResult.AlreadyProcessed;

        // SqlLocalDB.exe comes with LocalDB; where it cannot be started there is nothing to migrate.
        int exitCode;
        try
        {
            using var localDb = Process.Start(new ProcessStartInfo("SqlLocalDB.exe")
            {
                ArgumentList = { "start", LocalDbInstance },
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            await localDb.WaitForExitAsync(cancellationToken);
            exitCode = localDb.ExitCode;
        }
        catch (Win32Exception)
        {
            Log.Information("LocalDB is not installed; nothing to migrate");
            return Record(MigrationStatus.NoLocalDb, MigrationResult.NoLocalDb);
        }

        if (exitCode != 0)
        {
            Log.Error("SqlLocalDB start {Instance} exited with {Code}", LocalDbInstance, exitCode);
            ShowDialog(() => MessageBox.Show(
                $"The data of your earlier Torridor version is kept in SQL Server LocalDB ({LocalDbInstance}), which did not start.\n\n" +
                $"Torridor will close so that nothing is lost. Please contact {_supportEmail} for help.",
                "LocalDB Not Started",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error));
            return MigrationResult.LocalDbStartFailed;
        }

        var database = await FindLegacyDatabaseAsync(cancellationToken);
        if (database == null)
            return Record(MigrationStatus.NoDatabaseFound, MigrationResult.NoDatabaseFound);

        if (ShowDialog(() => MessageBox.Show(
                $"Data from an earlier Torridor version was found (LocalDB database '{database}').\n\n" +
                "Would you like to copy it into this version now?",
                "Migrate Existing Data",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question)) != DialogResult.Yes)
            return Record(MigrationStatus.UserSkipped, MigrationResult.UserSkipped);

        try
        {
            var rows = await new DataMigrator(LocalDbConnectionString(database), _postgres.GetConnectionString("siterdb"), _onStatusUpdate)
                .MigrateAsync(cancellationToken);
            Log.Information("Migrated {Rows} rows from LocalDB database {Database}", rows, database);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Migration from LocalDB failed");
            ShowDialog(() => MessageBox.Show(
                $"Copying the earlier data failed:\n\n{ex.Message}\n\nPlease contact {_supportEmail}.",
                "Migration Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error));
            return MigrationResult.MigrationFailed;
        }

        // The user checks the copied data in the application; the question comes at the next start.
        return Record(MigrationStatus.AwaitingVerification, MigrationResult.Success);
    }

    private MigrationResult AskForVerification()
    {
        var answer = ShowDialog(() => MessageBox.Show(
            "Your earlier data was copied into this version. Does it look right?\n\n" +
            "Yes: the data is correct.\nNo: something is missing or wrong.\nCancel: still checking, ask me again next time.",
            "Verify Migrated Data",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question));

        var choice = answer switch
        {
            DialogResult.Yes => VerifyChoice.DataValid,
            DialogResult.No => VerifyChoice.DataInvalid,
            _ => VerifyChoice.StillValidating
        };

        if (choice == VerifyChoice.DataValid)
            return Record(MigrationStatus.Complete, MigrationResult.VerificationComplete);
        if (choice == VerifyChoice.StillValidating)
            return MigrationResult.ContinueValidating;

        // The migration is offered again at the next start; a new run replaces the copied tables.
        ShowDialog(() => MessageBox.Show(
            $"Please contact {_supportEmail} so we can help with your data. The migration will be offered again at the next start.",
            "Migrated Data",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning));
        return Record(MigrationStatus.NotStarted, MigrationResult.VerificationFailed);
    }

    /// <summary>
    /// The newest user database of the instance that holds the application's Projects table.
    /// </summary>
    private static async Task<string?> FindLegacyDatabaseAsync(CancellationToken cancellationToken)
    {
        await using var conn = new SqlConnection(LocalDbConnectionString("master"));
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 name FROM sys.databases WHERE database_id > 4 " +
            "AND OBJECT_ID(QUOTENAME(name) + N'.dbo.Projects', N'U') IS NOT NULL ORDER BY create_date DESC", conn);
        return await cmd.ExecuteScalarAsync(cancellationToken) as string;
    }

    private static string LocalDbConnectionString(string database) =>
        $@"Server=(localdb)\{LocalDbInstance};Database={database};Integrated Security=true;TrustServerCertificate=true";

    private static MigrationResult Record(MigrationStatus status, MigrationResult result)
    {
        Directory.CreateDirectory(AppHelper.AppDataDir);
        File.WriteAllText(StatusPath, status.ToString());
        Log.Information("Migration status: {Status}", status);
        return result;
    }

    private DialogResult ShowDialog(Func<DialogResult> showFunc) =>
        _showDialog != null ? _showDialog(showFunc) : showFunc();
}
