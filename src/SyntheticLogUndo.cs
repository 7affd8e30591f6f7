/*
 * Builds undo previews for committed row changes in a local recovery copy by reading the SQL
 * Server transaction log through sys.fn_dblog. GenerateCoreAsync opens a non-pooled connection to
 * the copy and runs every query inside one serializable transaction. It checks the server
 * configuration, then picks transactions either from an explicit begin LSN or from the commits
 * that ReadTimelineAsync finds after a restore time. Each transaction is read and validated, and
 * its row changes are replayed newest-first through DecodeChangeAsync, which rewinds row bytes
 * against a per-row state map. The log is then checked for later changes to the same allocations
 * or pages, and the transaction is rolled back. ScanAsync reuses the same connection and
 * configuration checks but returns only the timeline.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

internal static partial class SyntheticLogUndo
{
    /// <summary>
    /// Caps the total number of row changes across all selected transactions. It also bounds each
    /// transaction's entry count (begin, changes, commit) in ValidateTransaction and the row limit
    /// in ReadTransactionAsync.
    /// </summary>
    private const int MaximumChanges = 64;
    public const int MinimumEngineVersion = 13;
    /// <summary>
    /// Little-endian UTF-16 with no byte order mark and throwOnInvalidBytes set, so invalid bytes
    /// raise DecoderFallbackException, which DecodeChangeAsync turns into
    /// InvalidOperationException.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(false, false, true);

    /// <summary>
    /// Single-transaction path: the begin LSN is supplied by the caller and so is the source
    /// database, which makes OpenWorking check the source and copy relationship. Foreign keys are
    /// only the named ones, and deferral is off.
    /// </summary>
    public static Task<LogUndoPreview> GenerateAsync(
        string connectionString, DatabaseInfo source, DatabaseInfo copy, string beginLsn,
        CancellationToken cancellation, IReadOnlyList<string>? selectedForeignKeys = null,
        SqlCredential? credential = null) =>
        GenerateCoreAsync(connectionString, source, copy, beginLsn, null, false, cancellation,
            selectedForeignKeys ?? [], credential);

    /// <summary>
    /// Restore-point path: undoes every transaction committed after restoreTo. With no source,
    /// OpenWorking skips its source checks. When deferForeignKeys is true, the affected foreign
    /// keys are discovered from the changed tables instead of being named.
    /// </summary>
    public static Task<LogUndoPreview> GenerateAtAsync(
        string connectionString, DatabaseInfo copy, DateTime restoreTo, bool deferForeignKeys,
        CancellationToken cancellation, SqlCredential? credential = null) =>
        GenerateCoreAsync(connectionString, null, copy, null, restoreTo, deferForeignKeys,
            cancellation, [], credential);

    /// <summary>
    /// Returns only the log timeline, after the same connection and configuration checks that a
    /// preview uses; nothing is decoded.
    /// </summary>
    public static async Task<LogTimeline> ScanAsync(
        string connectionString, DatabaseInfo copy, CancellationToken cancellation,
        SqlCredential? credential = null)
    {
        using var connection = OpenWorking(connectionString, null, copy, credential);
        await connection.OpenAsync(cancellation);
        // The serializable transaction is never committed; disposing it on return ends it.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellation);
        await CheckConfigurationAsync(connection, tx, copy, cancellation);
        return await ReadTimelineAsync(connection, tx, cancellation);
    }

    private static async Task<LogUndoPreview> GenerateCoreAsync(
        string connectionString, DatabaseInfo? source, DatabaseInfo copy, string? beginLsn,
        DateTime? restoreTo, bool deferForeignKeys, CancellationToken cancellation,
        IReadOnlyList<string> selectedForeignKeys, SqlCredential? credential)
    {
        // Only the explicit-LSN path is format-checked, because the restore-point path passes
        // null. For example, 0000002A:00000100:0001 matches.
        if (beginLsn is not null && !LsnFormat().IsMatch(beginLsn))
        {
            throw new ArgumentException("Enter a begin LSN in hexadecimal 8:8:4 format.");
        }
        using var connection = OpenWorking(connectionString, source, copy, credential);
        await connection.OpenAsync(cancellation);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellation);
        await CheckConfigurationAsync(connection, transaction, copy, cancellation);

        // Begin LSNs of the transactions to undo, in timeline order (the timeline query sorts by
        // begin LSN). The recheck near the end compares this list with SequenceEqual, so the order
        // matters.
        var firstLsns = new List<string>();
        if (restoreTo is { } point)
        {
            var timeline = await ReadTimelineAsync(connection, transaction, cancellation);
            // The restore point must lie between the earliest begin time in the log and the server
            // time read with the timeline.
            if (point < timeline.Start || point > timeline.End)
            {
                throw new InvalidOperationException("Choose a date and time within the available log range.");
            }
            // A transaction with neither a commit nor an abort leaves the state after the chosen
            // point unsettled, so the whole request is refused.
            if (timeline.Transactions.Any(entry => entry.Committed is null && !entry.Aborted))
            {
                throw new InvalidOperationException(
                    "A transaction with row changes lacks a confirmed end in the online log.");
            }
            // The lifted comparison is false when Committed is null, so aborted and uncommitted
            // transactions are never selected.
            firstLsns.AddRange(timeline.Transactions
                .Where(entry => entry.Committed > point)
                .Select(entry => entry.BeginLsn));
            if (firstLsns.Count == 0)
            {
                throw new InvalidOperationException(
                    "No committed row changes were found after the selected time.");
            }
        }
        else
        {
            // Uppercased because ReadTransactionAsync uppercases logged LSNs, and
            // ValidateTransaction compares the begin record's LSN with this string using ordinal
            // equality.
            firstLsns.Add(beginLsn!.ToUpperInvariant());
        }

        var allChanges = new List<LogEntry>();
        // Shared across all transactions: each (allocation unit, uppercased page, slot) that any
        // change touched. It feeds the later-change check and the lookup of affected foreign keys.
        var locations = new HashSet<(long Allocation, string Page, int Slot)>();
        var commits = new List<LogEntry>();
        foreach (var start in firstLsns)
        {
            // Entries come back in LSN order, starting at the BEGIN record.
            var entries = await ReadTransactionAsync(connection, transaction, start, cancellation);
            ValidateTransaction(entries, start, locations);
            commits.Add(entries[^1]);
            // Strips the begin and commit records and keeps only the changes; for example, 5
            // entries become Skip(1).Take(3).
            allChanges.AddRange(entries.Skip(1).Take(entries.Count - 2));
            // The limit is cumulative: two transactions of 40 changes each pass individually, but
            // fail here after the second one is added.
            if (allChanges.Count > MaximumChanges)
            {
                throw new InvalidOperationException(
                    $"The selected restore point exceeds the {MaximumChanges}-change limit. Choose a later time.");
            }
        }
        // Sorts newest first using ordinal string order, which works because every LSN part is
        // fixed-width uppercase hex. Each rewind must start from the row as it stood right after
        // that change.
        var ordered = allChanges.OrderByDescending(
            entry => entry.Lsn, StringComparer.Ordinal).ToArray();
        // With deferral, every enabled foreign key on an affected table is gathered automatically;
        // otherwise only the caller's named keys are resolved.
        var foreignKeys = deferForeignKeys
            ? await ResolveAffectedForeignKeysAsync(connection, transaction, locations, cancellation)
            : await ResolveForeignKeysAsync(connection, transaction, selectedForeignKeys, cancellation);
        var rows = new List<LogUndoRow>(ordered.Length);
        var undo = new List<RecoveryBatch>(ordered.Length);
        // Keyed by table and Id, it holds the row bytes and location as reconstructed so far. The
        // first (newest) change for a row reads the live row; each older change starts from the
        // previous reconstruction.
        var states = new Dictionary<(string Table, int Key), RowState>();
        foreach (var change in ordered)
        {
            var (row, batch) = await DecodeChangeAsync(connection, transaction, connectionString,
                source, copy, change, states, foreignKeys, credential, cancellation);
            rows.Add(row);
            undo.Add(batch);
        }
        // The newest commit among the selected transactions; the later-change check only looks at
        // log records after it.
        var lastCommit = commits.MaxBy(entry => entry.Lsn, StringComparer.Ordinal)!;
        // Fails if any log record after that commit touches one of the affected allocation units
        // or pages, because the rewound images would then not match the live rows.
        await RejectLaterChangesAsync(
            connection, transaction, lastCommit.Lsn, locations, cancellation);
        // Reconfirm the timeline's condition, not only its individual LSNs:
        // a newer transaction could commit between the two reads.
        if (restoreTo is { } cutoff)
        {
            // This reread runs inside the same serializable transaction as the first one.
            var current = await ReadTimelineAsync(connection, transaction, cancellation);
            if (current.Transactions.Any(entry => entry.Committed is null && !entry.Aborted) ||
                !current.Transactions.Where(entry => entry.Committed > cutoff)
                    .Select(entry => entry.BeginLsn).SequenceEqual(firstLsns))
            {
                throw new InvalidOperationException(
                    "The transaction log changed while preparing the preview. Run analysis again.");
            }
        }
        // Nothing was written, so rollback only ends the transaction and releases locks such as
        // the HOLDLOCK table locks taken by the layout check. CancellationToken.None keeps
        // cancellation from skipping this step.
        await transaction.RollbackAsync(CancellationToken.None);
        // Rows were built newest-first and are shown oldest-first, while the undo batches stay
        // newest-first for Combine.
        rows.Reverse();
        // The label is the transaction id for a single transaction and a count otherwise; the
        // reported begin LSN is the smallest one selected.
        return new LogUndoPreview(RecoveryBatch.Combine(undo, foreignKeys, deferForeignKeys),
            firstLsns.Count == 1 ? ordered[0].TransactionId : $"{firstLsns.Count} transactions",
            firstLsns.Min(StringComparer.Ordinal), lastCommit.Lsn, rows.AsReadOnly(),
            foreignKeys.Select(key => key.QualifiedName).ToArray());
    }

    /// <summary>
    /// Throws unless RecoveryBatch.IsLocalEndpoint accepts the data source, the copy has database
    /// and family GUIDs, and the copy name has the fixture prefix and _Copy suffix. When a source
    /// is given, it must be a different database (different id and GUID) in the same family. The
    /// connection built here is unopened; callers open it.
    /// </summary>
    private static SqlConnection OpenWorking(
        string connectionString, DatabaseInfo? source, DatabaseInfo copy,
        SqlCredential? credential)
    {
        // The caller's connection string is parsed so its catalog and connection options can be
        // overridden below.
        var builder = new SqlConnectionStringBuilder(connectionString);
        if (!RecoveryBatch.IsLocalEndpoint(builder.DataSource) ||
            copy.DatabaseGuid is null || copy.FamilyGuid is null ||
            source is not null &&
            (source.Id == copy.Id ||
             source.DatabaseGuid is null || source.DatabaseGuid == copy.DatabaseGuid ||
             source.FamilyGuid != copy.FamilyGuid) ||
            !copy.Name.StartsWith("SqlLogRecovery_Fixture_", StringComparison.Ordinal) ||
            !copy.Name.EndsWith("_Copy", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Log decoding requires a local synthetic recovery copy in the source backup family.");
        }
        // The catalog is always replaced with the copy's name, so DB_ID(), catalog views and
        // fn_dblog in later queries all refer to the copy.
        builder.InitialCatalog = copy.Name;
        // With pooling off, each preview or scan gets its own physical connection;
        // ConnectRetryCount 0 disables idle-connection reconnects.
        builder.Pooling = false;
        builder.ConnectRetryCount = 0;
        return new SqlConnection(builder.ConnectionString, credential);
    }

    private static async Task CheckConfigurationAsync(
        SqlConnection connection, SqlTransaction transaction, DatabaseInfo copy,
        CancellationToken cancellation)
    {
        // Raises error 51100 when the server version is below the minimum, when the recovery GUIDs
        // of the current database differ from the copy's, when snapshot isolation or read
        // committed snapshot is on, or when the log files total more than 4096 size units. The
        // accelerated-recovery test is sent as dynamic SQL so the batch still compiles on versions
        // whose sys.databases lacks that column.
        using var command = new SqlCommand(
            """
            DECLARE @major int = TRY_CONVERT(int, SERVERPROPERTY('ProductMajorVersion'));
            IF @major IS NULL OR @major < @minimumVersion OR NOT EXISTS (
                SELECT 1 FROM sys.database_recovery_status
                WHERE database_id = DB_ID() AND database_guid = @database
                  AND family_guid = @family AND recovery_fork_guid = @fork
            ) OR EXISTS (
                SELECT 1 FROM sys.databases WHERE database_id = DB_ID() AND
                    (snapshot_isolation_state <> 0 OR is_read_committed_snapshot_on = 1)
            ) OR (SELECT SUM(CONVERT(bigint, size)) FROM sys.database_files WHERE type = 1) > 4096
                THROW 51100, 'The copy does not match the required synthetic SQL Server log configuration.', 1;
            IF @major >= 15
                EXEC sys.sp_executesql N'
                    IF EXISTS (SELECT 1 FROM sys.databases WHERE database_id=DB_ID() AND is_accelerated_database_recovery_on=1)
                        THROW 51100, ''Turn off accelerated database recovery on the working copy before reading its log.'', 1;';
            """, connection, transaction) { CommandTimeout = 15 };
        command.Parameters.Add("@database", SqlDbType.UniqueIdentifier).Value = copy.DatabaseGuid.Value;
        command.Parameters.Add("@minimumVersion", SqlDbType.Int).Value = MinimumEngineVersion;
        command.Parameters.Add("@family", SqlDbType.UniqueIdentifier).Value = copy.FamilyGuid.Value;
        // A missing fork GUID is sent as NULL, and recovery_fork_guid = NULL is never true, so a
        // copy without a fork GUID fails this check.
        command.Parameters.Add("@fork", SqlDbType.UniqueIdentifier).Value = (object?)copy.RecoveryForkGuid ?? DBNull.Value;
        await command.ExecuteNonQueryAsync(cancellation);
    }

    /// <summary>
    /// Checks that the entries form one complete committed transaction, enforces the ghost-slot
    /// insert rule, and adds every change location to the shared set.
    /// </summary>
    private static void ValidateTransaction(
        IReadOnlyList<LogEntry> entries, string beginLsn,
        HashSet<(long Allocation, string Page, int Slot)> allLocations)
    {
        // At least 3 entries means begin, one change and commit; the maximum is 66 entries, which
        // is 64 changes plus the two boundary records.
        if (entries.Count < 3 || entries.Count > MaximumChanges + 2)
        {
            throw new InvalidOperationException(
                $"The transaction must contain 1 to {MaximumChanges} complete row changes.");
        }
        var begin = entries[0];
        var commit = entries[^1];
        // The begin record must be the requested LSN and have no predecessor. The last record must
        // be a commit whose Previous points at either the begin record or the final change, so a
        // truncated list ending in a change fails here.
        if (begin.Operation != "LOP_BEGIN_XACT" || begin.Lsn != beginLsn || !IsEmptyLsn(begin.Previous) ||
            commit.Operation != "LOP_COMMIT_XACT" ||
            commit.Previous != begin.Lsn && commit.Previous != entries[^2].Lsn)
        {
            throw new InvalidOperationException(
                "The log does not contain a complete committed transaction.");
        }
        var transactionLocations = new Dictionary<
            (long Allocation, string Page, int Slot), LogEntry>();
        // Each change must link to the entry just before it; because entries[0] is the begin
        // record, the first change must point back to it.
        for (var i = 1; i < entries.Count - 1; i++)
        {
            var change = entries[i];
            if (change.Previous != entries[i - 1].Lsn ||
                change.Allocation is not { } allocation ||
                change.Page is null || change.Slot is not { } slot || slot < 0)
            {
                throw new InvalidOperationException(
                    "The transaction contains an unsupported record or a broken log chain.");
            }
            // The page is uppercased so locations compare the same regardless of how the log cased
            // the page id.
            var location = (allocation, change.Page.ToUpperInvariant(), slot);
            // An insert into a ghost slot is accepted only when it restores the
            // image deleted earlier at the same location in this transaction.
            if (change is
                {
                    // A clustered insert with Size 2 is the ghost-slot form. It is accepted only
                    // when the latest earlier record at the same location in this transaction is a
                    // ghost delete with Offset 1 and Size 0, the insert's KeyBytes equal that
                    // delete's After bytes, and both Before images decode to the same Id.
                    Operation : "LOP_INSERT_ROWS",
                    Context : "LCX_CLUSTERED",
                    Size : 2
                } &&
                !(transactionLocations.TryGetValue(
                      location, out var deleted) &&
                  deleted is
                  {
                      Operation : "LOP_DELETE_ROWS",
                      Context : "LCX_MARK_AS_GHOST",
                      Offset : 1,
                      Size : 0
                  } &&
                  change.KeyBytes is { Length: > 0 } deletedKey &&
                  deletedKey.AsSpan().SequenceEqual(deleted.After) &&
                  DecodeImage(deleted.Before).Key == DecodeImage(change.Before).Key))
            {
                throw new InvalidOperationException(
                    "A ghost-slot insert requires a matching earlier delete in the same transaction.");
            }
            // Overwriting keeps the latest change per location, which is what the ghost-slot check
            // above compares with.
            transactionLocations[location] = change;
            allLocations.Add(location);
        }
    }

    /// <summary>
    /// Resolves caller-named foreign keys: at most 16, with no case-insensitive duplicates,
    /// processed in sorted order. Each must be enabled, trusted, not marked NOT FOR REPLICATION,
    /// and use NO ACTION for both delete and update; only the first matching row is read.
    /// </summary>
    private static async Task<List<RecoveryForeignKey>> ResolveForeignKeysAsync(
        SqlConnection connection, SqlTransaction transaction,
        IReadOnlyList<string> requested, CancellationToken cancellation)
    {
        if (requested.Count > 16 ||
            requested.Distinct(StringComparer.OrdinalIgnoreCase).Count() != requested.Count)
        {
            throw new ArgumentException("Enter up to sixteen distinct foreign keys.");
        }
        var keys = new List<RecoveryForeignKey>();
        foreach (var qualified in requested.Order(StringComparer.OrdinalIgnoreCase))
        {
            // A null entry becomes an empty array, and a name with an extra dot such as a.b.c
            // splits into three parts; both fail the two-part pattern below.
            var parts = qualified?.Split('.') ?? [];
            if (parts is not [{ Length: >= 1 and <= 128 } schemaName,
                    { Length: >= 1 and <= 128 } keyName] ||
                schemaName.Any(char.IsControl) || keyName.Any(char.IsControl))
            {
                throw new ArgumentException("Enter each foreign key as schema.constraint.");
            }
            // Matches on the schema of the referencing table and the constraint name, both sent as
            // parameters.
            using var command = new SqlCommand(
                """
                SELECT f.object_id, f.parent_object_id, f.referenced_object_id, cs.name, c.name, ps.name, p.name, f.name
                FROM sys.foreign_keys AS f
                JOIN sys.tables AS c ON c.object_id = f.parent_object_id
                JOIN sys.schemas AS cs ON cs.schema_id = c.schema_id
                JOIN sys.tables AS p ON p.object_id = f.referenced_object_id
                JOIN sys.schemas AS ps ON ps.schema_id = p.schema_id
                WHERE cs.name = @schema AND f.name = @name AND f.is_disabled = 0 AND f.is_not_trusted = 0
                  AND f.is_not_for_replication = 0 AND f.delete_referential_action = 0 AND f.update_referential_action = 0;
                """, connection, transaction) { CommandTimeout = 15 };
            command.Parameters.Add("@schema", SqlDbType.NVarChar, 128).Value = schemaName;
            command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = keyName;
            await using var reader = await command.ExecuteReaderAsync(cancellation);
            if (!await reader.ReadAsync(cancellation))
            {
                throw new InvalidOperationException(
                    $"Foreign key {qualified} must exist, be enabled and trusted, and use NO ACTION.");
            }
            keys.Add(new RecoveryForeignKey(
                reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2),
                reader.GetString(3), reader.GetString(4), reader.GetString(5),
                reader.GetString(6), reader.GetString(7)));
        }
        return keys;
    }

    /// <summary>
    /// Copies fn_dblog into a temp table and keeps only transactions whose row inserts, deletes or
    /// modifications hit a type-1 allocation unit of the four dbo fixture tables. For each
    /// transaction it returns begin LSN, begin time, latest commit end time, begin count, end count
    /// and an abort flag, sorted by begin LSN. A second result set returns the server's current
    /// time.
    /// </summary>
    private static async Task<LogTimeline> ReadTimelineAsync(
        SqlConnection connection, SqlTransaction tx, CancellationToken cancellation)
    {
        using var command = new SqlCommand(
            """
            SELECT [Transaction ID] AS TxId, [Current LSN] AS Lsn, [Operation] AS Op,
                   TRY_CONVERT(datetime2(3), [Begin Time]) AS Began,
                   TRY_CONVERT(datetime2(3), [End Time]) AS Ended,
                   TRY_CONVERT(bigint, [AllocUnitId]) AS Allocation
            INTO #SqlRecoveryLogIndex
            FROM sys.fn_dblog(NULL, NULL);

            WITH FixtureAllocations AS (
                SELECT a.allocation_unit_id
                FROM sys.allocation_units AS a
                JOIN sys.partitions AS p ON p.hobt_id = a.container_id
                JOIN sys.tables AS t ON t.object_id = p.object_id
                WHERE a.type = 1 AND SCHEMA_NAME(t.schema_id) = N'dbo'
                   AND t.name IN (N'LogUndoFixture', N'LogUndoTagged', N'LogUndoParent', N'LogUndoDependent')
            ), Touched AS (
                SELECT DISTINCT l.TxId FROM #SqlRecoveryLogIndex AS l
                JOIN FixtureAllocations AS a ON a.allocation_unit_id = l.Allocation
                WHERE l.Op IN ('LOP_MODIFY_ROW','LOP_MODIFY_COLUMNS','LOP_INSERT_ROWS','LOP_DELETE_ROWS')
                  AND l.TxId IS NOT NULL AND l.TxId <> '0000:00000000'
            )
            SELECT MIN(CASE WHEN l.Op='LOP_BEGIN_XACT' THEN l.Lsn END),
                   MIN(CASE WHEN l.Op='LOP_BEGIN_XACT' THEN l.Began END),
                   MAX(CASE WHEN l.Op='LOP_COMMIT_XACT' THEN l.Ended END),
                   SUM(CASE WHEN l.Op='LOP_BEGIN_XACT' THEN 1 ELSE 0 END),
                   SUM(CASE WHEN l.Op IN ('LOP_COMMIT_XACT','LOP_ABORT_XACT') THEN 1 ELSE 0 END),
                   MAX(CASE WHEN l.Op='LOP_ABORT_XACT' THEN 1 ELSE 0 END)
            FROM #SqlRecoveryLogIndex AS l JOIN Touched AS t ON t.TxId=l.TxId
            GROUP BY l.TxId
            ORDER BY 1;
            SELECT SYSDATETIME();
            DROP TABLE #SqlRecoveryLogIndex;
            """, connection, tx) { CommandTimeout = 30 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var records = new List<TimelineTransaction>();
        while (await reader.ReadAsync(cancellation))
        {
            // Each transaction needs a begin LSN, a begin time, exactly one begin record and at
            // most one commit or abort record; anything else makes the boundaries ambiguous.
            if (reader.IsDBNull(0) || reader.IsDBNull(1) ||
                reader.GetInt32(3) != 1 || reader.GetInt32(4) > 1)
            {
                throw new InvalidOperationException(
                    "The available online log has incomplete or ambiguous transaction boundaries.");
            }
            // Committed is the commit end time, or null when there is none; Aborted is set when an
            // abort record exists. The begin LSN is uppercased to match the form used by
            // ReadTransactionAsync.
            records.Add(new TimelineTransaction(reader.GetString(0).ToUpperInvariant(),
                reader.GetDateTime(1),
                reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                reader.GetInt32(5) == 1));
        }
        // Fails when no transaction qualified, or when the second result set with the server time
        // is missing.
        if (records.Count == 0 || !await reader.NextResultAsync(cancellation) ||
            !await reader.ReadAsync(cancellation))
        {
            throw new InvalidOperationException(
                "No supported row-changing transactions are available in the online log.");
        }
        // Start is the earliest begin time and End is the server time read in the same batch,
        // which together bound valid restore points.
        return new LogTimeline(records.Min(record => record.Began),
            reader.GetDateTime(0), records.AsReadOnly());
    }

    /// <summary>
    /// Finds enabled foreign keys whose referencing table owns any affected type-1 allocation unit.
    /// A key that is untrusted, NOT FOR REPLICATION, or has a delete or update action other than NO
    /// ACTION aborts the whole preview instead of being skipped.
    /// </summary>
    private static async Task<List<RecoveryForeignKey>> ResolveAffectedForeignKeysAsync(
        SqlConnection connection, SqlTransaction tx,
        IEnumerable<(long Allocation, string Page, int Slot)> locations, CancellationToken cancellation)
    {
        var allocations = locations.Select(location => location.Allocation).Distinct().ToArray();
        using var command = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = 15 };
        // This Select is lazy: the parameters are added only when string.Join enumerates it while
        // CommandText is built, which happens before execution.
        var allocationNames = allocations.Select((allocation, index) =>
        {
            var name = $"@allocation{index}";
            command.Parameters.Add(name, SqlDbType.BigInt).Value = allocation;
            return name;
        });
        // Only generated parameter names are spliced into the SQL; the allocation ids themselves
        // travel as bigint parameters.
        command.CommandText = $"""
            WITH Affected AS (
                SELECT DISTINCT p.object_id FROM sys.partitions AS p
                JOIN sys.allocation_units AS a ON a.container_id = p.hobt_id AND a.type = 1
                WHERE a.allocation_unit_id IN ({string.Join(", ", allocationNames)})
            )
            SELECT f.object_id, f.parent_object_id, f.referenced_object_id, cs.name, c.name, ps.name, p.name, f.name,
                   f.is_not_trusted, f.is_not_for_replication, f.delete_referential_action, f.update_referential_action
            FROM sys.foreign_keys AS f
            JOIN Affected AS x ON x.object_id = f.parent_object_id
            JOIN sys.tables AS c ON c.object_id = f.parent_object_id
            JOIN sys.schemas AS cs ON cs.schema_id = c.schema_id
            JOIN sys.tables AS p ON p.object_id = f.referenced_object_id
            JOIN sys.schemas AS ps ON ps.schema_id = p.schema_id
            WHERE f.is_disabled = 0
            ORDER BY cs.name, c.name, f.name;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var result = new List<RecoveryForeignKey>();
        while (await reader.ReadAsync(cancellation))
        {
            // Columns 8 to 11 are the eligibility flags; an action code of 0 stands for NO ACTION,
            // matching the filter in ResolveForeignKeysAsync.
            if (reader.GetBoolean(8) || reader.GetBoolean(9) ||
                reader.GetByte(10) != 0 || reader.GetByte(11) != 0)
            {
                throw new InvalidOperationException(
                    $"Foreign key {reader.GetString(3)}.{reader.GetString(7)} is not eligible for temporary deferral. Clear the checkbox to keep enforcement on.");
            }
            result.Add(new RecoveryForeignKey(
                reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2),
                reader.GetString(3), reader.GetString(4), reader.GetString(5),
                reader.GetString(6), reader.GetString(7)));
        }
        return result;
    }

    /// <summary>
    /// Handles one change: maps it to Update, Insert or Delete, resolves and locks its table,
    /// verifies the layout, extracts the key, and loads or reuses the row state. It checks row
    /// presence and location, computes the value before the change, stores that as the new state,
    /// and returns the preview row with its RecoveryBatch.
    /// </summary>
    private static async Task<(LogUndoRow Preview, RecoveryBatch Undo)> DecodeChangeAsync(
        SqlConnection connection, SqlTransaction transaction, string connectionString, DatabaseInfo? source,
        DatabaseInfo copy, LogEntry change,
        Dictionary<(string Table, int Key), RowState> states,
        IReadOnlyList<RecoveryForeignKey> foreignKeys, SqlCredential? credential,
        CancellationToken cancellation)
    {
        // Non-null here because ValidateTransaction rejected changes without an allocation or a
        // slot.
        var allocation = change.Allocation!.Value;
        var slot = change.Slot!.Value;
        // Only clustered row modifications, clustered inserts and ghost-marking deletes are
        // supported; any other operation and context pair throws.
        var operation = (change.Operation, change.Context) switch
        {
            ("LOP_MODIFY_ROW" or "LOP_MODIFY_COLUMNS", "LCX_CLUSTERED") => "Update",
            ("LOP_INSERT_ROWS", "LCX_CLUSTERED") => "Insert",
            ("LOP_DELETE_ROWS", "LCX_MARK_AS_GHOST") => "Delete",
            _ => throw new InvalidOperationException("The logged operation or context is unsupported.")
        };
        // Maps the allocation unit to a table name, but only for a clustered index (index_id 1) of
        // one of the four dbo fixture tables.
        using var resolve = new SqlCommand(
            """
            SELECT t.name FROM sys.allocation_units AS au
            JOIN sys.partitions AS p ON p.hobt_id = au.container_id
            JOIN sys.tables AS t ON t.object_id = p.object_id
            JOIN sys.schemas AS s ON s.schema_id = t.schema_id
            WHERE au.allocation_unit_id = @allocation AND au.type = 1 AND p.index_id = 1
              AND s.name = N'dbo' AND t.name IN (N'LogUndoFixture', N'LogUndoTagged', N'LogUndoParent', N'LogUndoDependent');
            """, connection, transaction) { CommandTimeout = 15 };
        resolve.Parameters.Add("@allocation", SqlDbType.BigInt).Value = allocation;
        if (await resolve.ExecuteScalarAsync(cancellation) is not string table)
        {
            throw new InvalidOperationException(
                "The operation is unsupported for the logged fixture allocation.");
        }
        var tagged = table == "LogUndoTagged";
        // Repeats the SQL name filter in C# before the name is spliced into SQL; the tagged table
        // supports updates only.
        if (table is not ("LogUndoFixture" or "LogUndoTagged" or "LogUndoParent" or "LogUndoDependent") ||
            tagged && operation != "Update")
        {
            throw new InvalidOperationException(
                "The operation is unsupported for the logged fixture allocation.");
        }
        // The table name is interpolated only after matching one of four literal names. The batch
        // takes a table lock held to the end of the transaction, rechecks the object id, and
        // requires a plain table with the expected column count, one index, and no triggers or
        // security predicates. It returns the allocation of an uncompressed single-partition
        // clustered primary key on column 1, Id, with Value as the last column and Tag as column 2
        // on the tagged table.
        using var layout = new SqlCommand(
            $"""
            DECLARE @table int = OBJECT_ID(N'dbo.{table}', N'U');
            IF @table IS NULL
                THROW 51101, 'The synthetic log fixture table is missing.', 1;
            DECLARE @locked int;
            SELECT TOP (1) @locked = Id FROM dbo.{table} WITH (TABLOCK, HOLDLOCK);
            IF OBJECT_ID(N'dbo.{table}', N'U') <> @table OR NOT EXISTS (
                SELECT 1 FROM sys.tables WHERE object_id = @table AND temporal_type = 0
                 AND is_memory_optimized = 0 AND is_filetable = 0
            ) OR (SELECT COUNT(*) FROM sys.columns WHERE object_id = @table) <> @columns
              OR (SELECT COUNT(*) FROM sys.indexes WHERE object_id = @table) <> 1
              OR EXISTS (SELECT 1 FROM sys.triggers WHERE parent_id = @table)
              OR EXISTS (SELECT 1 FROM sys.security_predicates WHERE target_object_id = @table)
                THROW 51102, 'The table does not match the synthetic row layout.', 1;
            SELECT au.allocation_unit_id
            FROM sys.partitions AS p
            JOIN sys.allocation_units AS au ON au.container_id = p.hobt_id AND au.type = 1
            JOIN sys.indexes AS i ON i.object_id = p.object_id AND i.index_id = p.index_id
            JOIN sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
            WHERE p.object_id = @table AND p.partition_number = 1 AND p.data_compression = 0
              AND i.type = 1 AND i.is_primary_key = 1 AND ic.column_id = 1 AND ic.key_ordinal = 1
              AND NOT EXISTS (
                  SELECT 1 FROM sys.index_columns AS extra WHERE extra.object_id = @table AND extra.key_ordinal > 1
              )
              AND EXISTS (
                  SELECT 1 FROM sys.columns WHERE object_id = @table AND column_id = 1 AND name = N'Id'
                    AND system_type_id = 56 AND is_nullable = 0 AND is_computed = 0 AND is_identity = 0
              )
              AND EXISTS (
                  SELECT 1 FROM sys.columns WHERE object_id = @table AND column_id = @columns AND name = N'Value'
                    AND system_type_id = 231 AND max_length BETWEEN 2 AND 8000
                    AND is_nullable = 0 AND is_computed = 0
                    AND encryption_type IS NULL AND is_sparse = 0
              ) AND (@columns = 2 OR EXISTS (
                  SELECT 1 FROM sys.columns WHERE object_id = @table AND column_id = 2 AND name = N'Tag'
                    AND system_type_id = 56 AND is_nullable = 0 AND is_computed = 0 AND is_sparse = 0
              ));
            """, connection, transaction) { CommandTimeout = 15 };
        // The tagged table has three columns and the others have two; the same value selects the
        // Value column's position.
        layout.Parameters.Add("@columns", SqlDbType.Int).Value = tagged ? 3 : 2;
        // When no row qualifies the scalar is null and fails the pattern; a different allocation
        // means the change is not in this table's current clustered data.
        if (await layout.ExecuteScalarAsync(cancellation) is not long { } metadataAllocation ||
            metadataAllocation != allocation)
        {
            throw new InvalidOperationException(
                "The fixture layout could not be verified.");
        }
        // Updates have no full image. Inserts need Offset 0 and Size 0 or 2 (2 is the ghost-slot
        // form), deletes need Offset 1 and Size 0, and both decode the full image from Before.
        var image = operation switch
        {
            "Update" => null,
            "Insert" when change is
                { Offset: 0, Size : 0 or 2 } => DecodeImage(change.Before),
            "Delete" when change is
                { Offset: 1, Size: 0 } => DecodeImage(change.Before),
            _ => throw new InvalidOperationException(
                "The insert or delete log record does not match the supported full-image format.")
        };
        // For updates, the key comes from KeyBytes: 8 bytes with fixed bytes at positions 0, 5, 6
        // and 7 and the Id stored little-endian in bytes 1 to 4. For example, 16 2A 00 00 00 01 00
        // 00 gives key 42.
        var key = image?.Key ?? (change.KeyBytes is { Length: 8 } keyBytes &&
            keyBytes[0] == 0x16 && keyBytes[5] == 1 && keyBytes[6] == 0 && keyBytes[7] == 0
            ? BinaryPrimitives.ReadInt32LittleEndian(keyBytes.AsSpan(1, 4))
            : throw new InvalidOperationException(
                "The logged key does not match the supported fixture layout."));
        var rowKey = (table, key);
        // Page 0001:00000050 with slot 3 becomes (1:80:3), the same shape as fn_PhysLocFormatter
        // output, which is compared with it below.
        var logLocation = FormatLocation(change.Page!, slot)
            ?? throw new InvalidOperationException("The log has an invalid physical row locator.");
        // The first visit in newest-first order reads the live row; later, older changes to the
        // same key reuse the state left by the previous rewind.
        if (!states.TryGetValue(rowKey, out var state))
        {
            // Value is converted to varbinary so the raw UTF-16 bytes can be compared with log
            // images, and %%physloc%% supplies the row's physical location.
            using var current = new SqlCommand(
                $"SELECT CONVERT(varbinary(8000), Value), sys.fn_PhysLocFormatter(%%physloc%%)\nFROM dbo.{table} WHERE Id = @id;",
                connection, transaction) { CommandTimeout = 15 };
            current.Parameters.Add("@id", SqlDbType.Int).Value = key;
            await using var row = await current.ExecuteReaderAsync(cancellation);
            state = await row.ReadAsync(cancellation)
                ? new RowState(row.GetFieldValue<byte[]>(0), row.GetString(1))
                : new RowState(null, null);
        }
        // Walking backward, a delete requires the row to be absent (undo re-creates it), while
        // inserts and updates require it to be present at the logged slot. Undoing an insert
        // leaves the state absent, so an older ghost delete of the same key then passes this
        // check.
        if (state.Bytes is null != (operation == "Delete") ||
            state.Bytes is not null && state.Location != logLocation)
        {
            throw new InvalidOperationException(
                "The logged operation does not match the reconstructed row presence and physical location.");
        }
        string? currentValue;
        byte[]? reconstructed;
        string? reconstructedValue;
        try
        {
            // Current text as it stands after this change; null when the row is absent.
            currentValue = state.Bytes is null ? null : Utf16.GetString(state.Bytes);
            if (image is not null)
            {
                // An inserted image must be the exact row that exists afterward.
                if (operation == "Insert" &&
                    !state.Bytes!.AsSpan().SequenceEqual(image.ValueBytes))
                {
                    throw new InvalidOperationException(
                        "The inserted row does not match its complete log image.");
                }
                // Undoing a delete restores the deleted image; undoing an insert yields null,
                // meaning the row did not exist before.
                reconstructed = operation == "Delete" ? image.ValueBytes : null;
            }
            else
            {
                // Rewind the exact compact byte range. For a fixed-width Int,
                // SQL Server can expose the Id-plus-Value location.
                reconstructed = change.Operation == "LOP_MODIFY_COLUMNS"
                    ? RewindSegments(change, state.Bytes!, tagged ? 19 : 15)
                    : RewindCompact(change, state.Bytes!, key, tagged ? 19 : 15);
            }
            reconstructedValue = reconstructed is null ? null : Utf16.GetString(reconstructed);
        }
        catch (DecoderFallbackException ex) { throw new InvalidOperationException("Reconstructed row bytes are not valid UTF-16.", ex); }
        // The next older change to this key starts from this image. A location is kept only while
        // the row exists, and it equals the logged location checked above.
        states[rowKey] = new RowState(
            reconstructed, reconstructed is null ? null : logLocation);
        // The evidence records the allocation and the location held in state before this step.
        var evidence = new LogRowEvidence(allocation, state.Location!);
        // Describes changing Value for this Id in dbo.table from the current value to the
        // reconstructed one; either value may be null when the row is absent on that side.
        var batch = new RecoveryBatch(connectionString, source, copy, "dbo", table, "Id", key,
            "Value", currentValue, reconstructedValue, evidence, foreignKeys, credential);
        return (new LogUndoRow(change.Lsn, table, key, operation, currentValue, reconstructedValue), batch);
    }

    /// <summary>
    /// Searches the log after the newest selected commit for any record touching an affected
    /// allocation unit or page, and throws with that record's details if one is found.
    /// </summary>
    private static async Task RejectLaterChangesAsync(
        SqlConnection connection, SqlTransaction transaction, string commitLsn,
        IEnumerable<(long Allocation, string Page, int Slot)> locations, CancellationToken cancellation)
    {
        using var command = new SqlCommand
        {
            Connection = connection,
            Transaction = transaction,
            CommandTimeout = 15
        };
        command.Parameters.Add("@commit", SqlDbType.VarChar, 25).Value = commitLsn;
        // The Distinct is lazy, but ToArray below runs it once, so each allocation parameter is
        // added exactly once.
        var allocations = locations.Select(item => item.Allocation).Distinct();
        var allocationNames = allocations.Select((value, index) =>
        {
            var name = $"@allocation{index}";
            command.Parameters.Add(name, SqlDbType.BigInt).Value = value;
            return name;
        }).ToArray();
        // Pages are lowercased here and compared with LOWER([Page ID]) in SQL, so letter case
        // never hides a match.
        var pageNames = locations.Select(item => item.Page.ToLowerInvariant()).Distinct().Select((value, index) =>
        {
            var name = $"@page{index}";
            command.Parameters.Add(name, SqlDbType.VarChar, 25).Value = value;
            return name;
        }).ToArray();
        // Returns the first later record on an affected allocation or page. The only records
        // excused are system-transaction ('0000:00000000') clustered expunges and PFS bit updates
        // from ghost cleanup.
        command.CommandText = $"""
            SELECT TOP (1) CONCAT([Current LSN], ' ', [Operation], ' ', [Context], ' ', [Transaction ID])
            FROM sys.fn_dblog(NULL, NULL)
            WHERE [Current LSN] > @commit
              -- Ghost cleanup expunges deleted slots and updates page free-space bits.
              -- Row state and surviving locators are checked independently.
              AND (COALESCE([Transaction ID], '') <> '0000:00000000'
                   OR NOT ((COALESCE([Operation], '') = 'LOP_EXPUNGE_ROWS' AND COALESCE([Context], '') = 'LCX_CLUSTERED')
                        OR (COALESCE([Operation], '') = 'LOP_SET_BITS' AND COALESCE([Context], '') = 'LCX_PFS')))
              AND (TRY_CONVERT(bigint, [AllocUnitId]) IN ({string.Join(", ", allocationNames)})
                   OR LOWER([Page ID]) IN ({string.Join(", ", pageNames)}))
            ORDER BY [Current LSN];
            """;
        if (await command.ExecuteScalarAsync(cancellation) is string later)
        {
            throw new InvalidOperationException(
                "The log contains a later change to an affected allocation or page (" + later + ").");
        }
    }

    /// <summary>
    /// Rewinds one compact update in one of three ways. An offset of 0 on the untagged layout
    /// carries two full images. An offset of headerLength - 2 carries the 2-byte variable end
    /// offset followed by the value. Any other offset is an equal-length byte range inside the
    /// value.
    /// </summary>
    private static byte[] RewindCompact(
        LogEntry? change, byte[] current, int key, int headerLength)
    {
        // A tail is a 2-byte end offset plus the value. The value must be even-length, 1 to 8000
        // bytes, and the end offset must equal headerLength plus the value length. For example,
        // with header 15 and a 6-byte value, the 8-byte tail must start with 21.
        bool ValidTail(byte[] tail)
        {
            var value = tail.Length - 2;
            return value > 0 && value <= 8000 && tail.Length % 2 == 0 &&
                BinaryPrimitives.ReadUInt16LittleEndian(tail) == headerLength + tail.Length - 2;
        }
        // Offset and Size must be present, Before and After must be non-empty, and the Size must
        // equal the length of Before.
        if (change is not
            {
                Offset : { } oldOffset,
                Before : { Length: > 0 } before,
                After : { Length: > 0 } after,
                Size : { } modifiedLength
            } || before.Length != modifiedLength)
        {
            throw new InvalidOperationException("The compact update has incomplete byte ranges.");
        }
        // Only the untagged layout (header 15) uses this form; a tagged row at offset 0 falls
        // through to the byte-range case below.
        if (oldOffset == 0 && headerLength == 15)
        {
            // For a compact fixed row, verify the update by decoding both full images.
            var beforeImage = DecodeCompactImage(before);
            var afterImage = DecodeCompactImage(after);
            // Both images must carry the key being undone, and the after-image must equal the
            // current row, so this change is confirmed as the latest one on this row.
            if (beforeImage.Key != key || afterImage.Key != key ||
                !current.AsSpan().SequenceEqual(afterImage.ValueBytes))
            {
                throw new InvalidOperationException("The compact row images do not match the current key and value.");
            }
            return beforeImage.ValueBytes;
        }
        // For example, with header 15 the logged offset is 13, the position of the end offset just
        // before the value.
        if (oldOffset == headerLength - 2)
        {
            if (!ValidTail(before) || !ValidTail(after) ||
                !current.AsSpan().SequenceEqual(after.AsSpan(2)))
            {
                throw new InvalidOperationException(
                    "The compact update has invalid variable-end metadata or a mismatched after-image.");
            }
            // Dropping the 2-byte end offset leaves the old value bytes.
            return before[2..];
        }
        // Converts a row offset into a value offset. For example, with header 15 a logged offset
        // of 19 is value offset 4, where the current bytes must equal After before Before is
        // copied over them.
        var offset = oldOffset - headerLength;
        if (offset < 0 || offset > current.Length || after.Length > current.Length - offset ||
            before.Length != after.Length ||
            !current.AsSpan(offset, after.Length).SequenceEqual(after))
        {
            throw new InvalidOperationException(
                "The logged byte range does not match the current row and supported fixture layout.");
        }
        // Cloned so the array held in states or read from the row is not changed in place.
        var result = (byte[])current.Clone();
        before.CopyTo(result, offset);
        return result;
    }

    /// <summary>
    /// An 11-byte image with the fixed prefix and suffix carries only the key in bytes 4 to 7 and
    /// yields an empty value; anything else must be a full image.
    /// </summary>
    private static RowImage DecodeCompactImage(byte[] bytes)
    {
        if (bytes.Length == 11 &&
            bytes.AsSpan(0, 4).SequenceEqual((byte[])[16, 0, 8, 0]) &&
            bytes.AsSpan(8).SequenceEqual((byte[])[2, 0, 0]))
        {
            return new RowImage(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)), []);
        }
        return DecodeImage(bytes);
    }

    // The descriptor order is the physical byte order in both slot images.
    private static byte[] RewindSegments(LogEntry? change, byte[] current, int headerLength)
    {
        // Rounds a size up to a multiple of four: 1 becomes 4, 5 becomes 8, 8 stays 8. Payload
        // entries are laid out in these padded units.
        int Padded(int size) => size + 3 & ~3;
        // Before holds one 4-byte descriptor per segment, made of 16-bit old and new offsets.
        // After holds one 16-bit old size per segment. Segments holds each segment's old bytes,
        // then its new bytes, each padded. Because After is 4 to 128 bytes, there are 2 to 64
        // segments.
        if (change is not
            {
                Offset : 0,
                Size : 0,
                Before : { Length: > 0 } offsets,
                After : { Length : >= 4 and <= 128 } lengths,
                Segments : { } payload
            } || lengths.Length % 2 != 0 || offsets.Length != lengths.Length * 2)
        {
            throw new InvalidOperationException(
                "The segmented update has incomplete or unsupported descriptors.");
        }
        // payloadOffset walks the payload, valueLength becomes the old value length, and
        // firstModified skips a header segment once it is handled.
        var count = lengths.Length / 2;
        var payloadOffset = 0;
        var valueLength = current.Length;
        var firstModified = 0;
        int OldOffset(int index) => BinaryPrimitives.ReadUInt16LittleEndian(offsets.AsSpan(index * 4));
        int NewOffset(int index) => BinaryPrimitives.ReadUInt16LittleEndian(offsets.AsSpan(index * 4 + 2));
        int OldSize(int index) => BinaryPrimitives.ReadUInt16LittleEndian(lengths.AsSpan(index * 2));
        // How far a segment moved between the old and the new row image.
        int Shift(int index) => NewOffset(index) - OldOffset(index);
        // A first descriptor before the value may change only the two-byte
        // variable-column end offset, which is checked against the current row.
        if (OldOffset(0) < headerLength || NewOffset(0) < headerLength)
        {
            // The first segment may only touch the two end-offset bytes at headerLength - 2 and
            // headerLength - 1. For example, with header 15, OldOffset 13 gives adjustment 0 and
            // allows up to 2 bytes, while OldOffset 14 gives adjustment 1 and allows 1 byte.
            var adjustment = OldOffset(0) - (headerLength - 2);
            var modifiedLength = OldSize(0);
            if (Shift(0) != 0 || Shift(1) != 0 || adjustment < 0 || modifiedLength < 1 ||
                modifiedLength > 2 - adjustment || payload.Length < Padded(modifiedLength) * 2)
            {
                throw new InvalidOperationException(
                    "The segmented update changes an unsupported part of the row header.");
            }
            // Builds the current end offset (header plus value length), checks the logged new
            // bytes against it, then writes the logged old bytes into it. For example, with header
            // 15 and 10 current bytes the end offset is 25; if logged old byte 21 replaces the low
            // byte, the old value length is 6.
            Span<byte> terminator = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(
                terminator, checked((ushort)(headerLength + current.Length)));
            if (!terminator[adjustment..(adjustment + modifiedLength)].SequenceEqual(
                    payload.AsSpan(Padded(modifiedLength), modifiedLength)))
            {
                throw new InvalidOperationException(
                    "The logged row length does not match the current row.");
            }
            payload.AsSpan(0, modifiedLength).CopyTo(terminator[adjustment..]);
            valueLength = BinaryPrimitives.ReadUInt16LittleEndian(terminator) - headerLength;
            // Skips the first segment's padded old and new bytes so the loop starts at the next
            // segment's payload.
            payloadOffset = Padded(modifiedLength) * 2;
            firstModified = 1;
        }
        // The reconstructed length must be even and at most 8000 bytes, because the value is
        // UTF-16.
        if (valueLength is < 0 or > 8000 || valueLength % 2 != 0)
        {
            throw new InvalidOperationException(
                "The segmented update reconstructs an invalid value length.");
        }
        var result = new byte[valueLength];
        var currentPosition = 0;
        var resultPosition = 0;
        // The overall change in value length, used as the final segment's shift. For example, one
        // value segment of 2 old bytes with shift 0 in a value that grew by 2 gets a new size of
        // 4.
        var baseShift = current.Length - valueLength;
        for (var index = firstModified; index < count; index++)
        {
            var oldOffset = OldOffset(index) - headerLength;
            var newOffset = NewOffset(index) - headerLength;
            var oldSize = OldSize(index);
            var newSize = oldSize + (index + 1 == count ? baseShift : Shift(index + 1)) -
                Shift(index);
            // The unchanged gap before this segment must have the same length in both images, so
            // segments cannot overlap or run backward.
            var unchangedSize = newOffset - currentPosition;
            // The unchanged piece is either before this modified area in both
            // images or immediately after the previous one.
            if (unchangedSize < 0 || oldOffset - resultPosition != unchangedSize ||
                oldSize > result.Length - oldOffset ||
                newSize is < 0 || newSize > current.Length - newOffset ||
                oldSize == 0 && newSize == 0 ||
                Padded(oldSize) + Padded(newSize) > payload.Length - payloadOffset)
            {
                throw new InvalidOperationException(
                    "The segmented update has overlapping, truncated or invalid byte ranges.");
            }
            // Copies the unchanged gap, checks the segment's new bytes against the current row,
            // then writes its old bytes into the result.
            current.AsSpan(currentPosition, unchangedSize).CopyTo(result.AsSpan(resultPosition));
            if (!current.AsSpan(newOffset, newSize).SequenceEqual(
                    payload.AsSpan(payloadOffset + Padded(oldSize), newSize)))
            {
                throw new InvalidOperationException(
                    "A logged segment does not match the current row.");
            }
            payload.AsSpan(payloadOffset, oldSize).CopyTo(result.AsSpan(oldOffset));
            payloadOffset += Padded(oldSize) + Padded(newSize);
            currentPosition = newOffset + newSize;
            resultPosition = oldOffset + oldSize;
        }
        // Every payload byte must be consumed, and the unchanged tails after the last segment must
        // be the same length in both images.
        if (payloadOffset != payload.Length || current.Length - currentPosition != result.Length - resultPosition)
        {
            throw new InvalidOperationException(
                "The segmented update does not account for the complete byte payload.");
        }
        current.AsSpan(currentPosition).CopyTo(result.AsSpan(resultPosition));
        return result;
    }

    /// <summary>
    /// Accepts a full row image of at least 15 bytes with fixed bytes at 0 and 1, the 16-bit value
    /// 8 at 2, a fixed five-byte pattern at 8, and the total length stored at 13. The key is the
    /// Int32 at 4 and the value is everything from 15. For example, a 21-byte image stores 21 at 13
    /// and has 6 value bytes.
    /// </summary>
    private static RowImage DecodeImage(byte[]? data)
    {
        if (data is not { Length: >= 15 } || data[0] != 0x30 || data[1] != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) != 8 ||
            !data.AsSpan(8, 5).SequenceEqual((byte[])[2, 0, 0, 1, 0]) ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(13)) != data.Length ||
            (data.Length - 15) % 2 != 0)
        {
            throw new InvalidOperationException(
                "The insert or delete does not have a complete supported row image.");
        }
        return new RowImage(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)), data[15..]);
    }

    /// <summary>
    /// Key and value bytes decoded from a full or compact row image.
    /// </summary>
    private sealed record RowImage(int Key, byte[] ValueBytes);
    /// <summary>
    /// Bytes are null when the row is absent at that point in the rewind; Location is in
    /// fn_PhysLocFormatter form.
    /// </summary>
    private sealed record RowState(byte[]? Bytes, string? Location);

    /// <summary>
    /// Finds the transaction id of the BEGIN record at the given LSN, then reads that transaction's
    /// records from the begin onward in LSN order. The read stops at 67 rows, so a longer
    /// transaction yields a list that fails ValidateTransaction's count or commit check.
    /// </summary>
    private static async Task<List<LogEntry>> ReadTransactionAsync(
        SqlConnection connection, SqlTransaction transaction, string beginLsn, CancellationToken cancellation)
    {
        using var find = new SqlCommand(
            """
            SELECT [Transaction ID] FROM sys.fn_dblog(NULL, NULL)
            WHERE [Current LSN] = @begin AND [Operation] = 'LOP_BEGIN_XACT';
            """, connection, transaction) { CommandTimeout = 15 };
        find.Parameters.Add("@begin", SqlDbType.VarChar, 25).Value = beginLsn;
        if (await find.ExecuteScalarAsync(cancellation) is not string transactionId)
        {
            throw new InvalidOperationException("The begin LSN is unavailable in the online log.");
        }
        using var query = new SqlCommand(
            """
            SELECT TOP (@limit) [Current LSN], [Previous LSN], [Operation], [Context],
                   TRY_CONVERT(bigint, [AllocUnitId]), [Page ID], TRY_CONVERT(int, [Slot ID]),
                   TRY_CONVERT(int, [Offset in Row]), TRY_CONVERT(int, [Modify Size]),
                   [RowLog Contents 0], [RowLog Contents 1], [RowLog Contents 2], [RowLog Contents 4]
            FROM sys.fn_dblog(NULL, NULL)
            WHERE [Transaction ID] = @transaction AND [Current LSN] >= @begin
            ORDER BY [Current LSN];
            """, connection, transaction) { CommandTimeout = 15 };
        query.Parameters.Add("@transaction", SqlDbType.VarChar, 25).Value = transactionId;
        query.Parameters.Add("@limit", SqlDbType.Int).Value = MaximumChanges + 3;
        query.Parameters.Add("@begin", SqlDbType.VarChar, 25).Value = beginLsn;
        await using var rows = await query.ExecuteReaderAsync(cancellation);
        var result = new List<LogEntry>();
        while (await rows.ReadAsync(cancellation))
        {
            // RowLog Contents 0, 1, 2 and 4 become Before, After, KeyBytes and Segments; the as
            // casts turn DBNull into null.
            result.Add(new LogEntry(rows.GetString(0).ToUpperInvariant(),
                (rows[1] as string)?.ToUpperInvariant(), transactionId, rows.GetString(2),
                rows[3] as string, rows[4] as long?, rows[5] as string, rows[6] as int?,
                rows[7] as int?, rows[8] as int?, rows[9] as byte[], rows[10] as byte[],
                rows[11] as byte[], rows[12] as byte[]));
        }
        return result;
    }

    /// <summary>
    /// A begin record with no predecessor may show Previous either as blank or as the all-zero LSN
    /// text.
    /// </summary>
    private static bool IsEmptyLsn(string value) =>
        string.IsNullOrWhiteSpace(value) || value == "00000000:00000000:0000";

    /// <summary>
    /// Returns null unless the page id is exactly two hex parts.
    /// </summary>
    private static string? FormatLocation(string pageId, int slot)
    {
        var parts = pageId.Split(':');
        return parts.Length == 2 &&
               int.TryParse(parts[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var file) &&
               int.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var page)
            ? FormattableString.Invariant($"({file}:{page}:{slot})")
            : null;
    }

    /// <summary>
    /// Anchored with \A and \z, so the whole string must be 8:8:4 hex digits with no trailing
    /// newline.
    /// </summary>
    [GeneratedRegex("\\A[0-9a-fA-F]{8}:[0-9a-fA-F]{8}:[0-9a-fA-F]{4}\\z")]
    private static partial Regex LsnFormat();

    /// <summary>
    /// One fn_dblog row; the nullable fields are checked before use by ValidateTransaction,
    /// DecodeChangeAsync and the rewind methods.
    /// </summary>
    private sealed record LogEntry(string Lsn, string? Previous, string TransactionId,
        string Operation, string? Context, long? Allocation, string? Page, int? Slot,
        int? Offset, int? Size, byte[]? Before, byte[]? After, byte[]? KeyBytes, byte[]? Segments);
}
