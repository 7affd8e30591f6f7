/*
 * Sizes, creates or validates a separate SQL Server database for analysis, then stores log-scan
 * timelines and analysis-run evidence in it. PrepareAsync measures the working database's used log
 * and checks free space on the volumes that would hold the analysis files. If no database was
 * chosen, it creates one, and it records the database_guid in Identity. The instance methods each
 * open a new connection to Name and first confirm the database still has that guid, throwing error
 * 51300 if not. Writes run inside a transaction, take an exclusive application lock and create
 * their table on first use.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

/// <summary>
/// All three sizes are in bytes. OnlineLogBytes and EstimatedBytes describe the working database,
/// and AvailableBytes is the smallest free space found on the volumes that would hold the analysis
/// files.
/// </summary>
internal sealed record AnalysisStorage(
    string Name,
    long OnlineLogBytes,
    long EstimatedBytes,
    long AvailableBytes)
{
    private Guid Identity { get; init; }
    private const string IdentityCheck = """
        IF NOT EXISTS (SELECT 1 FROM sys.database_recovery_status WHERE database_id=DB_ID() AND database_guid=@identity)
            THROW 51300, 'The analysis database identity changed.', 1;
        """;

    /// <summary>
    /// Divides by 1048576 to show MiB with one decimal, so 67108864 bytes displays as 64.0 MiB.
    /// </summary>
    public string Summary =>
        $"Analysis database   {Name}\nOnline log in use   {OnlineLogBytes / 1048576.0:N1} MiB\n" +
        $"Estimated space   {EstimatedBytes / 1048576.0:N1} MiB · Free on limiting volume   {AvailableBytes / 1048576.0:N1} MiB";

    /// <summary>
    /// Keeps at most 119 characters so the 9-character suffix yields at most 128, the sysname
    /// limit. For example, "Sales" becomes "Sales_Analysis".
    /// </summary>
    public static string DefaultName(string workingName) =>
        workingName[..Math.Min(workingName.Length, 119)] + "_Analysis";

    /// <summary>
    /// Callers pass the working database and optionally an existing analysis database. The checks
    /// run in order: identity and used log of the working copy, then free space, then creation when
    /// needed, then a fresh identity read. Any failed check throws before an instance is returned.
    /// </summary>
    public static async Task<AnalysisStorage> PrepareAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working, DatabaseInfo? existing,
        CancellationToken cancellation)
    {
        var name = existing?.Name ?? DefaultName(working.Name);
        // Separate databases can be mounted on separate volumes, so neither alone proves
        // capacity. Measure the actual files and the volumes for both roots.
        if (existing is not null &&
            (existing.Id == working.Id || existing.IsReadOnly ||
             existing.DatabaseGuid is null)) throw new InvalidOperationException(
            "Select a separate writable analysis database with visible identity.");
        // Connects to the working copy by name, but the query below only trusts it if its guid
        // matches.
        await using var target = OpenFor(connectionString, credential, working.Name);
        await target.OpenAsync(cancellation);
        // Returns a row only when the connected database's guid equals the working guid. A null
        // DatabaseGuid becomes DBNull, the comparison never matches, and the query returns no row.
        await using var used = new SqlCommand("""
            SELECT used_log_space_in_bytes FROM sys.dm_db_log_space_usage
            WHERE EXISTS (SELECT 1 FROM sys.database_recovery_status
                WHERE database_id = DB_ID() AND database_guid = @guid);
            """, target) { CommandTimeout = 15 };
        used.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value =
            working.DatabaseGuid ?? (object)DBNull.Value;
        // A missing row yields null, which fails the long pattern and throws.
        var logBytes = await used.ExecuteScalarAsync(cancellation) is long measured
            ? measured : throw new InvalidOperationException(
                "Could not verify the working database or its online log size.");
        // Three times the used log, with a 64 MiB floor; checked turns an overflow into an
        // exception. A 10 MiB log gives 30 MiB, which is raised to 64 MiB, while a 100 MiB log
        // gives 300 MiB.
        var estimate = Math.Max(64L * 1048576, checked(logBytes * 3));
        // Space checks for a new database run from master. For an existing one they run inside
        // that database so sys.database_files describes its own files.
        await using var store = OpenFor(connectionString, credential, existing?.Name ?? "master");
        await store.OpenAsync(cancellation);
        // New database: the instance default data and log paths are each matched to the longest
        // volume mount point prefix among volumes hosting any database file. A result appears only
        // if both paths matched, and it is the smaller free space. Existing database: the query
        // throws unless the database is writable and has the expected guid. It returns the minimum
        // only when every data and log file has volume stats and both file types are present.
        await using var volume = new SqlCommand(existing is null
            ? """
              WITH Destinations AS (
                  SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')) AS path
                  UNION ALL
                  SELECT CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath'))
              ), Volumes AS (
                  SELECT DISTINCT v.volume_mount_point, v.available_bytes
                  FROM sys.master_files AS f
                  CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) AS v
                  WHERE LEN(v.volume_mount_point) > 0
              )
              SELECT CASE WHEN COUNT_BIG(v.available_bytes) = 2 THEN MIN(v.available_bytes) END
              FROM Destinations AS d
              OUTER APPLY (
                  SELECT TOP (1) available_bytes FROM Volumes
                  WHERE LEFT(d.path, LEN(volume_mount_point)) = volume_mount_point
                  ORDER BY LEN(volume_mount_point) DESC, available_bytes
              ) AS v;
              """
            : """
              IF DATABASEPROPERTYEX(DB_NAME(), N'Updateability') <> N'READ_WRITE' OR NOT EXISTS (
                  SELECT 1 FROM sys.database_recovery_status WHERE database_id = DB_ID() AND database_guid = @guid
              ) THROW 51300, 'The analysis database changed or is read-only.', 1;
              SELECT CASE WHEN COUNT_BIG(*) > 0 AND COUNT_BIG(*) = COUNT_BIG(v.available_bytes)
                                  AND COUNT(DISTINCT f.type) = 2 THEN MIN(v.available_bytes) END
              FROM sys.database_files AS f
              OUTER APPLY sys.dm_os_volume_stats(DB_ID(), f.file_id) AS v
              WHERE f.type IN (0, 1);
              """, store) { CommandTimeout = 15 };
        // Only the existing-database query uses @guid. DatabaseGuid was checked non-null at the
        // start of the method.
        if (existing is not null) volume.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value =
            existing.DatabaseGuid!.Value;
        // The CASE expressions return NULL when coverage is incomplete, and NULL fails the long
        // pattern and throws.
        var free = await volume.ExecuteScalarAsync(cancellation) is long measuredFree
            ? measuredFree
            : throw new InvalidOperationException(
                "SQL Server could not verify free space for the analysis database.");
        // With an estimate of 64 MiB and 50 MiB free, the method stops here with both figures in
        // the message.
        if (free < estimate) throw new InvalidOperationException(
            $"Analysis needs about {estimate / 1048576.0:N1} MiB. The limiting volume has {free / 1048576.0:N1} MiB free.");
        if (existing is null)
        {
            // @name is only a lookup and collation-normalized bracket substitution
            // cannot change a valid identifier into arbitrary executable SQL.
            var created = "[" + name.Replace("]", "]]") + "]";
            // Error 51301 refuses a name that already exists, so the method never adopts an
            // unrelated database. CREATE DATABASE without file clauses places files at the
            // instance defaults measured above.
            await using var create = new SqlCommand("""
                IF DB_ID(@name) IS NOT NULL THROW 51301, 'The analysis database exists. Choose it from the existing database list.', 1;
                CREATE DATABASE {created};
                """.Replace("{created}", created), store) { CommandTimeout = 45 };
            // Length 128 matches sysname, which DefaultName already respects.
            create.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = name;
            await create.ExecuteNonQueryAsync(cancellation);
        }
        // Reconnects by name because the new database did not exist when the store connection was
        // opened.
        await using var selected = OpenFor(connectionString, credential, name);
        await selected.OpenAsync(cancellation);
        await using var identification = new SqlCommand(
            "SELECT database_guid FROM sys.database_recovery_status WHERE database_id = DB_ID();",
            selected) {CommandTimeout = 15};
        // The analysis guid must differ from the working copy's. When an existing database was
        // chosen, it must also equal the guid that was validated before.
        if (await identification.ExecuteScalarAsync(cancellation) is not Guid identity ||
            identity == working.DatabaseGuid || (existing is not null && identity != existing.DatabaseGuid))
            throw new InvalidOperationException("Could not establish the analysis database identity.");
        return new AnalysisStorage(name, logBytes, estimate, free) { Identity = identity };
    }

    /// <summary>
    /// Formats ReadSizesAsync's results for display in MiB.
    /// </summary>
    public static async Task<string> AssessAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working, CancellationToken cancellation)
    {
        var sizes = await ReadSizesAsync(connectionString, credential, working, cancellation);
        return $"Data files   {sizes.DataBytes / 1048576.0:N1} MiB\n" +
            $"Log files   {sizes.LogBytes / 1048576.0:N1} MiB ({sizes.UsedLogBytes / 1048576.0:N1} MiB in use)";
    }

    /// <summary>
    /// File sizes are 8 KB page counts times 8192. Cross joining with the single row of log usage
    /// lets MAX return that row's used bytes. An aggregate without GROUP BY always returns one row,
    /// so a guid mismatch or read-only database shows up as NULL rather than as no row.
    /// </summary>
    public static async Task<DatabaseSizes> ReadSizesAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working, CancellationToken cancellation)
    {
        await using var target = OpenFor(connectionString, credential, working.Name);
        await target.OpenAsync(cancellation);
        await using var command = new SqlCommand("""
            SELECT SUM(CASE WHEN f.type=0 THEN CONVERT(bigint,f.size)*8192 ELSE 0 END),
                   SUM(CASE WHEN f.type=1 THEN CONVERT(bigint,f.size)*8192 ELSE 0 END),
                   MAX(u.used_log_space_in_bytes)
            FROM sys.database_files AS f CROSS JOIN sys.dm_db_log_space_usage AS u
            WHERE EXISTS (SELECT 1 FROM sys.database_recovery_status
                WHERE database_id=DB_ID() AND database_guid=@working)
                AND DATABASEPROPERTYEX(DB_NAME(), N'Updateability') = N'READ_WRITE' AND f.type IN (0, 1);
            """, target) { CommandTimeout = 15 };
        command.Parameters.Add("@working", SqlDbType.UniqueIdentifier).Value =
            working.DatabaseGuid ?? (object)DBNull.Value;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // Column 2 is checked because the failed filter produces NULLs, and a positive used log
        // also confirms a real measurement.
        if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(2) || reader.GetInt64(2) <= 0)
            throw new InvalidOperationException(
                "The working database is read-only or its online log could not be checked.");
        return new DatabaseSizes(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    /// <summary>
    /// The choose callback returns null to cancel, true to reuse the saved scan, and false to
    /// rescan and replace it.
    /// </summary>
    public async Task<LogTimeline> PrepareTimelineAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working,
        CancellationToken cancellation, Func<string, bool?> choose)
    {
        // Read existing evidence before a potentially long cold scan.
        var existing = await ReadTimelineAsync(connectionString, credential, working, cancellation);
        if (existing is not null)
        {
            var action = choose("This database contains a saved scan for the working copy.\n\nYes reuses it. No scans the current log and replaces this copy’s saved scan and previews. Cancel returns to analysis storage.");
            if (action is null) throw new OperationCanceledException();
            if (action == true) return existing;
        }
        // replace is true only when a saved scan exists, so its old run evidence is cleared as
        // well.
        return await ScanAndStoreAsync(connectionString, credential, working, existing is not null, cancellation);
    }

    /// <summary>
    /// Looks up the saved scan by working guid, name and recovery fork. A second table keyed only
    /// by guid is read only when the first lookup finds nothing, this store has the default name,
    /// and exactly one database on the instance has that guid. It returns null when nothing is
    /// found.
    /// </summary>
    public async Task<LogTimeline?> ReadTimelineAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working, CancellationToken cancellation)
    {
        await using var store = OpenFor(connectionString, credential, Name);
        await store.OpenAsync(cancellation);
        await using var find = new SqlCommand("""
            IF NOT EXISTS (SELECT 1 FROM sys.database_recovery_status WHERE database_id=DB_ID() AND database_guid=@identity)
                THROW 51300, 'The analysis database identity changed.', 1;
            DECLARE @timeline nvarchar(max);
            IF OBJECT_ID(N'dbo.SqlRecoveryLogScansByDatabase',N'U') IS NOT NULL
                SELECT @timeline=Timeline FROM dbo.SqlRecoveryLogScansByDatabase
                WHERE WorkingId=@working AND WorkingName=@name AND RecoveryFork=@fork;
            IF @timeline IS NULL AND DB_NAME()=@defaultStore AND OBJECT_ID(N'dbo.SqlRecoveryLogScans',N'U') IS NOT NULL
                AND (SELECT COUNT(*) FROM sys.database_recovery_status WHERE database_guid=@working)=1
                SELECT @timeline=Timeline FROM dbo.SqlRecoveryLogScans WHERE WorkingId=@working;
            SELECT @timeline;
            """, store) {CommandTimeout = 15};
        find.Parameters.Add("@identity", SqlDbType.UniqueIdentifier).Value = Identity;
        // The guid and fork are assumed present, and a missing one makes .Value throw
        // InvalidOperationException.
        find.Parameters.Add("@working", SqlDbType.UniqueIdentifier).Value = working.DatabaseGuid!.Value;
        find.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = working.Name;
        find.Parameters.Add("@fork", SqlDbType.UniqueIdentifier).Value = working.RecoveryForkGuid!.Value;
        // Passes the default name so the SQL can compare it with DB_NAME().
        find.Parameters.Add("@defaultStore", SqlDbType.NVarChar, 128).Value = DefaultName(working.Name);
        return await find.ExecuteScalarAsync(cancellation) is string saved
            ? JsonSerializer.Deserialize<LogTimeline>(saved)
            : null;
    }

    /// <summary>
    /// The scan runs before any transaction opens, so a long scan holds no lock. The SQL checks
    /// identity, then waits up to 5000 ms for the lock, creates the table if needed, and, when
    /// replacing, deletes this copy's runs whose evidence CopyId and ForkId match before updating
    /// the timeline. It inserts only when no row exists, so without replace an existing row is left
    /// unchanged.
    /// </summary>
    public async Task<LogTimeline> ScanAndStoreAsync(
        string connectionString, SqlCredential credential, DatabaseInfo working, bool replace,
        CancellationToken cancellation)
    {
        var timeline = await SyntheticLogUndo.ScanAsync(connectionString, working, cancellation, credential);
        await using var store = OpenFor(connectionString, credential, Name);
        await store.OpenAsync(cancellation);
        // sp_getapplock defaults to a transaction-owned lock, which needs an open transaction and
        // is released at commit.
        await using var tx = (SqlTransaction)await store.BeginTransactionAsync(cancellation);
        await using var save = new SqlCommand("""
            IF NOT EXISTS (SELECT 1 FROM sys.database_recovery_status WHERE database_id=DB_ID() AND database_guid=@identity)
                THROW 51300, 'The analysis database identity changed.', 1;
            DECLARE @lock int;
            EXEC @lock = sys.sp_getapplock @Resource=N'SqlRecoveryAnalysisRuns', @LockMode=N'Exclusive', @LockTimeout=5000;
            IF @lock < 0 THROW 51302, 'Could not obtain the analysis storage lock.', 1;
            IF OBJECT_ID(N'dbo.SqlRecoveryLogScansByDatabase', N'U') IS NULL
                CREATE TABLE dbo.SqlRecoveryLogScansByDatabase (
                    WorkingId uniqueidentifier NOT NULL, WorkingName sysname NOT NULL, RecoveryFork uniqueidentifier NOT NULL,
                    Timeline nvarchar(max) NOT NULL, PRIMARY KEY (WorkingId, WorkingName, RecoveryFork)
                );
            IF @replace = 1
            BEGIN
                IF OBJECT_ID(N'dbo.SqlRecoveryAnalysisRuns', N'U') IS NOT NULL
                    DELETE FROM dbo.SqlRecoveryAnalysisRuns
                    WHERE WorkingDatabase=@name
                        AND TRY_CONVERT(uniqueidentifier, JSON_VALUE(CASE WHEN ISJSON(Evidence)=1 THEN Evidence END,'$.Run.CopyId'))=@working
                        AND TRY_CONVERT(uniqueidentifier, JSON_VALUE(CASE WHEN ISJSON(Evidence)=1 THEN Evidence END,'$.Run.ForkId'))=@fork;
                UPDATE dbo.SqlRecoveryLogScansByDatabase SET Timeline=@timeline
                    WHERE WorkingId=@working AND WorkingName=@name AND RecoveryFork=@fork;
            END;
            IF NOT EXISTS (SELECT 1 FROM dbo.SqlRecoveryLogScansByDatabase
                WHERE WorkingId=@working AND WorkingName=@name AND RecoveryFork=@fork)
                INSERT dbo.SqlRecoveryLogScansByDatabase (WorkingId, WorkingName, RecoveryFork, Timeline)
                VALUES (@working, @name, @fork, @timeline);
            """, store, tx) {CommandTimeout = 15};
        save.Parameters.Add("@identity", SqlDbType.UniqueIdentifier).Value = Identity;
        save.Parameters.Add("@working", SqlDbType.UniqueIdentifier).Value = working.DatabaseGuid!.Value;
        save.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = working.Name;
        save.Parameters.Add("@fork", SqlDbType.UniqueIdentifier).Value = working.RecoveryForkGuid!.Value;
        save.Parameters.Add("@replace", SqlDbType.Bit).Value = replace;
        // Size -1 maps to nvarchar(max), matching the Timeline column.
        save.Parameters.Add("@timeline", SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(timeline);
        await save.ExecuteNonQueryAsync(cancellation);
        // Commits with CancellationToken.None so a cancellation arriving after the write cannot
        // abandon the commit.
        await tx.CommitAsync(CancellationToken.None);
        return timeline;
    }

    /// <summary>
    /// Adds one run under the same lock, and an existing RunId is skipped, so repeating a call has
    /// no effect. The Evidence JSON holds Run and Rows, and ScanAndStoreAsync reads $.Run.CopyId
    /// and $.Run.ForkId from it when replacing.
    /// </summary>
    public async Task StoreAsync(
        string connectionString, SqlCredential credential, AnalysisRun run, LogUndoPreview preview,
        CancellationToken cancellation)
    {
        await using var store = OpenFor(connectionString, credential, Name);
        await store.OpenAsync(cancellation);
        await using var transaction = (SqlTransaction)await store.BeginTransactionAsync(cancellation);
        await using var command = new SqlCommand("""
            IF NOT EXISTS (SELECT 1 FROM sys.database_recovery_status WHERE database_id = DB_ID() AND database_guid = @identity)
                THROW 51300, 'The analysis database identity changed.', 1;
            DECLARE @lock int;
            EXEC @lock = sys.sp_getapplock @Resource=N'SqlRecoveryAnalysisRuns', @LockMode=N'Exclusive', @LockTimeout=5000;
            IF @lock < 0 THROW 51302, 'Could not obtain the analysis storage lock.', 1;
            IF OBJECT_ID(N'dbo.SqlRecoveryAnalysisRuns', N'U') IS NULL
                CREATE TABLE dbo.SqlRecoveryAnalysisRuns (
                    RunId uniqueidentifier PRIMARY KEY, CreatedUtc datetimeoffset NOT NULL,
                    WorkingDatabase sysname NOT NULL, BatchSha256 char(64) NOT NULL,
                    Evidence nvarchar(max) NOT NULL
                );
            IF NOT EXISTS (SELECT 1 FROM dbo.SqlRecoveryAnalysisRuns WHERE RunId = @run)
                INSERT dbo.SqlRecoveryAnalysisRuns (RunId, CreatedUtc, WorkingDatabase, BatchSha256, Evidence)
                VALUES (@run, @created, @working, @hash, @evidence);
            """, store, transaction) { CommandTimeout = 15 };
        command.Parameters.Add("@identity", SqlDbType.UniqueIdentifier).Value = Identity;
        command.Parameters.Add("@run", SqlDbType.UniqueIdentifier).Value = run.RunId;
        command.Parameters.Add("@created", SqlDbType.DateTimeOffset).Value = run.CreatedUtc;
        command.Parameters.Add("@working", SqlDbType.NVarChar, 128).Value = run.CopyName;
        // The char(64) column holds the batch fingerprint as given.
        command.Parameters.Add("@hash", SqlDbType.Char, 64).Value = preview.Batch.Fingerprint;
        command.Parameters.Add("@evidence", SqlDbType.NVarChar, -1).Value =
            JsonSerializer.Serialize(new { Run = run, Rows = preview.Rows });
        await command.ExecuteNonQueryAsync(cancellation);
        await transaction.CommitAsync(CancellationToken.None);
    }

    /// <summary>
    /// Returns an unopened connection, so callers must call OpenAsync. It overrides the catalog and
    /// forces read-write intent whatever the original string says.
    /// </summary>
    private static SqlConnection OpenFor(string connectionString, SqlCredential credential, string database)
    {
        var builder = new SqlConnectionStringBuilder(connectionString)
            {InitialCatalog = database, ApplicationIntent = ApplicationIntent.ReadWrite};
        return new SqlConnection(builder.ConnectionString, credential);
    }
}
