/*
 * Builds and runs a guarded T-SQL script that undoes one or more row changes in a restored copy of
 * a database, and only on a local SQL Server. The public constructor turns one before/after row
 * state into a script. That script checks the copy's identity, locks the table, validates the
 * schema and the stored row location, makes a single INSERT, UPDATE or DELETE and ends with a bit
 * query for the after state. Combine nests several such scripts through sp_executesql, and can
 * disable and then revalidate chosen foreign keys around them. ExecuteAsync runs the script in one
 * serializable transaction, rolls back for a test or commits for an apply, then rechecks the
 * expected state from a fresh connection. At most one apply is attempted, and only after a
 * verified test.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace RecoveryWizard;

/// <summary>
/// Holds a prebuilt script for one recovery copy. The public constructor serves a single row and
/// the private one serves a combined batch. Both set the same fields, so ExecuteAsync works the
/// same way on either kind.
/// </summary>
internal sealed class RecoveryBatch {
    /// <summary>
    /// Shared-memory endpoint for the local SQLEXPRESS instance. It is the only non-TCP data source
    /// that IsLocalEndpoint accepts.
    /// </summary>
    public const string LocalEndpoint = @"lpc:.\SQLEXPRESS";
    public string Sql { get; }
    /// <summary>
    /// Uppercase hex SHA-256 of Sql. The same preview text always yields the same value.
    /// </summary>
    public string Fingerprint { get; }

    private readonly string connectionString;
    private readonly DatabaseInfo? source;
    private readonly DatabaseInfo copy;
    private readonly SqlCredential? credential;
    private readonly string rollbackVerificationSql;
    private readonly string commitVerificationSql;
    /// <summary>
    /// The row script without the final state query. Combine embeds it, and its locator guard
    /// allows a slot to move on the same page.
    /// </summary>
    private readonly string multiRowMutationSql;
    /// <summary>
    /// T-SQL boolean expressions for the before state and the after state. The verification queries
    /// reuse them, and a combined batch joins them with AND.
    /// </summary>
    private readonly string originalState;
    private readonly string restoredState;
    /// <summary>
    /// Combined batches group rows and match foreign-key tables by this tuple.
    /// </summary>
    private readonly (string Schema, string Table, string KeyColumn, int Key) rowIdentity;
    /// <summary>
    /// Lets only one execution run at a time. Otherwise two runs could interleave the tested and
    /// applyAttempted checks.
    /// </summary>
    private readonly SemaphoreSlim execution = new(1, 1);
    /// <summary>
    /// Becomes true only after a test whose rollback a fresh connection verified. Every run resets
    /// it before it starts.
    /// </summary>
    private bool tested;
    /// <summary>
    /// Becomes true as soon as an apply starts, even one that fails, so no second apply can be
    /// attempted.
    /// </summary>
    private bool applyAttempted;

    /// <summary>
    /// Validates its inputs, then builds Sql and the verification queries. A null expected means
    /// insert and a null restored means delete. If neither is null, it is an update.
    /// </summary>
    public RecoveryBatch(string connectionString, DatabaseInfo? source, DatabaseInfo copy, string schema,
        string table, string keyColumn, int key, string valueColumn, string? expected, string? restored,
        LogRowEvidence? evidence = null, IReadOnlyList<RecoveryForeignKey>? foreignKeys = null,
        SqlCredential? credential = null) {
        var endpoint = new SqlConnectionStringBuilder(connectionString);
        // Rejects remote data sources before any SQL is built.
        if (!IsLocalEndpoint(endpoint.DataSource)) {
            throw new ArgumentException("Recovery batches require local shared memory or a loopback TCP endpoint.");
        }
        // The copy must carry all three GUIDs and be writable. A given source must be another
        // database with its own GUID but the same backup family GUID.
        if (copy.DatabaseGuid is null || copy.FamilyGuid is null || copy.RecoveryForkGuid is null ||
            copy.IsReadOnly || source is not null &&
            (source.Id == copy.Id || source.DatabaseGuid is null || source.DatabaseGuid == copy.DatabaseGuid ||
             source.FamilyGuid != copy.FamilyGuid)) {
            throw new InvalidOperationException("Select a writable, independent restore from the source backup family.");
        }
        // Before and after must differ. Each non-null value must be at most 4000 characters with
        // no NUL. Insert and delete also need log evidence.
        if (string.Equals(expected, restored, StringComparison.Ordinal) ||
            expected?.Length > 4000 || restored?.Length > 4000 ||
            expected?.Contains('\0') == true || restored?.Contains('\0') == true ||
            (expected == null || restored == null) && evidence is null) {
            throw new ArgumentException("The batch requires different supported before and after row states.");
        }
        // From here on the connection string always targets the copy database by name.
        endpoint.InitialCatalog = copy.Name;
        endpoint.ApplicationIntent = ApplicationIntent.ReadWrite;
        endpoint.ApplicationName = "SQL Log Recovery batch";
        // With pooling off, each verification really opens a new session rather than reusing a
        // pooled one.
        endpoint.Pooling = false;
        // Programmatic retries can replay state-changing SQL after an uncertain connection loss.
        endpoint.ConnectRetryCount = 0;
        this.connectionString = endpoint.ConnectionString;
        this.source = source;
        this.copy = copy;
        this.credential = credential;
        rowIdentity = (schema, table, keyColumn, key);

        // Identifier and Literal throw on invalid names, so bad input fails here, before any
        // script exists.
        var target = Identifier(schema) + "." + Identifier(table);
        var keyIdentifier = Identifier(keyColumn);
        var valueIdentifier = Identifier(valueColumn);
        var keyLiteral = key.ToString(CultureInfo.InvariantCulture);
        // OBJECT_ID takes the quoted name as a string. For example, [dbo].[T] becomes
        // N'[dbo].[T]'.
        var tableName = Literal(target);
        var valueName = Literal(valueColumn);
        var keyName = Literal(keyColumn);
        // Checks the column width against the value being written. On delete, where restored is
        // null, it checks the current value instead.
        var valueForSize = Literal(restored ?? expected);
        var keyPredicate = keyIdentifier + " = " + keyLiteral;
        // Compares the value by its bytes and their length, not by collation. Under a
        // case-insensitive collation, N'a' and N'A' would be equal, but here they fail the match.
        string Exact(string value) => keyPredicate + " AND " +
            "DATALENGTH(" + valueIdentifier + ") = DATALENGTH(" + Literal(value) + ") AND " +
            "CONVERT(varbinary(max), " + valueIdentifier + ") = CONVERT(varbinary(max), " + Literal(value) + ")";
        // Wraps a predicate on the target table as an EXISTS expression.
        string Row(string predicate) => $"EXISTS (SELECT 1 FROM {target} WHERE {predicate})";
        // A null state means the key must be absent. Otherwise the row must hold exactly that
        // value.
        string State(string? value) => value is null ? "NOT " + Row(keyPredicate) : Row(Exact(value));
        // Without log evidence this adds no check. With evidence, it requires the uncompressed
        // clustered index to still own the analyzed in-row allocation unit and, if a location was
        // recorded, the keyed row to sit there.
        string LocatorGuard(bool allowSlotShift) {
            if (evidence is null) {
                return "";
            }
            var rowMatch = keyPredicate;
            if (evidence.PhysicalLocation is { } location) {
                const string rowLocation = "sys.fn_PhysLocFormatter(%%physloc%%)";
                var locationMatch = rowLocation + " = " + Literal(location);
                // For a location such as (1:312:5), the prefix runs through the last colon,
                // (1:312:. The file and page must still match, but the slot may differ.
                var slot = location.LastIndexOf(':');
                if (allowSlotShift && slot > 0) {
                    var pagePrefix = Literal(location[..(slot + 1)]);
                    // A slot index can move on the same 8 KB page. Do not reuse that number on another
                    // page or in another candidate data file, where the row may otherwise be ambiguous.
                    locationMatch = "LEFT(" + rowLocation + ", LEN(" + pagePrefix + ")) = " + pagePrefix;
                }
                // Verify live rows against the analyzed storage location, preserving page locality
                // when a delete shifts the slot.
                rowMatch += " AND " + locationMatch;
            }
            // The row check is added only when a physical location exists. Otherwise only the
            // allocation unit is checked.
            return $@"IF NOT EXISTS (
    SELECT 1 FROM sys.partitions AS p
    JOIN sys.allocation_units AS au ON au.container_id = p.hobt_id AND au.type = 1
    WHERE p.object_id = @table AND p.index_id = 1 AND p.data_compression = 0
      AND au.allocation_unit_id = {evidence.AllocationId.ToString(CultureInfo.InvariantCulture)}
){(evidence.PhysicalLocation is null ? "" : " OR NOT " + Row(rowMatch))}
    THROW 51007, 'The allocation or physical row location changed since log analysis.', 1;";
        }

        // These become the preconditions and postconditions checked inside the transaction and
        // again afterwards.
        originalState = State(expected);
        restoredState = State(restored);
        // The alias f is needed only when allowedKeys refers to f.constraint_object_id.
        var foreignKeyColumns = foreignKeys is null || foreignKeys.Count == 0
            ? "sys.foreign_key_columns"
            : "sys.foreign_key_columns AS f";
        // Inbound foreign keys listed for the batch are ignored only while they are disabled. This
        // lets a combined batch insert or delete rows whose keys it has set to NOCHECK.
        var allowedKeys = foreignKeys is null || foreignKeys.Count == 0 ? ""
            : " AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys AS allowed WHERE allowed.object_id = f.constraint_object_id AND allowed.is_disabled = 1 AND allowed.object_id IN (" + string.Join(", ", foreignKeys.Select(f => f.Id.ToString(CultureInfo.InvariantCulture))) + "))";
        // Used only for insert and delete. In that case the table must be a plain two-column table
        // that nothing references, so the key and the value fully describe the row.
        var existenceGuard = expected is null || restored is null ? $@"IF (SELECT COUNT(*) FROM sys.columns WHERE object_id = @table) <> 2
    OR EXISTS (SELECT 1 FROM sys.columns WHERE object_id = @table AND
        (is_identity = 1 OR is_computed = 1 OR is_hidden = 1 OR generated_always_type <> 0))
    OR EXISTS (SELECT 1 FROM {foreignKeyColumns} WHERE referenced_object_id = @table{allowedKeys})
    THROW 51008, 'Row insertion and deletion require the two-column fixture without identity or inbound foreign keys.', 1;" : "";
        // Update and delete match with Exact, so they change nothing if the value has moved on.
        // The rowcount check then raises 51005.
        var mutation = expected is null
            ? $"INSERT INTO {target} ({keyIdentifier}, {valueIdentifier}) VALUES ({keyLiteral}, {Literal(restored!)});"
            : restored is null
                ? $"DELETE FROM {target} WHERE {Exact(expected)};"
                : $"UPDATE {target} SET {valueIdentifier} = {Literal(restored)} WHERE {Exact(expected)};";

        // The order matters. Identity and table checks come first, then the exclusive table lock
        // held to the end of the transaction, then schema checks under that lock, and only then
        // the state check and the change. XACT_ABORT makes any runtime error abort the whole
        // caller transaction.
        string Common(string locatorGuard) {
            return $@"SET NOCOUNT ON;
SET XACT_ABORT ON;
IF @@TRANCOUNT <> 1
    THROW 51000, 'The recovery batch requires one outer transaction.', 1;
{IdentityGuard(copy)}

DECLARE @table int = OBJECT_ID({tableName}, N'U');
IF @table IS NULL OR NOT EXISTS (
    SELECT 1 FROM sys.tables WHERE object_id = @table
     AND temporal_type = 0 AND is_memory_optimized = 0 AND is_filetable = 0
)
    THROW 51001, 'The batch supports ordinary disk-based user tables.', 1;

-- Hold the table through validation and update to prevent concurrent DDL and data changes.
DECLARE @locked int;
SELECT @locked = {keyIdentifier} FROM {target} WITH (TABLOCKX, HOLDLOCK)
WHERE {keyIdentifier} = {keyLiteral};
IF OBJECT_ID({tableName}, N'U') <> @table OR EXISTS (
    SELECT 1 FROM sys.triggers WHERE parent_id = @table AND is_disabled = 0
) OR EXISTS (
    SELECT 1 FROM sys.security_predicates WHERE target_object_id = @table
)
    THROW 51002, 'The table changed or has triggers or security predicates.', 1;

DECLARE @valueColumn int;
SELECT @valueColumn = column_id FROM sys.columns
WHERE object_id = @table AND name = {valueName} AND system_type_id = 231
  AND is_computed = 0 AND is_hidden = 0 AND encryption_type IS NULL
  AND (max_length = -1 OR max_length >= DATALENGTH({valueForSize}));
IF @valueColumn IS NULL OR EXISTS (
    SELECT 1 FROM {foreignKeyColumns}
    WHERE referenced_object_id = @table AND referenced_column_id = @valueColumn{allowedKeys}
)
    THROW 51003, 'The destination must be a writable nvarchar column that fits the value and is not referenced by a foreign key.', 1;

IF NOT EXISTS (
    SELECT 1 FROM sys.indexes AS i
    JOIN sys.index_columns AS ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
    JOIN sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
    WHERE i.object_id = @table AND i.is_primary_key = 1 AND i.is_disabled = 0
      AND ic.key_ordinal = 1 AND c.name = {keyName} AND c.system_type_id = 56
      AND NOT EXISTS (
        SELECT 1 FROM sys.index_columns AS other
        WHERE other.object_id = i.object_id AND other.index_id = i.index_id AND other.key_ordinal > 1
      )
)
    THROW 51004, 'The key must be the sole int primary-key column.', 1;
{locatorGuard}
{existenceGuard}
IF NOT ({originalState})
    THROW 51005, 'The current row state does not match the preview.', 1;
{mutation}
IF @@ROWCOUNT <> 1
    THROW 51005, 'Expected exactly one changed row.', 1;
";
        }

        // A single row must still sit at its exact analyzed slot.
        var singleRowSql = Common(LocatorGuard(false));
        // Inside a combined batch, earlier deletes can shift this row's slot on its page, so only
        // the page is required to match.
        multiRowMutationSql = Common(LocatorGuard(true));
        // The mutation statements return no result set, so the trailing bit query is the value
        // ExecuteScalarAsync reads.
        Sql = singleRowSql + "\n" + StateQuery(restoredState);
        rollbackVerificationSql = IdentityGuard(copy) + "\n" + StateQuery(originalState);
        commitVerificationSql = IdentityGuard(copy) + "\n" + StateQuery(restoredState);
        // Hashing throws on invalid UTF-16, such as a lone surrogate, rather than hashing a
        // replacement character.
        Fingerprint = HashSql(Sql);
    }

    /// <summary>
    /// A single row with no foreign keys is returned unchanged. Any other input builds a combined
    /// batch, which checks that every row belongs to the same copy.
    /// </summary>
    public static RecoveryBatch Combine(IReadOnlyList<RecoveryBatch> rows,
        IReadOnlyList<RecoveryForeignKey>? foreignKeys = null, bool affectedTablesOnly = false) {
        if (rows is [var first] && foreignKeys is not { Count: > 0 }) {
            return first;
        }
        return new RecoveryBatch(rows, foreignKeys ?? Array.Empty<RecoveryForeignKey>(), affectedTablesOnly);
    }

    /// <summary>
    /// Runs each row's script in order in one transaction. If foreign keys are given, they are set
    /// to NOCHECK first and revalidated with WITH CHECK afterwards.
    /// </summary>
    private RecoveryBatch(IReadOnlyList<RecoveryBatch> rows, IReadOnlyList<RecoveryForeignKey> foreignKeys,
        bool affectedTablesOnly) {
        if (rows.Count == 0) {
            throw new ArgumentException("An undo batch requires at least one row.");
        }
        var first = rows[0];
        connectionString = first.connectionString;
        source = first.source;
        copy = first.copy;
        credential = first.credential;
        // Credentials must be the same instance, because SqlCredential is compared by reference
        // here.
        if (rows.Any(row => row.connectionString != connectionString || row.source != source ||
                            row.copy != copy || !ReferenceEquals(row.credential, credential))) {
            throw new ArgumentException("Every row in an undo batch must belong to the same recovery copy.");
        }
        // Each foreign key's child table must be touched by the batch. Unless affectedTablesOnly
        // is set, its parent table must be touched too, which needs at least two rows.
        if (foreignKeys.Count > 0) {
            if (!affectedTablesOnly && rows.Count < 2) {
                throw new InvalidOperationException("A selected foreign key must connect two tables affected by the multi-change batch.");
            }
            if (foreignKeys.Any(key => !rows.Any(row => row.rowIdentity.Schema == key.Schema &&
                    row.rowIdentity.Table == key.ChildTable) || !affectedTablesOnly && !rows.Any(row =>
                    row.rowIdentity.Schema == key.ParentSchema && row.rowIdentity.Table == key.ParentTable))) {
                throw new InvalidOperationException("A selected foreign key must connect two tables affected by the multi-change batch.");
            }
        }
        // Several changes to one row form a chain. GroupBy keeps the input order inside each
        // group.
        var chains = rows.GroupBy(row => row.rowIdentity).ToArray();
        // For a chain A to B then B to C, the before state requires A from the first change and
        // the after state requires C from the last.
        originalState = string.Join(" AND\n    ", chains.Select(chain => "(" + chain.First().originalState + ")"));
        restoredState = string.Join(" AND\n    ", chains.Select(chain => "(" + chain.Last().restoredState + ")"));
        // Distinct removes duplicate OBJECT_ID expressions when several rows share a table.
        var tableIds = string.Join(", ", rows.Select(row => row.rowIdentity)
            .Select(row => "OBJECT_ID(" + Literal(Identifier(row.Schema) + "." + Identifier(row.Table)) + ", N'U')")
            .Distinct());
        // Requires each selected key to be intact and trusted. No key on any affected table may be
        // disabled or untrusted. The verification queries append this, so a check after rollback
        // also confirms that constraint trust was restored.
        var trustedKeys = foreignKeys.Count == 0 ? "" :
            " AND\n    " + string.Join(" AND\n    ", foreignKeys.Select(TrustedForeignKey)) +
            $"\n AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys AS f\n" +
            $"     WHERE (f.parent_object_id IN ({tableIds}) OR f.referenced_object_id IN ({tableIds}))\n" +
            "       AND (f.is_disabled = 1 OR f.is_not_trusted = 1))";
        // This check runs before NOCHECK, so a key that is already untrusted stops the batch with
        // 51009.
        var fkGuard = foreignKeys.Count == 0 ? "" : $@"IF @@TRANCOUNT <> 1
    THROW 51000, 'The recovery batch requires one outer transaction.', 1;
{IdentityGuard(copy)}
IF NOT (1 = 1{trustedKeys})
    THROW 51009, 'An affected foreign key changed or is no longer enabled and trusted.', 1;";
        // Each row script is passed as a string to sp_executesql so that it runs in its own scope.
        // Otherwise the @table, @locked and @valueColumn declarations in each one would collide in
        // the same batch.
        multiRowMutationSql = $@"SET NOCOUNT ON;
SET XACT_ABORT ON;
" + (foreignKeys.Count == 0 ? "" : fkGuard + "\n" + string.Join("\n", foreignKeys.Select(key => AlterForeignKey(key, "NOCHECK"))) + "\n") +
            string.Join("\n\n", rows.Select(row => "EXEC sys.sp_executesql " +
                Literal(row.multiRowMutationSql) + ";")) + "\n";
        foreach (var key in foreignKeys) {
            // If WITH CHECK revalidation fails, it is raised as 51010, and ExecuteAsync then
            // checks the rollback from a fresh connection. The variable name carries the key id so
            // that each declaration is unique.
            multiRowMutationSql += $@"BEGIN TRY
    {AlterForeignKey(key, "WITH CHECK CHECK")}
END TRY
BEGIN CATCH
    DECLARE @fkError{key.Id} nvarchar(2048) = LEFT(CONCAT({Literal("Foreign key validation failed for " + key.QualifiedName + ": ")}, ERROR_MESSAGE()), 2048);
    THROW 51010, @fkError{key.Id}, 1;
END CATCH;
";
        }
        // After revalidation the selected keys must be trusted again, so the after state includes
        // trustedKeys.
        Sql = multiRowMutationSql + StateQuery(restoredState + trustedKeys);
        rollbackVerificationSql = IdentityGuard(copy) + "\n" + StateQuery(originalState + trustedKeys);
        commitVerificationSql = IdentityGuard(copy) + "\n" + StateQuery(restoredState + trustedKeys);
        Fingerprint = HashSql(Sql);
    }

    /// <summary>
    /// Pins the key by id, name and both table ids, and checks that the names still resolve to
    /// those ids. The key must be enabled, trusted and enforced for replication, with NO ACTION on
    /// delete and update.
    /// </summary>
    private static string TrustedForeignKey(RecoveryForeignKey key) =>
        FormattableString.Invariant($@"EXISTS (SELECT 1 FROM sys.foreign_keys AS f
    WHERE f.object_id = {key.Id} AND f.parent_object_id = {key.ChildId}
      AND f.referenced_object_id = {key.ParentId} AND f.name = {Literal(key.Name)}
      AND OBJECT_ID({Literal(Identifier(key.Schema) + "." + Identifier(key.ChildTable))}, N'U') = f.parent_object_id
      AND OBJECT_ID({Literal(Identifier(key.ParentSchema) + "." + Identifier(key.ParentTable))}, N'U') = f.referenced_object_id
      AND f.is_disabled = 0 AND f.is_not_trusted = 0 AND f.is_not_for_replication = 0
      AND f.delete_referential_action = 0 AND f.update_referential_action = 0)");

    /// <summary>
    /// The script returns a single bit, which ExecuteScalarAsync surfaces as a boxed bool. The
    /// callers test it with `is true`.
    /// </summary>
    private static string StateQuery(string state) =>
        "SELECT CAST(CASE WHEN " + state + " THEN 1 ELSE 0 END AS bit);";

    private static string HashSql(string sql) =>
        Convert.ToHexString(SHA256.HashData(new UTF8Encoding(false, true).GetBytes(sql)));

    public static bool IsLocalEndpoint(string endpoint) {
        if (string.Equals(endpoint, LocalEndpoint, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }
        var parts = endpoint.ToLowerInvariant().Split(',');
        // A port of 0 is refused, and so is anything outside 1 to 65535.
        return parts is [var host, var port] && host is "tcp:localhost" or "tcp:127.0.0.1" or "tcp:[::1]" &&
               // ushort rejects every sign, plus-prefix and whitespace variant.
               ushort.TryParse(port, NumberStyles.None,
                   CultureInfo.InvariantCulture, out var value) && value != 0;
    }

    public Task<RecoveryResult> TestAsync(CancellationToken cancellation, Action? onRollback = null) =>
        ExecuteAsync(false, cancellation, onRollback);

    public Task<RecoveryResult> ApplyAsync(CancellationToken cancellation, Action? onCommitted = null) =>
        ExecuteAsync(true, cancellation, null, onCommitted);

    /// <summary>
    /// Holds the whole flow. It checks the gates, runs Sql in a serializable transaction, rolls
    /// back or commits, and then verifies the result from a fresh session. Failures come back as a
    /// RecoveryResult, while exceptions that IsExecutionError does not match still propagate.
    /// </summary>
    private async Task<RecoveryResult> ExecuteAsync(bool apply, CancellationToken cancellation,
        Action? onRollback, Action? onCommitted = null) {
        await execution.WaitAsync(cancellation);
        try {
            // Apply needs the previous run to have been a verified test. Any earlier apply, even a
            // failed one, blocks further runs.
            if (applyAttempted || apply && !tested) {
                throw new InvalidOperationException(
                    "Apply requires a verified rollback of the current preview and can be attempted once.");
            }
            // Reset before any work, so a failed or cancelled run requires a new test before
            // apply.
            tested = false;
            applyAttempted = apply;
            // With no source, the source connection is built but never opened.
            var sourceEndpoint = new SqlConnectionStringBuilder(connectionString) {
                InitialCatalog = source?.Name ?? "master",
                ApplicationIntent = ApplicationIntent.ReadOnly
            };
            using var sourceConnection = new SqlConnection(sourceEndpoint.ConnectionString, credential);
            // If the source database cannot be opened, the run stops before anything touches the
            // copy.
            try {
                if (source is not null) {
                    await sourceConnection.OpenAsync(cancellation);
                }
            } catch (Exception error) when (IsExecutionError(error)) {
                return error is OperationCanceledException ? Cancelled() :
                    new RecoveryResult(RecoveryOutcome.FailedBeforeCommit, "Source identity unavailable. " + Describe(error));
            }
            // These two flags tell the outer catch whether a failure came before the commit,
            // during it, or after it was acknowledged.
            var commitRequested = false;
            var commitAcknowledged = false;
            SqlTransaction transaction;
            SqlCommand command;
            try {
                using var connection = new SqlConnection(connectionString, credential);
                await connection.OpenAsync(cancellation);
                // The serializable transaction satisfies the script's @@TRANCOUNT = 1 guard.
                transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellation);
                await using (transaction) {
                    try {
                        using (command = new SqlCommand(Sql, connection, transaction) { CommandTimeout = 30 }) {
                            var modified = await command.ExecuteScalarAsync(cancellation);
                            // A false result or a null means the after state did not hold inside
                            // the transaction, so the run rolls back.
                            if (modified is not true) {
                                throw new InvalidOperationException("One or more in-transaction rows did not match the restored state.");
                            }
                            cancellation.ThrowIfCancellationRequested();
                        }
                    } catch (Exception error) when (IsExecutionError(error)) {
                        // The callback is invoked before the rollback is attempted, and on test
                        // runs as well as on failures.
                        onRollback?.Invoke();
                        await TryRollbackAsync(transaction);
                        // A 51010 failure means a revalidated foreign key failed. The batch had
                        // altered constraints, so the rollback is confirmed from a new session,
                        // including that the keys are trusted again.
                        if (error is SqlException { Number: 51010 }) {
                            await connection.CloseAsync();
                            try {
                                using var verification = new SqlConnection(connectionString, credential);
                                await verification.OpenAsync(cancellation);
                                using (command = new SqlCommand(rollbackVerificationSql, verification) {
                                    CommandTimeout = 15
                                }) {
                                    if (await command.ExecuteScalarAsync(cancellation) is true) {
                                        return new RecoveryResult(RecoveryOutcome.FailedBeforeCommit,
                                            Describe(error) + " Rollback verified from a fresh connection.");
                                    }
                                }
                            } catch (Exception verificationError) when (IsExecutionError(verificationError)) {
                                return new RecoveryResult(RecoveryOutcome.RollbackVerificationPending,
                                    Describe(error) + " Rollback verification failed. " + Describe(verificationError));
                            }
                            return new RecoveryResult(RecoveryOutcome.RollbackVerificationPending,
                                Describe(error) + " The original rows and constraint trust could not be confirmed.");
                        }
                        // Any other failure inside the transaction is reported as happening before
                        // commit. The result of the rollback attempt is not checked here.
                        return error is OperationCanceledException ? Cancelled() : new RecoveryResult(
                            RecoveryOutcome.FailedBeforeCommit, Describe(error));
                    }
                    // A test never commits. Only apply sends a commit.
                    if (apply) {
                        // Outcome is uncertain once this request is sent, so it is not cancelled.
                        commitRequested = true;
                        await transaction.CommitAsync(CancellationToken.None);
                        commitAcknowledged = true;
                    } else {
                        onRollback?.Invoke();
                        // A rollback error means the copy's state is unknown, so the run does not
                        // report success.
                        if (await TryRollbackAsync(transaction) is not null) {
                            return new RecoveryResult(RecoveryOutcome.RollbackVerificationPending,
                                "Rollback acknowledgement was lost. Verify the copy before proceeding.");
                        }
                    }
                }
            } catch (Exception error) when (IsExecutionError(error)) {
                // An error after commit acknowledgement, for example while closing, still leaves
                // committed data, so verification is reported as pending.
                if (commitAcknowledged) {
                    return Unverified(true, Describe(error));
                }
                // If the commit was sent but never acknowledged, whether it landed is unknown.
                return commitRequested ? new RecoveryResult(RecoveryOutcome.CommitUncertain,
                        "Commit acknowledgement was lost. Verify the copy before retrying.") :
                    error is OperationCanceledException ? Cancelled() : new RecoveryResult(
                        RecoveryOutcome.FailedBeforeCommit, Describe(error));
            }
            // The callback runs only after an acknowledged commit, before the fresh-session check.
            if (apply) {
                onCommitted?.Invoke();
            }

            // A new, unpooled connection reads the committed or rolled-back state as other
            // sessions now see it.
            try {
                using var verification = new SqlConnection(connectionString, credential);
                await verification.OpenAsync(cancellation);
                var freshTransaction = (SqlTransaction)await verification.BeginTransactionAsync(
                    IsolationLevel.Serializable, cancellation);
                await using (freshTransaction) {
                    using (command = new SqlCommand(apply ? commitVerificationSql : rollbackVerificationSql,
                        verification, freshTransaction) { CommandTimeout = 15 }) {
                        var verified = await command.ExecuteScalarAsync(cancellation);
                        // Release the verification snapshot even if the result fails, so it cannot block the
                        // operator's subsequent manual recovery cleanup.
                        await freshTransaction.RollbackAsync(CancellationToken.None);
                        if (verified is not true) {
                            return Unverified(apply, "One or more rows did not match the expected state.");
                        }
                    }
                }
            } catch (Exception error) when (IsExecutionError(error)) {
                return Unverified(apply, Describe(error));
            }
            // Only a verified test unlocks apply. A verified apply leaves tested false, and
            // applyAttempted blocks any further run anyway.
            tested = !apply;
            return apply
                ? new RecoveryResult(RecoveryOutcome.CommittedVerified, "Committed. A fresh connection verified every restored row.")
                : new RecoveryResult(RecoveryOutcome.RollbackVerified,
                    "Rolled back. A fresh connection verified every original row. The exact preview is ready to apply.");
        } finally {
            execution.Release();
        }
    }

    /// <summary>
    /// Stops the script with 51006 unless the current database has the copy's id and all three
    /// recovery GUIDs. If a source was given, it must still carry its own GUIDs too.
    /// </summary>
    private string IdentityGuard(DatabaseInfo target) =>
        $@"IF DB_ID() <> {target.Id} OR NOT EXISTS (
    SELECT 1 FROM sys.database_recovery_status
    WHERE database_id = DB_ID()
      AND database_guid = '{target.DatabaseGuid:D}' AND family_guid = '{target.FamilyGuid:D}'
      AND recovery_fork_guid = '{target.RecoveryForkGuid:D}'
){SourceGuard()}
    THROW 51006, 'The recovery database identity changed.', 1;";

    /// <summary>
    /// Returns no SQL without a source. With one, it checks the source database id against its
    /// database GUID and family GUID.
    /// </summary>
    private string SourceGuard() {
        if (source is null) {
            return "";
        }
        return $@" OR NOT EXISTS (
    SELECT 1 FROM sys.database_recovery_status
    WHERE database_id = {source.Id}
      AND database_guid = '{source.DatabaseGuid:D}' AND family_guid = '{source.FamilyGuid:D}'
)";
    }

    /// <summary>
    /// Produces a bracket-quoted name. For example, a]b becomes [a]]b]. Names must be 1 to 128
    /// characters, not all whitespace, and contain no control characters.
    /// </summary>
    private static string Identifier(string value) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            value.Any(char.IsControl)) {
            throw new ArgumentException("Enter schema, table and column names of 1 to 128 characters.");
        }
        return "[" + value.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Produces a Unicode literal. For example, O'Brien becomes N'O''Brien'.
    /// </summary>
    private static string Literal(string value) => "N'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Returns the rollback error instead of throwing it, so callers can still build a result.
    /// </summary>
    private static async Task<Exception?> TryRollbackAsync(SqlTransaction transaction) {
        try {
            await transaction.RollbackAsync(CancellationToken.None);
            return null;
        } catch (Exception error) when (IsExecutionError(error)) {
            return error;
        }
    }

    /// <summary>
    /// Builds a statement on the child table, with an action such as NOCHECK or WITH CHECK CHECK.
    /// </summary>
    internal static string AlterForeignKey(RecoveryForeignKey key, string action) =>
        $@"ALTER TABLE {Identifier(key.Schema)}.{Identifier(key.ChildTable)} {action} CONSTRAINT {Identifier(key.Name)};";

    /// <summary>
    /// These exception types count as outcomes of a run. Other types pass through ExecuteAsync.
    /// </summary>
    private static bool IsExecutionError(Exception error) =>
        error is SqlException or InvalidOperationException or OperationCanceledException;

    /// <summary>
    /// The batch's own errors 51000 to 51010 keep their text. Other SQL Server errors are reported
    /// by number only.
    /// </summary>
    private static string Describe(Exception error) => error switch {
        SqlException { Number: >= 51000 and <= 51010 } e => e.Message,
        SqlException e => $"SQL Server error {e.Number}.",
        OperationCanceledException => "The operation was cancelled.",
        _ => error.Message
    };

    /// <summary>
    /// Picks the commit or rollback wording for a change that was acknowledged but not confirmed
    /// from a fresh session.
    /// </summary>
    private static RecoveryResult Unverified(bool apply, string detail) => apply
        ? new RecoveryResult(RecoveryOutcome.CommittedVerificationPending, "Commit acknowledged. Fresh verification pending. " + detail)
        : new RecoveryResult(RecoveryOutcome.RollbackVerificationPending, "Rollback acknowledged. Fresh verification pending. " + detail);

    /// <summary>
    /// Returned for cancellation before any commit was requested. By then tested is false, so a new
    /// test is needed.
    /// </summary>
    private static RecoveryResult Cancelled() =>
        new(RecoveryOutcome.Cancelled, "Cancelled before commit. Run a new rollback test to continue.");
}
