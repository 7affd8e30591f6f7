/*
 * Tests that log decoding refuses input before connecting. It refuses any copy not named exactly
 * like the fixture copy, case included, and malformed begin LSNs.
 */
namespace RecoveryWizard.Tests;

public class SyntheticLogUndoTests
{
    [Theory]
    [InlineData("Production_Copy")]
    [InlineData("SqlLogRecovery_Fixture_1")]
    [InlineData("sqllogrecovery_fixture_1_copy")]
    public async Task DecodingRefusesNonFixtureCopiesBeforeConnecting(string name)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SyntheticLogUndo.GenerateAtAsync(
            Databases.Local, Databases.Copy with { Name = name }, DateTime.UtcNow, false, CancellationToken.None));
        Assert.StartsWith("Log decoding requires", error.Message);
    }

    /// <summary>
    /// Refused LSNs have a short first part, a trailing newline, dashes or a non-hex digit.
    /// </summary>
    [Theory]
    [InlineData("0000002:00000010:0001")]
    [InlineData("00000021:00000010:0001\n")]
    [InlineData("00000021-00000010-0001")]
    [InlineData("0000002G:00000010:0001")]
    public async Task DecodingRefusesMalformedBeginLsn(string beginLsn) =>
        await Assert.ThrowsAsync<ArgumentException>(() => SyntheticLogUndo.GenerateAsync(
            Databases.Local, null!, Databases.Copy, beginLsn, CancellationToken.None));
}
