/*
 * Tests RecoveryBatch: which endpoints count as local, the SQL generated for an update, the
 * refusal of invalid batches, Combine's chaining and foreign-key handling, and the rule that
 * ApplyAsync needs a passing TestAsync.
 */
using System.Security.Cryptography;
using System.Text;

namespace RecoveryWizard.Tests;

public class RecoveryBatchTests
{
    [Theory]
    [InlineData(@"lpc:.\SQLEXPRESS", true)]
    [InlineData(@"LPC:.\sqlexpress", true)]
    [InlineData("tcp:localhost,1433", true)]
    [InlineData("tcp:127.0.0.1,65535", true)]
    [InlineData("tcp:[::1],1", true)]
    [InlineData("tcp:localhost,0", false)]
    [InlineData("tcp:localhost,+1433", false)]
    [InlineData("tcp:localhost,-1433", false)]
    [InlineData("tcp:localhost, 1433", false)]
    [InlineData("tcp:localhost,65536", false)]
    [InlineData("tcp:localhost", false)]
    [InlineData("tcp:db.example,1433", false)]
    [InlineData("localhost,1433", false)]
    [InlineData(@"lpc:.\OTHER", false)]
    public void LocalEndpointRule(string endpoint, bool accepted) =>
        Assert.Equal(accepted, RecoveryBatch.IsLocalEndpoint(endpoint));

    [Fact]
    public void UpdateBatchMatchesTheExactOldValueAndEndsWithTheRestoredState()
    {
        // The row with key 42 currently holds "new" and is to be restored to "old".
        var batch = Databases.Update("LogUndoFixture", 42, "new", "old");

        // The row changes only if its value matches "new" byte for byte. DATALENGTH and the
        // varbinary comparison bypass the collation, so a case- or accent-insensitive match such
        // as "New" does not count.
        Assert.Contains("UPDATE [dbo].[LogUndoFixture] SET [Value] = N'old' WHERE [Id] = 42 AND " +
            "DATALENGTH([Value]) = DATALENGTH(N'new') AND " +
            "CONVERT(varbinary(max), [Value]) = CONVERT(varbinary(max), N'new');", batch.Sql);
        // The batch ends by returning 1 only if the row now holds exactly the restored value.
        Assert.EndsWith("\nSELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[LogUndoFixture] WHERE [Id] = 42 AND " +
            "DATALENGTH([Value]) = DATALENGTH(N'old') AND " +
            "CONVERT(varbinary(max), [Value]) = CONVERT(varbinary(max), N'old')) THEN 1 ELSE 0 END AS bit);", batch.Sql);
        // The fingerprint is the uppercase hex SHA-256 of the UTF-8 SQL text, so any change to the
        // SQL changes it.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(batch.Sql))), batch.Fingerprint);
    }

    [Fact]
    public void BatchRefusesUnsupportedStatesEndpointsAndDatabases()
    {
        RecoveryBatch Build(string? current, string? restored, string connection = Databases.Local,
            DatabaseInfo? source = null, DatabaseInfo? copy = null, string table = "LogUndoFixture") =>
            new(connection, source, copy ?? Databases.Copy, "dbo", table, "Id", 1, "Value", current, restored);

        // ArgumentException is thrown for a no-op change, an insert, a delete, a remote endpoint
        // and a 129-character table name, which is longer than sysname.
        Assert.Throws<ArgumentException>(() => Build("same", "same"));
        Assert.Throws<ArgumentException>(() => Build(null, "inserted"));
        Assert.Throws<ArgumentException>(() => Build("deleted", null));
        Assert.Throws<ArgumentException>(() => Build("a", "b", "Data Source=tcp:db.example,1433"));
        Assert.Throws<ArgumentException>(() => Build("a", "b", table: new string('t', 129)));
        // InvalidOperationException is thrown for database states: a copy without a GUID, a
        // read-only copy, or a source that differs from the copy.
        Assert.Throws<InvalidOperationException>(() => Build("a", "b", copy: Databases.Copy with { DatabaseGuid = null }));
        Assert.Throws<InvalidOperationException>(() => Build("a", "b", copy: Databases.Copy with { IsReadOnly = true }));
        Assert.Throws<InvalidOperationException>(() => Build("a", "b", source: Databases.Copy with { Id = 5, Name = "Source" }));
    }

