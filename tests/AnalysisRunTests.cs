/*
 * Tests saving and reading an AnalysisRun file, and resuming a run. Each test gets its own
 * temporary folder, which Dispose deletes recursively.
 */
using System.Text.Json;

namespace RecoveryWizard.Tests;

public sealed class AnalysisRunTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("analysis-run-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Built only from fixed values and the static Databases.Copy, so every call within a test run
    /// gives an equal run.
    /// </summary>
    private static AnalysisRun Run() => AnalysisRun.Create(null, Databases.Copy,
        new LogUndoPreview(Databases.Update("LogUndoFixture", 1, "b", "a"), "0000:00000321",
            "00000021:00000010:0001", "00000021:00000018:0003",
            [new LogUndoRow("00000021:00000012:0002", "LogUndoFixture", 1, "Update", "b", "a")], []),
        new DateTime(2026, 12, 1, 10, 15, 30, 250));

    [Fact]
    public async Task SavedRunReadsBackEqualWithoutTemporaryFiles()
    {
        var run = Run();
        var path = Path.Combine(folder, "fixture.run");

        await run.SaveAsync(path, CancellationToken.None);

        Assert.Equal(run, await AnalysisRun.ReadAsync(path, CancellationToken.None));
        // The folder holds only the target file afterwards, so saving leaves no temporary file
        // behind.
        Assert.Equal([path], Directory.GetFiles(folder));
    }

    [Fact]
    public async Task ReadRefusesEmptyOversizedMalformedAndOtherVersions()
    {
        // Covers an empty file, a document padded with 16 KiB of spaces, text that is not JSON,
        // and a valid run with Version 2.
        var contents = new[]
        {
            "",
            "{" + new string(' ', 16 * 1024) + "}",
            "not json",
            JsonSerializer.Serialize(Run() with { Version = 2 })
        };
        foreach (var content in contents)
        {
            var path = Path.Combine(folder, Guid.NewGuid() + ".run");
            await File.WriteAllTextAsync(path, content);
            await Assert.ThrowsAsync<InvalidDataException>(() => AnalysisRun.ReadAsync(path, CancellationToken.None));
        }
    }

    [Fact]
    public async Task ResumeRefusesAnotherCopyBeforeConnecting()
    {
        var other = Databases.Copy with { Name = "SqlLogRecovery_Fixture_2_Copy" };
        // Databases.Local points at a port with no listener. The exact mismatch message shows the
        // databases are compared before any connection is tried.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Run().ResumeAsync(Databases.Local, null, other, CancellationToken.None));
        Assert.Equal("The selected databases do not match the saved run.", error.Message);
    }
}
