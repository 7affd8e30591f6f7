/*
 * Builds a T-SQL script that restores a chain of backup files into a new database under a name the
 * caller chooses. The longer overload checks the connection and the name, then reads one header
 * per file through SqlDiscovery. It orders the sets as one full backup, an optional differential,
 * and then log backups sorted by first LSN, checking LSN continuity and recovery forks along the
 * way. Next it reads the instance's default directories and the full backup's logical files, and
 * runs a guarded RESTORE VERIFYONLY batch. It returns a record holding the paths and a script that
 * verifies again, restores every set WITH NORECOVERY, and finally recovers the database.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

internal sealed record NativeRestorePlan(
    string DatabaseName, string DataPath, string LogPath, string Sql)
{
    /// <summary>
    /// Wraps the path in a one-element list, so a single file passes the chain checks only if it
    /// holds a full backup.
    /// </summary>
    public static Task<NativeRestorePlan> CreateAsync(
        string connectionString, DatabaseInfo source, string backupPath,
        string destination, CancellationToken cancellation) =>
        CreateAsync(connectionString, source, [backupPath], destination, cancellation);

    public static async Task<NativeRestorePlan> CreateAsync(
        string connectionString, DatabaseInfo source,
        IReadOnlyList<string> backupPaths, string destination,
        CancellationToken cancellation)
    {
        // The builder is reused further down: its catalog is switched to master, and its
        // ConnectionString feeds the header reads and the connection.
        var settings = new SqlConnectionStringBuilder(connectionString);
        // Only integrated security against RecoveryBatch.LocalEndpoint is accepted, and the server
        // name is compared ignoring case.
        if (!settings.IntegratedSecurity ||
            !string.Equals(
                settings.DataSource, RecoveryBatch.LocalEndpoint,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Restore planning requires the local shared-memory SQL Server connection.");
        }
        // The name must be 1 to 110 characters, start with an ASCII letter, hold only ASCII
        // letters, digits or underscores, and differ from the source name ignoring case. For
        // example, "Sales_2" passes, while "2Sales" fails. The name is later placed inside
        // brackets and file names unescaped.
        if (destination.Length is < 1 or > 110 ||
            !char.IsAsciiLetter(destination[0]) ||
            destination.Any(
                character => !char.IsAsciiLetterOrDigit(character) && character != '_') ||
            string.Equals(source.Name, destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Choose a new recovery database name starting with a letter and using only ASCII letters, digits or underscores.");
        }
        settings.InitialCatalog = "master";
        // Each path can expand to several device files. A file given twice, even in different
        // case, or an empty list is rejected.
        var files = backupPaths.SelectMany(SqlDiscovery.BackupDevices).ToArray();
        if (files.Length == 0 || files.Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
            throw new ArgumentException("Supply each backup file once.");

        var media = new List<(string Path, BackupHeader Header)>();
        foreach (var backupPath in backupPaths)
        {
            var headers = await SqlDiscovery.ReadBackupHeadersAsync(
                settings.ConnectionString, null, backupPath, cancellation);
            // The file must hold exactly one set, of type full, log or differential, with
            // checksums, not damaged, snapshot or incomplete, in the source's family, with a set
            // id, both forks, and a first LSN below its last LSN.
            if (headers is not { Count: 1 } ||
                headers[0].Type is not (BackupType.Database or BackupType.Log or
                    BackupType.Differential) ||
                !headers[0].HasBackupChecksums || headers[0].IsDamaged ||
                headers[0].HasIncompleteMetadata || headers[0].IsSnapshot ||
                source.FamilyGuid is not { } sourceFamily || headers[0].FamilyGuid != sourceFamily ||
                headers[0].BackupSetId is null || headers[0].FirstLsn is not { } firstLsn ||
                headers[0].LastLsn is not { } lastLsn || firstLsn >= lastLsn ||
                headers[0].FirstFork is null || headers[0].LastFork is null)
            {
                throw new InvalidOperationException(
                    "Each file must contain one complete checksummed backup set from the source backup family.");
            }
            media.Add((backupPath, headers[0]));
        }

        var fulls = media.Where(item => item.Header.Type == BackupType.Database).ToArray();
        var diffs = media.Where(item => item.Header.Type == BackupType.Differential).ToArray();
        // Backup set ids must be distinct across all files, so the same set cannot be supplied
        // through two different files.
        if (fulls is not [var full] || diffs.Length > 1 ||
            media.Select(item => item.Header.BackupSetId).Distinct().Count() != media.Count)
            throw new InvalidOperationException(
                "Supply one full backup, at most one differential, and distinct log backups.");
        if (full.Header.FirstFork != full.Header.LastFork)
            throw new InvalidOperationException(
                "The full backup has inconsistent recovery fork metadata.");

        // The ordered list is the restore order, and the full backup always comes first.
        var ordered = new List<(string Path, BackupHeader Header)> { full };
        if (diffs is [var diff])
        {
            // The differential's base must be this full backup, matching its set id and either its
            // checkpoint LSN or its first LSN. The differential must also end past the full
            // backup's last LSN and stay on the full backup's fork.
            if (diff.Header.DifferentialBaseId != full.Header.BackupSetId ||
                diff.Header.DifferentialBaseLsn is null ||
                (diff.Header.DifferentialBaseLsn != full.Header.CheckpointLsn &&
                 diff.Header.DifferentialBaseLsn != full.Header.FirstLsn) ||
                diff.Header.LastLsn <= full.Header.LastLsn)
            {
                throw new InvalidOperationException(
                    "The differential backup does not match the selected full backup base.");
            }
            if (diff.Header.FirstFork != full.Header.LastFork ||
                diff.Header.LastFork != full.Header.LastFork)
                throw new InvalidOperationException(
                    "The differential backup must be on the full backup's recovery fork.");
            ordered.Add(diff);
        }

        // Chain state starts at the end of the last set added. knownForks lets each fork switch go
        // only to a fork not seen before.
        var currentLsn = ordered[^1].Header.LastLsn;
        var currentFork = full.Header.LastFork;
        var knownForks = new HashSet<Guid?> { currentFork };
        // Each log must start at or before currentLsn and end after it. For example, with
        // currentLsn at 500, a log from 480 to 620 is accepted and moves currentLsn to 620. A log
        // from 510 to 700 is rejected as a gap, and one from 400 to 500 is rejected because it
        // does not extend the chain.
        foreach (var item in media.Where(item => item.Header.Type == BackupType.Log)
                                  .OrderBy(item => item.Header.FirstLsn))
        {
            if (item.Header.FirstFork != currentFork)
            {
                throw new InvalidOperationException(
                    "A log backup starts on a different recovery fork from the current restore chain.");
            }
            if (item.Header.FirstLsn is not { } first || first > currentLsn)
                throw new InvalidOperationException("The log backup chain has an LSN gap.");
            if (item.Header.LastLsn is not { } last || last <= currentLsn)
                throw new InvalidOperationException("A log backup does not extend the restore chain.");
            if (item.Header.LastFork != currentFork)
            {
                // On a fork switch, the fork point must lie at or after currentLsn and within the
                // log's own range, from its first LSN up to but not including its last. The new
                // fork then becomes the fork that the next log must start on.
                if (item.Header.ForkPointLsn is not { } forkPoint || forkPoint < currentLsn ||
                    forkPoint < first || forkPoint >= last || !knownForks.Add(item.Header.LastFork))
                {
                    throw new InvalidOperationException(
                        "A log backup has an incompatible recovery fork point.");
                }
                currentFork = item.Header.LastFork;
            }
            currentLsn = item.Header.LastLsn;
            ordered.Add(item);
        }

        using var connection = new SqlConnection(settings.ConnectionString);
        await connection.OpenAsync(cancellation);
        using var paths = new SqlCommand(
            """
            SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')),
                   CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath'));
            """, connection) { CommandTimeout = 15 };
        string dataPath;
        string logPath;
        using (var row = await paths.ExecuteReaderAsync(cancellation))
        {
            // If either default directory is NULL, planning stops.
            if (!await row.ReadAsync(cancellation) || row.IsDBNull(0) || row.IsDBNull(1))
                throw new InvalidOperationException("SQL Server's default data and log directories are unavailable.");
            // For example, "Sales_2" becomes Sales_2.mdf in the data directory and Sales_2_log.ldf
            // in the log directory.
            dataPath = Path.Combine(row.GetString(0), destination + ".mdf");
            logPath = Path.Combine(row.GetString(1), destination + "_log.ldf");
        }
        // The logical layout comes from the full backup's set at its file position. Only exactly
        // one data ("D") and one log ("L") file are supported.
        var logical = await ReadFilesAsync(
            connection, full.Path, full.Header.Position, cancellation);
        if (logical.Count != 2 || logical.Count(file => file.Type == "D") != 1 ||
            logical.Count(file => file.Type == "L") != 1)
            throw new InvalidOperationException(
                "Restore planning supports one data file and one log file.");
        var data = logical.Single(file => file.Type == "D");
        var log = logical.Single(file => file.Type == "L");
        // These MOVE clauses go on the full restore and on VERIFYONLY for every set that is not a
        // log backup.
        var moves = $", MOVE {QuoteLiteral(data.Name)} TO {QuoteLiteral(dataPath)}" +
                    $", MOVE {QuoteLiteral(log.Name)} TO {QuoteLiteral(logPath)}";
        // The guard raises error 51200 if the database exists or either target path already exists
        // as a file or a directory. It heads both the verification batch and the returned script.
        var guard =
            $"""
            USE [master];
            IF DB_ID({QuoteLiteral(destination)}) IS NOT NULL OR EXISTS (
                SELECT 1 FROM sys.dm_os_file_exists({QuoteLiteral(dataPath)}) WHERE file_exists = 1 OR file_is_a_directory = 1
            ) OR EXISTS (
                SELECT 1 FROM sys.dm_os_file_exists({QuoteLiteral(logPath)}) WHERE file_exists = 1 OR file_is_a_directory = 1
            )
                THROW 51200, 'The recovery database or a destination file already exists.', 1;
            """;
        var verifySql = new StringBuilder(guard).AppendLine();
        var restoreSql = new StringBuilder();
        foreach (var item in ordered)
        {
            // The full backup is skipped here because the layout came from it. Every other set
            // must have the same count and contain every (name, type) pair of the full backup.
            if (item.Header.Type != BackupType.Database)
            {
                var itemFiles = await ReadFilesAsync(
                    connection, item.Path, item.Header.Position, cancellation);
                if (itemFiles.Count != logical.Count ||
                    logical.Except(itemFiles).Any())
                {
                    throw new InvalidOperationException(
                        "The backup chain changes the data or log file layout.");
                }
            }
            // Every device file of the set becomes a DISK = N'...' entry, and the entries are
            // joined by commas.
            var device = string.Join(", ",
                SqlDiscovery.BackupDevices(item.Path).Select(path => "DISK = " + QuoteLiteral(path)));
            // Formatting with the invariant culture keeps the file position free of
            // culture-specific digits and separators.
            var options = FormattableString.Invariant(
                $"FILE = {item.Header.Position}, CHECKSUM, STOP_ON_ERROR");
            verifySql.AppendLine(
                $"RESTORE VERIFYONLY FROM {device} WITH {options}" +
                $"{(item.Header.Type == BackupType.Log ? "" : moves)};");
            var noun = item.Header.Type == BackupType.Log ? "LOG" : "DATABASE";
            // Every set is restored WITH NORECOVERY so the next set can still apply. Only the full
            // backup carries MOVE.
            restoreSql.AppendLine(
                $"RESTORE {noun} [{destination}] FROM {device} WITH {options}" +
                $"{(item.Header.Type == BackupType.Database ? moves : "")}, NORECOVERY;");
        }
        // This runs the guard and every VERIFYONLY now. Any SQL error surfaces as an exception, so
        // no plan is returned.
        using var verification = new SqlCommand(verifySql.ToString(), connection)
        {
            CommandTimeout = 120
        };
        await verification.ExecuteNonQueryAsync(cancellation);
        // The script repeats the guard and verification before restoring, then ends with WITH
        // RECOVERY. CATCH rethrows the original error.
        return new NativeRestorePlan(destination, dataPath, logPath,
            $"""
            BEGIN TRY
            {verifySql}{restoreSql}RESTORE DATABASE [{destination}] WITH RECOVERY;
            END TRY
            BEGIN CATCH
                THROW;
            END CATCH;
            """);
    }

    /// <summary>
    /// Runs FILELISTONLY for the set at the given position and returns (LogicalName, Type) pairs in
    /// row order. It throws if any file is flagged as not present.
    /// </summary>
    private static async Task<List<(string Name, string Type)>> ReadFilesAsync(
        SqlConnection connection, string path, int position,
        CancellationToken cancellation)
    {
        using var command = SqlDiscovery.BackupReadCommand(
            connection, "FILELISTONLY", path,
            " WITH FILE = " + position.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var rows = await command.ExecuteReaderAsync(cancellation);
        var name = rows.GetOrdinal("LogicalName");
        var type = rows.GetOrdinal("Type");
        var present = rows.GetOrdinal("IsPresent");
        var files = new List<(string, string)>();
        while (await rows.ReadAsync(cancellation))
        {
            if (!rows.GetBoolean(present))
                throw new InvalidOperationException("The backup has a missing file.");
            files.Add((rows.GetString(name), rows.GetString(type)));
        }
        return files;
    }

    /// <summary>
    /// Doubles single quotes and adds the N prefix. For example, O'Brien becomes N'O''Brien'.
    /// </summary>
    internal static string QuoteLiteral(string value) =>
        "N'" + value.Replace("'", "''") + "'";
}