    [Fact]
    public void CombineKeepsOneRowAndChainsRepeatedChanges()
    {
        var single = Databases.Update("LogUndoFixture", 1, "b", "a");
        // A single batch is returned as the same instance, not rebuilt.
        Assert.Same(single, RecoveryBatch.Combine([single]));

        // Newest first, as decoded: c was written over b, which was written over a.
        var combined = RecoveryBatch.Combine([
            Databases.Update("LogUndoFixture", 1, "c", "b"),
            Databases.Update("LogUndoFixture", 1, "b", "a")]);
        // For the chain c to b to a, only the oldest restored value "a" is checked at the end.
        Assert.EndsWith("\nSELECT CAST(CASE WHEN (EXISTS (SELECT 1 FROM [dbo].[LogUndoFixture] WHERE [Id] = 1 AND " +
            "DATALENGTH([Value]) = DATALENGTH(N'a') AND " +
            "CONVERT(varbinary(max), [Value]) = CONVERT(varbinary(max), N'a'))) THEN 1 ELSE 0 END AS bit);", combined.Sql);
    }

    [Fact]
    public void CombineDefersOnlyForeignKeysBetweenAffectedTables()
    {
        // The key's first value, 900, names the error variable in the combined SQL.
        var key = new RecoveryForeignKey(900, 20, 10, "dbo", "LogUndoDependent", "dbo", "LogUndoParent", "FK_Dependent");
        RecoveryForeignKey[] keys = [key];
        var combined = RecoveryBatch.Combine([
            Databases.Update("LogUndoDependent", 1, "x", "y", keys),
            Databases.Update("LogUndoParent", 1, "p", "q", keys)], keys);

        var nocheck = combined.Sql.IndexOf("ALTER TABLE [dbo].[LogUndoDependent] NOCHECK CONSTRAINT [FK_Dependent];", StringComparison.Ordinal);
        var recheck = combined.Sql.IndexOf("ALTER TABLE [dbo].[LogUndoDependent] WITH CHECK CHECK CONSTRAINT [FK_Dependent];", StringComparison.Ordinal);
        // The constraint is disabled before the first dynamic statement and rechecked with WITH
        // CHECK after the last one.
        Assert.InRange(nocheck, 0, combined.Sql.IndexOf("EXEC sys.sp_executesql", StringComparison.Ordinal));
        Assert.True(recheck > combined.Sql.LastIndexOf("EXEC sys.sp_executesql", StringComparison.Ordinal));
        Assert.Contains("THROW 51010, @fkError900, 1;", combined.Sql);

        var elsewhere = key with { ChildTable = "LogUndoTagged" };
        // Combine throws for a key whose child table is not among the updated tables.
        Assert.Throws<InvalidOperationException>(() => RecoveryBatch.Combine([
            Databases.Update("LogUndoDependent", 1, "x", "y"),
            Databases.Update("LogUndoParent", 1, "p", "q")], [elsewhere]));
    }

    [Fact]
    public async Task ApplyNeedsAVerifiedRollbackTest()
    {
        // A port that was just free, so the connection fails quickly instead of reaching a server.
        var port = Databases.FreePort();
        var batch = new RecoveryBatch($"Data Source=tcp:127.0.0.1,{port};Connect Timeout=3", null, Databases.Copy,
            "dbo", "LogUndoFixture", "Id", 1, "Value", "b", "a");

        // Apply is refused before any test has been run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => batch.ApplyAsync(CancellationToken.None));
        var result = await batch.TestAsync(CancellationToken.None);
        // The test fails before commit because nothing is listening, and it reports a message.
        Assert.Equal(RecoveryOutcome.FailedBeforeCommit, result.Outcome);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
        // A failed test still leaves Apply refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => batch.ApplyAsync(CancellationToken.None));
    }
}
