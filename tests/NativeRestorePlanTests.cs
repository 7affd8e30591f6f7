/*
 * Tests that NativeRestorePlan.CreateAsync refuses bad arguments with exceptions. These cover a
 * connection that is not integrated security to the local SQLEXPRESS instance, a destination name
 * breaking the naming rules, and a backup file supplied more than once.
 */
namespace RecoveryWizard.Tests;

public class NativeRestorePlanTests
{
    /// <summary>
    /// The accepted connection, so the remaining tests fail on the name or file checks instead.
    /// </summary>
    private const string Express = @"Data Source=lpc:.\SQLEXPRESS;Integrated Security=true";
    private static readonly DatabaseInfo Source = Databases.Copy with { Name = "Sales" };

    [Theory]
    [InlineData(@"Data Source=lpc:.\SQLEXPRESS;User ID=lead;Password=secret")]
    [InlineData("Data Source=tcp:localhost,1433;Integrated Security=true")]
    public async Task PlanningNeedsIntegratedSecurityToLocalExpress(string connection) =>
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            NativeRestorePlan.CreateAsync(connection, Source, "full.bak", "Recovered", CancellationToken.None));

    /// <summary>
    /// Refused names start with a digit, contain a hyphen, contain a non-ASCII letter, equal the
    /// source name "Sales" apart from case, or are empty.
    /// </summary>
    [Theory]
    [InlineData("1Recovered")]
    [InlineData("Recovered-1")]
    [InlineData("Récupéré")]
    [InlineData("SALES")]
    [InlineData("")]
    public async Task PlanningRefusesUnsafeDestinationNames(string destination) =>
        await Assert.ThrowsAsync<ArgumentException>(() =>
            NativeRestorePlan.CreateAsync(Express, Source, "full.bak", destination, CancellationToken.None));

    [Fact]
    public async Task PlanningRefusesLongNamesAndRepeatedBackupFiles()
    {
        // The name is 111 characters long.
        await Assert.ThrowsAsync<ArgumentException>(() => NativeRestorePlan.CreateAsync(
            Express, Source, "full.bak", "R" + new string('1', 110), CancellationToken.None));
        // A repeated file is refused whether it is repeated across paths or inside one ';' striped
        // list, and regardless of letter case.
        string[][] repeated = [["full.bak", "FULL.bak"], ["a.bak; b.bak;A.BAK"], ["full.bak", "log.trn;full.bak"]];
        foreach (var paths in repeated)
        {
            var error = await Assert.ThrowsAsync<ArgumentException>(() =>
                NativeRestorePlan.CreateAsync(Express, Source, paths, "Recovered", CancellationToken.None));
            Assert.Equal("Supply each backup file once.", error.Message);
        }
    }
}
